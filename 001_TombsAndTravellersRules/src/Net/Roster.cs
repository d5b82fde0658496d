using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Server → everyone, in the same exchange as <see cref="Welcome"/>.
/// The entire party — living and dead alike — for the interface only:
/// who else is here and what their lights say. A dead hero is shown,
/// not fed; the simulation never looks at this.
/// </summary>
public sealed record Roster(RosterEntry[] Heroes) : Message;

/// <param name="CreatureId">Indexes the same <see cref="CreatureState.Id"/> as everything else.</param>
/// <param name="Name">What this hero is called here, as far as this code is concerned.</param>
public readonly record struct RosterEntry(int CreatureId, string Name);
