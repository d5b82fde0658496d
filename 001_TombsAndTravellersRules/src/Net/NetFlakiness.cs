using System.Globalization;

namespace TombsAndTravellers.Rules.Net;

public sealed class NetSim(int lagMs, int jitterMs, double loss, int seed)
{
    private readonly Random _rng = new(seed);
    private readonly List<(double At, long Order, byte[] Packet)> _queue = [];
    private long _seq;
    private double _lastReliableDue;

    /// <summary>Reliable packets (the join handshake) are never
    /// lost or jittered and land in send order; only the per-tick
    /// updates get the full abuse.</summary>
    public void Send(byte[] packet, double nowMs, bool reliable = false)
    {
        if (!reliable && loss > 0 && _rng.NextDouble() < loss) return;
        var jitter = jitterMs > 0 ? _rng.NextDouble() * 2.0 * jitterMs - jitterMs : 0.0;
        var at = nowMs + Math.Max(0.0, lagMs + jitter);
        if (reliable) at = _lastReliableDue = Math.Max(at, _lastReliableDue);
        _queue.Add((at, _seq++, packet));
    }

    /// <summary>Everything due by <paramref name="nowMs"/>, in
    /// arrival-time order (ties in send order) — due, not sent.</summary>
    public IEnumerable<byte[]> Due(double nowMs)
    {
        var due = _queue.Where(e => e.At <= nowMs).OrderBy(e => e.At).ThenBy(e => e.Order).ToList();
        _queue.RemoveAll(e => e.At <= nowMs);
        return due.Select(e => e.Packet);
    }

    /// <summary>Null for an empty spec (nothing simulated);
    /// `lag=`, `jitter=` (ms), `loss=` (percent). Unknown keys or
    /// out-of-range values throw.</summary>
    public static NetSim? Parse(string spec, int seed = 1)
    {
        if (spec.Length == 0) return null;
        var lag = 0; var jitter = 0; var loss = 0.0;
        foreach (var part in spec.Split(','))
        {
            var kv = part.Split('=');
            var ok = kv.Length == 2 && (kv[0] switch
            {
                "lag" => int.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out lag),
                "jitter" => int.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out jitter),
                "loss" => double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out loss) && loss is >= 0 and <= 100,
                _ => false
            });
            if (!ok) throw new ArgumentException($"Bad net simulator setting '{part}'");
        }
        return new NetSim(lag, jitter, loss / 100.0, seed);
    }
}

/// <summary>Late, out-of-order or dropped snapshots must degrade
/// rather than break: the numbers the diagnostics panel
/// shows.</summary>
public sealed class NetStats
{
    private const double WindowMs = 5000;  // long enough for a steady stream to smooth over
    private const double DueAfterMs = 100;  // 3 ticks — what the render clock waits
    private const double PingSmoothing = 0.2;

    private readonly Dictionary<uint, double> _sentAt = [];        // ticks sent, still unacked
    private readonly Queue<(double At, uint Tick)> _window = [];   // arrivals, oldest first out
    private double _lastArrival = double.NaN;
    private readonly Queue<(double At, double Gap)> _gaps = [];    // inter-arrival times, for jitter

    private uint? _newestTick;
    private double _newestAt;
    private double? _ping;

    /// <summary>Smoothed round-trip estimate: the command's `ack`
    /// is the last tick its sender received, and the server shifts
    /// it toward when the command arrived (30 Hz ticks) — the
    /// send-to-`ack` time minus that shift is what the grid saw.
    /// 0 before the first sample.</summary>
    public double PingMs => _ping ?? 0;
    public double JitterMs { get; private set; }

    public void OnCommandSent(uint tick, double nowMs) => _sentAt.TryAdd(tick, nowMs);

    public void OnSnapshot(uint tick, uint ack, sbyte slack, double nowMs)
    {
        if (_sentAt.TryGetValue(ack, out var sent))
        {
            var ping = nowMs - sent - slack * TickClock.TickSeconds * 1000;
            _ping = _ping is { } old ? old + PingSmoothing * (ping - old) : ping;
        }
        foreach (var old in _sentAt.Keys.Where(k => k <= ack).ToList()) _sentAt.Remove(old);
        if (!double.IsNaN(_lastArrival)) _gaps.Enqueue((nowMs, nowMs - _lastArrival));
        _lastArrival = nowMs;
        if (_newestTick is null || tick > _newestTick) { _newestTick = tick; _newestAt = nowMs; }
        _window.Enqueue((nowMs, tick));
        while (_window.Peek().At < nowMs - WindowMs) _window.Dequeue();
        while (_gaps.Count > 0 && _gaps.Peek().At < nowMs - WindowMs) _gaps.Dequeue();
        var mean = _gaps.Count > 0 ? _gaps.Average(g => g.Gap) : 0;
        JitterMs = _gaps.Count > 0 ? Math.Sqrt(_gaps.Average(g => (g.Gap - mean) * (g.Gap - mean))) : 0;
    }

    /// <summary>Milliseconds since the newest snapshot arrived.</summary>
    public double AgeMs(double nowMs) => nowMs - _newestAt;

    /// <summary>Percentage of the ticks that should have arrived
    /// by now (at the server rate) that didn't — those still in
    /// flight excluded — averaged over the window.</summary>
    public double LossPercent(double nowMs)
    {
        var got = _window.Where(w => w.At >= nowMs - WindowMs).Select(w => w.Tick).Distinct().ToList();
        if (got.Count == 0) return _newestTick is null ? 0 : 100;
        var expected = got.Max() + (uint)Math.Max(0, (nowMs - _newestAt - DueAfterMs) / (1000.0 / 30));
        var total = expected - got.Min() + 1;
        return DueAfterMs * (total - got.Count) / total;
    }

    public static double KbitPerSecond(long bytes, double seconds) => bytes * 8 / 1000.0 / seconds;
}
