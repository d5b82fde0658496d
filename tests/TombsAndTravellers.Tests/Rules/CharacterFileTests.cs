/*
 * Tests the character save-file rules: name checking, creating a character and round-tripping it
 * through JSON, and which files parse as unreadable or as newer. It also checks how a run outcome
 * or a run note changes experience and the fallen flag. The Json helper builds a valid file and
 * swaps one raw field, so each bad case differs from a good file in exactly one way. Results are
 * compared as records by value.
 */
using TombsAndTravellers.Rules.Characters;
using TombsAndTravellers.Rules.Run;

namespace TombsAndTravellers.Tests.Rules;

public class CharacterFileTests
{
    const string Id = "0123456789abcdef";

    /// <summary>
    /// Each parameter is raw JSON text for one field, so string values must carry their own quotes;
    /// passing "\"5\"" for xp makes it a JSON string rather than a number.
    /// </summary>
    static string Json(string id = Id, string name = "\"Ann\"", string cls = "\"ranger\"", string xp = "5", string version = "1") =>
        $"{{\"version\":{version},\"id\":\"{id}\",\"name\":{name},\"class\":{cls},\"fallen\":false,\"xp\":{xp}}}";

    /// <summary>
    /// The cases pin the name rule: 3 to 20 characters, with a newline, a space or a non-ASCII
    /// letter refused; CheckName returns null only for an accepted name.
    /// </summary>
    [Theory]
    [InlineData("abc", true)]
    [InlineData("Twenty_Chars_Long_20", true)]
    [InlineData("ab", false)]
    [InlineData("Twenty_One_Chars_xx21", false)]
    [InlineData("abc\n", false)]
    [InlineData("a bc", false)]
    [InlineData("Zoë", false)]
    public void NameRule(string name, bool ok) => Assert.Equal(ok, CharacterFile.CheckName(name) is null);

    [Fact]
    public void NewCharacterSurvivesItsFileAndRefusesBadNameOrClass()
    {
        var c = CharacterFile.New("Ann_1", "paladin", new Random(3));
        Assert.Matches("^[0-9a-f]{16}$", c.Id);
        Assert.Equal(new CharacterRead.Ok(c), CharacterFile.Parse(CharacterFile.ToJson(c)));
        var bad = Assert.Throws<ArgumentException>(() => CharacterFile.New("x", "paladin", new Random(3)));
        // The thrown message starts with the same text CheckName returns for that name, so both
        // paths report the same reason.
        Assert.StartsWith(CharacterFile.CheckName("x")!, bad.Message);
        // Class names are case sensitive: "Paladin" is refused where "paladin" was accepted.
        Assert.Throws<ArgumentException>(() => CharacterFile.New("Ann", "Paladin", new Random(3)));
    }

    /// <summary>
    /// A version above the supported one yields Newer carrying that version, not Unreadable.
    /// </summary>
    [Fact]
    public void NewerFileIsNewerNotUnreadable() =>
        Assert.Equal(new CharacterRead.Newer(2), CharacterFile.Parse(Json(version: "2")));

    /// <summary>
    /// Each entry breaks one rule: not JSON, not an object, empty, version 0, version as a string,
    /// an upper-case or short id, a short or null name, an unknown class, negative, too large or
    /// string xp, and, in the last entry, xp removed entirely.
    /// </summary>
    public static TheoryData<string> Unreadable => new()
    {
        "not json", "[1]", "{}", Json(version: "0"), Json(version: "\"1\""), Json(id: "0123456789ABCDEF"), Json(id: "abc"),
        Json(name: "\"A\""), Json(name: "null"), Json(cls: "\"wizard\""), Json(xp: "-1"), Json(xp: "3000000000"), Json(xp: "\"5\""),
        Json().Replace(",\"xp\":5", ""),
    };

    [Theory, MemberData(nameof(Unreadable))]
    public void ParseRefuses(string json) => Assert.IsType<CharacterRead.Unreadable>(CharacterFile.Parse(json));

    /// <summary>
    /// Starting from xp 5: won with 10 gives 15, fallen with 10 gives 15 and sets the flag,
    /// left_by_choice keeps 5, and lost with -10 also keeps 5, so a negative amount takes nothing
    /// away.
    /// </summary>
    [Theory]
    [InlineData("won", 10, 15, false)]
    [InlineData("fallen", 10, 15, true)]
    [InlineData("left_by_choice", 10, 5, false)]
    [InlineData("lost", -10, 5, false)]
    public void ApplyBanksXpAndFalls(string outcome, int xp, int after, bool fallen)
    {
        var o = HeroOutcome.Parse(outcome)!;
        Assert.Equal(outcome, o.Wire);
        var c = CharacterFile.Apply(new Character(Id, "Ann", "ranger", false, 5), o, xp);
        Assert.Equal((after, fallen), (c.Xp, c.Fallen));
    }

    [Fact]
    public void ApplyCapsXpAndNeverRaisesTheFallen()
    {
        // int.MaxValue - 1 plus 10 stops at int.MaxValue instead of wrapping, and a character
        // already fallen stays fallen after a win.
        var c = CharacterFile.Apply(new Character(Id, "Ann", "ranger", true, int.MaxValue - 1), new HeroOutcome.Won(), 10);
        Assert.Equal((int.MaxValue, true), (c.Xp, c.Fallen));
        // Outcome parsing is case sensitive.
        Assert.Null(HeroOutcome.Parse("Won"));
    }

    /// <summary>
    /// Only xp minus banked is paid: 30 - 10 = 20 added to 5 gives 25, while 10 with 30 banked pays
    /// nothing and leaves 5. The note also round-trips a start value above 32 bits.
    /// </summary>
    [Theory]
    [InlineData(30, 10, false, 25, false)]
    [InlineData(30, 10, true, 25, true)]
    [InlineData(10, 30, false, 5, false)]
    public void RunNotePaysOnlyWhatWasNotBanked(int xp, int banked, bool fell, int after, bool fallen)
    {
        var note = new RunNote(xp, fell, 4321, 99L << 33, 77, banked);
        Assert.Equal(note, CharacterFile.ParseNote(CharacterFile.NoteJson(note)));
        var c = CharacterFile.ApplyNote(new Character(Id, "Ann", "ranger", false, 5), note);
        Assert.Equal((after, fallen), (c.Xp, c.Fallen));
    }

    /// <summary>
    /// ParseNote returns null for non-JSON, a non-object, missing fields, negative xp or banked,
    /// and a fallen that is not a boolean.
    /// </summary>
    [Theory]
    [InlineData("nope")]
    [InlineData("[]")]
    [InlineData("{\"xp\":1,\"banked\":0}")]
    [InlineData("{\"xp\":-1,\"banked\":0,\"fallen\":false,\"pid\":1,\"start\":1,\"runId\":1}")]
    [InlineData("{\"xp\":1,\"banked\":-1,\"fallen\":false,\"pid\":1,\"start\":1,\"runId\":1}")]
    [InlineData("{\"xp\":1,\"banked\":0,\"fallen\":0,\"pid\":1,\"start\":1,\"runId\":1}")]
    public void ParseNoteRefuses(string json) => Assert.Null(CharacterFile.ParseNote(json));
}
