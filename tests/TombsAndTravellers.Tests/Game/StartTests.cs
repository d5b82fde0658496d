using Godot;
using Godot.StandIn;
using TombsAndTravellers.Client.Screens;
using TombsAndTravellers.Rules.Characters;
using static TombsAndTravellers.Tests.Server.Loop;

namespace TombsAndTravellers.Tests.Game;

/// <summary>The game as the runner starts it: the main scene on the stand-in's loop, stepped
/// here, with user:// in a folder of the test's own.</summary>
public sealed class StartTests : IDisposable
{
    readonly string _user = Directory.CreateTempSubdirectory("tt-start").FullName;
    readonly List<Host> _hosts = [];

    string Store => Path.Combine(_user, "characters");
    string SettingsFile => Path.Combine(_user, "settings.cfg");

    /// <summary>
    /// Steps two frames so the main scene has put up its first screen before the test looks for it.
    /// </summary>
    Host Start(params string[] args)
    {
        var host = new Host(Project, args, _user);
        _hosts.Add(host);
        host.StepFrames(2);
        return host;
    }

    /// <summary>Runs a on the host's loop, as a click or a keystroke would come.</summary>
    static void Do(Host host, Action a)
    {
        // The Act runs in its first _Process and then frees itself; the second frame lets the
        // screen react to the change.
        host.Root.AddChild(new Act { Run = a });
        host.StepFrames(2);
    }

    static void Press(Host host, Button button) => Do(host, () => button.EmitSignal(BaseButton.SignalName.Pressed));

    /// <summary>
    /// Depth-first, each node before its children; a node queued for deletion is dropped with its
    /// whole subtree, so a screen being replaced is not found.
    /// </summary>
    static IEnumerable<Node> All(Node n) =>
        n.IsQueuedForDeletion() ? [] : n.GetChildren().SelectMany(All).Prepend(n);

    /// <summary>
    /// Single throws when the screen is absent or shown twice, so each call also checks that
    /// exactly one is up.
    /// </summary>
    static T Screen<T>(Host host) where T : Node => All(host.Root).OfType<T>().Single();

    static Button ButtonOf(Node screen, string text) => All(screen).OfType<Button>().First(b => b.Text == text);

    public void Dispose()
    {
        // The frame after Quit lets the quit take effect before the folder is deleted.
        foreach (var host in _hosts) { host.Tree.Quit(); host.StepFrames(1); }
        Directory.Delete(_user, true);
    }

    [Fact]
    public void CharactersScreenListsTheStoreAppliesPendingNotesAndOpensPlay()
    {
        Directory.CreateDirectory(Store);
        File.WriteAllText(Path.Combine(Store, "0000000000000001.json"),
            CharacterFile.ToJson(new Character("0000000000000001", "Ada", "paladin", false, 40)));
        // A note whose writer is long gone: applied at start.
        File.WriteAllText(Path.Combine(Store, "0000000000000001.run.json"),
            CharacterFile.NoteJson(new RunNote(30, false, 999_999_999, 1, 5, 0)));
        File.WriteAllText(Path.Combine(Store, "0000000000000002.json"),
            CharacterFile.ToJson(new Character("0000000000000002", "Bob", "ranger", true, 5)));
        File.WriteAllText(Path.Combine(Store, "junk.json"), "{");
        File.WriteAllText(Path.Combine(Store, "newer.json"), """{"version": 99}""");
        File.WriteAllText(SettingsFile, "[network]\nlan_address=\"127.0.0.1\"\n");

        var host = Start();
        var screen = Screen<Characters>(host);
        // Ada's 40 XP plus the note's 30 give the 70 shown; files that cannot be used are still
        // listed, but their buttons are disabled.
        Assert.Equal(
            [("Ada, Paladin, 70 XP", false), ("Bob, Ranger: Fallen", true),
             ("junk.json: cannot be read", true), ("newer.json: made by a newer game", true)],
            screen.CharacterButtons.Select(b => (b.Text, b.Disabled)));

        Press(host, screen.CharacterButtons.First());
        var play = Screen<Play>(host);
        Assert.Contains(All(play).OfType<Label>(), l => l.Text == "Playing as Ada");
        Assert.Equal("127.0.0.1", play.Lan.TargetAddress);
        // An address with no port is refused with the status message below, and no join is tried.
        Do(host, () => play.AddressEdit.Text = "127.0.0.1");
        Press(host, play.JoinButton);
        Assert.Equal("The address is host:port, for example 192.168.0.5:7777", play.Status.Text);
    }

    [Fact]
    public void CreateListsANewCharacterAndShowsARefusedNameOrAFailedSave()
    {
        var host = Start();
        var screen = Screen<Characters>(host);
        Do(host, () => screen.NewName.Text = "ab");
        Press(host, screen.CreateButton);
        Assert.Equal("Name: 3 to 20 letters, digits or underscores", screen.Message.Text);

        // Select(1) picks the second class, which the roster then shows as Ranger.
        Do(host, () => { screen.NewName.Text = "Cara"; screen.NewClass.Select(1); });
        Press(host, screen.CreateButton);
        Assert.Equal(["Cara, Ranger, 0 XP"], screen.CharacterButtons.Select(b => b.Text));
        Assert.Single(Directory.GetFiles(Store, "*.json"));

        // The store's folder is a file now, so the next save fails.
        Directory.Delete(Store, true);
        File.WriteAllText(Store, "");
        Do(host, () => screen.NewName.Text = "Dana");
        Press(host, screen.CreateButton);
        Assert.StartsWith("Could not save the character: ", screen.Message.Text);
        // The typed name stays after the failed save.
        Assert.Equal("Dana", screen.NewName.Text);
    }

    [Fact]
    public void OptionsSaveTheJoinServerRefuseAMalformedOneAndKeepAForcedOne()
    {
        var host = Start();
        Press(host, ButtonOf(Screen<Characters>(host), "Options"));
        var options = Screen<Options>(host);
        // A malformed join server keeps Options open and shows a message instead of saving.
        Do(host, () => options.NorayEdit.Text = "no such:host");
        Press(host, ButtonOf(options, "Back"));
        Assert.Equal("The join server is host or host:port, for example example.org:8890", options.Message.Text);
        Assert.True(options.IsInsideTree() && !options.IsQueuedForDeletion());

        Do(host, () => options.NorayEdit.Text = "127.0.0.1:9000");
        Press(host, ButtonOf(options, "Back"));
        Screen<Characters>(host);
        var saved = File.ReadAllText(SettingsFile);
        Assert.Contains("127.0.0.1:9000", saved);

        // The next start shows it; --noray shows its own, read-only, and saves nothing.
        foreach (var (args, shown) in new[] { (Array.Empty<string>(), "127.0.0.1:9000"), (new[] { "--noray", "127.0.0.1:8890" }, "127.0.0.1:8890") })
        {
            host = Start(args);
            Press(host, ButtonOf(Screen<Characters>(host), "Options"));
            options = Screen<Options>(host);
            Assert.Equal(shown, options.NorayEdit.Text);
            Assert.Equal(args.Length == 0, options.NorayEdit.Editable);
        }
        // With --noray given, Back writes nothing, so the settings file keeps the earlier save.
        Do(host, () => options.NorayEdit.Text = "127.0.0.1:7000");
        Press(host, ButtonOf(options, "Back"));
        Assert.Equal(saved, File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void ABadCommandLineExitsWithCode2()
    {
        // "none" is not a port, so the game quits at once with code 2.
        var host = Start("--port", "none");
        Assert.True(host.HasQuit);
        Assert.Equal(2, host.ExitCode);
    }

    sealed partial class Act : Node
    {
        public required Action Run { get; init; }
        public override void _Process(double delta) { Run(); QueueFree(); }
    }
}
