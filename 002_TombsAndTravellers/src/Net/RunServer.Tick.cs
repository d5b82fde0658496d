using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;
using Noise = TombsAndTravellers.Rules.Senses.Noise;

namespace TombsAndTravellers.Net;

/// <summary>The tick: heroes as their clients moved them, arrows, monsters, light, deaths and
/// kills, the fog, each player's view, and the run's end.</summary>
public partial class RunServer
{
    readonly Dictionary<Creature, Brain> _brains = [];
    readonly HashSet<int> _fallen = [];
    readonly SortedSet<int> _revealed = [];

    public override void _PhysicsProcess(double delta)
    {
        if (!_open) return;
        _tick++;
        WatchParent();
        _noray?.Poll();
        DropDue();
        RecordPerf();
        if (_ended is not null)
        {
            // The run is over: the server goes once the last player has.
            if (_connected.Count == 0) QuitSoon();
            return;
        }

        GraceCheck();
        StepHeroes();
        // Arrows land before the monsters think, so a monster hears where one struck.
        _abilities.StepArrows(_slice.GetWorld3D().DirectSpaceState, _tick);
        if (_started) StepMonsters();
        LightUp();
        _history.Record(_tick, _creatures.Select(c => (c.Id, c.Position)));
        Deaths();
        Reveals();
        SendViews();
        _noises.Clear();
        _hurts.Clear();
        if (_started) CheckEnd();
    }

    /// <summary>A client's move: judged against the hero's speed, accepted into the inbox or
    /// refused with the host's state to go back to.</summary>
    void OnMove(int peer, Move m)
    {
        if (SeatOf(peer) is not { } seat || seat.Hero.Dead) return;
        var inbox = seat.Inbox;
        if (!inbox.Receive(m.State, _tick)) return;
        if (MoveCheck.Judge(inbox.Last, m.State, seat.Hero.Def, inbox.Allowance(_tick)) is MoveVerdict.Refuse no)
        {
            GD.Print($"Refused a move of peer {peer}: {no.Why}");
            Send(peer, new Corrected(inbox.Refuse(), StateOf(seat.Hero)));
            return;
        }
        inbox.Accept(m.State, _tick);
    }

    void StepHeroes()
    {
        foreach (var seat in _seats)
        {
            if (!seat.InWorld) continue;
            var hero = seat.Hero;
            var stepped = true;
            if (seat.Inbox.TakeFresh() is { } move) hero.Controller.Follow(move);
            else if (!seat.Inbox.Following)
            {
                // Not (or no longer) under its client: the host stands it, idle.
                hero.Controller.Step(InputCommand.Idle(_tick));
                seat.Inbox.Rebase(MoveOf(hero));
            }
            else stepped = false;
            if (stepped) Sounds(hero);
            UseHeld(seat);
        }
    }

    /// <summary>What the held buttons fire on the host: arrows and the holy light. Blows come
    /// as claims.</summary>
    void UseHeld(Seat seat)
    {
        var held = seat.Inbox.Held(_tick);
        var hero = seat.Hero;
        if ((held & (Buttons.Primary | Buttons.Secondary)) == 0 || hero.Dead) return;
        var last = seat.Inbox.Last;
        var torch = hero.Controller.TorchLit;
        var cmd = new InputCommand(_tick, default, last.Aim, held);
        foreach (var id in new[]
        {
            held.HasFlag(Buttons.Primary) ? Abilities.Primary(hero.Def, last.Flags.HasFlag(MoveFlags.EnemyNear), torch) : "",
            held.HasFlag(Buttons.Secondary) ? Abilities.Secondary(hero.Def, torch) : "",
        })
            if (id != "" && Abilities.Get(id) is not Blow) _abilities.TryUse(hero, id, cmd);
    }

    void StepMonsters()
    {
        _hash.Clear();
        for (var i = 0; i < _creatures.Count; i++)
            _hash.Add(i, new System.Numerics.Vector2(_creatures[i].Position.X, _creatures[i].Position.Z));
        foreach (var (body, brain) in _brains)
        {
            var cmd = brain.Think(_tick, _creatures, _hash, _noises, _hurts, _ray);
            body.Controller.Step(cmd);
            Sounds(body);
            if (cmd.Buttons.HasFlag(Buttons.Primary)
                && Abilities.Primary(body.Def, _abilities.EnemyNear(body), body.Controller.TorchLit) is { Length: > 0 } id)
                _abilities.TryUse(body, id, cmd);
        }
    }

    /// <summary>Footsteps and landings, as loud as the controller reports them.</summary>
    void Sounds(Creature c)
    {
        if (c.Controller.Footstep is { } loud) _noises.Add(new Noise(c.Position.ToNum(), loud, c.Id));
        if (c.Controller.Landed) _noises.Add(new Noise(c.Position.ToNum(), SoundModel.Landing, c.Id));
    }

    /// <summary>How lit each creature stands: the torches the Welcome named, carried torches,
    /// and the sun outdoors.</summary>
    void LightUp()
    {
        _lights.Clear();
        _lights.AddRange(_torchLights);
        foreach (var c in _creatures)
            if (!c.Dead && c.Controller.TorchLit) _lights.Add(c.CarriedLight);
        foreach (var c in _creatures)
            if (!c.Dead) c.Lit = LightModel.Lit(c.Position.ToNum(), _lights, _sun, _ray);
    }

    /// <summary>Each death once: Died to those who know the creature, the kill's XP to the hero
    /// who last struck it this tick (Died's amount), and the fallen set to watch a living ally.</summary>
    void Deaths()
    {
        var any = false;
        foreach (var c in _creatures)
        {
            if (!c.Dead || !_fallen.Add(c.Id)) continue;
            any = true;
            var by = _hurts.FindLast(h => h.VictimId == c.Id).AttackerId;
            var killer = c.Def.Team == Team.Heroes ? null : _seats.FirstOrDefault(s => s.Hero.Id == by);
            var xp = killer is null ? 0 : Xp.ForKill(c.Def.Id);
            Announce(new Died(c.Id, c.DefIndex, c.Position.ToNum(), xp));
            if (killer is null || xp == 0) continue;
            killer.Xp += xp;
            if (killer.Peer != 0) Send(killer.Peer, new Progress(killer.Xp));
        }
        if (!any) return;
        foreach (var seat in _seats)
        {
            if (seat.Peer == 0 || !seat.Hero.Dead || Living(seat.Watched)) continue;
            if (_seats.FirstOrDefault(s => s.InWorld && !s.Hero.Dead) is not { } ally) continue;
            seat.Watched = ally.Hero.Id;
            Send(seat.Peer, new Spectate(ally.Hero.Id));
        }
    }

    bool Living(int? id) => _creatures.Exists(c => c.Id == id && !c.Dead);

    /// <summary>The party's map: a piece shows to everyone once a living hero stands in it.</summary>
    void Reveals()
    {
        List<int> added = null;
        for (var i = 0; i < _map.RevealPieces.Length; i++)
            if (!_revealed.Contains(i) && _seats.Any(s => s.InWorld && !s.Hero.Dead && _map.RevealPieces[i].Contains(s.Hero.Position.ToNum())))
                (added ??= []).Add(i);
        if (added is null) return;
        _revealed.UnionWith(added);
        SendAll(new Reveal(added.ToArray()));
    }

    /// <summary>Each player's snapshot of what their hero (or, fallen, the ally they watch) sees,
    /// and marks for the enemies they hear but do not see.</summary>
    void SendViews()
    {
        foreach (var seat in _seats)
        {
            if (seat.Peer == 0) continue;
            var hero = seat.Hero;
            var eye = hero.Dead && Living(seat.Watched) ? _creatures.Find(c => c.Id == seat.Watched) : hero;
            var seen = _interest.Update(seat.Peer, hero, eye, _creatures);
            Send(seat.Peer, new Snapshot(_tick, seat.Inbox.AckTick, seat.Inbox.Slack, seen.Select(StateOf).ToArray()));
            if (hero.Dead) continue;
            foreach (var n in _noises)
                if (!seen.Exists(c => c.Id == n.SourceId)
                    && _creatures.Find(c => c.Id == n.SourceId) is { } source && source.Def.Team != hero.Def.Team
                    && SoundModel.Heard(n, hero.Position.ToNum(), hero.Def.HearingFactor, _ray))
                    Send(seat.Peer, new NoiseMark(n.Position));
        }
    }

    CreatureState StateOf(Creature c)
    {
        var quiet = _seats.Find(s => s.Hero == c) is { } seat && seat.Inbox.Last.Flags.HasFlag(MoveFlags.Quiet);
        var flags = (c.Dead ? CreatureFlags.Dead : 0)
            | (c.Controller.Leaping ? CreatureFlags.Leaping : 0)
            | (c.Controller.TorchLit ? CreatureFlags.TorchLit : 0)
            | (_brains.TryGetValue(c, out var brain) && brain.Investigating ? CreatureFlags.Investigating : 0)
            // A quiet hero standing still kneels.
            | (quiet && new Vector2(c.Velocity.X, c.Velocity.Z).Length() < 0.1f ? CreatureFlags.Kneeling : 0);
        return new CreatureState(c.Id, c.DefIndex, c.Position.ToNum(), c.Velocity.ToNum(), c.Rotation.Y,
            (short)c.Hp, (byte)flags, c.Controller.Knock.ToNum(), Perception.LitByte(c.Lit));
    }

    /// <summary>The host's own state of a hero, as a move, for the inbox to judge from.</summary>
    HeroMove MoveOf(Creature c) => new(_tick, 0, c.Position.ToNum(), c.Velocity.ToNum(), c.Rotation.Y,
        c.Controller.Knock.ToNum(), (c.Controller.Leaping ? MoveFlags.Leaping : 0) | (c.Controller.TorchLit ? MoveFlags.TorchLit : 0),
        Buttons.None, c.Position.ToNum(), 0f);

    void OnAbility(Message m)
    {
        if (m is Event e) Announce(e);
        else SendAll(m); // arrows fly for everyone
    }

    /// <summary>An event about a creature, to its owner and to those who know it.</summary>
    void Announce(Event e)
    {
        foreach (var seat in _seats)
            if (seat.Peer != 0 && (seat.Hero.Id == e.CreatureId || _interest.Knows(seat.Peer, e.CreatureId)))
                Send(seat.Peer, e);
    }

    void OnHeroKnocked(Creature hero, Vector2 push)
    {
        if (_seats.Find(s => s.Hero == hero) is not { Peer: not 0 } seat) return;
        // The client's next moves may carry the shove's speed.
        seat.Inbox.Knocked(push.Length(), _tick);
        Send(seat.Peer, new Knocked(push.ToNum()));
    }

    void CheckEnd()
    {
        var heroes = _seats.Select(s => new HeroStatus(s.InWorld, !s.Hero.Dead,
            s.InWorld && _map.Exit.Contains(s.Hero.Position.ToNum()))).ToList();
        if (RunRules.State(heroes) is RunState.Ended end) End(end);
    }

    /// <summary>Every hero's outcome and XP, to each player with their own hero named.</summary>
    void End(RunState.Ended end)
    {
        _ended = end;
        var results = _seats.Select(s => new HeroResult(s.Hero.Id, s.Hero.DefIndex,
            RunRules.Outcome(s.Hero.Dead, s.LeftByChoice, s.GraceRanOut, end), s.Xp)).ToArray();
        GD.Print($"Run {_runId} ended: {end.GetType().Name}");
        foreach (var seat in _seats)
            if (seat.Peer != 0) Send(seat.Peer, new RunEnded(end, results, _runId, seat.Hero.Id));
    }
}
