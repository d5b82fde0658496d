using System;
using System.Linq;
using System.Numerics;

namespace TombsAndTravellers.Rules.Senses;

/// <summary>One sound event: a footstep, a blow, a landing. Loudness is the distance, in metres,
/// it carries through open ground.</summary>
public readonly record struct Noise(Vector3 Position, float Loudness, int SourceId);

/// <summary>An actor's place and way: the eye the line of sight runs from, the way he faces.</summary>
public readonly record struct Pose(Vector3 Eye, Vector3 Facing);

/// <summary>The senses as pure functions of the definitions and the world, so the cone, the dark
/// and the walls mean one thing everywhere.</summary>
public static class Perception
{
    /// <summary>The height, in metres, of an eye above the ground it stands on.</summary>
    public const float EyeHeight = 1.6f;

    /// <summary>A light level under this is dark to the senses.</summary>
    public const float MinLit = 0.2f;

    /// <summary>A light level in 0..1, clamped and quantised to a byte.</summary>
    public static byte LitByte(float lit) => (byte)MathF.Round(Math.Clamp(lit, 0f, 1f) * 255f);

    /// <summary>
    /// Both sides are compared as bytes, so the threshold is LitByte(0.2) = 51: a light of 0.198
    /// rounds to 50 and is dark, while 0.199 rounds to 51 and is not.
    /// </summary>
    public static bool InDark(byte lit) => lit < LitByte(MinLit);

    /// <summary>The eye point of a target, a little above its given centre.</summary>
    public static Vector3 EyeAt(Vector3 centre) => centre + Vector3.UnitY * (EyeHeight - Sim.Defs.CentreHeight);

    /// <summary>A viewer's line of sight to a target in the world: within his sight range (and his
    /// darkvision's reach in the dark), within his view cone, and unblocked through stone. A cone of
    /// 360 degrees or more skips the direction test.</summary>
    public static bool Sees(Sim.CreatureDef viewer, Pose from, Vector3 target, float targetLit, IRaycaster ray)
    {
        var distance = Vector3.Distance(from.Eye, target);
        if (distance > viewer.SightRange)
            return false;
        // Darkness can only shorten sight, because the sight range check runs first. A darkvision
        // range beyond the sight range changes nothing.
        if (InDark(LitByte(targetLit)) && distance > viewer.DarkvisionRange)
            return false;
        if (viewer.ViewConeDeg < 360f && !InCone(from, target, viewer.ViewConeDeg))
            return false;
        // Seen if the ray to the target's eye height or the ray to the target itself is clear.
        return ray.Clear(from.Eye, EyeAt(target)) || ray.Clear(from.Eye, target);
    }

    /// <summary>Whether the target lies within the viewer's horizontal view cone of the given full
    /// angle; heights are ignored.</summary>
    private static bool InCone(Pose from, Vector3 target, float coneDeg)
    {
        var facing = new Vector3(from.Facing.X, 0, from.Facing.Z);
        var toTarget = new Vector3(target.X - from.Eye.X, 0, target.Z - from.Eye.Z);
        // A zero-length vector would make Normalize return NaN, so such cases count as inside the
        // cone.
        if (facing.LengthSquared() < 1e-6f || toTarget.LengthSquared() < 1e-6f)
            return true;                                                    // no facing, or the one beside him
        var cos = Vector3.Dot(Vector3.Normalize(facing), Vector3.Normalize(toTarget));
        // The cone angle is the full angle, so it is halved. A 90-degree cone gives cos 45° ≈
        // 0.707, and a target exactly on the edge counts as seen.
        return cos >= MathF.Cos(coneDeg * 0.5f * MathF.PI / 180f);          // inside the cone's edge
    }
}

/// <summary>The hearing law: whether a listener hears a noise.</summary>
public static class SoundModel
{
    /// <summary>The distance, in metres, each kind of noise carries - the sound's loudness.</summary>
    public const float WalkStep = 6f;

    public const float QuietStep = 1.5f;
    public const float Blow = 10f;
    public const float Landing = 8f;

    /// <summary>An arrow striking stone.</summary>
    public const float ArrowImpact = 5f;

    /// <summary>The seconds between footsteps.</summary>
    public const float FootstepSeconds = 0.5f;

    /// <summary>Whether the listener hears the noise: within its carry (loudness times the hearing
    /// factor), with each wall crossed between the two halving that carry.</summary>
    public static bool Heard(Noise noise, Vector3 listener, float hearingFactor, IRaycaster ray)
    {
        var carry = noise.Loudness * hearingFactor;
        var distance = Vector3.Distance(noise.Position, listener);
        // This check is enough on its own when the noise is out of carry even through open ground,
        // and it avoids the raycast.
        if (distance > carry)
            return false;
        var walls = ray.WallsCrossed(noise.Position, listener);
        // For example, with loudness 6, factor 1 and two walls, the noise is heard only within 1.5
        // m.
        return distance <= carry * MathF.Pow(0.5f, walls);
    }
}
