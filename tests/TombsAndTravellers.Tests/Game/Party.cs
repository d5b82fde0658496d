using Godot;
using Godot.StandIn;
using TombsAndTravellers.Client;
using TombsAndTravellers.Client.Screens;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Characters;
using static TombsAndTravellers.Tests.Server.Loop;

namespace TombsAndTravellers.Tests.Game;

/// <summary>A run server started as the main scene starts it (`--server`) and games joining it
/// from their Play screens, each a stand-in tree of its own with its own user folder, stepped
/// here in lockstep over loopback.</summary>
sealed class Party : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("tt-run").FullName;
    readonly List<Host> _hosts = [];
    public int Port { get; }
    public Host ServerHost { get; private set; } = null!;
    public RunServer Server => Nodes(ServerHost).OfType<RunServer>().First();

    public Party(int port, params string[] args)
    {
        Port = port;
        StartServer(args);
    }

    public void StartServer(params string[] args)
    {
        ServerHost = Add(new Host(Project, ["--server", "--port", Port.ToString(), "--lock-dir", Path.Combine(Dir, "server"), .. args],
            Path.Combine(Dir, "server")));
        Assert.True(Until(() => Server.Open));
    }

    Host Add(Host host)
    {
        _hosts.Add(host);
        return host;
    }

    public static IEnumerable<Node> Nodes(Host host) =>
        host.Root.FindChildren("*", "", true, false).Where(n => !n.IsQueuedForDeletion());

    public string Store(string name) => Path.Combine(Dir, name, "characters");

    /// <summary>A game of its own folder at the Characters screen, with this character in its store.</summary>
    public Host Game(string name, string cls, params string[] args)
    {
        if (!Directory.Exists(Store(name))) new CharacterStore(Store(name)).Create(name, cls);
        // The Play screen's LAN search asks this machine only.
        File.WriteAllText(Path.Combine(Dir, name, "settings.cfg"), "[network]\nlan_address=\"127.0.0.1\"\n");
        var host = Add(new Host(Project, args, Path.Combine(Dir, name)));
        host.StepFrames(2);
        return host;
    }

    /// <summary>The game joins the server by address from its Play screen.</summary>
    public Host Join(string name, string cls = "paladin", params string[] args)
    {
        var host = Game(name, cls, args);
        Press(host, Nodes(host).OfType<Characters>().Single().CharacterButtons.First());
        var play = Nodes(host).OfType<Play>().Single();
        host.Do(() => play.AddressEdit.Text = $"127.0.0.1:{Port}");
        Press(host, play.JoinButton);
        return host;
    }

    public static void Press(Host host, Button button)
    {
        host.Do(() => button.EmitSignal(BaseButton.SignalName.Pressed));
        host.StepFrames(2);
    }

    /// <summary>An input event as the engine hands it to the tree.</summary>
    public static void Key(Host host, string action) =>
        host.Do(() => Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = true }));

    public static ClientView? View(Host host) => Nodes(host).OfType<ClientView>().FirstOrDefault();

    public static RunClient ClientOf(Host host) => View(host)!.Client;

    public static Hud HudOf(Host host) => View(host)!.Hud!;

    /// <summary>A creature of the server's, for setting a scene up.</summary>
    public Creature Creature(int id) => Nodes(ServerHost).OfType<Creature>().First(c => c.Id == id);

    /// <summary>Steps every tree one physics tick at a time, without sleeping, until done.</summary>
    public bool Until(Func<bool> done, int frames = 600)
    {
        for (var i = 0; i < frames && !done(); i++)
            foreach (var h in _hosts) h.Step(1.0 / 30);
        return done();
    }

    /// <summary>Steps every tree in real time, for what counts in seconds of the real clock.</summary>
    public bool RealUntil(Func<bool> done, double seconds) =>
        _hosts[0].RunUntil(done, seconds, [.. _hosts.Skip(1)]);

    public void Stop(Host host)
    {
        host.Tree.Quit(0);
        host.Step(0);
        _hosts.Remove(host);
    }

    public void Dispose()
    {
        foreach (var h in _hosts) h.Tree.Quit(0);
        foreach (var h in _hosts) h.Step(0);
        Directory.Delete(Dir, true);
    }
}
