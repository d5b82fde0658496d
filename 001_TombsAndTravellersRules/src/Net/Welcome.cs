using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Server → this client, once, as the first thing it sends: which
/// creature this connection controls, under <see cref="CreatureState.Id"/>.
/// </summary>
/// <remarks>
/// Shaped exactly like the rest of the wire: arrays, not discriminated unions.
/// </remarks>
public sealed record Welcome(int YourCreatureId,
                             uint ServerTick,
                             int[] LitTorches,
                             CooldownMark[] Cooldowns,
                             long RunId) : Message;

/// <summary>
/// When this ability may next be used by anybody — absolute time, so
/// that there is nothing here that drifts.
/// </summary>
public readonly record struct CooldownMark(AbilityDef Ability, uint Tick);
