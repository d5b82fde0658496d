using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TombsAndTravellers.Net;

/// Recent creature positions by tick, for placing remote hunters where the hit was seen rather than where they are.
public sealed class History
{
    public const int KeepTicks = 30;
    readonly Queue<(uint Tick, Dictionary<int, Vector3> Creatures)> _frames = new();

    public void Record(uint tick, IEnumerable<(int Id, Vector3 Pos)> creatures)
    {
        // Ticks must arrive in ascending order. At tick 100, snapshots from tick 70 onward are
        // kept.
        _frames.Enqueue((tick, creatures.ToDictionary(c => c.Id, c => c.Pos)));
        while (_frames.Peek().Tick + KeepTicks < tick) _frames.Dequeue();
    }

    /// Between two snapshots, not just on them: a shot lands between two of them.
    public Vector3? At(int id, double tick)
    {
        (uint Tick, Vector3 Pos)? before = null, after = null;
        foreach (var (t, frame) in _frames)
            if (frame.TryGetValue(id, out var p))
            {
                // Relies on ascending order: before is the latest snapshot at or before tick, and
                // after is the first one past it.
                if (t <= tick) before = (t, p); else { after = (t, p); break; }
            }
        if (before is not (var t0, var p0)) return after is (_, var only) ? only : null;
        if (after is not (var t1, var p1)) return p0;
        // For t0=10, t1=12 and tick=11, the result is the midpoint.
        return p0.Lerp(p1, (float)((tick - t0) / (t1 - t0)));
    }
}
