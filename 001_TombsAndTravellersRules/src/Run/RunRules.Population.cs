/*
 * Picks the guards and lit torches for a ruin from a map, a seed and the party size. A goblin
 * archer first takes the sneak-tagged enemy spot, if there is one. Then goblin archers and
 * skeleton warriors are placed alternately from one seeded shuffle of the spots, and the torches
 * are rolled last. Because a single Random drives both the shuffle and the torch rolls, the same
 * map, seed and party size give the same result only while that call order is kept.
 */
namespace TombsAndTravellers.Rules.Run;

using static TombsAndTravellers.Rules.Sim.Defs;

/// <summary>Population picker result: fixed ruin guards (goblin archers and skeleton warriors)
/// plus torch lighting.</summary>
public sealed record PopulationResult(Spawn[] Spawns, int[] LitTorches);

public static class Population
{
    public static PopulationResult Pick(MapData map, int seed, int partySize)
    {
        Random rng = new(seed);
        // Parties below the floor size count as the floor. For example, partySize 1 gives 3 + 2 -
        // 2 = 3 of each kind, and partySize 4 gives 3 + 4 - 2 = 5.
        int perKind = BasePerKind + Math.Max(partySize, FloorPartySize) - FloorPartySize;
        List<Spawn> spawns = [];
        HashSet<int> used = [];

        // The ambusher goes first, at the sneak-tagged spot, and counts as one of the goblins.
        int ambusher = Array.FindIndex(map.EnemySpots, s => s.Tags.Contains(SneakTag));
        int guards = perKind;
        // FindIndex returns -1 when no spot is sneak-tagged, and then every goblin comes from the
        // shuffled pool.
        if (ambusher >= 0)
        {
            spawns.Add(new Spawn(GoblinArcher.Id, ambusher));
            used.Add(ambusher);
            guards--;
        }

        // Both pools take their order from this one shuffle. An "any" spot sits in both queues, so
        // the used set decides which kind gets it.
        int[] order = Shuffled(map.EnemySpots.Length, rng);
        Queue<int> goblinSpots = Pool(GoblinTag);
        Queue<int> skeletonSpots = Pool(SkeletonTag);

        // Interleaved draw; stops once neither kind can place another guard.
        int skeletons = perKind;
        bool progressed = true;
        // Progress stops the loop once both queues are drained, so fewer than perKind of a kind
        // may be placed if the map runs short of spots.
        while (progressed && (guards > 0 || skeletons > 0))
        {
            progressed = false;
            if (guards > 0 && Take(goblinSpots, GoblinArcher.Id))
            {
                guards--;
                progressed = true;
            }
            if (skeletons > 0 && Take(skeletonSpots, SkeletonWarrior.Id))
            {
                skeletons--;
                progressed = true;
            }
        }

        return new PopulationResult(spawns.ToArray(), PickLitTorches(map.Torches, rng));

        Queue<int> Pool(string kindTag) => new(order.Where(i =>
            map.EnemySpots[i].Tags.Contains(kindTag) || map.EnemySpots[i].Tags.Contains(AnyTag)));

        bool Take(Queue<int> candidates, string defId)
        {
            while (candidates.TryDequeue(out int spot))
            {
                // A spot already used by the ambusher or by the other kind is dropped, and the
                // next spot in the queue is tried.
                if (used.Add(spot))
                {
                    spawns.Add(new Spawn(defId, spot));
                    return true;
                }
            }
            return false;
        }
    }

    private static int[] PickLitTorches(Torch[] torches, Random rng)
    {
        List<int> lit = [];
        for (int i = 0; i < torches.Length; i++)
            if (!torches[i].MaybeLit || rng.NextDouble() < MaybeLitChance)
                lit.Add(i);
        return lit.ToArray();
    }

    private static int[] Shuffled(int n, Random rng)
    {
        int[] order = [.. Enumerable.Range(0, n)];
        for (int i = n - 1; i > 0; i--)
        {
            // Fisher–Yates step: j is drawn from 0 to i inclusive, which makes each ordering
            // equally likely.
            int j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        return order;
    }

    private const int BasePerKind = 3;
    /// <summary>The base party size; each hero beyond it adds one guard of each kind.</summary>
    private const int FloorPartySize = 2;
    private const double MaybeLitChance = 0.5;
    private const string GoblinTag = "goblin";
    private const string SkeletonTag = "skeleton";
    private const string AnyTag = "any";
    private const string SneakTag = "sneak";
}
