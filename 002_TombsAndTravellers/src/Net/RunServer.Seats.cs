using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Rules.Characters;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Net;

/// <summary>The seats: who is admitted, the waiting room, the start, and leaving.</summary>
public partial class RunServer
{
    /// <summary>How long a hero that dropped keeps its seat; the client tries ten times three
    /// seconds apart, so thirty seconds (a number the code does not name).</summary>
    private const uint GraceTicks = 30 * 30;

    /// <summary>One hero of the party, by the ticket its client came with.</summary>
    sealed class Seat
    {
        /// <summary>0 while nobody is connected to it.</summary>
        public int Peer;
        public string Ticket = "", Name = "";
        public bool Host;
        public int Spawn;
        public Creature Hero;
        public readonly HeroInbox Inbox = new();
        public int Xp;
        public bool LeftByChoice, GraceRanOut;
        public uint DroppedAt;
        public int? Watched;
        public bool InWorld => !LeftByChoice && !GraceRanOut;
    }

    readonly List<Seat> _seats = [];
    readonly List<Creature> _creatures = [];
    int _nextId;

    Seat SeatOf(int peer) => peer == 0 ? null : _seats.FirstOrDefault(s => s.Peer == peer);

    void OnReceived(int peer, Message msg)
    {
        if (_ended is not null && msg is not Hello) return;
        switch (msg)
        {
            case Hello h: OnHello(peer, h); break;
            case Move m: OnMove(peer, m); break;
            case BlowClaim c when SeatOf(peer) is { } seat: _abilities.Claim(seat.Hero, c); break;
            case Rules.Net.StartRun when SeatOf(peer) is { Host: true } && !_started: StartRun(); break;
            case Spectate s when SeatOf(peer) is { } seat: OnSpectate(seat, s.CreatureId); break;
            case Rules.Net.Leave when SeatOf(peer) is { } seat: OnLeave(seat); break;
            // Anything else is the server's own to send, or from a peer without a seat.
            default: break;
        }
    }

    void OnHello(int peer, Hello h)
    {
        if (SeatOf(peer) is not null) return; // a repeat
        if (Admit(h, out var back, out var def) is { } refusal)
        {
            Refuse(peer, refusal);
            return;
        }

        var seat = back;
        if (seat is not null)
        {
            // A hero of this run comes back to its seat; a connection still on it is taken over.
            if (seat.Peer != 0)
            {
                _interest.Remove(seat.Peer);
                Refuse(seat.Peer, new Refusal.TakenOver());
            }
        }
        else
        {
            // The first spawn no seat stands on; Admit has checked there is one.
            var spawn = Enumerable.Range(0, _map.HeroSpawns.Length).First(i => _seats.All(s => s.Spawn != i));
            seat = new Seat { Ticket = h.Key, Name = h.Name, Spawn = spawn, Hero = Spawn(def, _map.HeroSpawns[spawn]) };
            _seats.Add(seat);
        }
        seat.Peer = peer;
        seat.Host = Options.HostKey != "" && h.HostKey == Options.HostKey;
        seat.Inbox.Reset(MoveOf(seat.Hero));
        _firstJoin ??= _tick;

        Send(peer, new Welcome(seat.Hero.Id, _tick, _litTorches, _abilities.MarksOf(seat.Hero.Id), _runId));
        SendAll(new Roster(_seats.Select(s => new RosterEntry(s.Hero.Id, s.Name)).ToArray()));
        if (seat.Host) Send(peer, new HostInfo(_noray?.Code ?? ""));
        if (_started) Send(peer, new RunStarted());
        if (_revealed.Count > 0) Send(peer, new Reveal(_revealed.ToArray()));
        if (!_started && Options.StartAt > 0 && _seats.Count >= Options.StartAt) StartRun();
    }

    /// <summary>Why a Hello may not have a seat, or null; a returning hero's seat comes back in
    /// <paramref name="back"/>.</summary>
    Refusal Admit(Hello h, out Seat back, out CreatureDef def)
    {
        back = null;
        // A client with no character (a --connect bot) plays a paladin under its ticket.
        def = h.Class == "" ? Defs.Paladin : Defs.All.FirstOrDefault(d => d.Id == h.Class && d.Team == Team.Heroes);
        if (h.Version != Codec.Version) return new Refusal.Outdated();
        if (def is null || (h.Class != "" && CharacterFile.CheckName(h.Name) is not null)) return new Refusal.BadCharacter();
        if (_ended is not null) return new Refusal.Started();
        if (!_started) return _seats.Count >= _map.HeroSpawns.Length ? new Refusal.Full() : null;
        var mine = _seats.Where(s => s.Ticket == h.Key).ToList();
        // A dropped seat is the one its owner comes back to, before one still connected.
        back = mine.Where(s => s.InWorld).OrderBy(s => s.Peer != 0).FirstOrDefault();
        return back is not null ? null
            : mine.Any(s => s.LeftByChoice) ? new Refusal.LeftByChoice() : new Refusal.Started();
    }

    Creature Spawn(CreatureDef def, System.Numerics.Vector3 at)
    {
        var c = GD.Load<PackedScene>("res://Creatures/Creature.tscn").Instantiate<Creature>();
        c.Init(++_nextId, def);
        c.Position = new Vector3(at.X, at.Y, at.Z);
        c.HpChanged += (who, change) => Announce(change < 0
            ? new Damaged(who.Id, who.DefIndex, who.Position.ToNum(), -change)
            : new Healed(who.Id, who.DefIndex, who.Position.ToNum(), change));
        _slice.AddChild(c);
        _creatures.Add(c);
        return c;
    }

    /// <summary>The host's Start, or the --start-at count reached: the monsters come, by the
    /// run's seed, each with its brain.</summary>
    void StartRun()
    {
        _started = true;
        foreach (var spawn in Population.Pick(_map, _seed, _seats.Count).Spawns)
        {
            var spot = _map.EnemySpots[spawn.SpotIndex];
            var body = Spawn(Defs.All.First(d => d.Id == spawn.DefId), spot.Position);
            _brains.Add(body, new Brain(body, new NavWalker(body, _links), spot.Position, spot.Facing));
        }
        GD.Print($"Run {_runId} started with {_seats.Count} heroes");
        SendAll(new RunStarted());
    }

    /// <summary>A fallen hero asks to watch a living ally.</summary>
    void OnSpectate(Seat seat, int id)
    {
        if (!seat.Hero.Dead || !_seats.Any(s => s.Hero.Id == id && s.InWorld && !s.Hero.Dead)) return;
        seat.Watched = id;
        Send(seat.Peer, new Spectate(id));
    }

    /// <summary>Leaving by choice: before the run the seat goes; during it the hero leaves the
    /// world and may not come back.</summary>
    void OnLeave(Seat seat)
    {
        DropLater(seat.Peer);
        _interest.Remove(seat.Peer);
        if (!_started)
        {
            RemoveSeat(seat);
            return;
        }
        seat.Peer = 0;
        seat.LeftByChoice = true;
        Leave(seat.Hero);
    }

    void OnPeerDisconnected(int peer)
    {
        _connected.Remove(peer);
        _interest?.Remove(peer);
        if (SeatOf(peer) is not { } seat) return;
        if (!_started)
        {
            RemoveSeat(seat);
            return;
        }
        // The hero stays for the grace time, standing as the host's own.
        seat.Peer = 0;
        seat.DroppedAt = _tick;
        seat.Inbox.Stop();
    }

    void RemoveSeat(Seat seat)
    {
        _seats.Remove(seat);
        Leave(seat.Hero);
        SendAll(new Roster(_seats.Select(s => new RosterEntry(s.Hero.Id, s.Name)).ToArray()));
    }

    /// <summary>Takes a hero out of the world; others see it despawn.</summary>
    void Leave(Creature hero)
    {
        _creatures.Remove(hero);
        hero.QueueFree();
    }

    /// <summary>After the grace time a dropped hero has left safely.</summary>
    void GraceCheck()
    {
        foreach (var seat in _seats)
            if (_started && seat.Peer == 0 && seat.InWorld && _tick - seat.DroppedAt >= GraceTicks)
            {
                seat.GraceRanOut = true;
                Leave(seat.Hero);
            }
    }
}
