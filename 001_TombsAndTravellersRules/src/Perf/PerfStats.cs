using System;
using System.Linq;

namespace TombsAndTravellers.Rules.Perf;

/// <summary>
/// Average and 99th-percentile figures over per-frame samples.
/// </summary>
public static class PerfStats
{
    /// <summary>Average and nearest-rank 99th percentile of the given per-frame samples;
    /// this class makes no judgement on them.</summary>
    public static (double Average, double Percentile99) Summarize(ReadOnlySpan<double> samples)
    {
        if (samples.IsEmpty)
        {
            throw new ArgumentException("no samples", nameof(samples));
        }

        // Sort a copy so the caller's samples keep their order.
        var sorted = samples.ToArray();
        Array.Sort(sorted);

        var n = sorted.Length;
        // Zero-based nearest rank: 10 samples give ceil(9.9) - 1 = 9, the largest.
        var rank = (int)Math.Ceiling(0.99 * n) - 1;
        var average = sorted.Average();
        var percentile = sorted[rank];
        return (average, percentile);
    }
}
