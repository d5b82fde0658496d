/*
 * Builds the scene for one run around a RunClient: a light, event feedback, remote creatures fed
 * from the client's snapshots and render clock, and, for a human player, input, HUD, melee aim and
 * a stats overlay. It hooks the client's predicted-ability, event and hero-spawn callbacks. Each
 * frame it retargets the camera after the hero falls, lights map torches once the welcome has
 * arrived, and animates the local hero. Client must be set before the node enters the tree, since
 * _Ready reads it straight away.
 */
using System;
using System.Collections.Generic;
using Godot;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.World;

namespace TombsAndTravellers.Client;

// One per run. Knows nothing about the server: it only talks to Client.
public partial class ClientView : Node3D
{
    public RunClient Client { get; set; } = default!;
    public bool Bot { get; set; }
    public Hud? Hud { get; private set; }
    public Action Rejoin { get; set; } = () => { };

    readonly Feedback _feedback = new();
    readonly RemoteCreatures _remote = new();
    public RemoteCreatures Remote => _remote;
    CameraRig? _rig;
    static readonly Color OwnGrey = new(0.8f, 0.8f, 0.8f, 1);
    bool _mapTorchesLit;

    public override void _Ready()
    {
        AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50, 30, 0) });
        AddChild(_feedback);
        _remote.Snapshots = Client.Snapshots;
        _remote.Clock = Client.RenderClock;
        _remote.OwnId = () => Client.Hero is not null ? Client.Welcome?.YourCreatureId : null;
        _remote.EyeId = () => Client.EyeId;
        _remote.NameOf = Client.NameOf;
        AddChild(_remote);
        if (!Bot && DisplayServer.GetName() != "headless")
            AddChild(new DollShowcase());
        // A camera rig is made unless this is a bot on a headless display, so a bot with a real
        // display still gets a camera.
        if (!Bot || DisplayServer.GetName() != "headless")
        {
            _rig = new CameraRig();
            AddChild(_rig);
        }
        if (!Bot)
        {
            PlayerInput input = new()
            {
                Rig = _rig,
                Hero = () => Client.Hero,
                NextTick = () => Client.NextTick
            };
            AddChild(input);
            // The client samples player input through this delegate, and input is suppressed while
            // the HUD reports it is blocking.
            Client.InputSource = input.Sample;
            Hud hud = new Hud { Client = Client, Input = input, Rejoin = Rejoin };
            Hud = hud;
            input.Blocked = () => hud.Blocking;
            AddChild(hud);
            AddChild(new MeleeAim { Client = Client, Input = input, Hud = hud });
            var meter = GD.Load<PackedScene>("res://Net/StatsOverlay.tscn").Instantiate<StatsOverlay>();
            meter.Client = Client;
            AddChild(meter);
        }
        // Own abilities play the instant the client predicts them; the server's echo of
        // them is skipped below.
        Client.OwnAbilityPredicted += used =>
        {
            _feedback.OnEvent(used, Client.Hero);
            Client.Hero?.GetNode<Doll>("Placeholder").Act(used.Ability);
        };
        Client.EventReceived += e =>
        {
            if (e is AbilityUsed && e.CreatureId == Client.Welcome?.YourCreatureId) return;
            if (e is AbilityUsed used && _remote.Visuals.TryGetValue(e.CreatureId, out Doll? actor))
                actor.Act(used.Ability);
            // Feedback goes to the local hero node when the event concerns it, otherwise to that
            // creature's remote visual, or to null when no visual exists for the id.
            _feedback.OnEvent(e, e.CreatureId == Client.Hero?.Id ? Client.Hero : _remote.Visuals.GetValueOrDefault(e.CreatureId));
        };
        Client.HeroSpawned += hero =>
        {
            Doll doll = hero.GetNode<Doll>("Placeholder");
            // The own hero is tinted a fixed grey, and the camera follows it using its def's sight
            // range.
            doll.MaterialOverride = new StandardMaterial3D { AlbedoColor = OwnGrey };
            if (_rig is not null) (_rig.Target, _rig.SightRange) = (hero, hero.Def.SightRange);
        };
    }

    // Once fallen, follow the watched creature, or your own ragdoll when none is watched.
    void FollowWatched()
    {
        if (_rig is null) return;
        // A freed target is cleared so the rig never holds a disposed node.
        if (!GodotObject.IsInstanceValid(_rig.Target)) _rig.Target = null;
        if (!Client.Fallen) return;    // no spectating before falling
        int? self = Client.Welcome?.YourCreatureId;
        // With nothing watched, this falls back to the player's own creature id. It returns when
        // there is no id or no snapshot yet.
        if ((Client.Watched ?? self) is not { } watched || Client.LastSnapshot is not { } snap) return;
        // The player's own creature is followed through its ragdoll, and any other creature
        // through its remote visual.
        Node3D? body = watched == self ? _remote.RagdollOf(watched) : _remote.Visuals.GetValueOrDefault(watched);
        if (body is null) return;
        // Sight range is taken from the watched creature's def in the latest snapshot. If that
        // creature is not in the snapshot, the target stays as it was.
        foreach (CreatureState cr in snap.Creatures)
            if (cr.Id == watched)
            {
                (_rig.Target, _rig.SightRange) = (body, Defs.All[cr.DefIndex].SightRange);
                return;
            }
    }

    public override void _Process(double delta)
    {
        FollowWatched();
        if (!_mapTorchesLit && Client.Welcome is Welcome w)
        {
            _mapTorchesLit = true;                                  // map torches are lit once, when the welcome arrives
            Feedback.LightMapTorches(Client.Slice, w.LitTorches);
        }
        Creature? hero = Client.Hero;
        // Hero visuals update only while alive. After falling, the camera is driven by
        // FollowWatched instead.
        if (hero is null || Client.Fallen) return;
        hero.GetNode<Doll>("Placeholder").Animate(hero.Velocity, hero.Rotation.Y, hero.Controller.Leaping || !hero.IsOnFloor(),
            hero.Controller.Leaping, false, hero.Def.QuietSpeed);
        Feedback.Tag(hero, hero.Def, hero.Hp, false, Client.NameOf(hero.Id));
        Feedback.ShowTorch(hero, hero.Controller.TorchLit, 1);
    }
}
