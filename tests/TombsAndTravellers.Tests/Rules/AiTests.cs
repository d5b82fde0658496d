/*
 * Unit tests of the monster rules, driven by plain values and ticks. Mind.Next moves a monster
 * between Idle, Investigate, Engage and Search from its percept, its position and the tick; it
 * returns the same state object when nothing changes. NearestHeard and HurtFrom pick the position
 * to react to. Tactics.Fight chooses a distance band and a goal. Separation and SpatialHash cover
 * the spacing between monsters. Walls is a stub raycaster whose answers depend only on the ray's
 * start point.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Ai;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Tests.Rules;

public class AiTests
{
    sealed class Walls(Func<Vector3, int> count) : IRaycaster
    {
        /// <summary>
        /// Every answer depends on the first point only: the walls counted there, clear when zero,
        /// and a hit at that same point.
        /// </summary>
        public int WallsCrossed(Vector3 a, Vector3 b) => count(a);
        public bool Clear(Vector3 a, Vector3 b) => count(a) == 0;
        public bool FirstHit(Vector3 a, Vector3 b, out Vector3 hit) { hit = a; return count(a) > 0; }
    }

    static readonly Vector3 A = new(10, 0, 0), B = new(0, 0, 10), C = new(-10, 0, 0);
    /// <summary>
    /// A percept with a target id, its position, and the tick it was first seen.
    /// </summary>
    static Percept Seen(int id, Vector3 at, uint since, Vector3? heard = null) => new(id, at, since, heard, false);
    /// <summary>
    /// A percept with no target, only a heard position and whether the monster is stuck.
    /// </summary>
    static Percept Heard(Vector3? at, bool stuck = false) => new(null, null, 0, at, stuck);
    static readonly Percept Nothing = Heard(null);

    [Fact]
    public void ConfirmedSightEngagesAtOnceAndFollowsTheTarget()
    {
        var idle = new Idle(100);
        // A sighting from tick 100 is not yet confirmed one tick before 100 + ReactionTicks, so
        // Idle stays the same object.
        Assert.Same(idle, Mind.Next(idle, Seen(1, A, 100), default, 100 + Mind.ReactionTicks - 1));
        Assert.Equal(new Engage(112, 1, A, new Holding()), Mind.Next(idle, Seen(1, A, 100), default, 112));
        Assert.Equal(new Engage(112, 1, A, new Holding()), Mind.Next(new Investigate(112, B, 500), Seen(1, A, 0), default, 112));
        var engaged = new Engage(112, 1, A, new Closing());
        Assert.Same(engaged, Mind.Next(engaged, Seen(1, A, 0), default, 113));
        // The same target at a new place only moves LastKnown; a different target restarts the
        // engagement with Holding.
        Assert.Equal(engaged with { LastKnown = B }, Mind.Next(engaged, Seen(1, B, 0), default, 113));
        Assert.Equal(new Engage(113, 2, B, new Holding()), Mind.Next(engaged, Seen(2, B, 0), default, 113));
    }

    [Fact]
    public void UnconfirmedSightOutranksNoiseAndNeitherBreaksAnEngagement()
    {
        // A sighting from tick 100 is still unconfirmed at 105, but it wins over the noise at C;
        // the deadline is 105 + 300 = 405.
        Assert.Equal(new Investigate(105, A, 405), Mind.Next(new Idle(0), Seen(1, A, 100, heard: C), default, 105));
        // A new noise retargets the investigation and moves its deadline, but its start tick of 50
        // is kept.
        Assert.Equal(new Investigate(50, C, 405), Mind.Next(new Investigate(50, B, 400), Heard(C), default, 105));
        var engaged = new Engage(0, 1, A, new Holding());
        Assert.Same(engaged, Mind.Next(engaged, Seen(2, B, 100, heard: C), default, 105));
        // Losing the target sends the monster searching at its last known position A, until 105 +
        // 180 = 285.
        Assert.Equal(new Search(105, A, 285), Mind.Next(engaged, Heard(C), default, 105));
        Assert.Equal(new Search(105, B, 285), Mind.Next(engaged, new Percept(null, B, 0, null, false), default, 105));
    }

    [Fact]
    public void GoalsEndOnArrivalDeadlineOrBeingStuck()
    {
        var inv = new Investigate(0, new(5, 0, 0), 300);
        // At (4.2, 3, 0) the monster counts as arrived at (5, 0, 0). Arrival at tick 301 leads to
        // Search until 301 + 180 = 481, not to the Idle the deadline alone gives.
        Assert.Equal(new Search(301, inv.At, 481), Mind.Next(inv, Nothing, new(4.2f, 3, 0), 301));
        // The deadline is inclusive: the state is kept at tick 300 and becomes Idle at 301.
        Assert.Same(inv, Mind.Next(inv, Nothing, default, 300));
        Assert.Equal(new Idle(301), Mind.Next(inv, Nothing, default, 301));
        Assert.Equal(new Idle(20), Mind.Next(inv, Heard(null, stuck: true), default, 20));
        var search = new Search(0, A, 200);
        Assert.Same(search, Mind.Next(search, Nothing, default, 200));
        Assert.Equal(new Idle(201), Mind.Next(search, Nothing, default, 201));
        Assert.Equal(new Idle(20), Mind.Next(search, Heard(null, stuck: true), default, 20));
        // Stuck, but with a noise heard, the search goes on.
        Assert.Same(search, Mind.Next(search, Heard(C, stuck: true), default, 5));
    }

    [Fact]
    public void NearestHeardEnemyAndLastEnemyBlow()
    {
        Noise N(float x, int src) => new(new(x, 0, 0), SoundModel.WalkStep, src);
        var ray = new Walls(p => p.X == 3 ? 2 : 0);
        Func<int, bool> enemy = id => id > 0;
        // Only positive ids are enemies, so the noise at 1 is skipped. The stub puts two walls
        // before the noise at 3, so it is not taken either. Of the two enemies at distance 4, the
        // one listed first, at -4, is returned.
        Assert.Equal(new Vector3(-4, 0, 0), Mind.NearestHeard([N(5, 1), N(3, 1), N(1, -1), N(-4, 2), N(4, 3), N(9, 1)], enemy, default, 1f, ray));
        Assert.Null(Mind.NearestHeard([N(7, 1)], enemy, default, 1f, ray));
        // At a factor of 1 the noise at 7 goes unheard; at 1.2 it is heard.
        Assert.Equal(new Vector3(7, 0, 0), Mind.NearestHeard([N(7, 1)], enemy, default, 1.2f, ray));

        Hurt H(int victim, float x, int attacker) => new(victim, new(x, 0, 0), attacker);
        // Of the blows on victim 9 from enemies, at 1 and at 4, the later one wins; the one from
        // -2 is not an enemy's.
        Assert.Equal(new Vector3(4, 0, 0), Mind.HurtFrom([H(9, 1, 1), H(8, 2, 1), H(9, 3, -1), H(9, 4, 2), H(9, 5, -2)], 9, enemy));
        Assert.Null(Mind.HurtFrom([H(8, 2, 1)], 9, enemy));
    }

    static readonly CreatureDef Goblin = Defs.GoblinArcher, Skeleton = Defs.SkeletonWarrior, Brute = Defs.SkeletonWarrior with { KeepMax = 5 };

    /// <summary>
    /// The columns are the creature, its distance to the target along x, the band it held, the band
    /// it should choose, whether it fires, and the goal's x.
    /// </summary>
    public static TheoryData<CreatureDef, float, string?, string, bool, float> Fights => new()
    {
        // goblin: keeps 6..10, stops closing at 9 and backing off at 7, shoots to 24
        { Goblin, 30, null, "Closing", false, 30 },
        { Goblin, 20, null, "Closing", true, 20 },
        { Goblin, 9.5f, "Closing", "Closing", true, 9.5f },
        { Goblin, 8.5f, "Closing", "Holding", true, 0 },
        { Goblin, 3, null, "BackingOff", true, 3 - 7.5f },
        { Goblin, 0, "Holding", "BackingOff", true, 7.5f },
        { Goblin, 6.5f, "BackingOff", "BackingOff", true, 6.5f - 7.5f },
        { Goblin, 7.5f, "BackingOff", "Holding", true, 0 },
        { Skeleton, 1.2f, null, "Holding", true, 0 },
        { Skeleton, 1.8f, "Holding", "Closing", true, 1.8f },
        { Brute, 3, null, "Closing", false, 3 },
    };

    [Theory, MemberData(nameof(Fights))]
    public void TacticsKeepsTheBandWhileItApplies(CreatureDef def, float dist, string? band, string chosen, bool fire, float goalX)
    {
        Band? had = band switch { "Closing" => new Closing(), "Holding" => new Holding(), "BackingOff" => new BackingOff(), _ => null };
        // Both points sit at y = 1, so the goal keeps y = 1. With no band held, null is passed in.
        var f = Tactics.Fight(def, new(0, 1, 0), new(dist, 1, 0), had!);
        Assert.Equal((chosen, fire), (f.Band.GetType().Name, f.Fire));
        Assert.Equal(goalX, f.Goal.X, 4);
        Assert.Equal(1, f.Goal.Y);
    }

    [Fact]
    public void SeparationPushesWithinRadiusAndNeverAwayFromTheGoal()
    {
        // Two creatures 0.6 apart give a push of 0.5 directly away; 1.2 apart give none; at the
        // same point the push is zero.
        Assert.Equal(new Vector2(-0.5f, 0), Separation.PushFrom(default, new(0.6f, 0)));
        Assert.Equal(Vector2.Zero, Separation.PushFrom(default, new(0, 1.2f)));
        Assert.Equal(Vector2.Zero, Separation.PushFrom(default, default));
        Assert.Equal(new Vector2(0.5f, 0.5f), Separation.Combine(new(2, 0), new(0, 3)));
        // The part of the push that points away from the goal (-1 in x against a goal toward +x)
        // is dropped; with no goal the push is kept whole.
        Assert.Equal(new Vector2(0, 1), Separation.WithoutAway(new(-1, 1), new(2, 0)));
        Assert.Equal(new Vector2(1, 1), Separation.WithoutAway(new(1, 1), new(2, 0)));
        Assert.Equal(new Vector2(-1, 1), Separation.WithoutAway(new(-1, 1), default));
    }

    [Fact]
    public void SpatialHashFindsOnlyTheNeighbouringCells()
    {
        var hash = new SpatialHash(1);
        hash.Add(1, new(0.5f, 0.5f));
        hash.Add(2, new(-0.5f, 1.5f));
        hash.Add(3, new(2.5f, 0.5f));
        hash.Add(4, new(5.5f, -0.5f));
        var found = new List<int> { 0 };
        // Query adds to the list without clearing it. From cell (0, -1) only item 1, in cell (0,
        // 0), is a neighbour; item 2 in cell (-1, 1) is two rows away.
        hash.Query(new(0.5f, -0.5f), found);
        Assert.Equal([0, 1], found);
        // From cell (-1, 0), items 2 and 1 are neighbours; item 3 in cell (2, 0) is too far.
        hash.Query(new(-0.2f, 0.5f), found);
        Assert.Equal([0, 1, 2, 1], found);
        hash.Clear();
        found.Clear();
        hash.Query(new(0.5f, 0.5f), found);
        Assert.Empty(found);
    }
}
