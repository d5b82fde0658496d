/*
 * Runs the client side of a networked run as a Godot node, from connecting over ENet to the run's
 * end. It sends Hello on connect, starts the tick clock when Welcome arrives, and routes every
 * later message through OnReceived. Snapshots drive the other creatures, which appear here only as
 * static collision capsules. The player's own hero is predicted locally: each physics tick steps
 * its controller, predicts abilities and sends an unreliable Move. A Corrected message snaps the
 * hero back to the server's state, and after the hero dies the player can spectate living allies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Client;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Sim;
using TombsAndTravellers.World;

namespace TombsAndTravellers.Net;

public partial class RunClient : Node
{
    /// <summary>
    /// Godot's high-level multiplayer always gives the server peer id 1, so every outgoing message
    /// targets it.
    /// </summary>
    private const int ServerPeer = 1;
    public uint OwnLayer { get; init; } = 2;
    public Transport Transport { get; } = new();
    public TickClock Clock { get; } = new();
    /// <summary>Valid once the Welcome arrives.</summary>
    public Welcome? Welcome { get; private set; }
    public SnapshotBuffer Snapshots { get; } = new();
    public Snapshot? LastSnapshot { get; private set; }
    public RenderClock RenderClock { get; } = new();
    public Func<InputCommand> InputSource { get; set; } = () => InputCommand.Idle(0);
    public Cooldowns Cooldowns { get; } = new();
    /// <summary>
    /// The tick after the last one StampCommands has handled.
    /// </summary>
    public uint NextTick => _lastStamp + 1;
    public NetStats Stats { get; } = new();
    public event Action? ServerLost;
    public event Action? Welcomed;
    public event Action<Refusal>? Refused;
    public event Action? LeftRun;
    public event Action<RunEnded>? RunFinished;
    /// <summary>The run's ending, once it ends.</summary>
    public RunEnded? Result { get; private set; }
    public event Action? RosterChanged;
    public event Action<string>? HostInfoReceived;
    public event Action? RunStarted;
    public event Action? HeroFell;
    /// <summary>Set once the host has claimed the room.</summary>
    public string? HostCode { get; private set; }
    public bool IsHost => HostCode != null;
    public bool Leaving => _leaving;
    public event Action<int>? ProgressChanged;
    /// <summary>
    /// Creature id to hero name, replaced in full by each Roster.
    /// </summary>
    readonly Dictionary<int, string> _names = [];
    public IReadOnlyDictionary<int, string> Names => _names;
    /// <summary>
    /// Returns null for ids the roster doesn't list.
    /// </summary>
    public string NameOf(int creatureId) => _names.GetValueOrDefault(creatureId);
    public event Action<Event>? EventReceived;
    public event Action<AbilityUsed>? OwnAbilityPredicted;
    public event Action<BlowClaim>? ClaimSent;
    public event Action<Creature>? HeroSpawned;
    public Creature? Hero { get; private set; }
    public int Corrections { get; private set; }
    /// <summary>
    /// Seconds, from the engine's start, at which each correction arrived, oldest first; it is
    /// pruned only when the count is read.
    /// </summary>
    readonly Queue<double> _correctionTimes = new();

    /// <summary>How many corrections arrived in the last second.</summary>
    public int CountCorrectionsInLastSecond()
    {
        // Entries more than a second old are dropped. For example, at now = 10.5, an entry at 9.3
        // goes (it is below 9.5) and one at 9.8 stays.
        var now = Time.GetTicksMsec() / 1000.0;
        while (_correctionTimes.Count > 0 && _correctionTimes.Peek() < now - 1)
        {
            _correctionTimes.Dequeue();
        }
        return _correctionTimes.Count;
    }

    public bool Fallen { get; private set; }
    /// <summary>The creature the dead hero is watching, once they've chosen one.</summary>
    public int? Watched { get; private set; }
    public event Action<int>? WatchedChanged;

    /// <summary>Whose eyes and sight the view and HUD use — the dead watch their kin.</summary>
    public int? EyeId => Fallen && Watched is { } watched ? watched : Welcome?.YourCreatureId;
    public Node Slice { get; private set; } = null!;
    /// <summary>
    /// Static capsules that stand in for every creature in the newest snapshot except the player's
    /// own hero, keyed by creature id.
    /// </summary>
    readonly Dictionary<int, StaticBody3D> _solids = [];
    readonly Node3D _world = new();
    readonly ArrowView _arrows = new();
    readonly List<int> _staleSolids = [];
    /// <summary>
    /// Both collections are cleared and refilled on each new snapshot to find capsules whose
    /// creature has disappeared.
    /// </summary>
    readonly HashSet<int> _snapshotIds = [];

    public override void _Ready()
    {
        AddChild(Transport);
        AddChild(_world);
        // The player's own arrows run on the predicted clock, plus the physics interpolation
        // fraction. Other creatures' arrows run on the render clock.
        _arrows.OwnTick = () => Clock.Exact + Engine.GetPhysicsInterpolationFraction();
        _arrows.RenderTick = () => RenderClock.Tick;
        _world.AddChild(_arrows);
        // The client copy of the level keeps navigation and links turned off, and every revealable
        // piece starts hidden until a Reveal lists it.
        var slice = GD.Load<PackedScene>("res://World/Slice.tscn").Instantiate();
        slice.GetNode<NavigationRegion3D>("Nav").Enabled = false;
        foreach (var link in slice.GetNode("Links").GetChildren(false).OfType<NavigationLink3D>())
        {
            link.Enabled = false;
        }

        _pieces = MapInfo.RevealNodes(slice);
        foreach (var piece in _pieces)
        {
            piece.Visible = false;
        }

        _world.AddChild(slice);
        Slice = slice;
        Transport.Received += OnReceived;
        // The cast assumes the tree's multiplayer API is a SceneMultiplayer, which it needs for
        // the connection signals below.
        _mp = (SceneMultiplayer)Multiplayer;
        _mp.ConnectedToServer += OnConnected;
        _mp.ConnectionFailed += OnConnectionFailed;
        _mp.ServerDisconnected += OnServerLost;
    }

    public override void _ExitTree()
    {
        _mp.ConnectedToServer -= OnConnected;
        _mp.ConnectionFailed -= OnConnectionFailed;
        _mp.ServerDisconnected -= OnServerLost;
        // _peer is null if Start never succeeded, hence the null-conditional.
        _peer?.Close();
    }

    void OnConnected()
    {
        _helloMs = Transport.NowMs();
        // Records the send time so OnWelcome can measure the Hello-to-Welcome round trip. An empty
        // name falls back to the ticket.
        Transport.Send(ServerPeer, new Hello(Codec.Version, _ticket, _name == "" ? _ticket : _name, _class, _hostKey), reliable: true);
    }

    void OnConnectionFailed()
    {
        GD.PushError("Could not connect to the run server");
        OnServerLost();
    }

    /// <summary>Asks the host to start the run once the party's assembled.</summary>
    public void RequestStart()
    {
        // Sent reliably; the client changes no state of its own here.
        Transport.Send(ServerPeer, new StartRun(), reliable: true);
    }

    /// <summary>Leaves before the party departs.</summary>
    public void Leave()
    {
        // Sets _leaving first, so the disconnect that follows is reported as LeftRun rather than
        // as a lost server.
        _leaving = true;
        Transport.Send(ServerPeer, new TombsAndTravellers.Rules.Net.Leave(), reliable: true);
    }

    /// <summary>Closes the connection without a goodbye.</summary>
    public void DropConnection()
    {
        // Reuses the lost-connection path. Unless the player was leaving, was refused, or the run
        // had already ended, this raises ServerLost.
        _peer?.Close();
        OnServerLost();
    }

    /// <summary>
    /// The checks go in priority order: a requested leave, then a refusal received earlier, then an
    /// already-ended run; only otherwise is it treated as an error.
    /// </summary>
    void OnServerLost()
    {
        // Stops stamping and sending moves in every case.
        SetPhysicsProcess(false);
        if (_leaving)
        {
            LeftRun?.Invoke();
            return;
        }

        // Refused comes just before the server closes the connection — by then _refusal is set.
        if (_refusal is { } refusal)
        {
            Refused?.Invoke(refusal);
            return;
        }

        if (Result != null)
        {
            return; // the run already ended; the socket closing later is expected
        }

        GD.PushError("Lost connection to the run server");
        ServerLost?.Invoke();
    }

    public Error Start(string host, int port, string ticket, NetSim? outSim = null, NetSim? inSim = null, string name = "", string heroClass = "", string hostKey = "", int localPort = 0)
    {
        // Kept until OnConnected builds the Hello, which happens only after ENet reports the
        // connection.
        _ticket = ticket;
        _name = name;
        _class = heroClass;
        _hostKey = hostKey;
        Transport.OutSim = outSim;
        Transport.InSim = inSim;
        var peer = new ENetMultiplayerPeer();
        var error = peer.CreateClient(host, port, localPort: localPort);
        // On failure the peer is discarded and the multiplayer API is left untouched.
        if (error != Error.Ok)
        {
            GD.PushError($"Run client could not connect to {host}:{port}: {error}");
            return error;
        }

        _peer = peer;
        Multiplayer.MultiplayerPeer = peer;
        return Error.Ok;
    }

    public void OnReceived(int _, Message msg)
    {
        // Case order matters. The player's own AbilityUsed is matched before the general Event
        // case, so it also confirms the cooldown; other creatures' uses fall through to Event.
        switch (msg)
        {
            case Welcome w:
                OnWelcome(w);
                break;
            case ArrowFired f:
                _arrows.Fired(f, f.ShooterId == Welcome?.YourCreatureId);
                break;
            case ArrowEnded e:
                _arrows.Ended(e);
                break;
            case Reveal r:
                ShowPieces(r.Added);
                break;
            case AbilityUsed { CreatureId: var id } u when id == Welcome?.YourCreatureId:
                Cooldowns.Confirm(u.Ability, u.Tick);
                EventReceived?.Invoke(u);
                break;
            case Event ev:
                EventReceived?.Invoke(ev);
                break;
            case Snapshot s:
                OnSnapshot(s);
                break;
            case RunEnded ended:
                OnRunEnded(ended);
                break;
            case Refused r:
                // Only recorded here; it is reported when the server closes the connection.
                _refusal = r.Reason;
                break;
            case Spectate sp:
                // Watched changes only when the server answers a Spectate request, not when
                // CycleWatched sends one.
                Watched = sp.CreatureId;
                WatchedChanged?.Invoke(sp.CreatureId);
                break;
            case Knocked k:
                Hero?.Controller.Knockback(new Vector2(k.Velocity.X, k.Velocity.Y));
                break;
            case Corrected c:
                OnCorrected(c);
                break;
            case Roster roster:
                OnRoster(roster);
                break;
            case HostInfo info:
                HostCode = info.Code;
                HostInfoReceived?.Invoke(info.Code);
                break;
            case TombsAndTravellers.Rules.Net.RunStarted:
                RunStarted?.Invoke();
                break;
            case Progress p:
                ProgressChanged?.Invoke(p.Xp);
                break;
            // These are client-to-server messages and are ignored if they arrive here. Any type
            // not listed throws.
            case Hello or Move or BlowClaim or TombsAndTravellers.Rules.Net.Leave or StartRun:
                break; // servers only
            default:
                throw new System.Runtime.CompilerServices.SwitchExpressionException(msg);
        }
    }

    void OnRoster(Roster roster)
    {
        _names.Clear();
        foreach (var entry in roster.Heroes)
        {
            _names[entry.CreatureId] = entry.Name;
        }

        RosterChanged?.Invoke();
    }

    void OnRunEnded(RunEnded ended)
    {
        // A second RunEnded is ignored, so Result and RunFinished fire only once.
        if (Result != null)
        {
            return;
        }

        Result = ended;
        if (!Fallen && ended.Heroes.Any(h => h.CreatureId == Welcome?.YourCreatureId && h.Outcome is Rules.Run.HeroOutcome.Fallen))
        {
            Fallen = true;
            // The death tick is taken from the render clock, so the hero's body is removed on the
            // next _Process.
            _deathTick = (uint)RenderClock.Tick;
            HeroFell?.Invoke();
        }
        SetPhysicsProcess(false);
        RunFinished?.Invoke(ended);
    }

    void ShowPieces(int[] added)
    {
        foreach (var i in added)
        {
            // Casting to uint makes negative indices huge, so one comparison rejects both
            // negatives and indices past the end.
            if ((uint)i < _pieces.Length)
            {
                _pieces[i].Visible = true;
            }
        }
    }

    void OnWelcome(Welcome w)
    {
        if (Welcome != null)
        {
            return; // a reconnect's repeat — the clock and hero already exist
        }

        Welcome = w;
        // Seeds cooldowns the server already has running, for example after a reconnect.
        foreach (var (ability, until) in w.Cooldowns)
        {
            Cooldowns.Confirm(ability, until);
        }
        Welcomed?.Invoke();
        // The second argument is the Hello-to-Welcome round trip in seconds.
        Clock.Start(w.ServerTick, (Transport.NowMs() - _helloMs) / 1000.0);
    }

    void OnSnapshot(Snapshot s)
    {
        // Snapshots that arrive before Welcome are dropped entirely.
        if (!Clock.Started)
        {
            return;
        }

        // Every started snapshot is buffered for interpolation, even one older than the newest.
        // Only a strictly newer tick is applied.
        Snapshots.Add(s);
        Stats.OnSnapshot(s.Tick, s.AckInputTick, s.InputSlack, Transport.NowMs());
        if (LastSnapshot == null || s.Tick > LastSnapshot.Tick)
        {
            ApplyNewest(s);
        }
    }

    void ApplyNewest(Snapshot s)
    {
        LastSnapshot = s;
        Clock.OnSnapshot(s.InputSlack);
        foreach (var c in s.Creatures)
        {
            // For the player's own creature only Hp is taken from the snapshot; its position stays
            // locally predicted and is fixed only by Corrected.
            if (c.Id == Welcome!.YourCreatureId)
            {
                if (((CreatureFlags)c.Flags & CreatureFlags.Dead) != 0)
                {
                    if (!Fallen)
                    {
                        Fallen = true;
                        // Here the death tick is the snapshot's tick, so the body stays until the
                        // render clock catches up to it.
                        _deathTick = s.Tick;
                        HeroFell?.Invoke();
                    }
                    continue; // the body's left behind — it fades with the stream's lag
                }

                // The hero is spawned from the first snapshot that shows it alive.
                var hero = Hero ?? SpawnHero(c);
                hero.Hp = c.Hp;
                continue;
            }
            UpdateSolid(c);
        }

        _snapshotIds.Clear();
        foreach (var c in s.Creatures)
        {
            _snapshotIds.Add(c.Id);
        }

        // Stale ids are collected first and removed afterwards, because removing from _solids
        // while enumerating its keys would throw.
        _staleSolids.Clear();
        foreach (var id in _solids.Keys)
        {
            if (!_snapshotIds.Contains(id))
            {
                _staleSolids.Add(id);
            }
        }

        foreach (var id in _staleSolids)
        {
            RemoveSolid(id);
        }
    }

    void UpdateSolid(CreatureState c)
    {
        if (((CreatureFlags)c.Flags & CreatureFlags.Dead) != 0)
        {
            RemoveSolid(c.Id);
            return;
        }

        if (!_solids.TryGetValue(c.Id, out var body))
        {
            // The body sits on the hero's layer with mask 0, so the hero collides with it while
            // the body itself detects nothing. Interpolation is off because its position is set
            // directly from each snapshot.
            body = new StaticBody3D { CollisionLayer = OwnLayer, CollisionMask = 0, PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off };
            body.AddChild(new CollisionShape3D { Shape = new CapsuleShape3D { Radius = 0.4f, Height = 1.8f } });
            _world.AddChild(body);
            _solids[c.Id] = body;
        }
        body.Position = new Vector3(c.Position.X, c.Position.Y, c.Position.Z);
    }

    void RemoveSolid(int id)
    {
        if (!_solids.Remove(id, out var body))
        {
            return;
        }
        body.QueueFree();
    }

    void RemoveHero()
    {
        if (Hero is not { } fading)
        {
            return;
        }

        Hero = null;
        fading.QueueFree();
    }

    /// <summary>Cycles the watched ally (dead hero's overlay) through the living ones, announcing it.</summary>
    public void CycleWatched(int step)
    {
        // This works only while fallen and after at least one snapshot.
        if (!Fallen || LastSnapshot is not { } snapshot)
        {
            return;
        }

        // Allies are living heroes other than the player, sorted by id so cycling follows a stable
        // order.
        var allies = snapshot.Creatures.Where(c => c.Id != Welcome!.YourCreatureId
            && Defs.All[c.DefIndex].Team == Team.Heroes && ((CreatureFlags)c.Flags & CreatureFlags.Dead) == 0)
            .Select(c => c.Id).Order().ToArray();
        if (allies.Length == 0)
        {
            return;
        }

        // If the watched id isn't among the allies (IndexOf gives -1), a positive step picks the
        // first ally and any other step the last. Otherwise it wraps: with allies [3,7,9] and 9
        // watched, step +1 gives (2+1+3)%3 = 0, which is ally 3.
        var at = Array.IndexOf(allies, Watched.GetValueOrDefault());
        var next = at < 0
            ? (step > 0 ? 0 : allies.Length - 1)
            : (at + step + allies.Length) % allies.Length;
        Transport.Send(ServerPeer, new Spectate(allies[next]), reliable: true);
    }

    Creature SpawnHero(CreatureState c)
    {
        var hero = GD.Load<PackedScene>("res://Creatures/Creature.tscn").Instantiate<Creature>();
        hero.Init(c.Id, Defs.All[c.DefIndex]);
        // Layer and mask both use OwnLayer, so the hero collides with the creature capsules.
        hero.CollisionLayer = hero.CollisionMask = OwnLayer;
        hero.Position = new Vector3(c.Position.X, c.Position.Y, c.Position.Z);
        _world.AddChild(hero);
        Hero = hero;
        // Resets interpolation after placing the hero, so it isn't drawn sliding in from its
        // previous transform.
        hero.ResetPhysicsInterpolation();
        HeroSpawned?.Invoke(hero);
        return hero;
    }

    public override void _Process(double delta)
    {
        if (Snapshots.HasData)
        {
            // The render clock advances only once some snapshot is buffered, bounded by the newest
            // buffered tick.
            RenderClock.Advance(delta, Snapshots.NewestTick);
        }

        if (Fallen && RenderClock.Tick >= _deathTick)
        {
            RemoveHero(); // the body fades with the creature stream's lag, like any other
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!Clock.Started)
        {
            return;
        }

        Clock.Advance();
        // A Move is sent only on ticks where a command was actually applied to a living hero.
        if (StampCommands(Clock.Tick) is { } cmd && Hero is { } hero)
        {
            SendMove(hero, cmd);
        }
    }

    uint _lastStamp;
    /// <summary>
    /// Holds the Primary and Secondary bits of the last three stepped ticks. Every Move ORs them
    /// in, so a press sent in one unreliable Move is repeated in the next two.
    /// </summary>
    readonly Buttons[] _recentButtons = new Buttons[3];
    int _recentAt;

    /// <summary>
    /// Echoes the sequence number of the latest correction back in every Move.
    /// </summary>
    byte _seq;
    bool _leaving;
    Refusal? _refusal;
    uint _deathTick;
    string _ticket = "";
    string _name = "";
    string _class = "";
    string _hostKey = "";
    double _helloMs;
    ENetMultiplayerPeer _peer = null!;
    void OnCorrected(Corrected c)
    {
        // Taken before the hero check, so the echoed sequence updates even when no hero exists.
        _seq = c.Seq;
        Corrections++;
        _correctionTimes.Enqueue(Time.GetTicksMsec() / 1000.0);
        if (Hero is not { } hero)
        {
            return;
        }

        var s = c.State;
        // Overwrites the predicted controller state with the server's: position, velocity, yaw,
        // knockback, leaping and torch.
        hero.Controller.Reset(new Vector3(s.Position.X, s.Position.Y, s.Position.Z),
            new Vector3(s.Velocity.X, s.Velocity.Y, s.Velocity.Z), s.Yaw,
            new Vector2(s.Knock.X, s.Knock.Y), ((CreatureFlags)s.Flags & CreatureFlags.Leaping) != 0,
            ((CreatureFlags)s.Flags & CreatureFlags.TorchLit) != 0);
        hero.ResetPhysicsInterpolation();
    }

    SceneMultiplayer _mp = null!;
    Node3D[] _pieces = [];

    void SendMove(Creature hero, InputCommand cmd)
    {
        var c = hero.Controller;
        // These status flags are reported to the server alongside the predicted transform.
        var flags = (c.Leaping ? MoveFlags.Leaping : 0)
            | (c.TorchLit ? MoveFlags.TorchLit : 0)
            | (cmd.Buttons.HasFlag(Buttons.Quiet) ? MoveFlags.Quiet : 0)
            | (hero.IsOnFloor() ? MoveFlags.Grounded : 0)
            | (c.Climbing ? MoveFlags.Climbing : 0)
            | (EnemyNearHero(hero) ? MoveFlags.EnemyNear : 0);
        var move = new HeroMove(cmd.Tick, _seq,
            hero.Position.ToNum(), hero.Velocity.ToNum(), hero.Rotation.Y, c.Knock.ToNum(),
            flags, cmd.Buttons | _recentButtons[0] | _recentButtons[1] | _recentButtons[2], cmd.Aim, cmd.ViewDelay);
        // The Move carries the newest applied snapshot tick (0 before any) and is sent unreliably;
        // the button history above covers lost packets.
        Transport.Send(ServerPeer, new Move(LastSnapshot?.Tick ?? 0, move), reliable: false);
    }

    /// <summary>Whether an enemy in the latest snapshot is near the hero.</summary>
    public bool EnemyNearHero(Creature hero)
    {
        // False before any snapshot. The hero's own entry is excluded, and each creature's dead
        // flag is passed on to the check.
        return LastSnapshot is { } snap
            && Abilities.EnemyNear(new System.Numerics.Vector3(hero.Position.X, hero.Position.Y, hero.Position.Z), hero.Def.Team,
                snap.Creatures.Where(c => c.Id != hero.Id)
                    .Select(c => (c.Position, Defs.All[c.DefIndex].Team, ((CreatureFlags)c.Flags & CreatureFlags.Dead) != 0)));
    }

    InputCommand? StampCommands(uint stamp)
    {
        // Ticks already handled are never stepped again.
        if (stamp <= _lastStamp)
        {
            return null;
        }

        var live = Hero is { } h && !Fallen && !h.Dead;
        var input = live ? InputSource() : InputCommand.Idle(0);
        // The first stamp steps a single tick. After that, any ticks skipped since the last stamp
        // are filled in. For example, with _lastStamp 10 and stamp 13, ticks 11 and 12 get
        // held-only input and tick 13 gets the full input.
        var first = _lastStamp == 0 ? stamp : _lastStamp + 1;
        InputCommand? applied = null;
        for (var tick = first; tick <= stamp; tick++)
        {
            var cmd = tick == stamp ? input : input.HeldOnly();
            cmd.Tick = tick;
            // How far, in ticks, each command runs ahead of what is being rendered. Claims send
            // this value to the server.
            cmd.ViewDelay = (float)(tick - RenderClock.Tick);
            // A dead or missing hero still advances _lastStamp but steps nothing, so the method
            // returns null.
            if (live)
            {
                Hero!.Controller.Step(cmd);
                _recentButtons[_recentAt++ % _recentButtons.Length] = cmd.Buttons & (Buttons.Primary | Buttons.Secondary);
                PredictAbilities(Hero!, cmd);
                applied = cmd;
            }
        }

        if (applied.HasValue)
        {
            Stats.OnCommandSent(stamp, Transport.NowMs());
        }

        _lastStamp = stamp;
        return applied;
    }

    /// <summary>Fires what the buttons ask, gated by Cooldowns.</summary>
    void PredictAbilities(Creature hero, InputCommand cmd)
    {
        bool fired;
        // An empty string marks a button that isn't pressed.
        var candidates = new[]
        {
            cmd.Buttons.HasFlag(Buttons.Primary) ? Abilities.Primary(hero.Def, EnemyNearHero(hero), hero.Controller.TorchLit) : "",
            cmd.Buttons.HasFlag(Buttons.Secondary) ? Abilities.Secondary(hero.Def, hero.Controller.TorchLit) : "",
        };
        foreach (var name in candidates)
        {
            // Both a non-ready cooldown and an unpressed button skip the candidate, so at most two
            // abilities fire per tick.
            if (name == "" || !Cooldowns.IsReady(Abilities.Get(name), cmd.Tick))
            {
                continue;
            }

            var ability = Abilities.Get(name);
            // A Bow fires only if the arrow view accepts the shot. A Blow always counts as fired
            // once its claim is sent, HolyBurst always counts, and any other ability type throws.
            fired = ability switch
            {
                Bow bow => _arrows.Shoot(hero, bow, cmd),
                Blow blow => Claim(hero, blow, cmd),
                HolyBurst => true,
                _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(ability),
            };
            if (fired)
            {
                Cooldowns.Use(ability, cmd.Tick);
                OwnAbilityPredicted?.Invoke(new AbilityUsed(hero.Id, hero.DefIndex, cmd.Aim, ability, cmd.Tick));
            }
        }
    }

    /// <summary>Enemies as everything renders them (sampled at the render clock).</summary>
    public List<(int Id, System.Numerics.Vector3 Position)> DrawnEnemies(Team own)
    {
        // Positions come from the buffer at the render tick, matching what the player currently
        // sees rather than the newest snapshot.
        return Snapshots.Sample(RenderClock.Tick)
            .Where(c => c.Id != Welcome?.YourCreatureId && ((CreatureFlags)c.Flags & CreatureFlags.Dead) == 0 && Defs.All[c.DefIndex].Team != own)
            .Select(c => (c.Id, c.Position)).ToList();
    }

    bool Claim(Creature hero, Blow blow, InputCommand cmd)
    {
        // Hits are judged against the drawn enemy positions, and the claim carries cmd.ViewDelay.
        var facing = MeleeAim.Facing(hero, cmd.Aim);
        var hits = MeleeAim.HitIds(blow, hero.Position.ToNum(),
            new System.Numerics.Vector2(facing.X, facing.Z), DrawnEnemies(hero.Def.Team));
        var claim = new BlowClaim(cmd.Tick, blow, cmd.Aim, cmd.ViewDelay, hits.ToArray());
        Transport.Send(ServerPeer, claim, reliable: true);
        ClaimSent?.Invoke(claim);
        return true; // optimistic — the server's swing timer has the last word
    }
}
