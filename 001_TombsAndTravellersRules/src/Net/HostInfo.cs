namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Server → the host, for the interface only. Sent once, not at startup —
/// `New Game` has to be possible without a running server, hence the host is not guaranteed to exist when
/// the client runs. Its absence is a protocol error rather than a startup error.
/// </summary>
public sealed record HostInfo(string Code) : Message;
