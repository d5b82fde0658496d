using System.Numerics;
using TombsAndTravellers.Rules.Sim;
using TombsAndTravellers.Rules.State;

namespace TombsAndTravellers.Rules.Net;

/// <summary>§3.1 A creature, as a reconciliation snapshot carries it.</summary>
public readonly record struct CreatureState(
    int Id, byte DefIndex, Vector3 Position, Vector3 Velocity, float Yaw, short Hp, byte Flags,
    Vector2 Knock = default, byte Lit = byte.MaxValue);

/// <summary>§3.4 Messages: all fields are little-endian.</summary>
public abstract record Message;

/// <summary>C→S (after connect): asks for the version and signals follow.</summary>
public sealed record Hello(ushort Version, string Key, string Name, string Class, string HostKey) : Message;

/// <summary>C→S: Ask the host to start the signed dungeon.</summary>
public sealed record StartRun : Message;
