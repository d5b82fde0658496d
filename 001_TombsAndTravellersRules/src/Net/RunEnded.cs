namespace TombsAndTravellers.Rules.Net;

using TombsAndTravellers.Rules.Run;

/// <summary>The descent's conclusion, as the host announces it to every client.</summary>
/// <param name="State">How the run ended — carries the cause on a death.</param>
/// <param name="Heroes">Each hero's verdict, in hero order.</param>
/// <param name="RunId">The descent's id, as <c>RunId.Value</c>.</param>
/// <param name="YourCreatureId">The recipient's own hero, or 0 when they sat the run out.</param>
public sealed record RunEnded(RunState.Ended State, HeroResult[] Heroes, long RunId, int YourCreatureId = 0) : Message;
