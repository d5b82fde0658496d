using System.Numerics;

namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// Where an arrow goes — the one place both ends read it from.
/// <para>
/// Both ends compute the same curve from (position, aim, tick), so the client shows the arrow as
/// travelling rather than waiting to be hit.
/// </para>
/// </summary>
public static class Ballistics
{
    /// <summary>
    /// The 400 in ArrowGravity is this speed squared; change them together or the 45° arc stops
    /// landing at the bow's reach.
    /// </summary>
    public const float ArrowSpeed = 20f;

    /// Chosen so that the farthest-reaching arc (45°) at ArrowSpeed lands exactly at the bow's reach:
    /// that distance is the speed squared over g.
    public static readonly float ArrowGravity = 400f / Abilities.Shoot.Range;

    /// By chest height — about where a body is centred, and where you mean it.
    public const float MuzzleAboveCentre = 0.35f;
    public const float FanSpacingDeg = 10f;

    /// <summary>So aiming at the feet still climbs the arrow to chest height.</summary>
    public const float ChestOverFeet = 1.3f;

    /// <summary>
    /// Horizontal aim offsets past this are shortened to it, keeping their direction.
    /// </summary>
    const float MaxAimOffset = 1000f;

    /// <summary>
    /// The launch that lands on <paramref name="to"/>, however far away and whatever the height.
    /// Within reach there are two arcs through that point — the high one a lob comes down, and the
    /// low one, which is the one the caller is given.
    /// Null when the point is out of reach at this speed.
    /// </summary>
    public static Vector3? LaunchVelocity(Vector3 from, Vector3 to, float speed, float g)
    {
        var flat = new Vector2(to.X - from.X, to.Z - from.Z);
        float d = flat.Length();
        float v2 = speed * speed;

        // This is v⁴ − g(g·d² + 2·h·v²). With g·d = v² and no height change it is zero, leaving
        // one 45° arc exactly at reach.
        float discriminant = v2 * v2 - g * (g * d * d + 2 * (to.Y - from.Y) * v2);
        if (discriminant < 0)
            return null;

        // The minus root picks the low arc. At d = 0 with a height difference, Atan2 gives ±90°,
        // so the arrow goes straight up or down.
        return Along(flat, MathF.Atan2(v2 - MathF.Sqrt(discriminant), g * d), speed);
    }

    /// <summary>
    /// The arc through <paramref name="to"/> when it can be reached; otherwise a 45° launch toward
    /// it, the arc that carries farthest.
    /// </summary>
    public static Vector3 Launch(Vector3 from, Vector3 to, float speed, float g)
        => LaunchVelocity(from, to, speed, g)
        ?? Along(new Vector2(to.X - from.X, to.Z - from.Z), MathF.PI / 4, speed);

    /// Where an arrow is after <paramref name="seconds"/>. Everything that aims or collides with
    /// it agrees on this much, by calling it rather than by coincidence.
    public static Vector3 PositionAt(Vector3 from, Vector3 velocity, float g, float seconds)
        => from + velocity * seconds + new Vector3(0f, -g * seconds * seconds / 2f, 0f);

    /// Above the centre, because a body's centre is its torso.
    public static Vector3 Muzzle(Vector3 centre) => centre + new Vector3(0f, MuzzleAboveCentre, 0f);

    /// Spreads the arrows FanSpacingDeg apart around the horizontal aim direction, each launched
    /// from the muzzle toward chest height above the aim.
    public static Vector3[] Fan(int arrows, Vector3 centre, Vector3 aim)
    {
        // A non-finite aim fires nothing: a NaN here would spread through every later PositionAt.
        if (!float.IsFinite(aim.X + aim.Y + aim.Z))
            return Array.Empty<Vector3>();

        var offset = new Vector2(aim.X - centre.X, aim.Z - centre.Z);
        float distance = offset.Length();
        if (distance > MaxAimOffset)
            offset *= MaxAimOffset / distance;

        // A finite aim can still overflow the offset to ±Infinity, which the clamp above turns into NaN.
        if (!float.IsFinite(offset.X + offset.Y))
            return Array.Empty<Vector3>();

        // Every arrow starts here, 0.35 above centre, whatever the aim.
        var target = Muzzle(centre);

        // Zero arrows gives an empty array, and a negative count makes Enumerable.Range throw.
        return Enumerable.Range(0, arrows).Select(i =>
        {
            // The fan is centred on the aim: 3 arrows give −10°, 0° and +10°, and 2 arrows give
            // −5° and +5°.
            float angle = (i - (arrows - 1) / 2f) * FanSpacingDeg * MathF.PI / 180f;
            // This is a pure rotation, so every arrow keeps the aim's horizontal distance.
            var rotated = new Vector2(
                offset.X * MathF.Cos(angle) - offset.Y * MathF.Sin(angle),
                offset.X * MathF.Sin(angle) + offset.Y * MathF.Cos(angle));

            return Launch(target, new Vector3(centre.X + rotated.X, aim.Y + ChestOverFeet, centre.Z + rotated.Y),
                ArrowSpeed, ArrowGravity);
        }).ToArray();
    }

    static Vector3 Along(Vector2 flat, float elevation, float speed)
    {
        // With no horizontal offset it falls back to −Z rather than normalising to NaN.
        var d = flat.LengthSquared() > 1e-8f ? Vector2.Normalize(flat) : -Vector2.UnitY;
        return new Vector3(d.X * speed * MathF.Cos(elevation), speed * MathF.Sin(elevation),
            d.Y * speed * MathF.Cos(elevation));
    }
}
