using System;
using Godot;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;
using TombsAndTravellers.World;

namespace TombsAndTravellers.Creatures;

/// <summary>
/// Drives a Creature from sim input, once per sim tick: walking, ladders, knockback, leaps, falls and footsteps. A followed body
/// takes recorded moves instead of simulating.
/// </summary>
public sealed class Controller
{
    /// <summary>The fixed sim tick.</summary>
    public const float TickDelta = 1f / 30f;

    /// <summary>9.8 m/s², for falls and leaps.</summary>
    public const float Gravity = 9.8f;

    /// <summary>Going up a ladder moves at half speed.</summary>
    private const float ClimbSpeedFactor = 0.5f;

    /// <summary>Knockback decays on the ground each tick.</summary>
    private const float KnockFriction = 0.85f;    // per sim tick
    private const float KnockLockSpeed = 0.5f;    // m/s — below this, knock ends

    /// <summary>A shove lifts the body a little, scaled with its speed.</summary>
    private const float KnockPop = 0.4f;

    /// <summary>A followed body walking slower than this makes no footsteps.</summary>
    private const float MinWalkSpeed = 0.1f;

    /// <summary>A fall at least this high reports <see cref="Landed"/>.</summary>
    private const float MinLandingDrop = 0.5f;

    /// <summary>The world's collision layer, for the landing probe.</summary>
    private const uint WorldLayer = 1u;

    /// <summary>Half-length of the landing probe through a jump target.</summary>
    private const float GroundProbe = 0.5f;

    public const float FloorSnapLength = 0.3f;

    /// <summary>A floor counts as ground up to 45°, and a jump lands only on such a floor.</summary>
    public static readonly float FloorMaxAngle = Mathf.DegToRad(45f);
    /// <summary>
    /// cos 45° is about 0.707, so a floor hit whose normal Y is below that is too steep to land on.
    /// </summary>
    private static readonly float MinFloorNormalY = Mathf.Cos(FloorMaxAngle);

    private readonly Creature _body;
    private float _stepClock;   // seconds walked since the last footstep
    private bool _airborne;
    private float _peakY;
    private uint _lastFollowTick;
    /// <summary>
    /// Far enough in the past that the one-second wait never blocks the first jump, even at tick 0.
    /// </summary>
    private long _lastJumpTick = -1000L;

    public Controller(Creature body)
    {
        _body = body;
        body.FloorMaxAngle = FloorMaxAngle;
        body.FloorSnapLength = FloorSnapLength;
    }

    /// <summary>Push-back as body state: decays on the ground and ends below <see cref="KnockLockSpeed"/>.</summary>
    public Vector2 Knock { get; private set; }

    /// <summary>This tick's footstep loudness, null on a silent tick.</summary>
    public float? Footstep { get; private set; }

    /// <summary>This tick ended a fall of at least <see cref="MinLandingDrop"/>.</summary>
    public bool Landed { get; private set; }

    public void Knockback(Vector2 velocity)
    {
        Leaping = false;                                         // a jump never survives a shove
        Knock = velocity;
        // Vertical speed is kept and raised: a 5 m/s shove adds 2 m/s upward.
        _body.Velocity = new Vector3(velocity.X, _body.Velocity.Y + KnockPop * velocity.Length(), velocity.Y);
    }

    /// <summary>The lit lantern, toggled by the torch button.</summary>
    public bool TorchLit { get; private set; }

    /// <summary>On a ladder: walk input climbs along it at half speed, gravity suspended.</summary>
    public bool Climbing { get; private set; }

    /// <summary>A jump in progress, until the body stands again.</summary>
    public bool Leaping { get; private set; }

    /// <summary>Probes for a floor through the jump target and checks the jump against the rules; returns the landing point (the floor
    /// hit, or the target itself).</summary>
    public static (JumpCheck, Vector3) PlanJump(PhysicsDirectSpaceState3D space, Vector3 feet, float reach, Vector3 target)
    {
        var probe = Vector3.Up * GroundProbe;
        // A non-finite target is never ray-cast, and it goes to the rules as a target with no
        // floor.
        var hit = float.IsFinite(target.X + target.Y + target.Z)
            ? space.IntersectRay(PhysicsRayQueryParameters3D.Create(target + probe, target - probe, WorldLayer))
            : new Godot.Collections.Dictionary();
        // Another creature's collider never counts as a floor to land on.
        var onFloor = hit.Count > 0 && hit["normal"].AsVector3().Y >= MinFloorNormalY
            && hit["collider"].AsGodotObject() is not Creature;
        var landing = onFloor ? hit["position"].AsVector3() : target;
        return (JumpRules.Check(new System.Numerics.Vector3(feet.X, feet.Y, feet.Z),
            new System.Numerics.Vector3(landing.X, landing.Y, landing.Z), reach, onFloor), landing);
    }

    public void Reset(Vector3 position, Vector3 velocity, float yaw, Vector2 knock, bool leaping, bool torchLit)
    {
        _body.Position = position;
        _body.Velocity = velocity;
        _body.Rotation = new Vector3(0f, yaw, 0f);
        Knock = knock;
        Leaping = leaping;
        TorchLit = torchLit;
        Climbing = false;
        // Marked airborne with the peak at the reset height, so the next grounded tick measures
        // any fall from there, not from an older peak.
        _airborne = true;
        _peakY = position.Y;
    }

    /// <summary>The body takes a recorded move verbatim instead of simulating; falls and footsteps are still tracked from it.</summary>
    public void Follow(HeroMove m)
    {
        var knock = new Vector2(m.Knock.X, m.Knock.Y);
        _body.Position = new Vector3(m.Position.X, m.Position.Y, m.Position.Z);
        _body.Velocity = new Vector3(m.Velocity.X, m.Velocity.Y, m.Velocity.Z);
        _body.Rotation = new Vector3(0f, m.Yaw, 0f);
        Knock = knock;
        Leaping = (m.Flags & MoveFlags.Leaping) != 0;
        TorchLit = (m.Flags & MoveFlags.TorchLit) != 0;
        Footstep = null;
        Landed = false;
        var grounded = (m.Flags & MoveFlags.Grounded) != 0;
        Climbing = (m.Flags & MoveFlags.Climbing) != 0;
        // Resetting the peak on every climbing tick keeps a climb down from counting as a fall.
        if (Climbing) { _airborne = true; _peakY = m.Position.Y; }  // climb ticks never fall
        else if (_airborne) _peakY = Mathf.Max(_peakY, m.Position.Y);
        TrackFall(grounded);
        // The knock share is taken off, so being shoved along the ground makes no footsteps.
        var walked = new Vector2(m.Velocity.X, m.Velocity.Z) - knock;
        // Counts ticks since the last followed move, from 1 to 10. A 3-tick gap adds 0.1 s to the
        // step clock, and a long gap adds at most a third of a second.
        var ticks = _lastFollowTick == 0 ? 1 : Math.Clamp((int)(m.Tick - _lastFollowTick), 1, 10);
        _lastFollowTick = m.Tick;
        TrackFootsteps(grounded && !Leaping && walked.Length() > MinWalkSpeed, (m.Flags & MoveFlags.Quiet) != 0, ticks);
    }

    /// <summary>One fixed sim tick, integrated from <paramref name="cmd"/>.</summary>
    public void Step(InputCommand cmd)
    {
        if (!Engine.IsInPhysicsFrame())
            throw new InvalidOperationException("Controller.Step must run in a physics frame (MoveAndSlide takes its delta from the frame kind).");

        if (_body.Dead)
        {
            // A dead body takes no input, and its lantern goes out.
            cmd = InputCommand.Idle(cmd.Tick);
            TorchLit = false;
        }
        else if (cmd.Buttons.HasFlag(Buttons.Torch))
            TorchLit = !TorchLit;

        // Both are per-tick reports and start each tick unset.
        Footstep = null;
        Landed = false;

        var input = ClampedMove(cmd.Move);
        var leapt = cmd.JumpTarget is { } jumpTarget && TryLeap(cmd.Tick, new Vector3(jumpTarget.X, jumpTarget.Y, jumpTarget.Z));
        // && binds first, so a leap, or an unspent knock while not standing, takes away walk input
        // this tick.
        var knocked = leapt || Knock != Vector2.Zero && !IsStanding();
        if (knocked) input = Vector2.Zero;

        var quiet = cmd.Buttons.HasFlag(Buttons.Quiet);
        var speed = quiet ? _body.Def.QuietSpeed : _body.Def.WalkSpeed;
        var newVelocity = _body.Velocity;
        // Neither a leaping body nor a dead one grabs a ladder.
        var ladder = Leaping || _body.Dead ? null : GrabbedLadder(speed);
        Climbing = ladder != null;
        if (ladder != null)
        {
            // Walk input becomes progress along the ladder; backing off it while not standing lets go.
            var up = input.Dot(ladder.TowardWall);
            // At WalkSpeed 4, full input climbs at 2 m/s. Vertical speed here replaces gravity
            // rather than adding to it.
            newVelocity.Y = Mathf.Clamp(up, -1f, 1f) * speed * ClimbSpeedFactor;
            if (up < 0f && !IsStanding()) input -= ladder.TowardWall * up;
        }
        else newVelocity.Y -= Gravity * TickDelta;
        // Knock rides on top of walk speed.
        newVelocity.X = input.X * speed + Knock.X;
        newVelocity.Z = input.Y * speed + Knock.Y;
        _body.Velocity = newVelocity;

        // Sampled before the move, so the height this move reaches is sampled on the next tick.
        if (_airborne) _peakY = Mathf.Max(_peakY, _body.Position.Y);

        _body.MoveAndSlide();
        if (ladder != null)
        {
            // Climb speed is not carried into the next tick, and the peak follows the body so
            // stepping off a ladder is not a fall.
            var climbed = _body.Velocity;
            climbed.Y = 0f;
            _body.Velocity = climbed;
            _airborne = true;                                            // climb ticks never fall
            _peakY = _body.Position.Y;
        }

        var grounded = _body.IsOnFloor();
        // While knocked, the knock follows the post-slide velocity, so a wall that stopped the
        // body also stops the knock.
        if (knocked) Knock = new Vector2(_body.Velocity.X, _body.Velocity.Z);
        else if (grounded) Knock *= KnockFriction;
        if (Knock.Length() < KnockLockSpeed) Knock = Vector2.Zero;
        // The leap's horizontal speed was carried in Knock, so touching ground ends both.
        if (grounded && Leaping)
        {
            Leaping = false;
            Knock = Vector2.Zero;
        }

        TrackFall(grounded);
        TrackFootsteps(grounded && !knocked && ladder == null && input != Vector2.Zero, quiet, 1);
        FaceAim(cmd.Aim);
    }

    /// <summary>
    /// Stopping resets the clock, so a walk's first step comes after 0.5 s (15 ticks). Loudness is
    /// 6, or 1.5 when quiet.
    /// </summary>
    private void TrackFootsteps(bool walking, bool quiet, int ticks = 1)
    {
        if (!walking)
        {
            _stepClock = 0f;
            return;
        }
        _stepClock += TickDelta * ticks;
        if (_stepClock < SoundModel.FootstepSeconds) return;
        _stepClock -= SoundModel.FootstepSeconds;
        Footstep = quiet ? SoundModel.QuietStep : SoundModel.WalkStep;
    }

    private static Vector2 ClampedMove(System.Numerics.Vector2 input)
    {
        // Non-finite parts become 0 and the length is capped at 1, so input never adds more than
        // full speed.
        var move = new Vector2(float.IsFinite(input.X) ? input.X : 0f, float.IsFinite(input.Y) ? input.Y : 0f);
        return move.LengthSquared() > 1f ? move.Normalized() : move;
    }

    private void TrackFall(bool grounded)
    {
        if (!grounded && !_airborne)
        {
            _airborne = true;
            _peakY = _body.Position.Y;
            return;
        }
        if (grounded && _airborne)
        {
            _airborne = false;
            var drop = _peakY - _body.Position.Y;
            // A dead body still takes fall damage but reports no landing. Damage is asked for on
            // every landing, whatever the drop.
            Landed = !_body.Dead && drop >= MinLandingDrop;
            _body.Damage(FallRules.Damage(drop));
        }
    }

    private void FaceAim(System.Numerics.Vector3 aim)
    {
        var toAim = new Vector3(aim.X - _body.Position.X, 0f, aim.Z - _body.Position.Z);
        // A non-finite aim, or one within 1 mm of the body, leaves the heading unchanged.
        if (float.IsFinite(toAim.X) && float.IsFinite(toAim.Z) && toAim.LengthSquared() > 1e-06f)
            _body.Rotation = new Vector3(0f, Mathf.Atan2(-toAim.X, -toAim.Z), 0f);
    }

    /// <summary>Alive, not already leaping, standing, and a second past the last jump.</summary>
    public bool CanLeap(uint tick) =>
        !_body.Dead && !Leaping && tick - _lastJumpTick >= JumpRules.CooldownSeconds / TickDelta && IsStanding();

    private bool TryLeap(uint tick, Vector3 target)
    {
        if (!CanLeap(tick)) return false;
        // Feet sit 0.95 below the body origin, the same offset Brain uses.
        var feet = _body.Position - Vector3.Up * Defs.CentreHeight;
        var (check, landing) = PlanJump(_body.GetWorld3D().DirectSpaceState, feet, _body.Def.JumpReach, target);
        if (!check.Ok) return false;
        var leap = JumpRules.Launch(new System.Numerics.Vector3(feet.X, feet.Y, feet.Z),
            new System.Numerics.Vector3(landing.X, landing.Y, landing.Z), Gravity, TickDelta);
        // Horizontal leap speed is stored as Knock so it persists while input is zeroed until
        // landing. Friction applies only on the ground.
        Knock = new Vector2(leap.Horizontal.X, leap.Horizontal.Y);
        var velocity = _body.Velocity;
        velocity.Y = leap.Up;
        _body.Velocity = velocity;
        Leaping = true;
        _lastJumpTick = tick;
        return true;
    }

    /// <summary>The ladder here, if the body faces its wall and is not dropping faster than half of <paramref name="speed"/>.</summary>
    private Ladder GrabbedLadder(float speed)
    {
        var ladder = Ladder.At(_body.GlobalPosition);
        if (ladder == null) return null;
        var back = _body.GlobalTransform.Basis.Z;
        // The body must face the wall and not be falling faster than half its speed. At speed 4, a
        // drop faster than 2 m/s cannot grab.
        if (!(new Vector2(-back.X, -back.Z).Dot(ladder.TowardWall) > 0f) || !(_body.Velocity.Y > -0.5f * speed)) return null;
        return ladder;
    }

    /// <summary>
    /// Standing means a 5 cm move straight down would collide.
    /// </summary>
    private bool IsStanding() => _body.TestMove(_body.GlobalTransform, Vector3.Down * 0.05f);
}
