using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Client;

/// <summary>
/// Everyone else's arrows: simulated from the ArrowFired message and rendered
/// at RenderTick, the same way a creature is. Its own arrows: drawn at once
/// along the predicted arc, so a shot feels immediate, and followed on the
/// shooter's clock (OwnClock). When the confirmation comes back, the predicted
/// flight takes the server's arc and id, and the difference is blended out over
/// a couple of frames rather than snapped. A flight the server has ended stops
/// at its end position and is freed at its end tick.
/// </summary>
public partial class ArrowView : Node3D
{
    private const float BlendSeconds = 0.15f; // spread over this, as frame rate moves

    // the layer an own arrow's wall ray tests against
    private const uint WorldLayer = 1;


    public override void _Ready()
    {
        // be right where the hero says now: his position follows the game loop at
        // 60 per second, which is while everyone's is rendered — at its own lag
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
    }

    // own arrows are pinned to the shooter's clock until the id catches up, so they
    // move as the shooter does — the world supplies both readings. RenderTick is what
    // everyone else's arrow is simulated against
    public Func<double> OwnTick { get; set; } = () => 0;
    public Func<double> RenderTick { get; set; } = () => 0;

    private readonly Dictionary<int, Flight> _flights = [];

    // own arrows, drawn before the server has said where they go: along the predicted
    // fan, from the tick the shot went out, until confirmed or given up
    private readonly List<(uint Tick, int Index, Flight Flight)> _predicted = [];
    private readonly Dictionary<(int Shooter, uint Tick), int> _confirmed = [];
    private static readonly StandardMaterial3D Grey = new() { AlbedoColor = new Color(0.6f, 0.6f, 0.6f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
    private const double UnconfirmedSeconds = 0.6;   // an unanswered shot fades out of sight
    private const uint MatchTicks = 3;               // how far apart the predicted and the server's
                                                     // tick may be for the two to be the same arrow

    /// <summary>
    /// A shot he just sent: the fan is drawn at once along its predicted rays, from
    /// the muzzle, on the shooter's clock. Returns whether any arrow was drawn.
    /// </summary>
    public bool Shoot(Creature hero, Bow def, InputCommand cmd)
    {
        var from = GodotVectors.ToNum(hero.Position);
        var dirs = Ballistics.Fan(def.Arrows, from, cmd.Aim);
        int index = 0;
        // Counts this tick's arrows already predicted, so a second shot in the same tick numbers
        // its fan after the first and stays matchable to its own server messages.
        foreach (var p in _predicted) if (p.Tick == cmd.Tick) index++;
        foreach (var dir in dirs)
            _predicted.Add((cmd.Tick, index++, Draw(Ballistics.Muzzle(from), dir, cmd.Tick, true)));
        // An empty fan adds nothing and reports false.
        return dirs.Length > 0;
    }

    public void Fired(ArrowFired m, bool own)
    {
        // its own arrow: the predicted flight with the same place in the fan and a tick
        // close enough is taken over — it gets the server's arc and id, and the jump from
        // where it is drawn now is blended out. Anything else is drawn as a new flight
        Flight orig;
        var shot = (m.ShooterId, m.Tick);
        // The nth ArrowFired for a shooter and tick gets serial n (from 0), which is matched
        // against the predicted fan index.
        int serial = _confirmed.GetValueOrDefault(shot);
        _confirmed[shot] = serial + 1;
        // Entries more than 270 ticks behind the incoming tick are dropped; at 30 ticks a second
        // that is 9 seconds.
        foreach (var stale in _confirmed.Keys.Where(k => k.Tick + 270 < m.Tick).ToList()) _confirmed.Remove(stale);
        // The distance is taken larger-minus-smaller because unsigned subtraction would wrap. With
        // MatchTicks 3, a prediction at tick 100 matches server ticks 97 to 103; the first match
        // in list order wins.
        int pi = own ? _predicted.FindIndex(p => p.Index == serial && (p.Tick > m.Tick ? p.Tick - m.Tick : m.Tick - p.Tick) <= MatchTicks) : -1;
        if (pi >= 0)
        {
            orig = _predicted[pi].Flight;
            _predicted.RemoveAt(pi);
            // Read the drawn point before the arc and its start tick are replaced.
            var at = orig.Mesh.GlobalPosition;
            (orig.From, orig.Velocity, orig.Tick) = (m.From, m.Velocity, m.Tick);
            // The offset is measured against the new arc, so next frame the arrow is drawn where
            // it already was and then eases onto the server's path.
            orig.Offset = at - ArcAt(orig, OwnTick());
            orig.BlendLeft = BlendSeconds;
        }
        else
        {
            orig = Draw(m.From, m.Velocity, m.Tick, own);
        }
        // From here only Ended and _Process reach it, by the server's id.
        _flights[m.ArrowId] = orig;
    }

    public void Ended(ArrowEnded m)
    {
        // An end for an id never seen, or already freed, is ignored.
        if (!_flights.TryGetValue(m.ArrowId, out var f)) return;
        f.EndTick = m.Tick;
        f.EndPosition = new Vector3(m.Position.X, m.Position.Y, m.Position.Z);
    }

    public override void _Process(double delta)
    {
        // Same clock as Flight.Born, so the give-up age is in real seconds.
        double now = Time.GetTicksMsec() / 1000.0;
        // Snapshot first: the list is modified inside the loop.
        foreach (var stale in _predicted.Where(p => now - p.Flight.Born > UnconfirmedSeconds).ToList())
        {
            stale.Flight.Mesh.QueueFree();
            _predicted.Remove(stale);
        }

        // Snapshot first: entries are removed inside the loop.
        foreach (var (id, f) in _flights.ToList())
        {
            double tick = f.OwnClock ? OwnTick() : RenderTick();
            // A flight is freed only here, once an end tick has arrived and its clock has reached
            // it.
            if (f.EndTick is uint stop && tick >= stop)
            {
                f.Mesh.QueueFree();
                _flights.Remove(id);
                continue;
            }

            Place(f, tick, delta);
        }

        // predicted own arrows still waiting on a confirmation ride the shooter's clock
        foreach (var (_, _, f) in _predicted)
            Place(f, OwnTick(), delta);
    }

    private Flight Draw(System.Numerics.Vector3 from, System.Numerics.Vector3 velocity, uint tick, bool ownClock)
    {
        var mesh = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.03f, 0.03f, 0.8f) },
            MaterialOverride = Grey,
            Visible = false, // until its tick
        };
        AddChild(mesh);
        return new Flight(mesh, from, velocity, tick, ownClock);
    }

    private sealed class Flight
    {
        public Flight(MeshInstance3D mesh, System.Numerics.Vector3 from, System.Numerics.Vector3 velocity, uint tick, bool ownClock)
        {
            Mesh = mesh; From = from; Velocity = velocity; Tick = tick; OwnClock = ownClock;
            Born = Time.GetTicksMsec() / 1000.0;
        }

        public MeshInstance3D Mesh;
        public System.Numerics.Vector3 From, Velocity;
        public uint Tick;
        public bool OwnClock;
        public uint? EndTick;
        public Vector3? EndPosition;
        public Vector3? Last;        // the point drawn last frame — kept to aim the wall ray from
        public bool Stopped;         // hit the wall; stays put where it came to rest

        // own arrows: what is left of the blend, and when the flight was drawn
        // (the UnconfirmedSeconds give-up point)
        public Vector3 Offset;
        public float BlendLeft;
        public double Born;
    }

    /// <summary>
    /// Where the arrow is at the given tick on its ballistic arc, as a Godot vector:
    /// the sim works in System.Numerics, the rendering in Godot.
    /// </summary>
    private static Vector3 ArcAt(Flight f, double tick)
    {
        // Ticks become seconds at 30 a second: 15 ticks is 0.5 s. Fractional ticks give movement
        // between ticks.
        var p = Ballistics.PositionAt(f.From, f.Velocity, Ballistics.ArrowGravity,
            (float)((tick - f.Tick) * TickClock.TickSeconds));
        return new Vector3(p.X, p.Y, p.Z);
    }

    private void Place(Flight f, double tick, double delta)
    {
        // drawn where it will be at this tick — ballistics on the tick clock
        // (30 ticks a second); hidden before its tick
        float dt = (float)((tick - f.Tick) * TickClock.TickSeconds);
        // A flight whose tick has not come yet on its clock stays hidden.
        f.Mesh.Visible = dt >= 0;
        if (!f.Mesh.Visible || f.Stopped) return; // hidden or come to rest: left where they are

        // an adopted own arrow carries the offset from where it was drawn before the
        // confirmation; it shrinks to nothing over BlendSeconds

        if (f.BlendLeft > 0) f.BlendLeft = Godot.Mathf.Max(0, f.BlendLeft - (float)delta);
        var velocity = new Vector3(f.Velocity.X,
            f.Velocity.Y - Ballistics.ArrowGravity * dt, f.Velocity.Z);
        // LookingAt needs an up vector not parallel to the direction; a near-vertical arrow uses
        // Right.
        var up = Math.Abs(velocity.Normalized().Y) > 0.99f ? Vector3.Right : Vector3.Up;
        var at = ArcAt(f, tick) + f.Offset * (f.BlendLeft / BlendSeconds);

        // where the server ended the flight is where it rests: past that point it is
        // not drawn
        if (f.EndPosition is Vector3 endSpot && (at - endSpot).Dot(velocity) > 0) at = endSpot;
        // an own arrow on the shooter's clock stops where its path since the last frame
        // crosses the world; display only
        if (f.OwnClock && f.Last is Vector3 last)
        {
            // The ray covers the path between last frame's point and this one, so a fast arrow
            // cannot pass a thin wall between frames. It needs one earlier frame to start from.
            var rest = GetWorld3D().DirectSpaceState.IntersectRay(
                PhysicsRayQueryParameters3D.Create(last, at, WorldLayer));
            // Once stopped, Place returns early on later frames, so this transform stays.
            if (rest != null && rest.Count > 0) { at = (Vector3)rest["position"]; f.Stopped = true; }
        }
        f.Last = at;
        f.Mesh.GlobalTransform = new Transform3D(Basis.LookingAt(velocity, up), at);
    }
}
