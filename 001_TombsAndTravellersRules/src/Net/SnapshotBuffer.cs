using System.Numerics;

namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Per-creature interpolation between the two snapshots straddling render time, extrapolating
/// at most one tick past the newest by the snapshot velocity. A creature missing from the
/// newer snapshot is sampled at its last known position.
/// </summary>
public sealed class SnapshotBuffer
{
	private readonly List<Snapshot> _snaps = [];
	private const int Keep = 30;

	public uint NewestTick => _snaps.Count == 0 ? 0u : _snaps[^1].Tick;
	public bool HasData => _snaps.Count > 0;

	/// <summary>Tick-ordered insert. A retransmit of something already held is dropped; when the
	/// buffer is full, anything older than the oldest held is dropped rather than spliced in.</summary>
	public void Add(Snapshot s)
	{
		// at is the slot just after the last snapshot whose tick is not newer than s. Zero means s
		// is older than everything held.
		var at = _snaps.FindLastIndex(x => x.Tick <= s.Tick) + 1;
		if (at > 0 && _snaps[at - 1].Tick == s.Tick) return;
		// When full, an insert at the front would be trimmed straight back out by the RemoveAt
		// below, so it is refused here.
		if (at == 0 && _snaps.Count >= Keep) return;
		_snaps.Insert(at, s);
		// Caps the window at Keep (30) by dropping the oldest.
		if (_snaps.Count > Keep) _snaps.RemoveAt(0);
	}

	public List<SampledCreature> Sample(double renderTick)
	{
		var result = new List<SampledCreature>();
		if (_snaps.Count == 0) return result;

		var newest = _snaps[^1];
		if (renderTick >= newest.Tick)
		{
			// A missed snapshot leaps the render tick forward tick by tick. An unbounded
			// projection turns that leap into a visible lunge, so extrapolation never runs
			// past one tick.
			var dt = (float)(Math.Min(renderTick - newest.Tick, 1.0) * TickClock.TickSeconds);
			foreach (var c in newest.Creatures)
				result.Add(new(c.Id, c.DefIndex, c.Position + c.Velocity * dt, c.Yaw,
					c.Hp, c.Flags, c.Lit, c.Velocity, c.Knock));
			return result;
		}
		// Starts before the oldest held: no known prev, so everything holds at its first
		// appearance (next is the oldest of the window here).
		var prevIdx = _snaps.FindLastIndex(s => s.Tick <= renderTick);
		var prev = prevIdx < 0 ? null : _snaps[prevIdx];
		// renderTick is below the newest tick here, so prevIdx + 1 is always a valid index. A
		// prevIdx of -1 gives the oldest.
		var next = _snaps[prevIdx + 1];
		// Example: prev at 10, next at 12, render 11.0 gives k = 0.5.
		var k = prev is null ? 1f : (float)((renderTick - prev.Tick) / (next.Tick - prev.Tick));

		// A creature present only in next is not sampled until render time reaches next.
		foreach (var c in (prev ?? next).Creatures)
		{
			var other = prev is null ? null : Find(next, c.Id);
			if (other is null) { result.Add(new(c.Id, c.DefIndex, c.Position, c.Yaw, c.Hp, c.Flags, c.Lit, c.Velocity, c.Knock)); continue; }
			// Wraps the turn into [-π, π] so yaw goes the short way. From 3.0 to -3.0 the turn is
			// about 0.28, not -6.0.
			var dyaw = MathF.IEEERemainder(other.Value.Yaw - c.Yaw, MathF.Tau);
			result.Add(new(c.Id, c.DefIndex, Vector3.Lerp(c.Position, other.Value.Position, k),
				c.Yaw + dyaw * k, c.Hp, c.Flags, c.Lit, c.Velocity, c.Knock));
		}
		return result;
	}

	private static CreatureState? Find(Snapshot s, int id)
	{
		foreach (var c in s.Creatures) if (c.Id == id) return c;
		return null;
	}
}
