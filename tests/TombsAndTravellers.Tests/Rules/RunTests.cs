/*
 * Checks the run rules that need no server: how Population.Pick fills enemy spots and lights
 * torches for a map, seed and party size, how RunRules reads the run state and each hero's
 * outcome, and XP per kill. Every fixture comes from the Map helper, so a spot's or torch's index
 * is also its x coordinate.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Tests.Rules;

public class RunTests
{
    static MapData Map(string[] spotTags, bool[]? maybeLit = null) => new(
        [default], [.. spotTags.Select((t, i) => new EnemySpot(new(i, 0, 0), t.Split(','), Vector3.UnitZ))],
        [.. (maybeLit ?? []).Select((m, i) => new Torch(new(i, 2, 0), 6, m))], [], default, default);

    [Theory]
    [InlineData(4, 5)]
    [InlineData(0, 3)]
    public void PopulationPlacesGuardsPerPartyOnTheirOwnSpots(int party, int perKind)
    {
        // Spot 0 and spots 3 to 7 are tagged goblin, spot 1 and spots 8 to 12 skeleton, and spot 2
        // is the only sneak spot, so six spots fit each kind.
        string[] tags = ["goblin", "skeleton", "sneak", .. Enumerable.Repeat("goblin", 5), .. Enumerable.Repeat("skeleton", 5)];
        var spawns = Population.Pick(Map(tags), 7, party).Spawns;
        // The sneak spot is filled first, with a goblin archer that also counts toward perKind.
        Assert.Equal(new Spawn(Defs.GoblinArcher.Id, 2), spawns[0]);
        Assert.Equal(perKind, spawns.Count(s => s.DefId == Defs.GoblinArcher.Id));
        Assert.Equal(perKind, spawns.Count(s => s.DefId == Defs.SkeletonWarrior.Id));
        Assert.Equal(spawns.Length, spawns.Select(s => s.SpotIndex).Distinct().Count());
        // Every later spawn sits on a spot tagged with its own kind.
        Assert.All(spawns.Skip(1), s => Assert.Equal(s.DefId == Defs.GoblinArcher.Id ? "goblin" : "skeleton", tags[s.SpotIndex]));
    }

    [Fact]
    public void GoblinsWinContestedSpotsAndKindsRunShort()
    {
        // Spot 1 accepts either kind, and the three spawns fill the three spots.
        var spawns = Population.Pick(Map(["any", "skeleton,goblin", "any"]), 3, 2).Spawns;
        Assert.Equal([Defs.GoblinArcher.Id, Defs.SkeletonWarrior.Id, Defs.GoblinArcher.Id], spawns.Select(s => s.DefId));
        Assert.Equal(3, spawns.Select(s => s.SpotIndex).Distinct().Count());
    }

    [Fact]
    public void TorchesAlwaysLitOrBySeed()
    {
        var map = Map([], [.. Enumerable.Range(0, 24).Select(i => i % 2 == 1)]);
        var lit = Population.Pick(map, 11, 2).LitTorches;
        Assert.Equal(lit, Population.Pick(map, 11, 2).LitTorches);
        // Assert.Subset takes the superset first, so every even, unflagged torch must be lit.
        Assert.Subset(lit.ToHashSet(), Enumerable.Range(0, 12).Select(i => 2 * i).ToHashSet());
        // At least one flagged torch is lit, and because fewer than 24 are lit, at least one is
        // not.
        Assert.Contains(lit, i => i % 2 == 1);
        Assert.True(lit.Length < 24);
    }

    [Theory]
    [InlineData("", "Running")]
    [InlineData("w-e -ae", "Lost")]
    [InlineData("wae wae", "Won")]
    [InlineData("wae wa-", "Running")]
    [InlineData("wae w-- -a-", "Won")]
    public void RunStateFromTheHeroesAtHand(string heroes, string state)
    {
        // Each three-letter token becomes one HeroStatus: its letters set the three flags in
        // order, and '-' clears a flag.
        var list = heroes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(h => new HeroStatus(h[0] == 'w', h[1] == 'a', h[2] == 'e')).ToList();
        Assert.Equal(state, RunRules.State(list).GetType().Name);
    }

    [Theory]
    [InlineData(true, true, true, "Won", "fallen")]
    [InlineData(false, true, true, "Won", "left_by_choice")]
    [InlineData(false, false, true, "Won", "left_safely")]
    [InlineData(false, false, false, "Won", "won")]
    [InlineData(false, false, false, "Lost", "lost")]
    [InlineData(false, false, false, "Abandoned", "left_safely")]
    public void OutcomeFirstMatchWins(bool fallen, bool left, bool grace, string end, string wire)
    {
        RunState.Ended e = end switch { "Won" => new RunState.Ended.Won(), "Lost" => new RunState.Ended.Lost(), _ => new RunState.Ended.Abandoned() };
        // With no flag set, the end decides: Won gives won, Lost gives lost and Abandoned gives
        // left_safely.
        Assert.Equal(wire, RunRules.Outcome(fallen, left, grace, e).Wire);
    }

    [Fact]
    public void XpForKills() =>
        Assert.Equal([5, 8, 0], new[] { Defs.GoblinArcher, Defs.SkeletonWarrior, Defs.Paladin }.Select(d => Xp.ForKill(d.Id)));
}
