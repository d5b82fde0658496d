using System.Diagnostics;
using Godot;
using Godot.StandIn;
using TombsAndTravellers.Client;
using TombsAndTravellers.Client.Screens;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Host;
using static TombsAndTravellers.Tests.Server.Loop;
using static TombsAndTravellers.Tests.Game.Party;

namespace TombsAndTravellers.Tests.Game;

/// <summary>Jobs 7, 3 and 15: joins by code through the noray replacement (stubs/Noray), started
/// here as a child process on loopback. Its UDP registrar is on the game's fixed 8809, so these
/// never run beside another network test.</summary>
[Collection("loopback")]
public sealed class NorayTests : IDisposable
{
    const int NorayPort = 19890;
    readonly string _dir = Directory.CreateTempSubdirectory("tt-noray").FullName;
    readonly List<Process> _children = [];
    readonly List<Host> _hosts = [];
    readonly List<string> _out = [];

    /// <summary>The Play screen's LAN search asks this machine only.</summary>
    const string LanSetting = "[network]\nlan_address=\"127.0.0.1\"\n";

    public NorayTests()
    {
        // The bots' own user folder, from the XDG_DATA_HOME they are given.
        var bots = Directory.CreateDirectory(Path.Combine(_dir, "godot", "app_userdata", "TombsAndTravellers")).FullName;
        File.WriteAllText(Path.Combine(bots, "settings.cfg"), LanSetting);
        Assert.Contains("noray listening", Child(Path.Combine(AppContext.BaseDirectory, "Noray"),
            "--tcp", NorayPort.ToString()).StandardOutput.ReadLine());
    }

    Process Child(string exe, params string[] args)
    {
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["XDG_DATA_HOME"] = _dir;
        var child = Process.Start(start)!;
        child.ErrorDataReceived += (_, _) => { };
        child.BeginErrorReadLine();
        _children.Add(child);
        return child;
    }

    /// <summary>A bot as the README starts it, its printed lines gathered into _out.</summary>
    Process Bot(params string[] args)
    {
        var bot = Child(Path.Combine(AppContext.BaseDirectory, "GodotRunner"), ["--headless", "--path", Project, "--",
            "--bot", "--noray", $"127.0.0.1:{NorayPort}", "--to-exit", "--data-dir", Path.Combine(_dir, args[^1]), .. args]);
        bot.OutputDataReceived += (_, e) => { lock (_out) if (e.Data != null) _out.Add(e.Data); };
        bot.BeginOutputReadLine();
        return bot;
    }

    bool Printed(string line) { lock (_out) return _out.Any(l => l.StartsWith(line)); }

    /// <summary>A game at its Play screen, playing a new character of its own user folder.</summary>
    (Host, Play) Game(string name, string? settings, params string[] args)
    {
        var user = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        File.WriteAllText(Path.Combine(user, "settings.cfg"), LanSetting + (settings != null ? $"noray_host=\"{settings}\"\n" : ""));
        new CharacterStore(Path.Combine(user, "characters")).Create(name, "paladin");
        var host = new Host(Project, args, user);
        _hosts.Add(host);
        host.StepFrames(2);
        // The host's server child keeps its lock in this game's folder, and is stopped at the end.
        Nodes(host).OfType<Menu>().Single().Host.LockDir = Path.Combine(user, "host");
        Press(host, Nodes(host).OfType<Characters>().Single().CharacterButtons.First());
        return (host, Nodes(host).OfType<Play>().Single());
    }

    static void JoinCode(Host host, Play play, string code)
    {
        host.Do(() => play.CodeEdit.Text = code);
        Press(host, play.JoinCodeButton);
    }

    static Hud? HudOf(Host host) => Nodes(host).OfType<Hud>().FirstOrDefault();

    public void Dispose()
    {
        foreach (var host in _hosts) { host.Do(() => Nodes(host).OfType<Menu>().Single().Host.Stop()); host.Tree.Quit(); host.StepFrames(1); }
        foreach (var child in _children) { if (!child.HasExited) child.Kill(true); child.WaitForExit(); child.Dispose(); }
        // A bot's hosted server outlives its bot by a moment; it is gone before the next test.
        if (ServerLock.ReadInfo(Path.Combine(_dir, "godot/app_userdata/TombsAndTravellers/host")) is { } info)
            try { using var server = Process.GetProcessById(info.Pid); server.Kill(); server.WaitForExit(); } catch (ArgumentException) { }
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void HostShowsTheCodeAndASecondGameTypesItAndJoinsDirectly()
    {
        // Job 3: the first game's join server is its saved option, the second's is forced by --noray.
        var (a, aPlay) = Game("Ada", $"127.0.0.1:{NorayPort}");
        var (b, bPlay) = Game("Bea", null, "--noray", $"127.0.0.1:{NorayPort}");
        Press(a, aPlay.HostButton);
        Assert.True(a.RunUntil(() => HudOf(a)?.HostLabel.Text.StartsWith("Game code: ") == true, 20));
        var hud = HudOf(a)!;
        Assert.True(hud.WaitingRoom.Visible);
        var code = hud.HostLabel.Text["Game code: ".Length..];
        Assert.Matches("^[A-Z2-9]{6}$", code);

        JoinCode(b, bPlay, " " + code.ToLowerInvariant());
        Assert.True(b.RunUntil(() => HudOf(b)?.WaitingRoom?.Names.Text == "Ada\nBea" && hud.WaitingRoom.Names.Text == "Ada\nBea", 15, a));
        // Directly: B's connection goes to the port the host's server serves on, not to a relay.
        var served = global::TombsAndTravellers.Rules.Host.ServerLock.ReadInfo(Path.Combine(_dir, "Ada", "host"))!.Port;
        Assert.Equal(served, ((ENetMultiplayerPeer)HudOf(b)!.Client.Multiplayer.MultiplayerPeer).GetPeer(1).GetRemotePort());
    }

    /// <summary>A drop while the direct join still waits for its welcome is left to the relay
    /// attempt, which joins through noray's relay instead of the game being given up.</summary>
    [Fact]
    public void ADropBeforeTheDirectWelcomeIsLeftToTheRelay()
    {
        var (a, aPlay) = Game("Ada", $"127.0.0.1:{NorayPort}");
        var (b, bPlay) = Game("Bea", $"127.0.0.1:{NorayPort}");
        Press(a, aPlay.HostButton);
        Assert.True(a.RunUntil(() => HudOf(a)?.HostLabel.Text.StartsWith("Game code: ") == true, 20));
        JoinCode(b, bPlay, HudOf(a)!.HostLabel.Text["Game code: ".Length..]);
        Assert.True(b.RunUntil(() => HudOf(b) != null, 10, a));
        var direct = HudOf(b)!;
        b.Do(() => { Assert.Null(direct.Client.Welcome); direct.Client.DropConnection(); });
        Assert.True(b.RunUntil(() => HudOf(b) is { } hud && hud != direct && hud.WaitingRoom?.Names.Text == "Ada\nBea", 20, a));
    }

    public static TheoryData<string?, string, string> Refusals => new()
    {
        { null, "ABCDEF", "Joining by code needs a join server: set it under Options" },
        { $"127.0.0.1:{NorayPort}", "ZZZZZZ", "No game with that code" },
        { $"127.0.0.1:{NorayPort + 1}", "ZZZZZZ", "Could not reach the join server" },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void JoinByCodeSaysWhyItCannot(string? noray, string code, string status)
    {
        var (game, play) = Game("Cyd", noray);
        JoinCode(game, play, code);
        Assert.True(game.RunUntil(() => play.Status.Text == status && !play.JoinCodeButton.Disabled, 10));
    }

    /// <summary>Job 7 through the relay (--relay-only), and job 15's drop: the joined bot drops once,
    /// asks the join server again and comes back; both play the run to the exit through it.</summary>
    [Theory]
    [InlineData("--relay-only", "Joining through noray's relay")]
    [InlineData("--drop-after", "Asked noray again for the game's address")]
    public void BotsHostAndJoinByCodeAndPlayTheRun(string option, string says)
    {
        var host = Bot("--host", "--start-at", "2", "--character", "Ada");
        Assert.True(SpinWait.SpinUntil(() => Printed("BOT code "), 20_000));
        string code;
        lock (_out) code = _out.First(l => l.StartsWith("BOT code "))["BOT code ".Length..];
        var guest = Bot(["--join-code", code, .. option == "--drop-after" ? new[] { option, "3" } : [option], "--character", "Bea"]);
        Assert.True(guest.WaitForExit(40_000) && host.WaitForExit(10_000));
        // Without a limit, the wait also takes in the last printed lines.
        guest.WaitForExit();
        host.WaitForExit();
        Assert.Equal((0, 0), (guest.ExitCode, host.ExitCode));
        Assert.True(Printed(says));
        lock (_out) Assert.Equal(option == "--drop-after" ? 1 : 0, _out.Count(l => l == "BOT dropping the connection"));
        lock (_out) Assert.Equal(2, _out.Count(l => l.StartsWith("BOT run won")));
    }

    /// <summary>The protocol branches the joins rest on, on Noray's own calls with short limits.</summary>
    [Fact]
    public async Task RelayAfterAFailedPunchRefusalAndASilentRegistrar()
    {
        var fast = new NorayOptions(HandshakeSeconds: 1, UdpSeconds: 0.5);
        using var registered = (await Noray.RegisterHost("127.0.0.1", NorayPort, default, fast))!;
        var server = new ENetMultiplayerPeer();
        Assert.Equal(Error.Ok, server.CreateServer(registered.LocalPort));
        registered.Serve(server.Host);
        // The host does not answer the punch in time (it polls nothing yet), so the join asks for
        // the relay, which the host then answers.
        var join = Noray.Join("127.0.0.1", NorayPort, registered.Code, default, false, fast);
        await Task.Delay(1500);
        while (!join.IsCompleted) { registered.Poll(); await Task.Delay(50); }
        Assert.IsType<NorayJoin.Relay>(await join);
        server.Close();

        // A refused relay says noray's words; a registrar that never answers fails both sides.
        Assert.Equal(new NorayJoin.NotFound("No game with that code"), await Noray.Join("127.0.0.1", NorayPort, "ZZZZZZ", default, true, fast));
        var silent = fast with { RegistrarPort = NorayPort + 2 };
        Assert.Null(await Noray.RegisterHost("127.0.0.1", NorayPort, default, silent));
        Assert.IsType<NorayJoin.Unreachable>(await Noray.Join("127.0.0.1", NorayPort, registered.Code, default, false, silent));
    }
}
