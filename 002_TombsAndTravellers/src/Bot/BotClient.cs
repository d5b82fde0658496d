using Godot;
using System;
using TombsAndTravellers.Net;
using TombsAndTravellers.Perf;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Perf;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.World;
using System.Linq;

namespace TombsAndTravellers.Bot;

// A headless player used for measuring and testing. It either walks a fixed square, pressing the test
// buttons while a recording runs, or plays its way to the room's exit and reports the result through
// its exit code.
public partial class BotClient : Node
{
    private const double RunSeconds = 10;

    // The four sides of a square, each held for SideSeconds.
    private static readonly System.Numerics.Vector2[] Sides =
    {
        new(1, 0), new(0, 1), new(-1, 0), new(0, -1),
    };
    private const double SideSeconds = 2;

    public RunClient Client { get; set; }
    public TombsAndTravellers.Perf.PerfRecorder Recorder { get; set; }
    public bool ToExit { get; set; }

    // Drops the connection this many seconds in, the way a closed window looks to the server. Losing the
    // server after that is expected and does not end the process.
    public int DropAfterSeconds { get; set; }
    private bool _dropped;
    /// <summary>
    /// With a recorder the run lasts 80 seconds; recording starts at 10, so 70 seconds are
    /// recorded.
    /// </summary>
    double RunLength => Recorder != null ? PerfScenario.WarmUpSeconds + PerfScenario.MeasuredSeconds + PerfScenario.TailSeconds : RunSeconds;

    public override void _Ready()
    {
        Client.InputSource = ToExit ? PlayToExit : Walk;
        if (ToExit) StartPlaying();
        if (Recorder != null) AddChild(Recorder);
        Client.ServerLost += () => { if (!_dropped) GetTree().Quit(1); };
        Client.HostInfoReceived += code => { if (code != "") GD.Print($"BOT code {code}"); };
    }

    // Walk aims a few units ahead of the hero, in the direction it is moving.
    public static System.Numerics.Vector2 MoveAt(double seconds) => Sides[((int)(seconds / SideSeconds)) % Sides.Length];
    const float AimAhead = 5f;

    InputCommand Walk()
    {
        // At 5 seconds, 5 / 2 = 2 selects (-1, 0); the square repeats every 8 seconds.
        var move = MoveAt(_elapsed);
        var here = Client.Hero?.Position ?? Godot.Vector3.Zero;
        // The move's Y is the world Z axis; height stays the hero's own.
        return new(0, move, new(here.X + move.X * AimAhead, here.Y, here.Z + move.Y * AimAhead), PerfButtons());
    }

    NavLinks _links;
    NavWalker _walker;
    Creature _walkerBody;
    System.Numerics.Vector3 _exit;

    void StartPlaying()
    {
        var room = Client.Slice;
        room.GetNode<Godot.NavigationRegion3D>("Nav").Enabled = true;
        foreach (var link in room.GetNode("Links").GetChildren(false).OfType<Godot.NavigationLink3D>())
            link.Enabled = true;
        _links = NavLinks.Assign(room);
        var portal = room.GetNode<Godot.Area3D>("Exit");
        var box = ((Godot.BoxShape3D)portal.GetNode<Godot.CollisionShape3D>("Shape").Shape).Size;
        // Aims at the bottom of the exit box, its centre height minus half its size: a centre at 3
        // with a size of 4 gives 3 - 4/2 = 1.
        _exit = new(portal.GlobalPosition.X, portal.GlobalPosition.Y - box.Y / 2, portal.GlobalPosition.Z);
        Client.RunFinished += Report;
    }

    // Follows the navigation route to the exit, and fights when an enemy is close enough to be what
    // stands in the way.
    InputCommand PlayToExit()
    {
        var hero = Client.Hero;
        if (hero == null || Client.Fallen || hero.Dead) return InputCommand.Idle();
        // A fresh walker is built for a new hero body, or after a stuck report clears the body
        // below.
        if (_walkerBody != hero) { _walkerBody = hero; _walker = new(hero, _links); }
        var here = new System.Numerics.Vector3(hero.Position.X, hero.Position.Y, hero.Position.Z);
        var enemy = NearestEnemy(hero);
        var buttons = enemy != null ? Buttons.Primary | Buttons.Quiet : Buttons.None;
        // An enemy within reach is where the swing is aimed, and the hero stands still for it.
        if (enemy is { } near && Client.EnemyNearHero(hero))
            return new(0, System.Numerics.Vector2.Zero, near, buttons);
        var go = _walker.Steer(new Godot.Vector3(_exit.X, _exit.Y, _exit.Z), Client.NextTick);
        if (go.Stuck) _walkerBody = null;
        // Face the nearest enemy, otherwise where the walk says, otherwise ahead along the move.
        var face = enemy ?? (go.FaceTowards ?? here + new System.Numerics.Vector3(go.Move.X, 0, go.Move.Y) * AimAhead);
        return new(0, go.Move, face, buttons, go.JumpTarget);
    }

    System.Numerics.Vector3? NearestEnemy(Creature hero)
    {
        System.Numerics.Vector3? best = null;
        var bestDistance = float.MaxValue;
        // What the server says is here, not what the renderer shows.
        foreach (var c in Client.LastSnapshot?.Creatures ?? System.Array.Empty<CreatureState>())
        {
            // Skips the hero's own team and any dead creature.
            if (Defs.All[c.DefIndex].Team == hero.Def.Team || ((CreatureFlags)c.Flags & CreatureFlags.Dead) != 0) continue;
            var d = System.Numerics.Vector3.DistanceSquared(c.Position, new(hero.Position.X, hero.Position.Y, hero.Position.Z));
            if (d < bestDistance) { bestDistance = d; best = c.Position; }
        }
        return best;
    }

    void Report(RunEnded ended)
    {
        // Only these three end states are mapped; any other throws.
        var won = ended.State switch { RunState.Ended.Won => true, RunState.Ended.Lost or RunState.Ended.Abandoned => false };
        var mine = ended.Heroes.FirstOrDefault(h => h.CreatureId == ended.YourCreatureId);
        var outcome = mine.Outcome?.Wire ?? "none";
        GD.Print($"BOT run {(won ? "won" : "lost")} outcome {outcome} xp {mine.Xp}");
        // Exit code 0 needs both a win and an outcome for this hero.
        var exitCode = won && mine.Outcome != null ? 0 : 1;
        // Deferred so Quit runs after the RunFinished handlers return.
        Callable.From(() => GetTree().Quit(exitCode)).CallDeferred();
    }

    int _torchSecond = -1;

    Buttons PerfButtons()
    {
        if (Recorder == null) return Buttons.None;
        var b = Buttons.Primary | Buttons.Quiet;
        // A paladin casts at most once a second, and only while its own state in the snapshot allows it.
        var second = (int)_elapsed;
        var canCast = false;
        foreach (var c in Client.LastSnapshot?.Creatures ?? System.Array.Empty<CreatureState>())
            if (c.Id == Client.Welcome?.YourCreatureId) canCast = ((CreatureFlags)c.Flags & CreatureFlags.TorchLit) == 0;
        var paladin = Client.Hero?.Def == Defs.Paladin && canCast;
        // Casts on the first eligible frame of each whole second, so at 3.2 and 3.9 seconds it
        // casts only once.
        if (paladin && second != _torchSecond) { _torchSecond = second; b |= Buttons.Torch; }
        return b;
    }
    double _elapsed;
    int _seen;
    bool _joined;
    bool _recording;
    bool _done;
    double _nextLog = ProgressLogSeconds;
    const double ProgressLogSeconds = 10;

    public override void _PhysicsProcess(double delta)
    {
        // Time starts counting only once the welcome arrives.
        if (Client.Welcome == null) return;
        if (!_joined) { _joined = true; GD.Print("BOT joined"); }
        if (ToExit)
        {
            // Elapsed counts seconds, not server ticks.
            _elapsed += delta;
            // Zero or less disables the drop; it fires at most once.
            if (DropAfterSeconds > 0 && !_dropped && _elapsed >= DropAfterSeconds)
            {
                _dropped = true;
                GD.Print("BOT dropping the connection");
                Client.DropConnection();
            }
            if (_elapsed >= _nextLog && Client.Hero is { } h)
            {
                // Advances by the step, not from now, so logs land at 10, 20, 30 seconds.
                _nextLog += ProgressLogSeconds;
                var e = NearestEnemy(h);
                GD.Print($"BOT at {h.Position.X:F1} {h.Position.Y:F1} {h.Position.Z:F1} hp {h.Hp} enemy {(e is { } en ? $"{en.X:F1} {en.Z:F1}" : "none")} stuck {_walker?.NextPoint}");
            }
            // In this mode the process ends only through Report or a lost server.
            return;
        }
        _elapsed += delta;
        if (Recorder != null && !_recording && _elapsed >= PerfScenario.WarmUpSeconds)
        {
            _recording = true;
            Recorder.Begin();
        }
        // Keeps the largest creature count seen in any snapshot.
        if (Client.LastSnapshot != null) _seen = Math.Max(_seen, Client.LastSnapshot.Creatures.Length);
        if (_done || _elapsed < RunLength) return;
        _done = true;
        GD.Print($"BOT saw {_seen} creatures");
        // Success needs at least two creatures in one snapshot at some point.
        GetTree().Quit(_seen >= 2 ? 0 : 1);
    }
}
