namespace TombsAndTravellers.Net;

/// How a `--host` launch ended, so the caller doesn't switch to the world until the server is actually listening.
public closed record HostStart
{
    /// <summary>
    /// Only this case means the server is listening on Port.
    /// </summary>
    public sealed record Ready(int Port, string HostKey) : HostStart;

    public sealed record Failed(string Why) : HostStart;
}
