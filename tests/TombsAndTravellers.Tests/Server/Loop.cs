using Vector3 = System.Numerics.Vector3;
using Godot;
using Godot.StandIn;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Tests.Server;

/// <summary>The program joining itself in one process: a run server started as the main scene
/// starts it (`--server`), and its clients, each on a stand-in tree of its own, over loopback.</summary>
sealed class Loop : IDisposable
{
    public static readonly string Project = Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "../../../../../002_TombsAndTravellers/src"));

    static int _nextPort = 24000 + Environment.ProcessId % 500 * 16;

    public readonly string Dir = Directory.CreateTempSubdirectory("tt-server-").FullName;
    readonly List<Host> _hosts = [];
    public int Port { get; } = Interlocked.Increment(ref _nextPort);
    public Host ServerHost { get; }
    public RunServer Server => ServerHost.Root.FindChildren("*", "", true, false).OfType<RunServer>().First();

    public Loop(params string[] args)
    {
        ServerHost = Main(["--server", "--port", Port.ToString(), "--lock-dir", Dir, .. args]);
        Until(() => Server.Open);
    }

    /// <summary>A tree running the main scene with this command line.</summary>
    public Host Main(params string[] args)
    {
        var host = new Host(Project, args, Dir);
        _hosts.Add(host);
        return host;
    }

    public Host Add(Node node)
    {
        var host = new Host(Project, userDataDir: Dir, mainScene: "");
        _hosts.Add(host);
        host.Root.AddChild(node);
        return host;
    }

    /// <summary>Steps every tree one physics tick at a time, without sleeping, until done.</summary>
    public bool Until(Func<bool> done, int frames = 600)
    {
        for (var i = 0; i < frames && !done(); i++)
            foreach (var h in _hosts) h.Step(1.0 / 30);
        return done();
    }

    /// <summary>Steps every tree in real time, for what counts in seconds.</summary>
    public bool RealUntil(Func<bool> done, double seconds) => ServerHost.RunUntil(done, seconds, [.. _hosts.Skip(1)]);

    public void Frames(int n) => Until(() => false, n);

    /// <summary>A bare client: the program's Transport on an ENet client, saying this Hello once
    /// connected (by default a player without a character under the ticket).</summary>
    public Peer Join(string ticket, Hello? hello = null)
    {
        var peer = new Peer();
        Add(peer.Transport);
        var enet = new ENetMultiplayerPeer();
        enet.CreateClient("127.0.0.1", Port);
        var mp = (SceneMultiplayer)peer.Transport.Multiplayer;
        mp.MultiplayerPeer = enet;
        mp.ConnectedToServer += () => peer.Send(hello ?? new Hello(Codec.Version, ticket, ticket, "", ""));
        mp.ServerDisconnected += () => peer.Gone = true;
        return peer;
    }

    /// <summary>Joins and waits for the Welcome and a snapshot.</summary>
    public Peer Joined(string ticket, Hello? hello = null)
    {
        var peer = Join(ticket, hello);
        Assert.True(Until(() => peer.Last<Snapshot>() is { } s && s.Creatures.Any(c => c.Id == peer.Id)));
        peer.At = peer.Hero.Position;
        return peer;
    }

    /// <summary>Walks a hero to a point by honest moves, a tick's walk each frame.</summary>
    public void Walk(Peer peer, Vector3 to)
    {
        Assert.True(Until(() =>
        {
            var left = to - peer.At;
            peer.At += left.Length() <= 0.15f ? left : Vector3.Normalize(left) * 0.15f;
            peer.Move(peer.At);
            return left == Vector3.Zero;
        }, 1000));
    }

    /// <summary>A creature of the server's, for setting a scene up.</summary>
    public Creature Creature(Func<Creature, bool> which) =>
        Server.FindChildren("*", "", true, false).OfType<Creature>().First(which);

    public void Dispose()
    {
        foreach (var h in _hosts) h.Tree.Quit(0);
        foreach (var h in _hosts) h.Step(0);
        Directory.Delete(Dir, true);
    }
}

sealed class Peer
{
    public readonly Transport Transport = new();
    public readonly List<Message> Got = [];
    public bool Gone;
    public Vector3 At;
    uint _tick;

    public Peer() => Transport.Received += (_, m) => Got.Add(m);

    public void Send(Message m) => Transport.Send(1, m, Codec.IsReliable(m));

    public T? Last<T>() where T : Message => Got.OfType<T>().LastOrDefault();

    public int Id => Last<Welcome>()?.YourCreatureId ?? -1;

    /// <summary>Its own hero in the newest snapshot.</summary>
    public CreatureState Hero => Last<Snapshot>()!.Creatures.First(c => c.Id == Id);

    /// <summary>A move to this point at the next tick, under the sequence the last correction gave.</summary>
    public uint Move(Vector3 at)
    {
        Send(new Move(Last<Snapshot>()!.Tick, new HeroMove(Next(), Last<Corrected>()?.Seq ?? 0, at, Vector3.Zero, 0f, default,
            MoveFlags.Grounded, Buttons.None, at - Vector3.UnitZ, 0f)));
        return _tick;
    }

    uint Next() => _tick = Math.Max(_tick + 1, Last<Snapshot>()!.Tick + 1);

    public uint Claim(int target, Vector3 at)
    {
        Send(new BlowClaim(Next(), Abilities.Strike, at, 0f, [target]));
        return _tick;
    }
}
