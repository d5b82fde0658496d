using System.Numerics;

namespace TombsAndTravellers.Rules.Ai;

/// How close allies may stand, and how real that is under crowding.
///
/// They separate not by deciding a spot to stand on but by being pushed: two ideas
/// over the same target chose between squatting in it and shadowing directly behind
/// it, and neither is what a crowded fight wants — and a shove composes with walking
/// while the other could only win by arriving. The cost is that the body has no
/// notion of where it means to be, so a crowd in a corridor has nowhere else to go.
public static class Separation
{
    /// <summary>
    /// Beyond this distance an ally gives no shove at all.
    /// </summary>
    public const float Radius = 1.2f;

    /// A shove may not outweigh walking, however many allies press at once, or a body
    /// caught between them would stop rather than pass.
    public const float MaxPush = 0.5f;

    /// The flat shove an ally gives, pointing away from it and fading to nothing at
    /// the radius — never at the ally's own feet.
    public static Vector2 PushFrom(Vector2 self, Vector2 ally)
    {
        var d = self - ally;
        var dist = d.Length();
        // Example: an ally 0.6 away gives a shove of length 1 - 0.6/1.2 = 0.5. Two creatures on
        // almost the same spot give none, because there is no direction to divide out.
        return dist >= Radius || dist < 0.0001f ? Vector2.Zero : d / dist * (1f - dist / Radius);
    }

    /// Bounds the shove, then adds what forward speed remains — so heading another way
    /// costs the shove, never the arrival.
    public static Vector2 Combine(Vector2 push, Vector2 pathMove)
    {
        push = Limit(push, MaxPush);
        // The shove takes its share of the unit budget first. A 0.5 shove leaves at most 0.5 for
        // the path, so the sum never exceeds 1.
        return push + Limit(pathMove, 1f - push.Length());
    }

    static Vector2 Limit(Vector2 v, float max)
    {
        var l = v.Length();
        return l > max ? v / l * max : v;
    }

    /// A shove may spread a crowd sideways or let it gather, never walk it off its own
    /// goal: whatever component of the push points away from the goal is cut away.
    public static Vector2 WithoutAway(Vector2 push, Vector2 toTarget)
    {
        // A target at the creature's own position has no direction to normalize, so the push
        // passes through unchanged.
        if (toTarget.LengthSquared() < 0.00000001f) return push;
        var toward = Vector2.Normalize(toTarget);
        var away = -Vector2.Dot(push, toward);
        // A positive value means the push points partly away from the goal, and adding it back
        // cancels just that part. Example: push (-1, 1) toward (1, 0) becomes (0, 1).
        return away > 0 ? push + toward * away : push;
    }
}
