using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Perf;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Ai;
using TombsAndTravellers.Rules.Host;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.World;
using Noise = TombsAndTravellers.Rules.Senses.Noise;

namespace TombsAndTravellers.Net;

/// <summary>
/// The headless run server (`--server`): one per lock folder, it admits heroes into the
/// waiting room, starts the run, simulates it tick by tick and tells each player what their
/// hero may know, until the run ends. Heroes are run by their clients (HeroInbox, MoveCheck);
/// monsters by their brains here. This file is the start and the end; admission and the tick
/// are in the other parts.
/// </summary>
public partial class RunServer : Node
{
    /// <summary>ENet's own limit, above the seats so that a client past capacity still hears
    /// why (Full) before it is dropped. A number the code does not name.</summary>
    private const int MaxPeers = 32;

    /// <summary>Ticks a refused or leaving peer keeps its connection, so the reliable answer
    /// goes out before the disconnect (half a second; a number the code does not name).</summary>
    private const uint DropDelayTicks = 15;

    /// <summary>How often the parent game is looked for, in ticks (once a second).</summary>
    private const uint ParentCheckTicks = 30;

    public LaunchOptions Options { get; init; }

    /// <summary>The port it listens on, once open.</summary>
    public int Port { get; private set; }
    public bool Open => _open;
    public bool Started => _started;
    public uint Tick => _tick;

    readonly Transport _transport = new();
    readonly CancellationTokenSource _quit = new();
    readonly List<(int Peer, uint At)> _drops = [];
    readonly HashSet<int> _connected = [];
    ServerLock _lock;
    ENetMultiplayerPeer _peer;
    NorayHost _noray;
    PerfRecorder _recorder;
    Node3D _slice;
    MapData _map;
    NavLinks _links;
    SpaceRaycaster _ray;
    Interest _interest;
    AbilityRunner _abilities;
    readonly History _history = new();
    readonly List<Noise> _noises = [];
    readonly List<Hurt> _hurts = [];
    readonly List<Light> _torchLights = [];
    readonly List<Light> _lights = [];
    readonly SpatialHash _hash = new(Separation.Radius);
    Sun _sun;
    int[] _litTorches = [];
    bool _open, _started, _quitting;
    RunState.Ended _ended;
    uint _tick;
    uint? _firstJoin;
    readonly long _runId = Random.Shared.NextInt64(1, long.MaxValue);
    readonly int _seed = Random.Shared.Next();

    public override async void _Ready()
    {
        var dir = Options.LockDir != "" ? Options.LockDir : ProjectSettings.GlobalizePath("user://host");
        _lock = ServerLock.TryAcquire(dir);
        if (_lock is null)
        {
            GD.PrintErr($"Another run server holds {dir}");
            GetTree().Quit(1);
            return;
        }

        AddChild(_transport);
        _transport.Received += OnReceived;
        _transport.PeerConnected += peer => _connected.Add(peer);
        _transport.PeerDisconnected += OnPeerDisconnected;
        _slice = GD.Load<PackedScene>("res://World/Slice.tscn").Instantiate<Node3D>();
        AddChild(_slice);
        // The reveal pieces' bounds come from CSG shapes, which are built after a frame or so.
        while (!MapInfo.BoundsBuilt(_slice))
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        _map = MapInfo.Read(_slice);
        _links = NavLinks.Assign(_slice);
        _ray = new SpaceRaycaster(_slice);
        _sun = Sun.Over(_map.Outdoors);
        _interest = new Interest(_ray, (peer, m) => Send(peer, m));
        _abilities = new AbilityRunner(() => _creatures, OnAbility, _history, _noises, _hurts);
        _abilities.HeroKnocked += OnHeroKnocked;
        // The torch rolls come after the spot shuffle, whose draws do not depend on the party, so
        // the torches the Welcome names are the ones the run's pick lights.
        _litTorches = Population.Pick(_map, _seed, 1).LitTorches;
        foreach (var i in _litTorches)
            _torchLights.Add(new Light(_map.Torches[i].Position, _map.Torches[i].Reach, true));

        var port = Options.Port;
        if (Options.Noray is { } noray)
        {
            // A registered host listens on the port noray recorded for it, so a joiner's punch
            // arrives where the game is.
            _noray = await Noray.RegisterHost(noray.Host, noray.Port, _quit.Token);
            if (_noray is not null) port = _noray.LocalPort;
            else GD.PushWarning($"Could not register with the join server {noray.Host}:{noray.Port}");
        }
        if (!IsInsideTree()) return;

        _peer = new ENetMultiplayerPeer();
        var error = _peer.CreateServer(port, MaxPeers);
        if (error != Error.Ok)
        {
            GD.PrintErr($"The run server could not open port {port}: {error}");
            GetTree().Quit(1);
            return;
        }
        Multiplayer.MultiplayerPeer = _peer;
        _noray?.Serve(_peer.Host);
        Port = port;
        // Published only once the port is open: HostProcess takes the file as ready.
        _lock.Publish(port, Options.ParentPid, Options.ParentStart);
        AddChild(new LanAnswer
        {
            ListenPort = Lan.Port,
            Describe = () => new LanGame(Codec.Version, Port, System.Environment.MachineName, (byte)_seats.Count, _started),
        });
        if (Options.PerfFile != "")
        {
            _recorder = new PerfRecorder { OutputFile = Options.PerfFile, PerPhysicsTick = true, Transport = _transport };
            AddChild(_recorder);
        }
        _open = true;
        GD.Print($"Run server listening on port {port}{(_noray is null ? "" : $", code {_noray.Code}")}");
    }

    public override void _ExitTree()
    {
        _quit.Cancel();
        _noray?.Dispose();
        _peer?.Close();
        // Removes server.json and lets the folder go.
        _lock?.Dispose();
    }

    void Send(int peer, Message m) => _transport.Send(peer, m, Codec.IsReliable(m));

    void SendAll(Message m)
    {
        foreach (var seat in _seats)
            if (seat.Peer != 0) Send(seat.Peer, m);
    }

    /// <summary>Once a second: the host's game gone ends the run as abandoned, and the server.</summary>
    void WatchParent()
    {
        if (Options.ParentPid == 0 || _tick % ParentCheckTicks != 0
            || ParentWatch.IsAlive(Options.ParentPid, Options.ParentStart)) return;
        GD.Print("The host's game is gone; the run server ends");
        if (_started && _ended is null) End(new RunState.Ended.Abandoned());
        QuitSoon();
    }

    /// <summary>Quits after the drop delay, so the last reliable messages leave first.</summary>
    void QuitSoon()
    {
        if (_quitting) return;
        _quitting = true;
        GetTree().CreateTimer(DropDelayTicks / 30.0).Timeout += () => GetTree().Quit(0);
    }

    /// <summary>Refusal, then the disconnect once it has gone out.</summary>
    void Refuse(int peer, Refusal why)
    {
        Send(peer, new Refused(why));
        DropLater(peer);
    }

    void DropLater(int peer) => _drops.Add((peer, _tick + DropDelayTicks));

    void DropDue()
    {
        for (var i = _drops.Count - 1; i >= 0; i--)
        {
            if (_drops[i].At > _tick) continue;
            if (_connected.Contains(_drops[i].Peer)) _peer.DisconnectPeer(_drops[i].Peer);
            _drops.RemoveAt(i);
        }
    }

    /// <summary>The perf figures cover the middle of the session: recording begins
    /// WarmUpSeconds after the first hero came in.</summary>
    void RecordPerf()
    {
        if (_recorder is not null && _firstJoin is { } first
            && _tick == first + (uint)(Rules.Perf.PerfScenario.WarmUpSeconds * 30)) _recorder.Begin();
    }
}
