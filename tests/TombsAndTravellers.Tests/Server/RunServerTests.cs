/*
 * Drives the run server through real messages over loopback. It checks the waiting room's seats,
 * host key and refusals, a started run that takes back only its own tickets, move correction,
 * kills and XP, the exit that wins, and a monster beating a lone hero. Each Loop's command line
 * sets when the run starts, and each test reads what its Peers received. Waits count simulated
 * frames of 1/30 s.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Tests.Server;

/// <summary>The run server's rules, through real messages over loopback.</summary>
[Collection("loopback")]
public class RunServerTests
{
    [Fact]
    public void WaitingRoomWelcomesUpToItsSeatsAndTheHostStarts()
    {
        // The parent is this test process, which stays alive throughout, and the host key is K,
        // which only the first Hello below sends.
        using var loop = new Loop("--host-key", "K", "--parent-pid", Environment.ProcessId.ToString(),
            "--parent-start", global::TombsAndTravellers.Rules.Host.ParentWatch.StartOf(System.Diagnostics.Process.GetCurrentProcess()).ToString());
        // Hello's arguments are the version, ticket, display name, character and host key.
        var host = loop.Joined("a", new Hello(Codec.Version, "a", "Alice", "paladin", "K"));
        var bob = loop.Joined("b", new Hello(Codec.Version, "b", "Bob", "ranger", ""));
        var rest = new[] { "c", "d", "e" }.Select(t => loop.Joined(t)).ToList();

        // Five heroes fill the room, so the next Hello is refused as Full.
        Assert.True(loop.Until(() => host.Last<Roster>()?.Heroes.Length == 5));
        Assert.Equal(new RosterEntry(bob.Id, "Bob"), host.Last<Roster>()!.Heroes[1]);
        Assert.Equal(host.Last<Welcome>()!.RunId, bob.Last<Welcome>()!.RunId);
        Assert.Equal(host.Last<Welcome>()!.LitTorches, bob.Last<Welcome>()!.LitTorches);
        Assert.Equal("", host.Last<HostInfo>()!.Code);
        Assert.Null(bob.Last<HostInfo>());

        // Version 2 is Outdated, an unknown character is BadCharacter, and so is the name x with a
        // valid character.
        var refused = new (Hello Hello, Refusal Why)[]
        {
            (new Hello(Codec.Version, "f", "f", "", ""), new Refusal.Full()),
            (new Hello(2, "g", "g", "", ""), new Refusal.Outdated()),
            (new Hello(Codec.Version, "h", "Hal", "wizard", ""), new Refusal.BadCharacter()),
            (new Hello(Codec.Version, "i", "x", "paladin", ""), new Refusal.BadCharacter()),
        }.Select(r => (Peer: loop.Join(r.Hello.Key, r.Hello), r.Why)).ToList();
        // Refused peers receive Refused with the reason and are then disconnected, which sets
        // Gone.
        Assert.True(loop.Until(() => refused.All(r => r.Peer.Gone)));
        Assert.All(refused, r => Assert.Equal(new Refused(r.Why), r.Peer.Last<Refused>()));

        // Only the host's Start starts the run.
        bob.Send(new StartRun());
        // Twenty frames let Bob's StartRun arrive and be ignored before the host sends its own.
        loop.Frames(20);
        Assert.Null(bob.Last<RunStarted>());
        host.Send(new StartRun());
        Assert.True(loop.Until(() => rest.All(p => p.Last<RunStarted>() != null)));
    }

    [Fact]
    public void AStartedRunTakesBackItsHeroesOnly()
    {
        using var loop = new Loop("--start-at", "2");
        var a = loop.Joined("a");
        var b = loop.Joined("b");
        Assert.True(loop.Until(() => a.Last<RunStarted>() != null && b.Last<RunStarted>() != null));

        var stranger = loop.Join("c");
        // Claim returns the tick it sent, and the cooldown mark checked below must carry that
        // tick.
        var swing = a.Claim(b.Id, b.Hero.Position);
        // Waiting for AbilityUsed makes sure the strike is recorded before the seat is taken over.
        Assert.True(loop.Until(() => stranger.Gone && a.Last<AbilityUsed>() != null));
        Assert.Equal(new Refused(new Refusal.Started()), stranger.Last<Refused>());

        // The same ticket again takes its seat back, cooldowns and all; the old connection is told.
        var again = loop.Joined("a");
        Assert.True(loop.Until(() => a.Gone && again.Last<RunStarted>() != null));
        Assert.Equal(new Refused(new Refusal.TakenOver()), a.Last<Refused>());
        Assert.Equal(a.Id, again.Id);
        Assert.Equal([new CooldownMark(Abilities.Strike, swing)], again.Last<Welcome>()!.Cooldowns);

        b.Send(new Leave());
        Assert.True(loop.Until(() => b.Gone));
        // A hero that left by choice cannot rejoin under its ticket.
        var back = loop.Join("b");
        Assert.True(loop.Until(() => back.Gone));
        Assert.Equal(new Refused(new Refusal.LeftByChoice()), back.Last<Refused>());
    }

    [Fact]
    public void AMoveTooFarIsCorrectedAndTheNextSequenceIsTaken()
    {
        using var loop = new Loop();
        var a = loop.Joined("a");
        var start = a.At;

        // The 0.1 step is accepted: the snapshot acknowledges its tick and the hero stands there.
        var tick = a.Move(start + new Vector3(0.1f, 0, 0));
        Assert.True(loop.Until(() => a.Last<Snapshot>()!.AckInputTick == tick));
        Assert.Equal(start.X + 0.1f, a.Hero.Position.X, 3);

        // A 30-unit move in one tick is refused, and Corrected returns sequence 1 with the last
        // accepted position.
        a.Move(start + new Vector3(30, 0, 0));
        Assert.True(loop.Until(() => a.Last<Corrected>() != null));
        var corrected = a.Last<Corrected>()!;
        Assert.Equal(1, corrected.Seq);
        Assert.Equal(start.X + 0.1f, corrected.State.Position.X, 3);

        // Peer.Move now sends the sequence from that Corrected, so the server accepts moves again.
        tick = a.Move(start + new Vector3(0.2f, 0, 0));
        Assert.True(loop.Until(() => a.Last<Snapshot>()!.AckInputTick == tick));
    }

    [Fact]
    public void AKillEarnsXpAndTheExitWinsTheRun()
    {
        using var loop = new Loop("--start-at", "2");
        var a = loop.Joined("a");
        var b = loop.Joined("b");
        // A goblin set between the two heroes, who both strike it: the second blow kills.
        var goblin = loop.Creature(c => c.Def == Defs.GoblinArcher);
        // The node takes a Godot vector, while claims take a System.Numerics one for the same
        // point.
        goblin.Position = new Godot.Vector3(-3, 0.95f, -1.2f);
        var at = new Vector3(-3, 0.95f, -1.2f);
        Assert.True(loop.Until(() => a.Last<Spawned>() != null && b.Last<Spawned>() != null));
        b.Claim(goblin.Id, at);
        Assert.True(loop.Until(() => a.Last<Damaged>() is { Amount: 20 }));
        a.Claim(goblin.Id, at);
        Assert.True(loop.Until(() => a.Last<Progress>() != null && b.Last<Died>() != null));
        // The XP goes to a, whose blow killed, and matches the goblin figure of 5 in RunTests.
        Assert.Equal(new Progress(Xp.ForKill("goblin_archer")), a.Last<Progress>());

        b.Send(new Leave());
        // Because b has already left, a walking alone to z = −41 is expected to win the run.
        loop.Walk(a, new Vector3(0, a.At.Y, -41));
        Assert.True(loop.Until(() => a.Last<RunEnded>() != null));
        var ended = a.Last<RunEnded>()!;
        Assert.IsType<RunState.Ended.Won>(ended.State);
        Assert.Equal(a.Id, ended.YourCreatureId);
        // a's result carries Won and 5 XP, while b, having left, gets LeftByChoice and no XP.
        Assert.Equal([new HeroResult(a.Id, 0, new HeroOutcome.Won(), 5), new HeroResult(b.Id, 0, new HeroOutcome.LeftByChoice(), 0)],
            ended.Heroes);
        Assert.Equal([0], a.Last<Reveal>()!.Added);
    }

    [Fact]
    public void AMonsterThatSeesAHeroFightsItToTheLoss()
    {
        using var loop = new Loop("--start-at", "1");
        var a = loop.Joined("a");
        // A skeleton facing the hero, a few steps off.
        loop.Creature(c => c.Def == Defs.SkeletonWarrior).Position = new Godot.Vector3(a.At.X, a.At.Y, a.At.Z + 3);
        // The skeleton must knock and hurt the hero within 300 frames, about ten simulated
        // seconds.
        Assert.True(loop.Until(() => a.Last<Knocked>() != null && a.Last<Damaged>()?.CreatureId == a.Id, 300));
        Assert.True(loop.Until(() => a.Last<RunEnded>() != null, 1500));
        var ended = a.Last<RunEnded>()!;
        Assert.IsType<RunState.Ended.Lost>(ended.State);
        Assert.Equal(new HeroResult(a.Id, 0, new HeroOutcome.Fallen(), 0), ended.Heroes.Single());
    }
}
