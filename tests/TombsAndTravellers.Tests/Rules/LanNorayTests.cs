/*
 * Tests LAN discovery and the noray relay helpers. It covers query and reply encoding, refusal of
 * malformed replies, parsing of noray text lines, line splitting across partial reads, and the
 * handshake state shown as a string.
 */
using TombsAndTravellers.Rules.Net;

namespace TombsAndTravellers.Tests.Rules;

public class LanNorayTests
{
    [Fact]
    public void LanQueryAndReply()
    {
        // A query is "TT?" followed by the 16-bit value low byte first, so 0x0203 gives 3 then 2.
        // A four-byte prefix or the "TT!" magic is not a query.
        var q = Lan.Query(0x0203);
        Assert.Equal("TT?\u0003\u0002"u8.ToArray(), q);
        Assert.True(Lan.IsQuery(q));
        Assert.False(Lan.IsQuery(q[..4]));
        Assert.False(Lan.IsQuery("TT!\u0003\u0002"u8));

        var game = new LanGame(3, 7777, "host", 2, true);
        Assert.Equal(game, Lan.Decode(Lan.Encode(game)));
        // A host name longer than MaxNameBytes is cut on encode rather than refused.
        var longName = Lan.Decode(Lan.Encode(game with { HostName = new string('n', 40), Started = false }));
        Assert.Equal((new string('n', Lan.MaxNameBytes), false), (longName!.Value.HostName, longName.Value.Started));
        var started = Lan.Encode(game);
        // Any nonzero byte at offset 9 decodes as started, not only 1.
        started[9] = 7;
        Assert.True(Lan.Decode(started)!.Value.Started);
    }

    public static TheoryData<string, byte[]> BadReplies()
    {
        var ok = Lan.Encode(new LanGame(3, 7777, "ab", 1, false));
        // tooLong keeps the 10-byte header, writes 33 at offset 7 and appends 33 bytes, so the
        // length over 32 is the only fault.
        byte[] tooLong = [.. ok[..10], .. new byte[33]];
        tooLong[7] = 33;
        byte[] magic = [.. ok];
        magic[2] = (byte)'?';
        return new() { { "short", ok[..9] }, { "magic", magic }, { "trailing", [.. ok, 0] }, { "cut name", ok[..11] }, { "name over 32", tooLong } };
    }

    [Theory, MemberData(nameof(BadReplies))]
    public void LanDecodeRefuses(string why, byte[] packet)
    {
        _ = why;
        Assert.Null(Lan.Decode(packet));
    }

    /// <summary>
    /// connect needs host:port with a port from 1 to 65535 and no space in the host. A failed line
    /// keeps the command and its raw argument, and an unknown command keeps only its first word.
    /// </summary>
    public static TheoryData<string, NorayLine> Lines => new()
    {
        { "set-oid ABC", new NorayLine.SetOid("ABC") },
        { "set-pid p 1", new NorayLine.SetPid("p 1") },
        { "connect 127.0.0.1:8890", new NorayLine.Connect("127.0.0.1", 8890) },
        { "connect 127.0.0.1", new NorayLine.Failed("connect", "127.0.0.1") },
        { "connect 127.0.0.1:0", new NorayLine.Failed("connect", "127.0.0.1:0") },
        { "connect :5", new NorayLine.Failed("connect", ":5") },
        { "connect a b:5", new NorayLine.Failed("connect", "a b:5") },
        { "connect-relay 9000", new NorayLine.ConnectRelay(9000) },
        { "connect-relay 65536", new NorayLine.Failed("connect-relay", "65536") },
        { "hello there", new NorayLine.Other("hello") },
    };

    [Theory, MemberData(nameof(Lines))]
    public void NorayLineParse(string line, NorayLine expected) => Assert.Equal(expected, NorayLine.Parse(line));

    [Fact]
    public void NorayLinesKeepTheHalfLineAndDropRunawayGarbage()
    {
        // Feed returns only completed lines and carries an unterminated tail into the next call.
        // CR and empty lines are dropped. A 5000-character run with no newline is discarded, so
        // the next line parses without that garbage in front.
        var lines = new NorayLines();
        Assert.Empty(lines.Feed("set-oid A"));
        Assert.Equal(["set-oid AB", "set-pid C"], lines.Feed("B\r\n\nset-pid C\nconn"));
        Assert.Equal(["connect-relay 1"], lines.Feed("ect-relay 1\n"));
        Assert.Empty(lines.Feed(new string('x', 5000)));
        Assert.Equal(["set-oid D"], lines.Feed("set-oid D\n"));
    }

    [Fact]
    public void HandshakeCompletesOnlyWhenBothSidesHaveRead()
    {
        // The string is "$" then r, w and x slots. Text without the "$" is ignored. The peer's
        // "$-w-" sets r and Partial. The peer's "$rw-" adds x. Receive returns true only for Blast
        // or a peer string that already has x set.
        var h = new NorayHandshake();
        Assert.Equal("$-w-", h.ToString());
        Assert.False(h.Receive("rwx"));
        Assert.False(h.Partial);
        Assert.False(h.Receive("$-w-"));
        Assert.True(h.Partial);
        Assert.Equal("$rw-", h.ToString());
        Assert.False(h.Receive("$rw-"));
        Assert.Equal("$rwx", h.ToString());
        Assert.False(h.Partial);
        Assert.True(h.Receive(NorayHandshake.Blast));
        Assert.True(new NorayHandshake().Receive("$rwx"));
        Assert.False(new NorayHandshake().Receive("$-wx"));
    }
}
