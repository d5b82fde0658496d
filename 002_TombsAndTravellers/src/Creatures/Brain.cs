using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using TombsAndTravellers.Rules.Ai;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Noise = TombsAndTravellers.Rules.Senses.Noise;

namespace TombsAndTravellers.Creatures;

/// <summary>
/// One creature's own mind: the decision ladder (Mind) over what they heard and what they see (Perception — eye height and FOV),
/// walked to wherever it wants them standing (NavWalker). Think turns it into the tick's InputCommand.
/// </summary>
public sealed class Brain
{
    public const int SenseEveryTicks = 3;
    public const float TargetSwitchMargin = 2f;
    public const float LookAroundDegPerSecond = 90f;
    /// <summary>
    /// 90°/s at 30 ticks a second is 3° a tick (about 0.052 rad), so a full look-around takes four
    /// seconds.
    /// </summary>
    private static readonly float LookAroundRadPerTick = Mathf.DegToRad(LookAroundDegPerSecond) * Controller.TickDelta;

    /// <summary>XZ: "at home".</summary>
    private const float AtHome = 0.5f;

    /// <summary>XZ: how far off the navigation mesh a shoved point may land before the shove is dropped.</summary>
    private const float EdgeTolerance = 0.2f;

    private const float AimDistance = 5f;
    private readonly Creature _body;
    private readonly NavWalker _walker;
    private readonly Vector3 _home, _homeFacing;
    private readonly Func<int, bool> _isEnemy;
    private bool _looking; private uint? _lookStart; private float _lookYaw;
    private Percept _percept;
    private IReadOnlyList<Creature> _creatures = Array.Empty<Creature>();
    private readonly List<int> _near = new();

    public Mind State { get; private set; }

    /// <summary>This tick's walk could not make headway toward its destination.</summary>
    public bool Stuck => _percept.Stuck;

    /// <summary>Alive and walking somewhere they have only heard about — a noise, a wound — not something they can see.</summary>
    public bool Investigating => !_body.Dead && (State is Investigate or Search);

    public Brain(Creature body, NavWalker walker, Vector3 home, Vector3 homeFacing)
    {
        _body = body; _walker = walker; _home = home; _homeFacing = homeFacing;
        // Bound once here, because converting the instance method group at each call would build a
        // new delegate every tick.
        _isEnemy = IsEnemy;
        // A fresh brain starts idle, with its state counted from tick 0.
        State = new Idle(0);
        // They start out facing their home heading.
        if (homeFacing.X != 0 || homeFacing.Z != 0)
            body.Rotation = new Godot.Vector3(0, Mathf.Atan2(-homeFacing.X, -homeFacing.Z), 0);
    }

    /// <summary>One tick: sense, decide, and turn the wish into this tick's input. A dead body idles.</summary>
    public InputCommand Think(uint tick, IReadOnlyList<Creature> creatures, SpatialHash hash,
        IReadOnlyList<Noise> noises, IReadOnlyList<Hurt> hurts, IRaycaster ray)
    {
        // A dead body returns before sensing, so its percept and state stay as they were at death.
        if (_body.Dead) return InputCommand.Idle(tick);
        _creatures = creatures;
        var self = _body.Position.ToNum();

        Perceive(tick, self, noises, hurts, ray);
        var before = State;
        State = Mind.Next(before, _percept, self, tick);
        // A heard point is spent once the mind has moved on, or has held its state long enough.
        if (State != before || tick - before.Since >= Mind.MinStateTicks)
            _percept = _percept with { HeardAt = null };

        // LookAround sets the flag during Decide. A tick without it clears the start, so the next
        // look-around begins again from the heading of that moment.
        _looking = false;
        var (walkTo, faceTo, fire) = Decide(tick, self);
        if (!_looking) _lookStart = null;

        var walk = walkTo is { } p
            ? _walker.Steer(new Godot.Vector3(p.X, p.Y - Defs.CentreHeight, p.Z), tick) : default(Walk);
        // Stored after Mind.Next, so the mind sees this tick's Stuck only on the next tick.
        _percept = _percept with { Stuck = walk.Stuck };
        // Separation from same-side bodies, only while KeepsApart allows it.
        var move = KeepsApart() ? Apart(hash, self, walk.Move) : walk.Move;
        // A facing from the walker overrides the decided aim.
        return new InputCommand(tick, move, walk.FaceTowards ?? Aim(faceTo, walk.Move, self), fire ? Buttons.Primary : Buttons.None, walk.JumpTarget);
    }

    /// <summary>No separation while Idle, on a link, or mid-leap.</summary>
    private bool KeepsApart() => State is not Idle && !_walker.OnLink && !_body.Controller.Leaping;

    /// <summary>The shove away from nearby same-side bodies, through Rules.Ai.Separation — dropped when the shoved point would land
    /// off the navigation mesh.</summary>
    private Vector2 Apart(SpatialHash hash, Vector3 self, Vector2 pathMove)
    {
        var away = Push(hash, self);
        if (away == Vector2.Zero) return pathMove;
        // Holding ground against a foe: no shove away from them.
        if (State is Engage { Band: Holding } engage)
            away = Separation.WithoutAway(away, new Vector2(engage.LastKnown.X - self.X, engage.LastKnown.Z - self.Z));
        if (away == Vector2.Zero) return pathMove;
        var move = Separation.Combine(away, pathMove);
        // Predicted feet after one tick of the combined move: at WalkSpeed 3 and full input that
        // is 0.1 m ahead.
        var to = _body.Position - Godot.Vector3.Up * Defs.CentreHeight
            + new Godot.Vector3(move.X, 0, move.Y) * _body.Def.WalkSpeed * Controller.TickDelta;
        var map = _body.GetWorld3D().NavigationMap;
        var edge = NavigationServer3D.MapGetClosestPoint(map, to);
        // The whole shove is dropped, not trimmed, when the nearest mesh point is more than 0.2 m
        // away.
        return new Godot.Vector2(edge.X - to.X, edge.Z - to.Z).Length() > EdgeTolerance
            ? pathMove : move;
    }

    private Vector2 Push(SpatialHash hash, Vector3 self)
    {
        var at = new Vector2(self.X, self.Z);
        // The hash yields indices into the creature list given to Think, so it must be built over
        // that same list.
        _near.Clear(); hash.Query(at, _near);
        var total = Vector2.Zero;
        foreach (var i in _near)
        {
            var other = _creatures[i];
            if (ReferenceEquals(other, _body) || other.Def.Team != _body.Def.Team) continue;
            total += Separation.PushFrom(at, new Vector2(other.Position.X, other.Position.Z));
        }
        return total;
    }

    // ---------- Sensing (sight every SenseEveryTicks, staggered by id) ----------

    private void Perceive(uint tick, Vector3 self, IReadOnlyList<Noise> noises, IReadOnlyList<Hurt> hurts, IRaycaster ray)
    {
        if (Mind.NearestHeard(noises, _isEnemy, self, _body.Def.HearingFactor, ray) is { } heard)
            _percept = _percept with { HeardAt = heard };              // every tick, not on the cadence
        // Read after the noise, so a wound from an enemy replaces a point heard on the same tick.
        if (Mind.HurtFrom(hurts, _body.Id, _isEnemy) is { } shot)
            _percept = _percept with { HeardAt = shot };               // (it is not on the cadence)
        // Id 1 looks on ticks 2, 5, 8 and so on. Different ids spread the sight rays over the
        // three ticks.
        if ((tick + _body.Id) % SenseEveryTicks != 0) return;          // staggered

        var eye = Perception.EyeAt(self);
        var xf = _body.GlobalTransform;
        var pose = new Pose(eye, -xf.Basis.Z.ToNum());

        Creature nearest = null; var nearestD2 = float.MaxValue;
        Creature kept = null;
        for (var i = 0; i < _creatures.Count; i++)
        {
            var other = _creatures[i];
            if (other.Dead || other.Def.Team == _body.Def.Team) continue;
            var d2 = _body.Position.DistanceSquaredTo(other.Position);
            if (!Perception.Sees(_body.Def, pose, other.Position.ToNum(), other.Lit, ray)) continue;
            if (other.Id == _percept.SeenId) kept = other;                 // they still see who they already see (hysteresis)
            if (d2 < nearestD2) { nearest = other; nearestD2 = d2; }
        }
        // Switch only when the nearest is more than the margin closer. With the kept foe at 6 m,
        // one at 4.5 m is ignored and one at 3.9 m wins.
        if (kept != null && nearest != null && nearest != kept
            && Math.Sqrt(nearestD2) > _body.Position.DistanceTo(kept.Position) - TargetSwitchMargin)
            nearest = kept;

        // Losing sight keeps the last known place and when they were first seen.
        _percept = nearest != null
            ? _percept with
            {
                SeenId = nearest.Id,
                LastKnown = nearest.Position.ToNum(),
                SeenSince = nearest.Id == _percept.SeenId ? _percept.SeenSince : tick,
            }
            : _percept with { SeenId = null };
    }

    // ---------- Deciding ----------

    private (Vector3? WalkTo, Vector3? FaceTo, bool Fire) Decide(uint tick, Vector3 self) => State switch
    {
        // At home they face their home heading; anywhere else they walk home.
        Idle => Mind.Horizontal(self, _home) <= AtHome
            ? (null, self + _homeFacing * AimDistance, false)
            : ((Vector3?)_home, null, false),

        // They walk to and face where it came from.
        Investigate i => ((Vector3?)i.At, i.At, false),

        Engage engage => FightStep(engage, self),

        // Walk to the point; once there, look around rather than standing frozen on the spot.
        Search s => Mind.Horizontal(self, s.At) > Mind.ArriveDistance
            ? ((Vector3?)s.At, null, false)
            : (null, (Vector3?)LookAround(tick, self), false),

        null => (null, null, false),
    };

    private (Vector3? WalkTo, Vector3? FaceTo, bool Fire) FightStep(Engage engage, Vector3 self)
    {
        var step = Tactics.Fight(_body.Def, self, engage.LastKnown, engage.Band);
        // The new band is written back into State, so the next tick's Mind.Next starts from it.
        if (step.Band != engage.Band) State = engage with { Band = step.Band };
        // A goal equal to where they stand means no walking this tick.
        return (step.Goal != self ? (Vector3?)step.Goal : null, engage.LastKnown, step.Fire);
    }

    /// <summary>A slow turn from the heading they had when the look-around began.</summary>
    private Vector3 LookAround(uint tick, Vector3 self)
    {
        _looking = true;
        // The starting heading is captured only on the first tick of a look-around.
        if (_lookStart is null) { _lookStart = tick; _lookYaw = _body.Rotation.Y; }
        var yaw = _lookYaw + (tick - _lookStart.Value) * LookAroundRadPerTick;
        // Yaw 0 faces -Z, the inverse of the Atan2(-x, -z) used when setting rotation.
        return self + new Vector3(-MathF.Sin(yaw), 0, -MathF.Cos(yaw)) * AimDistance;
    }

    /// <summary>The aim the decision made — except that an Investigate on the move looks where it is walking; without one, where
    /// they are headed, or their current heading standing still.</summary>
    private Vector3 Aim(Vector3? aim, Vector2 move, Vector3 self)
    {
        if (aim is { } a && (State is not Investigate || move == Vector2.Zero)) return a;
        return move != Vector2.Zero
            ? self + new Vector3(move.X, 0, move.Y) * AimDistance
            : self - _body.GlobalTransform.Basis.Z.ToNum() * AimDistance;
    }

    /// <summary>
    /// Scans the list from the last Think. An id not in it never counts as an enemy.
    /// </summary>
    private bool IsEnemy(int sourceId)
    {
        for (var i = 0; i < _creatures.Count; i++)
            if (_creatures[i].Id == sourceId) return _creatures[i].Def.Team != _body.Def.Team;
        return false;
    }
}
