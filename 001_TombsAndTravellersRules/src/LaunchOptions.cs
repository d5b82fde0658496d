/*
 * Turns the process's command-line arguments into one immutable LaunchOptions value. Parse reads
 * every flag into locals in a single pass, with Value taking the argument after a flag and the
 * port helpers checking ranges. Only after that does it check how the flags combine, so their
 * order on the command line does not matter. An unknown flag, a missing value, an out-of-range
 * number or a disallowed mix throws ArgumentException with a message naming the flags involved.
 * TryParseHostPort is public and returns null instead of throwing, so other code can test an
 * address without an exception.
 */
namespace TombsAndTravellers.Rules;

/// <summary>What the program should do at start-up, as the command line says.</summary>
public readonly record struct LaunchOptions(
    bool IsServer,
    int Port,
    (string Host, int Port)? Connect = null,
    string NetSimSpec = "",
    string DevTicket = "dev",
    bool Bot = false,
    string PerfFile = "",
    string HostKey = "",
    int ParentPid = 0,
    long ParentStart = 0,
    int StartAt = 0,
    string LockDir = "",
    (string Host, int Port)? Noray = null,
    bool ToExit = false,
    BotPlan? Plan = null,
    string Character = "",
    string DataDir = "")
{
    /// <summary>
    /// Port used when --port is not given.
    /// </summary>
    public const int DefaultPort = 7777;

    /// <summary>
    /// Upper bound for --start-at, which accepts values from 1 to this.
    /// </summary>
    const int MaxStartAt = 5;

    public static LaunchOptions Parse(IReadOnlyList<string> args)
    {
        // Zero and the empty string mean a flag was not given. The combination checks below rely
        // on this, which is why the numeric flags reject values below 1.
        bool server = false, bot = false, host = false, toExit = false, relayOnly = false;
        string perfFile = "", netSimSpec = "", lockDir = "", joinCode = "", character = "", dataDir = "";
        int port = DefaultPort, startAt = 0, dropAfter = 0, joinLan = 0, parentPid = 0;
        (string, int)? connect = null, noray = null;
        long parentStart = 0;
        string devTicket = "dev", hostKey = "";

        for (var i = 0; i < args.Count; i++)
            switch (args[i])
            {
                case "--server": server = true; break;
                case "--port":
                    if (!TryParsePort(Value(args, ref i), out port))
                        throw new ArgumentException("--port needs a number from 1 to 65535");
                    break;
                case "--connect": connect = ParseHostPort(Value(args, ref i), "--connect"); break;
                case "--netsim":
                    netSimSpec = Value(args, ref i);
                    // The parsed result is discarded; only the raw spec string is kept in the
                    // options.
                    Net.NetSim.Parse(netSimSpec, 1);
                    break;
                case "--dev-ticket": devTicket = Value(args, ref i); break;
                case "--bot": bot = true; break;
                case "--to-exit": toExit = true; break;
                case "--host": host = true; break;
                // Stored in upper case, so a code typed in any case becomes the same value.
                case "--join-code": joinCode = Value(args, ref i).ToUpperInvariant(); break;
                case "--join-lan":
                    if (!TryParsePort(Value(args, ref i), out joinLan))
                        throw new ArgumentException("--join-lan needs the host's port, 1 to 65535");
                    break;
                case "--relay-only": relayOnly = true; break;
                case "--drop-after":
                    if (!int.TryParse(Value(args, ref i), out dropAfter) || dropAfter < 1)
                        throw new ArgumentException("--drop-after needs seconds, 1 or more");
                    break;
                case "--character": character = Value(args, ref i); break;
                case "--data-dir": dataDir = Value(args, ref i); break;
                case "--host-key":
                    hostKey = Value(args, ref i);
                    if (hostKey == "") throw new ArgumentException("--host-key needs a non-empty key");
                    break;
                case "--parent-pid":
                    if (!int.TryParse(Value(args, ref i), out parentPid) || parentPid < 1)
                        throw new ArgumentException("--parent-pid needs a process id");
                    break;
                case "--parent-start":
                    if (!long.TryParse(Value(args, ref i), out parentStart) || parentStart < 1)
                        throw new ArgumentException("--parent-start needs the parent's start ticks");
                    break;
                case "--start-at":
                    if (!int.TryParse(Value(args, ref i), out startAt) || startAt < 1 || startAt > MaxStartAt)
                        throw new ArgumentException($"--start-at needs a number from 1 to {MaxStartAt}");
                    break;
                case "--lock-dir": lockDir = Value(args, ref i); break;
                case "--noray": noray = ParseHostPort(Value(args, ref i), "--noray"); break;
                case "--perf": perfFile = Value(args, ref i); break;
                default: throw new ArgumentException($"unknown argument '{args[i]}'");
            }

        if (perfFile != "" && !server && !bot)
            throw new ArgumentException("--perf needs --server or --bot");
        // A server cannot also act as a client, so for example --server --bot throws.
        if (server && (connect != null || netSimSpec != "" || bot))
            throw new ArgumentException("--server cannot be combined with --connect, --netsim or --bot");

        // Counts how many of the three parent-process flags were given. For example, --host-key k
        // --parent-pid 12 alone gives 2 and throws, because either all three or none are allowed.
        var roles = (hostKey != "" ? 1 : 0) + (parentPid != 0 ? 1 : 0) + (parentStart != 0 ? 1 : 0);
        if (roles != 0 && roles != 3)
            throw new ArgumentException("--host-key, --parent-pid and --parent-start come together");
        // --start-at is accepted without --server only alongside --host, and --host itself needs
        // --bot further down.
        if (!server && (roles != 0 || lockDir != "" || (startAt != 0 && !host)))
            throw new ArgumentException("--host-key, --parent-pid, --parent-start and --lock-dir need --server, --start-at needs --server or --host");

        // Counts the bot's ways into a game: at most one is allowed, and none at all if --connect
        // is given.
        var ways = (host ? 1 : 0) + (joinCode != "" ? 1 : 0) + (joinLan != 0 ? 1 : 0);
        if (ways > 1 || (ways > 0 && connect != null))
            throw new ArgumentException("--connect, --host, --join-code and --join-lan are alternatives");
        // Any bot-only flag given without --bot throws. ways is reused here, so --host,
        // --join-code and --join-lan count as bot-only too.
        if ((ways + (character != "" ? 1 : 0) + (dataDir != "" ? 1 : 0) + (relayOnly ? 1 : 0) + (dropAfter != 0 ? 1 : 0)) > 0 && !bot)
            throw new ArgumentException("--host, --join-code, --join-lan, --relay-only, --drop-after, --character and --data-dir need --bot");
        if (dropAfter != 0 && joinCode == "")
            throw new ArgumentException("--drop-after needs --join-code");
        if (relayOnly && joinCode == "")
            throw new ArgumentException("--relay-only needs --join-code");
        if (character != "" && ways == 0)
            throw new ArgumentException("--character needs --host, --join-code or --join-lan");
        // CheckName yields a message for a bad name, and any non-null result becomes the error
        // text.
        if (character != "" && Characters.CharacterFile.CheckName(character) is { } bad)
            throw new ArgumentException("--character: " + bad);

        // At most one way can be set by now, so the chain picks the matching plan, or null when
        // the bot was given no way in.
        var plan = host ? new BotPlan.Host() : joinCode != "" ? new BotPlan.JoinCode(joinCode, relayOnly, dropAfter)
                 : (BotPlan?)(joinLan != 0 ? new BotPlan.JoinLan(joinLan) : null);
        // A bot with a plan but no --character gets the name Bot.
        if (plan != null && character == "")
            character = "Bot";
        if (toExit && !bot)
            throw new ArgumentException("--to-exit needs --bot");

        return new LaunchOptions(server, port, connect, netSimSpec, devTicket, bot, perfFile, hostKey, parentPid, parentStart, startAt, lockDir, noray, toExit, plan, character, dataDir);
    }

    /// <summary>
    /// Returns the argument after the flag and advances i past it, so the loop does not read the
    /// value as a flag. A flag in last position throws.
    /// </summary>
    static string Value(IReadOnlyList<string> args, ref int i) =>
        i + 1 < args.Count ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");

    /// <summary>
    /// Rejects non-numbers and anything outside 1 to 65535, such as 0 or 70000.
    /// </summary>
    static bool TryParsePort(string s, out int port) => int.TryParse(s, out port) && port is >= 1 and <= 65535;

    static (string Host, int Port) ParseHostPort(string s, string flag) =>
        TryParseHostPort(s) ?? throw new ArgumentException($"{flag} needs host:port, port from 1 to 65535");

    /// <summary>Splits a connect address at the last colon, so an IPv6 literal may be
    /// written in brackets. The caller decides what to do with a bad one.</summary>
    public static (string Host, int Port)? TryParseHostPort(string s)
    {
        // Searching from the end keeps the colons inside an IPv6 host out of the split. For
        // example, "[::1]:7777" splits at index 5 into "[::1]" and 7777, and the brackets are then
        // stripped to give "::1".
        var colon = s.LastIndexOf(':');
        // A colon at index 0 would leave an empty host, so ":80" returns null, as does a missing
        // or invalid port.
        if (colon < 1 || !TryParsePort(s[(colon + 1)..], out var port))
            return null;
        var host = s[..colon];
        // Brackets are removed only when both are present and enclose at least one character.
        if (host.Length > 2 && host[0] == '[' && host[^1] == ']')
            host = host[1..^1];
        return (host, port);
    }
}
