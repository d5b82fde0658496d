namespace TombsAndTravellers.Rules.Net;

/// <summary>Glides between snapshot ticks so remote players move
/// smoothly; <see cref="Tick"/> runs a few ticks *behind* the
/// newest snapshot (the interpolation delay — three ticks).</summary>
public sealed class RenderClock
{
    public const double Behind = 3;

    public double Tick { get; private set; }

    // A snapshot this many ticks early is badly reordered or a
    // long freeze — jump, don't glide.
    private const double SnapAbove = 4;
    // Proportional pull toward the ideal point, capped at 20%
    // either way so the gait doesn't visibly stutter.
    private const double Gain = 0.1, MaxAdjust = 0.2;
    private bool _started;

    public void Advance(double dtSeconds, double newestSnapshotTick)
    {
        // With newest 100 and Tick 96.5, error is 0.5, so Tick moves 1.05 ticks per 1/30 s.
        var error = newestSnapshotTick - Behind - Tick;
        // The first call, or an error beyond four ticks, jumps straight to the target without
        // gliding.
        if (!_started || Math.Abs(error) > SnapAbove) { Tick = newestSnapshotTick - Behind; _started = true; }
        else Tick += dtSeconds / TickClock.TickSeconds * (1 + Math.Clamp(error * Gain, -MaxAdjust, MaxAdjust));
    }
}
