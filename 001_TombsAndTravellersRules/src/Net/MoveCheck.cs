namespace TombsAndTravellers.Rules.Net;

using System.Numerics;
using Sim;

/// <summary>Whether a client's own account of its movement may stand.</summary>
public abstract record MoveVerdict
{
    /// <summary>The account stands.</summary>
    public sealed record Accept : MoveVerdict;

    /// <param name="Why">What it claimed, for the log.</param>
    /// <summary>The account may not stand.</summary>
    public sealed record Refuse(string Why) : MoveVerdict;
}

/// <summary>
/// The host's only standing over movement in a networked descent. The server does not compute a player's
/// motion — that would mean shipping the world collider, two physics worlds, and a tick schedule — so it
/// checks the client's reported displacement against the rules' own speed instead. A speedhack outruns it;
/// everything short of that is the client's word.
/// </summary>
public static class MoveCheck
{
    /// <summary>What an honest client is allowed over what its numbers say. Covers honest drift.</summary>
    public const float Tolerance = 1.25f;

    /// <summary>Metres of slack, for one message.</summary>
    public const float SlackMetres = 0.3f;

    /// <summary>The longest gap, in ticks, one message is judged over.</summary>
    public const int MaxGapTicks = 10;

    /// <summary>
    /// A client's word against the speed its character may travel at. The gap is read from the two
    /// messages' ticks, at least one and at most <see cref="MaxGapTicks"/>; an impulse since the last
    /// message raises the ceilings by what it bought.
    /// </summary>
    /// <param name="knockAllowance">Extra metres/second the server accounts to this player since <paramref name="last"/>.</param>
    public static MoveVerdict Judge(HeroMove last, HeroMove next, CreatureDef def, float knockAllowance)
    {
        // Ticks are taken as 30 per second. A repeated or backwards tick counts as one tick, and a
        // gap over ten counts as ten.
        float seconds = Math.Clamp((int)(next.Tick - last.Tick), 1, MaxGapTicks) * (1f / 30f);
        // The ceilings take whichever the character could reach by walking or by leaping.
        float horizontalCeiling = Math.Max(def.WalkSpeed, JumpRules.MaxLeapSpeed(def.JumpReach)) + knockAllowance;
        float risingCeiling = Math.Max(def.WalkSpeed * 0.5f, JumpRules.MaxRiseSpeed(def.JumpReach)) + 0.4f * knockAllowance;

        Vector3 d = next.Position - last.Position;
        // Summing the components lets a single test reject NaN, an infinity, or values large
        // enough to overflow the sum.
        if (!float.IsFinite(d.X + d.Y + d.Z))
            return new MoveVerdict.Refuse("not a position");

        // Y is vertical, so only X and Z count here.
        float horizontal = new Vector2(d.X, d.Z).Length();
        // Walking at 5 m/s over 3 ticks allows 5 × 0.1 × 1.25 + 0.3 = 0.925 m.
        if (horizontal > (horizontalCeiling * seconds) * Tolerance + SlackMetres)
            return new MoveVerdict.Refuse("too fast");
        // Only upward motion is limited. Falling any distance passes.
        if (d.Y > risingCeiling * seconds * Tolerance + SlackMetres)
            return new MoveVerdict.Refuse("rising too fast");
        return new MoveVerdict.Accept();
    }
}
