using System.Numerics;

namespace TombsAndTravellers.Rules.Sim;

/// <summary>What <see cref="JumpRules.Check"/> decided, and the reason if it said no.</summary>
public readonly record struct JumpCheck(bool Ok, string? Why);

/// <summary>
/// One jump: a horizontal speed to hold for the <see cref="Seconds"/> the leap lasts, and an
/// upward speed at take-off.
/// </summary>
public readonly record struct Leap(Vector2 Horizontal, float Up, float Seconds);

public static class JumpRules
{
    /// <summary>The fraction of the reach the jump can climb.</summary>
    public const float UpFraction = 0.4f;

    /// <summary>Seconds before a creature that has jumped may jump again.</summary>
    public const float CooldownSeconds = 1f;

    /// <summary>
    /// The apex of a jump over a higher end: this far above it — the toe has to clear the
    /// obstacle's top, not only its height.
    /// </summary>
    public const float ApexAboveHigherEnd = 0.6f;

    /// <summary>
    /// Metres per second squared, downward.
    /// </summary>
    public const float Gravity = 9.8f;

    /// <summary>
    /// The multiplier on walk speed while climbing.
    /// </summary>
    public const float ClimbSpeedFactor = 0.5f;

    /// <summary>
    /// The height a knocked body is popped into the air.
    /// </summary>
    public const float KnockPop = 0.4f;

    /// <summary>
    /// The landing keeps this fraction of a knock's sideways speed.
    /// </summary>
    public const float KnockFriction = 0.85f;

    /// <summary>
    /// The horizontal speed of a level jump across the full reach.
    /// </summary>
    public static float MaxLeapSpeed(float reach) =>
        Launch(Vector3.Zero, new Vector3(reach, 0f, 0f), Gravity, 1f / 30f).Horizontal.Length();

    /// <summary>
    /// The upward speed of a jump across the full reach to the highest point it may climb to.
    /// </summary>
    public static float MaxRiseSpeed(float reach) =>
        Launch(Vector3.Zero, new Vector3(reach, reach * UpFraction, 0f), Gravity, 1f / 30f).Up;

    /// <summary>
    /// Whether a jump straight to <paramref name="to"/> is possible: a position, standable
    /// ground to land on, within the horizontal reach, and no HIGHER up than the clearance.
    /// </summary>
    public static JumpCheck Check(Vector3 from, Vector3 to, float reach, bool standable)
    {
        // Summing finds any NaN or infinity in one test. Finite values large enough to overflow
        // the sum also fail.
        if (!float.IsFinite(from.X + from.Y + from.Z + to.X + to.Y + to.Z + reach)) return new(false, "not a position");
        if (!standable) return new(false, "no ground to land on");
        // The run counts horizontal distance only, and height is tested separately below.
        var run = new Vector2(to.X - from.X, to.Z - from.Z).Length();
        if (run > reach) return new(false, "too far");
        // Only a climb is capped, at reach × 0.4 (4 m for reach 10), so a drop of any depth
        // passes.
        if (to.Y - from.Y > reach * UpFraction) return new(false, "too high");
        return new(true, null);
    }

    /// <summary>
    /// How to launch from <paramref name="from"/> to <paramref name="to"/>: the peak is
    /// <see cref="ApexAboveHigherEnd"/> above the HIGHER of the two ends, so the toe clears an
    /// obstacle rather than scraping it; the horizontal speed is what carries the run in that flight.
    /// </summary>
    public static Leap Launch(Vector3 from, Vector3 to, float g, float tickSeconds)
    {
        var rise = to.Y - from.Y;
        // The apex sits 0.6 m above the higher end, so a level jump peaks at 0.6 m and up =
        // √(2·9.8·0.6) ≈ 3.43 m/s. g must be positive.
        var apex = MathF.Max(rise, 0f) + ApexAboveHigherEnd;
        var up = MathF.Sqrt(2f * g * apex);
        // This adds the rise time to the fall time from the apex to the landing. Since apex − rise
        // is at least 0.6, the root stays real. A level jump takes 0.35 + 0.35 ≈ 0.70 s.
        var seconds = up / g + MathF.Sqrt(2f * (apex - rise) / g);
        var horizontal = new Vector2(to.X - from.X, to.Z - from.Z) / seconds;
        // The upward speed carries half a tick of gravity on top of the take-off speed.
        return new(horizontal, up + g * tickSeconds / 2f, seconds);
    }
}
