/*
 * Tests the network timing helpers: the NetSim spec and its delay and loss, ping, loss, jitter and
 * bandwidth from NetStats, the average and p99 from PerfStats, interpolation in SnapshotBuffer,
 * and how TickClock and RenderClock move forward.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Perf;

namespace TombsAndTravellers.Tests.Rules;

public class NetClockTests
{
    /// <summary>
    /// Refused: negative or fractional values, loss over 100, non-numbers, unknown keys, a missing
    /// or doubled '=', and a trailing comma.
    /// </summary>
    [Theory]
    [InlineData("lag=-1")]
    [InlineData("jitter=1.5")]
    [InlineData("loss=101")]
    [InlineData("loss=x")]
    [InlineData("drop=1")]
    [InlineData("lag")]
    [InlineData("lag=1=2")]
    [InlineData("lag=1,")]
    public void NetSimParseRefuses(string spec) => Assert.Throws<ArgumentException>(() => NetSim.Parse(spec));

    [Fact]
    public void NetSimDelaysByLagAndHandsOutOnlyWhatIsDue()
    {
        // An empty spec gives no simulator. With lag 100 the packet sent at 0 is due at 100 and
        // the one sent at 10 at 110, so Due(105) returns only the first, and each packet is handed
        // out once.
        Assert.Null(NetSim.Parse(""));
        var sim = NetSim.Parse("lag=100,jitter=0,loss=0")!;
        sim.Send([1], 0);
        sim.Send([2], 10);
        Assert.Empty(sim.Due(99));
        Assert.Equal([[1]], sim.Due(105));
        Assert.Equal([[2]], sim.Due(200));
        Assert.Empty(sim.Due(300));
    }

    [Fact]
    public void NetSimLosesOnlyUnreliableAndKeepsReliableInOrder()
    {
        // With these settings every unreliable [99] is lost, while the reliable packets all arrive
        // in send order despite jitter.
        var sim = new NetSim(50, 40, 1.0, 3);
        for (var i = 0; i < 20; i++)
        {
            sim.Send([(byte)i], i, reliable: true);
            sim.Send([99], i);
        }
        Assert.Equal(Enumerable.Range(0, 20).Select(i => new[] { (byte)i }), sim.Due(1000));
    }

    [Fact]
    public void NetStatsPingFromAckedCommandsLessTheSlack()
    {
        // Ping starts at 0. The first snapshot acking seq 5, sent at 0, at time 100 gives 100 ms.
        // A later snapshot acking the same seq 6 again leaves ping at 110, so a command counts
        // once. 1000 bytes over 2 seconds is 8000 bits / 2 = 4 kbit/s.
        var s = new NetStats();
        Assert.Equal(0, s.PingMs);
        s.OnCommandSent(5, 0);
        s.OnCommandSent(6, 10);
        s.OnCommandSent(6, 50);
        s.OnSnapshot(10, 5, 0, 100);
        Assert.Equal(100, s.PingMs, 6);
        s.OnSnapshot(11, 6, 3, 260);
        Assert.Equal(110, s.PingMs, 6);
        s.OnSnapshot(12, 6, 0, 400);
        Assert.Equal(110, s.PingMs, 6);
        Assert.Equal(4, NetStats.KbitPerSecond(1000, 2));
    }

    [Fact]
    public void NetStatsLossCountsMissingAndOverdueTicksAndJitterTheGaps()
    {
        // Ticks 1 to 10 arrive on time except tick 5, so loss at tick 10 is 1 in 10. Later, ticks
        // overdue since the last arrival also count as lost, and after a further six seconds every
        // tick counts as lost.
        var s = new NetStats();
        Assert.Equal(0, s.LossPercent(0));
        const double tickMs = 1000.0 / 30;
        for (uint t = 1; t <= 10; t++)
        {
            if (t == 5) Assert.Equal(0, s.JitterMs, 6);
            else s.OnSnapshot(t, 0, 0, t * tickMs);
        }
        Assert.Equal(11.024, s.JitterMs, 3);
        Assert.Equal(10, s.LossPercent(10 * tickMs), 6);
        var later = 10 * tickMs + 100 + 5 * tickMs + 1;
        Assert.Equal(100 + 5 * tickMs + 1, s.AgeMs(later), 6);
        Assert.Equal(40, s.LossPercent(later), 6);
        Assert.Equal(100, s.LossPercent(later + 6000));
    }

    [Fact]
    public void PerfStatsAverageAndNearestRankP99()
    {
        // i * 37 mod 101 for i = 1..100 is a shuffle of 1..100, so the nearest-rank p99 is 99. The
        // input array is left unsorted, ten values 1..10 give a mean of 5.5 and a p99 of 10, and
        // an empty input throws.
        double[] samples = [.. Enumerable.Range(1, 100).Select(i => (double)(i * 37 % 101))];
        var copy = samples.ToArray();
        var (avg, p99) = PerfStats.Summarize(samples);
        Assert.Equal((samples.Average(), 99.0), (avg, p99));
        Assert.Equal(copy, samples);
        Assert.Equal((5.5, 10.0), PerfStats.Summarize([3, 10, 1, 2, 4, 5, 6, 7, 8, 9]));
        Assert.Throws<ArgumentException>(() => PerfStats.Summarize([]));
    }

    static CreatureState C(int id, float x, float yaw = 0, float vx = 0) => new(id, 1, new(x, 0, 0), new(vx, 0, 0), yaw, 10, 0);
    static Snapshot S(uint tick, params CreatureState[] cs) => new(tick, 0, 0, cs);
    static float X(List<SampledCreature> s, int id) => s.Single(c => c.Id == id).Position.X;

    [Fact]
    public void SnapshotBufferInterpolatesBetweenTheStraddlingPair()
    {
        // Snapshots may arrive out of order, and a second snapshot for tick 11 is ignored: x 100
        // never appears, and 10.5 blends 0 and 10 into 5. Yaws 3 and -3 blend across π rather than
        // through 0. Creature 2, missing from tick 11, keeps x 7, and creature 3, missing from
        // tick 10, is left out. A time before the oldest returns the oldest snapshot.
        var b = new SnapshotBuffer();
        Assert.Empty(b.Sample(5));
        b.Add(S(10, C(1, 0, 3f), C(2, 7)));
        b.Add(S(12, C(1, 2), C(3, 9)));
        b.Add(S(11, C(1, 10, -3f), C(3, 9)));
        b.Add(S(11, C(1, 100)));
        Assert.Equal(12u, b.NewestTick);
        var s = b.Sample(10.5);
        Assert.Equal(5, X(s, 1), 4);
        Assert.Equal(MathF.PI, s.Single(c => c.Id == 1).Yaw, 2);
        Assert.Equal(7, X(s, 2));
        Assert.DoesNotContain(s, c => c.Id == 3);
        Assert.Equal([0f, 7f], b.Sample(3).Select(c => c.Position.X));
    }

    [Fact]
    public void SnapshotBufferExtrapolatesAtMostOneTickAndKeepsThirty()
    {
        // X equals the tick and the velocity is 30 per second, one unit per tick at 30 ticks a
        // second. 130.5 extrapolates to 130.5, while 140 stops one tick past the newest at 131.
        // Only thirty snapshots are kept, so tick 100 is gone and 100.5 clamps to 101.
        var b = new SnapshotBuffer();
        for (uint t = 100; t <= 130; t++) b.Add(S(t, C(1, t, vx: 30)));
        Assert.Equal(130.5f, X(b.Sample(130.5), 1), 4);
        Assert.Equal(131f, X(b.Sample(140), 1), 4);
        Assert.Equal(101f, X(b.Sample(100.5), 1));
    }

    [Fact]
    public void TickClockStartsAheadAndTrimsBySmoothedSlack()
    {
        // Start puts Exact ahead of the given tick, and Advance adds one tick. After slacks 1 and
        // 6 the step shrinks to 0.97, and after 127 it shrinks to 0.5. On a fresh clock, -128
        // stretches the step to 1.5.
        var c = new TickClock();
        c.Start(100, 0.05);
        Assert.Equal((102.5, 102u), (c.Exact, c.Tick));
        c.Advance();
        Assert.Equal(103.5, c.Exact, 9);
        c.OnSnapshot(1);
        c.OnSnapshot(6);
        c.Advance();
        Assert.Equal(104.47, c.Exact, 9);
        c.OnSnapshot(127);
        c.Advance();
        Assert.Equal(104.97, c.Exact, 9);
        var fast = new TickClock();
        fast.OnSnapshot(-128);
        fast.Advance();
        Assert.Equal(1.5, fast.Exact, 9);
    }

    [Fact]
    public void RenderClockGlidesBehindTheNewestAndJumpsWhenFarOff()
    {
        // The first Advance jumps to three ticks behind the newest, 97. It then glides a little
        // over one tick per frame (98.05, and 108.2 toward 113), and jumps back to three behind
        // when the newest is far off, whether ahead (110 → 107) or behind (100 → 97).
        var c = new RenderClock();
        const double dt = 1.0 / 30;
        c.Advance(dt, 100);
        Assert.Equal(97, c.Tick);
        c.Advance(dt, 100.5);
        Assert.Equal(98.05, c.Tick, 9);
        c.Advance(dt, 110);
        Assert.Equal(107, c.Tick);
        c.Advance(dt, 113);
        Assert.Equal(108.2, c.Tick, 9);
        c.Advance(dt, 100);
        Assert.Equal(97, c.Tick);
    }
}
