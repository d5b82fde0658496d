/*
 * Tests command-line parsing into LaunchOptions: the server line built by HostArgs, the default
 * plain game, bot plans and their options, the refusal messages for bad or conflicting arguments,
 * and host:port parsing.
 */
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Host;

namespace TombsAndTravellers.Tests.Rules;

public class LaunchOptionsTests
{
    /// <summary>
    /// Splits on spaces and turns '' into an empty argument, which a single line could not
    /// otherwise express.
    /// </summary>
    static LaunchOptions Parse(string line) => LaunchOptions.Parse([.. line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => a == "''" ? "" : a)]);

    [Fact]
    public void ServerLineFromHostArgsParsesBack()
    {
        // The first six arguments are engine arguments ending in "--", and everything after them
        // parses back into the same options, including a start value above int.MaxValue.
        var args = HostArgs.For(editor: true, "/proj", pid: 42, start: 9_000_000_000, "key", startAt: 2, port: 7000,
            lockDir: "/tmp/l", logFile: "/tmp/log", noray: ("::1", 8890));
        Assert.Equal(["--headless", "--path", "/proj", "--log-file", "/tmp/log", "--"], args[..6]);
        var o = LaunchOptions.Parse(args[6..]);
        Assert.Equal(new LaunchOptions(true, 7000, HostKey: "key", ParentPid: 42, ParentStart: 9_000_000_000, StartAt: 2,
            LockDir: "/tmp/l", Noray: ("::1", 8890)), o);
    }

    /// <summary>
    /// With no arguments the result is not a server and uses the default port.
    /// </summary>
    [Fact]
    public void PlainGameIsTheDefault() => Assert.Equal(new LaunchOptions(false, LaunchOptions.DefaultPort), Parse(""));

    [Fact]
    public void BotPlans()
    {
        // The join code is upper-cased and the character defaults to "Bot". Under --connect, Plan
        // stays null and Character stays empty.
        var code = Parse("--bot --join-code ab12 --relay-only --drop-after 5 --data-dir /d --perf p.json --to-exit");
        Assert.Equal(new BotPlan.JoinCode("AB12", true, 5), code.Plan);
        Assert.Equal(("Bot", "/d", "p.json", true), (code.Character, code.DataDir, code.PerfFile, code.ToExit));
        var host = Parse("--bot --host --start-at 5 --character Hero_1");
        Assert.Equal((new BotPlan.Host(), "Hero_1", 5), (host.Plan, host.Character, host.StartAt));
        Assert.Equal(new BotPlan.JoinLan(7001), Parse("--bot --join-lan 7001").Plan);
        var connect = Parse("--bot --connect 127.0.0.1:7777 --netsim lag=50,loss=2 --dev-ticket t");
        Assert.Equal((("127.0.0.1", 7777), (BotPlan?)null, "", "lag=50,loss=2", "t"),
            (connect.Connect, connect.Plan, connect.Character, connect.NetSimSpec, connect.DevTicket));
    }

    /// <summary>
    /// Only a fragment of each message is checked. The cases show that server-only options need
    /// --server and bot-only options need --bot. The host key, parent pid and parent start must
    /// come together. start-at must be 1 to 5, and plans exclude each other.
    /// </summary>
    [Theory]
    [InlineData("--wat", "unknown argument")]
    [InlineData("--port", "needs a value")]
    [InlineData("--port 0", "--port needs")]
    [InlineData("--connect 127.0.0.1", "--connect needs host:port")]
    [InlineData("--netsim lag=x", "net simulator")]
    [InlineData("--perf p.json", "--perf needs")]
    [InlineData("--server --bot", "cannot be combined")]
    [InlineData("--server --connect 127.0.0.1:7777", "cannot be combined")]
    [InlineData("--server --netsim lag=1", "cannot be combined")]
    [InlineData("--server --host-key k --parent-pid 1", "come together")]
    [InlineData("--server --host-key '' --parent-pid 1 --parent-start 1", "non-empty key")]
    [InlineData("--server --host-key k --parent-pid 0 --parent-start 1", "process id")]
    [InlineData("--server --host-key k --parent-pid 1 --parent-start -1", "start ticks")]
    [InlineData("--host-key k --parent-pid 1 --parent-start 1", "need --server")]
    [InlineData("--lock-dir /l", "need --server")]
    [InlineData("--start-at 1", "need --server")]
    [InlineData("--server --start-at 6", "from 1 to 5")]
    [InlineData("--bot --host --join-lan 7000", "alternatives")]
    [InlineData("--bot --host --connect 127.0.0.1:7777", "alternatives")]
    [InlineData("--host", "need --bot")]
    [InlineData("--character Ann", "need --bot")]
    [InlineData("--bot --join-lan 7000 --drop-after 3", "--drop-after needs --join-code")]
    [InlineData("--bot --join-code X --drop-after 0", "seconds, 1 or more")]
    [InlineData("--bot --relay-only", "--relay-only needs")]
    [InlineData("--bot --join-lan 0", "host's port")]
    [InlineData("--bot --character Ann", "--character needs")]
    [InlineData("--bot --host --character A", "--character: 3 to 20")]
    [InlineData("--to-exit", "--to-exit needs")]
    public void Refuses(string line, string why) => Assert.Contains(why, Assert.Throws<ArgumentException>(() => Parse(line)).Message);

    /// <summary>
    /// Square brackets are stripped from an IPv6 host but "[]" is kept as is; an empty host or port
    /// 0 gives null.
    /// </summary>
    [Theory]
    [InlineData("[::1]:7777", "::1", 7777)]
    [InlineData("127.0.0.1:1", "127.0.0.1", 1)]
    [InlineData("[]:5", "[]", 5)]
    [InlineData(":7777", null, 0)]
    [InlineData("localhost:0", null, 0)]
    public void HostPort(string text, string? host, int port) =>
        Assert.Equal(host is null ? null : (host, port), LaunchOptions.TryParseHostPort(text));
}
