namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// The client's game clock. <see cref="Tick"/> is the whole number the simulation runs on;
/// <see cref="Exact"/> is the fractional value, which render interpolation needs. The server's
/// reported slack, smoothed, trims how far each advance moves the clock.
/// </summary>
public sealed class TickClock
{
	public const double TickSeconds = 1.0 / 30.0;

	/// <summary>Snapshots wanted buffered ahead of the interpolation point.</summary>
	public const double TargetSlack = 1.0;

	private const double Gain = 0.03;
	private const double MaxAdjust = 0.5;
	private const double Smoothing = 0.2;

	private double _tick;
	private double? _slack;

	public bool Started { get; private set; }

	public uint Tick => (uint)_tick;
	public double Exact => _tick;

	/// <summary>First snapshot received. The host numbers before the client exists, so the
	/// join anchors on what the server is simulating now.</summary>
	public void Start(uint welcomeTick, double rttSeconds)
	{
		// Example: welcome tick 100 with 0.1 s round trip gives 100 + 3 + 1 = 104.
		_tick = welcomeTick + rttSeconds / TickSeconds + 1.0;
		Started = true;
	}

	/// <summary>
	/// Exponential smoothing that takes the first report as is. A smoothed 1 and a report of 6 give
	/// 2.
	/// </summary>
	public void OnSnapshot(sbyte slack) => _slack = _slack is { } s ? s + Smoothing * (slack - s) : slack;

	/// <summary>
	/// Slack 3 gives 1 - 0.06 = 0.94 per advance. The step stays within 0.5 to 1.5, and is exactly
	/// 1 before any report.
	/// </summary>
	public void Advance() => _tick += 1.0 - Math.Clamp(((_slack ?? TargetSlack) - TargetSlack) * Gain, -MaxAdjust, MaxAdjust);
}
