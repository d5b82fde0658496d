/*
 * Tests the binary message codec. Every message kind must round-trip and report the same
 * reliability from the message and from its bytes. Every truncated or padded packet must throw
 * InvalidDataException. Hand-patched packets check that unknown tags, enum values and non-finite
 * floats are refused on decode. Encode-side checks cover text length and abilities the wire cannot
 * name.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Tests.Rules;

public class CodecTests
{
    static readonly Vector3 P = new(1.5f, -2f, 3.25f);
    static readonly CreatureState Body = new(7, 2, P, new(4, 5, 6), 1.5f, -7, 5, new(0.5f, -0.5f), 200);
    /// <summary>
    /// Builds a valid HeroMove whose defaults decode cleanly, and each parameter lets one bad case
    /// inject a flag, button or float. The default aim is all NaN and round-trips, while an
    /// infinite aim is refused.
    /// </summary>
    static HeroMove MoveState(MoveFlags flags = MoveFlags.Leaping | MoveFlags.EnemyNear, Buttons buttons = Buttons.Primary | Buttons.Torch,
        Vector3? pos = null, float yaw = 0.5f, Vector2? knock = null, Vector3? aim = null, float delay = 0.1f) =>
        new(100, 3, pos ?? P, new(0, 1, 0), yaw, knock ?? new(1, 2), flags, buttons, aim ?? new Vector3(float.NaN), delay);

    /// <summary>
    /// One result per outcome variant, including a negative xp, so RunEnded covers every outcome
    /// the encoder writes.
    /// </summary>
    static readonly HeroResult[] AllOutcomes =
    [
        new(1, 0, new HeroOutcome.Won(), 30), new(2, 1, new HeroOutcome.Lost(), 5), new(3, 0, new HeroOutcome.Fallen(), -4),
        new(4, 1, new HeroOutcome.LeftSafely(), 0), new(5, 0, new HeroOutcome.LeftByChoice(), 9),
    ];

    /// <summary>
    /// The bool is the expected reliability; Snapshot and Move are the unreliable kinds in this
    /// list.
    /// </summary>
    public static TheoryData<Message, bool> Messages => new()
    {
        { new Hello(Codec.Version, "key", "Zoë", "paladin", "hk"), true },
        { new Welcome(7, 1234, [3, 9], [new(Abilities.Volley, 99), new(Abilities.HolyLight, 5)], 1L << 40), true },
        { new Snapshot(10, 8, -3, [Body, Body with { Id = 8 }]), false },
        { new Spawned(1, 2, P), true }, { new Despawned(1, 2, P), true }, { new Damaged(1, 2, P, 12), true },
        { new Healed(1, 2, P, 3), true }, { new Died(1, 2, P, 20), true }, { new NoiseMark(P), true },
        { new AbilityUsed(3, 1, P, Abilities.Shoot, 77), true }, { new Reveal([4, 5]), true },
        { new ArrowFired(1, 2, 3, P, new(0, 1, -20)), true }, { new ArrowEnded(1, 2, P), true },
        { new Leave(), true }, { new Spectate(5), true },
        { new RunEnded(new RunState.Ended.Won(), AllOutcomes, 42, 2), true },
        { new RunEnded(new RunState.Ended.Lost(), [], -1), true },
        { new RunEnded(new RunState.Ended.Abandoned(), AllOutcomes[..1], 3, 1), true },
        { new Refused(new Refusal.BadCharacter()), true }, { new Refused(new Refusal.LeftByChoice()), true },
        { new Refused(new Refusal.Outdated()), true }, { new Refused(new Refusal.Full()), true },
        { new Refused(new Refusal.Started()), true }, { new Refused(new Refusal.TakenOver()), true },
        { new Move(5, MoveState()), false },
        { new BlowClaim(9, Abilities.Strike, P, 0.2f, [4, 5]), true },
        { new Knocked(new(1, 2)), true }, { new Corrected(4, Body), true },
        { new StartRun(), true }, { new RunStarted(), true },
        { new Roster([new(1, "Ann"), new(2, "Bo")]), true }, { new Progress(12), true }, { new HostInfo("ABCD"), true },
    };

    [Theory, MemberData(nameof(Messages))]
    public void EveryKindRoundTripsAndRefusesCutOrPaddedPackets(Message m, bool reliable)
    {
        var bytes = Codec.Encode(m);
        var back = Codec.Decode(bytes);
        Assert.Equal(m.GetType(), back.GetType());
        // A strict Equivalent compares member by member, so arrays inside the records compare by
        // content.
        Assert.Equivalent(m, back, strict: true);
        Assert.Equal(reliable, Codec.IsReliable(m));
        Assert.Equal(reliable, Codec.IsReliable(bytes));
        // Every strict prefix, the empty one included, must throw rather than decode with
        // defaulted fields.
        for (var n = 0; n < bytes.Length; n++)
            Assert.Throws<InvalidDataException>(() => Codec.Decode(bytes.AsSpan(0, n)));
        // A single extra trailing byte must also be refused.
        Assert.Throws<InvalidDataException>(() => Codec.Decode([.. bytes, 0]));
    }

    /// <summary>
    /// Overwrites bytes at a fixed offset of a freshly encoded packet; the offsets used below
    /// follow the current encoded layout and must move with it.
    /// </summary>
    static byte[] Patch(Message m, int at, params byte[] with)
    {
        var b = Codec.Encode(m);
        with.CopyTo(b, at);
        return b;
    }

    /// <summary>
    /// The first byte is the message tag: 0, 3 and 21 are refused. The text cases use tag 20
    /// followed by a two-byte little-endian length, so 0x01, 0x02 announces 513 bytes. The pair
    /// 0xC3, 0x28 is an invalid UTF-8 sequence.
    /// </summary>
    public static TheoryData<string, byte[]> BadPackets => new()
    {
        { "unknown tag", [0] }, { "unknown tag 3", [3] }, { "tag past the last", [21] },
        { "unknown refusal", [11, 6] },
        { "unknown run state", [10, 3] },
        { "unknown hero outcome", Patch(new RunEnded(new RunState.Ended.Won(), AllOutcomes[..1], 1), 9, 5) },
        { "unknown event kind", Patch(new Spawned(1, 2, P), 1, 9) },
        { "negative ability in event", Patch(new AbilityUsed(3, 1, P, Abilities.Shoot, 7), 19, 0xFF, 0xFF, 0xFF, 0xFF) },
        { "unknown ability in welcome", Patch(new Welcome(1, 2, [], [new(Abilities.Strike, 1)], 3), 12, 5) },
        { "unknown ability in claim", Patch(new BlowClaim(1, Abilities.Strike, P, 0, []), 5, 5) },
        { "unknown move flag", Codec.Encode(new Move(1, MoveState(flags: (MoveFlags)0x40))) },
        { "unknown button", Codec.Encode(new Move(1, MoveState(buttons: (Buttons)0x10))) },
        { "NaN position", Codec.Encode(new Move(1, MoveState(pos: new(float.NaN, 0, 0)))) },
        { "NaN yaw", Codec.Encode(new Move(1, MoveState(yaw: float.NaN))) },
        { "infinite knock", Codec.Encode(new Move(1, MoveState(knock: new(0, float.PositiveInfinity)))) },
        { "infinite aim", Codec.Encode(new Move(1, MoveState(aim: new(0, 0, float.NegativeInfinity)))) },
        { "NaN view delay", Codec.Encode(new Move(1, MoveState(delay: float.NaN))) },
        { "NaN arrow velocity", Codec.Encode(new ArrowFired(1, 2, 3, P, new(float.NaN))) },
        { "infinite arrow end", Codec.Encode(new ArrowEnded(1, 2, new(float.PositiveInfinity))) },
        { "NaN knocked", Codec.Encode(new Knocked(new(float.NaN, 0))) },
        { "infinite claim aim", Codec.Encode(new BlowClaim(1, Abilities.Strike, new(float.PositiveInfinity), 0, [])) },
        { "NaN claim delay", Codec.Encode(new BlowClaim(1, Abilities.Strike, P, float.NaN, [])) },
        { "text over 512 bytes", [20, 0x01, 0x02, .. Enumerable.Repeat((byte)'a', 513)] },
        { "bad UTF-8", [20, 2, 0, 0xC3, 0x28] },
    };

    [Theory, MemberData(nameof(BadPackets))]
    public void DecodeRefuses(string why, byte[] packet)
    {
        // The label only names the case in test output.
        _ = why;
        Assert.Throws<InvalidDataException>(() => Codec.Decode(packet));
    }

    [Fact]
    public void HelloOfAnotherVersionComesBackEmptyWithoutItsRest()
    {
        // A Hello of another version decodes with only the version set and empty strings, and the
        // bytes after the version are not treated as an error.
        var m = Assert.IsType<Hello>(Codec.Decode([1, 2, 0, 9, 9, 9]));
        Assert.Equal(new Hello(2, "", "", "", ""), m);
    }

    [Fact]
    public void EncodeRefusesWhatTheWireCannotCarry()
    {
        // 512 one-byte characters encode and decode. Each € takes 3 UTF-8 bytes, so 171 of them
        // make 513 bytes and Encode throws ArgumentException.
        Assert.Equal("".PadLeft(512, 'a'), ((HostInfo)Codec.Decode(Codec.Encode(new HostInfo("".PadLeft(512, 'a'))))).Code);
        Assert.Throws<ArgumentException>(() => Codec.Encode(new HostInfo(string.Concat(Enumerable.Repeat("€", 171)))));
        // A Blow that is not one of the known abilities has no wire value, so encoding a claim for
        // it throws.
        var stray = new Blow("Stray", 1, 1, 1, 90, 0);
        Assert.Throws<ArgumentException>(() => Codec.Encode(new BlowClaim(1, stray, P, 0, [])));
        // An empty byte span reports as reliable.
        Assert.True(Codec.IsReliable(ReadOnlySpan<byte>.Empty));
    }
}
