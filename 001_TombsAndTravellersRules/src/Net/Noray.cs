namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Host side of the Noray control channel: lines arrive one per
/// newline (a socket may hold several or half one).
/// </summary>
public closed record NorayLine
{
    public sealed record SetOid(string Oid) : NorayLine;
    public sealed record SetPid(string Pid) : NorayLine;
    public sealed record Connect(string Ip, int Port) : NorayLine;
    public sealed record ConnectRelay(int Port) : NorayLine;
    /// <summary>First word, plus everything after it (kept so the
    /// caller can print the exact server text).</summary>
    public sealed record Failed(string Command, string Text) : NorayLine;
    public sealed record Other(string Command) : NorayLine;

    public static NorayLine Parse(string line)
    {
        var space = line.IndexOf(' ');
        var (word, text) = space < 0 ? (line, "") : (line[..space], line[(space + 1)..]);
        return word switch
        {
            "set-oid" => new SetOid(text),
            "set-pid" => new SetPid(text),
            "connect" => TryAddress(text) is {} hp ? new Connect(hp.Item1, hp.Item2) : new Failed(word, text),
            "connect-relay" => int.TryParse(text, out var port) && port is >= 1 and <= 65535
                ? new ConnectRelay(port) : new Failed(word, text),
            _ => new Other(word)
        };
    }

    private static (string, int)? TryAddress(string text)
    {
        var colon = text.LastIndexOf(':');
        return colon >= 1 && !text.Contains(' ') && int.TryParse(text[(colon + 1)..], out var port)
               && port is >= 1 and <= 65535 ? (text[..colon], port) : null;
    }
}

/// <summary>Newline framing for the command socket: a partial
/// last line is kept for the next chunk.</summary>
public sealed class NorayLines
{
    private const int MaxLine = 4096;  // a long garbage run could otherwise grow unbounded
    private string _rest = "";
    public IEnumerable<string> Feed(string chunk)
    {
        _rest += chunk;
        if (_rest.Length > MaxLine && !_rest.Contains('\n')) _rest = "";
        var at = _rest.LastIndexOf('\n');
        if (at < 0) return [];
        var lines = _rest[..at].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _rest = _rest[(at + 1)..];
        return lines;
    }
}
