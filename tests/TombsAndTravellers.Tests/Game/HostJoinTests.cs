using System.Diagnostics;
using System.Text.RegularExpressions;
using Godot;
using Godot.StandIn;
using TombsAndTravellers.Client;
using TombsAndTravellers.Client.Screens;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Characters;
using TombsAndTravellers.Rules.Host;
using TombsAndTravellers.Rules.Net;
using static TombsAndTravellers.Tests.Server.Loop;
using static TombsAndTravellers.Tests.Game.Party;

namespace TombsAndTravellers.Tests.Game;

/// <summary>Hosting, joining and the LAN list through the Play screen, and the bots' plans, over
/// loopback. The hosted server is the runner started again as HostProcess starts it; it reads
/// user:// from $XDG_DATA_HOME as Godot does, so each test sets its own and its games use the same
/// folder (the collection keeps these tests apart from the other network tests).</summary>
[Collection("loopback")]
public sealed class HostJoinTests : IDisposable
{
    /// <summary>
    /// The runner executable in the test output folder; Run starts it as a child process.
    /// </summary>
    static readonly string Runner = Path.Combine(AppContext.BaseDirectory, "GodotRunner");
    /// <summary>
    /// Written into each user folder's settings.cfg, so the game's lan_address is loopback.
    /// </summary>
    const string LanSetting = "[network]\nlan_address=\"127.0.0.1\"\n";

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own root, which Dispose
    /// deletes.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("tt-hostjoin").FullName;
    /// <summary>
    /// Kept so Dispose can put it back; restoring a null value removes the variable again.
    /// </summary>
    readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Games built by this test, stepped by Until and stopped in Dispose.
    /// </summary>
    readonly List<Host> _hosts = [];
    readonly List<Process> _processes = [];

    /// <summary>user:// of a game started without a folder of its own, and of its server child</summary>
    string User => Path.Combine(_root, "godot", "app_userdata", "TombsAndTravellers");
    /// <summary>
    /// ServerLock keeps server.json here; ReadInfo on it gives the server's port, pid and parent
    /// pid.
    /// </summary>
    string HostDir => Path.Combine(User, "host");

    public HostJoinTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        Directory.CreateDirectory(User);
        // Games given their own folder get this file from PlayAs instead.
        File.WriteAllText(Path.Combine(User, "settings.cfg"), LanSetting);
    }

    /// <summary>
    /// Order matters: servers are stopped and games quit first, then child processes are killed.
    /// The folder is deleted only after waiting for the server named in HostDir.
    /// </summary>
    public void Dispose()
    {
        // The games' server children watch this process, which lives on: stopped here.
        foreach (var host in _hosts)
        {
            // Stops the server child that this game's menu started.
            foreach (var menu in All(host.Root).OfType<Menu>()) menu.Host.Stop();
            host.Tree.Quit();
            // One frame lets the tree act on the quit.
            host.StepFrames(1);
        }
        foreach (var p in _processes)
        {
            // Raises InvalidOperationException when there is no process to kill or wait on; that
            // case is skipped.
            try { p.Kill(entireProcessTree: true); p.WaitForExit(); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        // Ends early when server.json is absent or its pid has exited, otherwise gives up after
        // three seconds.
        SpinWait.SpinUntil(() => ServerLock.ReadInfo(HostDir) is not { } info || Gone(info.Pid), 3000);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Directory.Delete(_root, true);
    }

    /// <summary>A game started as the runner starts it, its character picked: on its Play screen.
    /// user is its own user:// folder (with the LAN setting), else the one its server child reads.</summary>
    (Host Game, Play Play) PlayAs(string name, string? user = null, params string[] args)
    {
        var store = Path.Combine(user ?? User, "characters");
        Directory.CreateDirectory(store);
        // The shared folder already has this file from the constructor.
        if (user is not null) File.WriteAllText(Path.Combine(user, "settings.cfg"), LanSetting);
        // The name's hash as eight hex digits, then eight zeros: a hash of 1a2b3c4d gives
        // "1a2b3c4d00000000". string hashes vary between runs but stay fixed within one.
        var id = $"{name.GetHashCode():x8}00000000";
        File.WriteAllText(Path.Combine(store, id + ".json"), CharacterFile.ToJson(new Character(id, name, "paladin", false, 0)));
        var game = new Host(Project, args, user);
        _hosts.Add(game);
        // Two frames give the Characters screen time to build before Single looks for it.
        game.StepFrames(2);
        // Picking the only character moves the game to its Play screen; Single throws unless
        // exactly one is there.
        Press(game, Single<Characters>(game).CharacterButtons.First());
        return (game, Single<Play>(game));
    }

    /// <summary>
    /// Returns the existing folder if a test asks for the same name again.
    /// </summary>
    string OwnDir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// Depth-first, parent before children; a node queued for deletion is skipped with its whole
    /// subtree, so screens being freed are not found.
    /// </summary>
    static IEnumerable<Node> All(Node n) =>
        n.IsQueuedForDeletion() ? [] : n.GetChildren().SelectMany(All).Prepend(n);

    /// <summary>
    /// Throws when the tree holds no T or holds more than one.
    /// </summary>
    static T Single<T>(Host host) where T : Node => All(host.Root).OfType<T>().Single();

    static WaitingRoom? Room(Host host) => All(host.Root).OfType<WaitingRoom>().SingleOrDefault();

    /// <summary>
    /// Sorted, so patterns such as ["Ada", "Bea"] match whatever order players joined in; empty
    /// when there is no waiting room.
    /// </summary>
    static string[] NamesIn(Host host) => Room(host) is { } room ? [.. room.Names.Text.Split('\n').Order()] : [];

    static void Do(Host host, Action a)
    {
        // The action runs inside the game, and two frames follow so its effects are shown.
        host.Do(a);
        host.StepFrames(2);
    }


    /// <summary>
    /// Throws if the screen has no button with that text.
    /// </summary>
    static Button ButtonOf(Node screen, string text) => All(screen).OfType<Button>().First(b => b.Text == text);

    /// <summary>Steps every game in real time until done, for at most the given seconds.</summary>
    bool Until(Func<bool> done, double seconds = 10) => _hosts[0].RunUntil(done, seconds, [.. _hosts.Skip(1)]);

    static bool Gone(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id, which counts as
        // gone.
        try { using var p = Process.GetProcessById(pid); return p.HasExited; }
        catch (ArgumentException) { return true; }
    }

    /// <summary>The runner started as the README starts it, its output kept.</summary>
    (Process Process, Func<string> Output) Run(params string[] userArgs)
    {
        // Standard error is redirected too and read by an empty handler, so the pipe is drained
        // and the child never blocks on a full buffer.
        var info = new ProcessStartInfo(Runner) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Arguments after "--" go to the game, not the runner.
        foreach (var a in (string[])["--headless", "--path", Project, "--", .. userArgs]) info.ArgumentList.Add(a);
        var p = Process.Start(info)!;
        _processes.Add(p);
        var output = new System.Text.StringBuilder();
        // Lines arrive on another thread, hence the lock; the null line at end of stream adds an
        // empty line.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        return (p, () => { lock (output) return output.ToString(); });
    }

    /// <summary>Waits in real time for another process's server to publish its port.</summary>
    ServerInfo Published(Func<bool>? quit = null)
    {
        var clock = Stopwatch.StartNew();
        // Fails after 15 seconds, or sooner once quit reports that the child has exited; without
        // quit only the time limit applies.
        while (ServerLock.ReadInfo(HostDir) is null)
        {
            Assert.True(clock.Elapsed.TotalSeconds < 15 && quit?.Invoke() != true, "no server.json");
            Thread.Sleep(100);
        }
        return ServerLock.ReadInfo(HostDir)!;
    }

    [Fact]
    public void HostingStartsTheServerOpensTheWaitingRoomWithStartAndLeavingStopsTheServer()
    {
        var (ada, play) = PlayAs("Ada", null, "--port", "17701");
        Press(ada, play.HostButton);
        // Checked straight after the press, before any frame is stepped.
        Assert.Equal("Starting your game...", play.Status.Text);
        Assert.True(Until(() => Room(ada) is { Visible: true } && NamesIn(ada) is ["Ada"]));
        var info = ServerLock.ReadInfo(HostDir)!;
        Assert.Equal(17701, info.Port);
        // The hosting game runs in this test process, so the server names it as parent.
        Assert.Equal(Environment.ProcessId, info.ParentPid);
        Assert.True(Room(ada)!.StartButton.Visible);
        Assert.Equal("", Room(ada)!.Notice.Text);

        Press(ada, ButtonOf(Room(ada)!, "Leave"));
        // Leaving goes back to the Characters screen, and the server process must have exited as
        // well.
        Assert.True(Until(() => All(ada.Root).OfType<Characters>().Any() && Gone(info.Pid), 5));
        Assert.Null(Room(ada));
    }

    [Fact]
    public void AnotherGameHostingOnThisPcIsRefused()
    {
        // A bot is another game on this PC, hosting from the same user folder.
        var (bot, output) = Run("--bot", "--host", "--port", "17702", "--data-dir", OwnDir("bot"));
        // The bot's server inherits XDG_DATA_HOME, so it publishes into the same HostDir.
        Published(() => bot.HasExited);
        Assert.True(SpinWait.SpinUntil(() => output().Contains("BOT hosting on port 17702"), 10_000));

        var (ada, play) = PlayAs("Ada", null, "--port", "17703");
        Press(ada, play.HostButton);
        Assert.True(Until(() => play.Status.Text != "Starting your game...", 5));
        Assert.Equal("Another game on this PC is hosting", play.Status.Text);
        // After the refusal the button works again, and the bot's game is left running.
        Assert.False(play.HostButton.Disabled);
        Assert.False(bot.HasExited);
    }

    [Fact]
    public void ALeftoverServerWhoseGameDiedIsStoppedAndSaidSo()
    {
        // A server with no game to watch: its server.json names no living parent.
        var (leftover, _) = Run("--server", "--port", "17704");
        // A server started by --server alone records parent pid 0.
        Assert.Equal(0, Published(() => leftover.HasExited).ParentPid);

        var (ada, play) = PlayAs("Ada", null, "--port", "17705");
        Press(ada, play.HostButton);
        Assert.True(Until(() => Room(ada) is { Visible: true }));
        Assert.Equal("Stopped a server left from an earlier game", Room(ada)!.Notice.Text);
        Assert.True(leftover.HasExited);
        // server.json now describes the new server: the new port and this process as parent.
        Assert.Equal((17705, Environment.ProcessId), (ServerLock.ReadInfo(HostDir)!.Port, ServerLock.ReadInfo(HostDir)!.ParentPid));
    }

    [Fact]
    public void JoinedByAddressAndFromTheLanListEveryoneSeesThePartyAndTheHostsStartStartsTheRun()
    {
        var (ada, hostPlay) = PlayAs("Ada", null, "--port", "17706");
        Press(ada, hostPlay.HostButton);
        Assert.True(Until(() => Room(ada) is { Visible: true }));

        var (bea, play) = PlayAs("Bea", OwnDir("bea"));
        // The spaces test that the address is accepted with blanks around it.
        Do(bea, () => play.AddressEdit.Text = " 127.0.0.1:17706 ");
        Press(bea, play.JoinButton);
        Assert.True(Until(() => NamesIn(ada) is ["Ada", "Bea"] && NamesIn(bea) is ["Ada", "Bea"]));

        // The LAN list shows the game from its server's answer; a click joins it.
        var (cara, lan) = PlayAs("Cara", OwnDir("cara"));
        var listed = $"{System.Environment.MachineName}, 2 heroes";
        // Only an enabled entry counts, as a disabled one would be another version.
        Assert.True(Until(() => lan.LanList.GetChildren().OfType<Button>().Any(b => b.Text == listed && !b.Disabled), 5));
        Press(cara, lan.LanList.GetChildren().OfType<Button>().Single(b => b.Text == listed));
        Assert.True(Until(() => new[] { ada, bea, cara }.All(g => NamesIn(g) is ["Ada", "Bea", "Cara"])));

        // Only the host may start.
        Assert.Equal([true, false, false], new[] { ada, bea, cara }.Select(g => Room(g)!.StartButton.Visible));
        Press(ada, Room(ada)!.StartButton);
        // The waiting rooms are hidden and every client has a hero, so the run has begun for all
        // three.
        Assert.True(Until(() => new[] { ada, bea, cara }.All(g => !Room(g)!.Visible && Single<ClientView>(g).Client.Hero is not null)));
    }

    [Fact]
    public void JoiningAnAddressWithNoGameSaysItCouldNotConnect()
    {
        var (bea, play) = PlayAs("Bea", OwnDir("bea"));
        Do(bea, () => play.AddressEdit.Text = "127.0.0.1:17707");
        Press(bea, play.JoinButton);
        // The client view appears at once and is removed again when the connection fails.
        Assert.NotNull(Single<ClientView>(bea));
        Assert.True(Until(() => All(bea.Root).OfType<Play>().SingleOrDefault()?.Status.Text == "Could not connect to the game", 8));
        Assert.Empty(All(bea.Root).OfType<ClientView>());
    }

    [Fact]
    public void TheLanListFollowsTheAnswersMarksAnotherVersionAndForgetsASilentGame()
    {
        var (bea, play) = PlayAs("Bea", OwnDir("bea"));
        var game = new LanGame(Codec.Version, 17708, "Cy", 1, false);
        // A second engine with no main scene, only there to answer LAN searches.
        var answers = new Host(Project, userDataDir: OwnDir("answers"), mainScene: "");
        _hosts.Add(answers);
        // The lambda reads the variable game at each answer, so assigning game at 465 changes what
        // the next answer says.
        var answer = new LanAnswer { Describe = () => game };
        answers.Do(() => answers.Root.AddChild(answer));
        string[] Listed() => [.. play.LanList.GetChildren().OfType<Button>().Where(b => !b.IsQueuedForDeletion())
            .Select(b => $"{b.Text}{(b.Disabled ? " [off]" : "")}")];

        foreach (var (now, shown) in new[]
        {
            (game, "Cy, 1 hero"),
            (game with { Heroes = 2, Started = true }, "Cy, 2 heroes, started"),
            (game with { Version = 2 }, "Cy, 1 hero (other version) [off]"),
        })
        {
            game = now;
            // On failure, the message shows what the list held.
            Assert.True(Until(() => Listed() is [var one] && one == shown, 4), string.Join("|", Listed()));
        }

        // Silent for longer than the list keeps a game: it goes.
        answers.Do(() => answer.QueueFree());
        // 120 frames stepped without sleeping.
        bea.StepFrames(30 * 4);
        Assert.Empty(Listed());
    }

    [Fact]
    public void BotsHostAndJoinOnTheLanAndPlayOneRunToTheExit()
    {
        var ada = OwnDir("ada");
        var (host, hostOut) = Run("--bot", "--host", "--start-at", "2", "--to-exit", "--port", "17709", "--character", "Ada", "--data-dir", ada);
        Published(() => host.HasExited);
        var (join, joinOut) = Run("--bot", "--join-lan", "17709", "--to-exit", "--character", "Bea", "--data-dir", OwnDir("bea"));
        // Bounded waits first, then unbounded ones, since only the parameterless WaitForExit also
        // waits for the last redirected output lines.
        Assert.True(host.WaitForExit(30_000) && join.WaitForExit(10_000));
        host.WaitForExit();
        join.WaitForExit();
        Assert.Equal((0, 0), (host.ExitCode, join.ExitCode));
        Assert.Contains("BOT hosting on port 17709", hostOut());
        Assert.Matches("started with 2 heroes", hostOut());
        Assert.Contains("BOT run won outcome won", joinOut());
        // The xp the host printed must match the xp saved in Ada's character file.
        var xp = int.Parse(Regex.Match(hostOut(), "BOT run won outcome won xp (\\d+)").Groups[1].Value);
        // Exactly one character file is expected in the data folder.
        var file = Assert.Single(Directory.GetFiles(ada, "*.json"));
        var saved = Assert.IsType<CharacterRead.Ok>(CharacterFile.Parse(File.ReadAllText(file))).Character;
        Assert.Equal(("Ada", false, xp), (saved.Name, saved.Fallen, saved.Xp));
    }

    [Fact]
    public void ABotFindingNoGameOnTheLanGivesUpWithCode1()
    {
        var bot = new Host(Project, ["--bot", "--join-lan", "17710", "--data-dir", OwnDir("bot")]);
        _hosts.Add(bot);
        // Its search counts game time, so stepping without sleeping runs it out.
        for (var i = 0; i < 40 && !bot.HasQuit; i++) bot.StepFrames(30);
        Assert.Equal((true, 1), (bot.HasQuit, bot.ExitCode));
        Assert.Contains("BOT found no game on port 17710 on the LAN", bot.Errors);
    }
}
