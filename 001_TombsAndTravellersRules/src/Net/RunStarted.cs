namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Server → everyone, once, the exact tick the last player has
/// entered the portal and that player's message has been handled —
/// simultaneously with that player's <see cref="TimedMove"/>, which
/// travels ahead of it.
/// </summary>
public sealed record RunStarted : Message;
