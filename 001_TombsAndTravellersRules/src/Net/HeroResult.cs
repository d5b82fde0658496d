namespace TombsAndTravellers.Rules.Net;

using TombsAndTravellers.Rules.Run;

/// <summary>One hero's verdict at hall-of-heroes time, cut to the record view.</summary>
/// <param name="CreatureId">Which hero.</param>
/// <param name="DefIndex">The variant's index into the content library.</param>
/// <param name="Outcome">How the descent ended for them.</param>
/// <param name="Xp">The heroic credit earned, gained or lost.</param>
public readonly record struct HeroResult(int CreatureId, byte DefIndex, HeroOutcome Outcome, int Xp);
