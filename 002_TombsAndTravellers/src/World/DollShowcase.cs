/*
 * Places this node at a fixed corner and fills it with two displays: five dolls at different
 * scales, each lapping a rectangle in its own lane, and one separate ogre that plays its clips in
 * turn. `_Ready` builds both and calls `Stroll(0)` once so the walkers are placed before the first
 * frame. After that, `_Process` advances `Stroll` and `Cycle` every frame. Each walker's
 * accumulated `Distance` alone decides its lap, pace, position and facing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Creatures;

namespace TombsAndTravellers.World;

/// <summary>A scale check of the creature models: unarmed walkers at several sizes,
/// plus an ogre standing apart, cycling its clips.</summary>
public partial class DollShowcase : Node3D
{
    static readonly Vector3 Corner = new(8.3f, 0, 1.5f);

    sealed class Walker
    {
        public Walker(Doll doll, float height) { Doll = doll; Height = height; }
        public Doll Doll { get; }
        public float Height { get; }
        public float Distance { get; set; }
    }
    readonly List<Walker> _walkers = new();
    AnimationPlayer _cycler;
    string[] _clips = Array.Empty<string>();
    int _clip = -1;
    double _shown;

    const float Walk = 1.1f, Jog = 4f, Quiet = 2.5f;
    const float LoopWidth = 1.4f, LoopLength = 5f, Lane = 2.2f;
    const float MinShow = 2f;

    public IReadOnlyList<Doll> Walkers => _walkers.ConvertAll(w => w.Doll);

    public override void _Ready()
    {
        Position = Corner;
        var cloth = new StandardMaterial3D { AlbedoColor = new Color(0.5f, 0.5f, 0.5f) };
        // Each pair is a scene file and a uniform scale; for example 16.1/25.2 ≈ 0.64 shrinks a
        // placeholder to about two thirds of its size, and `LegScale` is multiplied to match.
        foreach (var (file, scale) in new[] { ("Placeholder", 1f), ("Goblin", 1f), ("Ogre", 1f), ("Placeholder", 16.1f / 25.2f), ("Placeholder", 1.5000001f) })
        {
            var doll = GD.Load<PackedScene>($"res://Creatures/{file}.tscn").Instantiate<Doll>();
            doll.MaterialOverride = cloth;
            doll.Scale = Vector3.One * scale;
            doll.LegScale *= scale;
            AddChild(doll);
            // The stored height, 0.9 times the scale, becomes the doll's fixed Y position in
            // `Stroll`.
            _walkers.Add(new Walker(doll, 0.9f * scale));
        }
        var ogre = GD.Load<PackedScene>("res://Creatures/Ogre.tscn").Instantiate<Doll>();
        ogre.MaterialOverride = cloth;
        ogre.Position = new Vector3(2.7f, 0.9f, 17.5f);
        ogre.RotationDegrees = new Vector3(0, 28, 0);
        AddChild(ogre);
        _cycler = ogre.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
        _clips = _cycler.GetAnimationList().Where(c => c != "RESET").ToArray();
        Stroll(0);
    }

    public override void _Process(double delta) { Stroll(delta); Cycle(delta); }

    // each walker laps a small loop in its own lane, walking one lap and jogging the next,
    // so the pace difference is visible across the row
    void Stroll(double delta)
    {
        for (var i = 0; i < _walkers.Count; i++)
        {
            var w = _walkers[i];
            // One lap is 2 × (1.4 + 5) = 12.8 units; an odd lap index jogs, so at Distance 13 the
            // lap index is 1 and the speed is 4.
            var speed = (int)(w.Distance / (2 * (LoopWidth + LoopLength))) % 2 == 1 ? Jog : Walk;
            w.Distance += speed * (float)delta;
            var (offset, dir) = OnLoop(w.Distance % (2 * (LoopWidth + LoopLength)));
            var pos = new Vector3(dir.X, 0, dir.Y);
            w.Doll.Position = new Vector3(i * Lane + offset.X, w.Height, offset.Y);
            // The yaw turns the doll's -Z toward the travel direction; the first leg moves along
            // +Z, giving atan2(0, -1) = π.
            var yaw = Mathf.Atan2(-pos.X, -pos.Z);
            w.Doll.Rotation = new Vector3(0, yaw, 0);
            w.Doll.Animate(pos * speed, yaw, false, false, false, Quiet);
        }
    }

    /// <summary>
    /// Maps distance into the lap onto four legs: out along +Z, across +X, back along -Z, then back
    /// along -X. For example s = 6 gives offset (1, 5), facing right.
    /// </summary>
    static (Vector2 Offset, Vector2 Facing) OnLoop(float s)
    {
        if (s < LoopLength) return (new Vector2(0, s), Vector2.Down);
        s -= LoopLength;
        if (s < LoopWidth) return (new Vector2(s, LoopLength), Vector2.Right);
        s -= LoopWidth;
        if (s < LoopLength) return (new Vector2(LoopWidth, LoopLength - s), Vector2.Up);
        return (new Vector2(LoopWidth - (s - LoopLength), 0), Vector2.Left);
    }

    void Cycle(double delta)
    {
        if (_cycler == null || _clips.Length == 0) return;
        _shown += delta;
        var length = _clip < 0 ? 0 : _cycler.GetAnimation(_clips[_clip]).Length;
        // Each clip holds for at least two seconds or its own length, whichever is longer; `_clip
        // < 0` starts the first clip.
        if (_clip < 0 || _shown >= Mathf.Max(length, MinShow))
        {
            _clip = (_clip + 1) % _clips.Length;
            _shown = 0;
            _cycler.Play(_clips[_clip]);
        }
        else if (!_cycler.IsPlaying()) _cycler.Play(_clips[_clip]);
    }
}
