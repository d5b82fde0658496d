using System.Numerics;

namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// Melee cone. <see cref="Hits"/> is the server's call; <see cref="Reaches"/> is what a client may
/// predict (a default facing would otherwise cost a guaranteed resnap).
/// </summary>
public sealed record Blow(string Id, float Cooldown, float Range, int Damage, float ArcDeg, float Push)
    : AbilityDef(Id, Cooldown, Range, Damage)
{
    public const float MaxHeightDiff = 1.2f;

    public bool Reaches(Vector3 offset)
        => new Vector2(offset.X, offset.Z).Length() <= Range
        && MathF.Abs(offset.Y) <= MaxHeightDiff;

    public bool Hits(Vector3 offset, Vector2 facing)
    {
        // Facing never rescues a swing that is out of range or more than 1.2 above or below.
        if (!Reaches(offset))
            return false;

        var flat = new Vector2(offset.X, offset.Z);
        if (flat.LengthSquared() <= 1e-6f)
            return true; // almost on top of it: no bearing to judge, and Range has already passed

        // This is a cosine only if facing is unit length; the clamp keeps Acos away from NaN.
        float cos = Vector2.Dot(facing, flat) / flat.Length();
        return MathF.Acos(Math.Clamp(cos, -1f, 1f)) * 180f / MathF.PI <= ArcDeg / 2f;
    }
}
