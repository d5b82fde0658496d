using System.Numerics;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Net;

/// <summary>A creature, as a reconciliation snapshot carries it.</summary>
public readonly record struct CreatureState(
    int Id, byte DefIndex, Vector3 Position, Vector3 Velocity, float Yaw, short Hp, byte Flags,
    Vector2 Knock = default, byte Lit = byte.MaxValue);

/// <summary>Messages: all fields are little-endian.</summary>
public abstract record Message;

/// <summary>C→S (after connect): asks for the version and signals follow.</summary>
public sealed record Hello(ushort Version, string Key, string Name, string Class, string HostKey) : Message;

/// <summary>C→S: Ask the host to start the signed dungeon.</summary>
public sealed record StartRun : Message;

// The hero's full authored snapshot, with the tick it was true at.
public readonly record struct HeroMove(uint Tick, byte Seq, Vector3 Position, Vector3 Velocity, float Yaw, Vector2 Knock, MoveFlags Flags, Buttons Buttons, Vector3 Aim, float ViewDelay);

// Client to server. AckSnapshotTick is the snapshot the client last rendered.
public sealed record Move(uint AckSnapshotTick, HeroMove State) : Message;

// Client to server. His claim for an ability used at this tick.
// View/aim rides in the message itself, not the present hero's current field.
public sealed record BlowClaim(uint Tick, AbilityDef Ability, Vector3 Aim, float ViewDelay, int[] Targets) : Message;

// Server to client, the moment any hero takes a hit.
public sealed record Knocked(Vector2 Velocity) : Message;

// Server to client when the server overrules the client's state.
// Seq is the move message the corrected state answers.
public sealed record Corrected(byte Seq, CreatureState State) : Message;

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
