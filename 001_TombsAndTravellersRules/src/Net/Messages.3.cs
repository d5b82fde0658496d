using System.Numerics;

namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Equality compares Creatures by array reference, so separately built snapshots with equal
/// contents differ.
/// </summary>
public sealed record Snapshot(
    uint Tick,
    uint AckInputTick,
    sbyte InputSlack,
    CreatureState[] Creatures) : Message;

public sealed record ArrowFired(
    int ArrowId, int ShooterId, uint Tick,
    Vector3 From, Vector3 Velocity) : Message;

public sealed record ArrowEnded(
    int ArrowId, uint Tick, Vector3 Position) : Message;

public closed record Event(
    int CreatureId,
    byte DefIndex) : Message
{
    public const int Nobody = 0;
}

/// <summary>
/// CreatureId and DefIndex pass through to Event's properties instead of redeclaring them.
/// </summary>
public sealed record Spawned(
    int CreatureId,
    byte DefIndex,
    Vector3 At) : Event(CreatureId, DefIndex);

public sealed record Despawned(
    int CreatureId,
    byte DefIndex,
    Vector3 At) : Event(CreatureId, DefIndex);
