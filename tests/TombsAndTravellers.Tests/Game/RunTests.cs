using Godot;
using Godot.StandIn;
using TombsAndTravellers.Client;
using TombsAndTravellers.Client.Screens;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Characters;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;
using static TombsAndTravellers.Tests.Game.Party;

namespace TombsAndTravellers.Tests.Game;

/// <summary>Jobs 9 to 12: games joined from their Play screens to a run server on loopback, played
/// with the input actions of project.godot, as a player sees the run.</summary>
[Collection("loopback")]
public sealed class RunTests
{
    static int Id(Host host) => ClientOf(host).Welcome!.YourCreatureId;

    static Creature? Hero(Host host) => View(host)?.Client.Hero;

    static bool Shows(Host host, string text) => Nodes(host).OfType<Label>().Any(l => l.IsVisibleInTree() && l.Text.StartsWith(text));

    static string[] Roster(Host host) => Nodes(host).OfType<Characters>().Single().CharacterButtons.Select(b => b.Text).ToArray();

    static void Hold(Party party, Host host, string action, int frames, Func<bool>? until = null)
    {
        host.Do(() => Input.ActionPress(action));
        party.Until(until ?? (() => false), frames);
        host.Do(() => Input.ActionRelease(action));
    }

    /// <summary>The games joined in this order, all with their heroes in the started run.</summary>
    static Host[] Started(Party party, params (string Name, string Class)[] heroes)
    {
        var games = heroes.Select(h => party.Join(h.Name, h.Class)).ToArray();
        Assert.True(party.Until(() => games.All(g => Hero(g) != null)));
        return games;
    }

    /// <summary>A monster of the server's brought to stand just ahead of the hero, where its swing
    /// reaches; at one hit point when it is to die of the blow.</summary>
    static Creature Before(Party party, Host game, int hp = 0)
    {
        var monster = Nodes(party.ServerHost).OfType<Creature>().First(c => c.Def.Id == "skeleton_warrior");
        var input = Nodes(game).OfType<PlayerInput>().Single();
        Assert.True(party.Until(() => float.IsFinite(input.Aim.X)));
        var (hero, aim) = (Hero(game)!.Position, input.Aim);
        var ahead = new Vector3(aim.X - hero.X, 0, aim.Z - hero.Z).Normalized();
        party.ServerHost.Do(() => { monster.Position = hero + ahead * 1.2f; if (hp > 0) monster.Hp = hp; });
        Assert.True(party.Until(() => View(game)!.Remote.Visuals.ContainsKey(monster.Id)));
        return monster;
    }

    [Fact]
    public void TheHeroMovesLightsItsTorchSwingsAndShootsAndTheOverlayShowsTheLink()
    {
        using var party = new Party(18301, "--start-at", "2");
        var a = party.Join("Ada");
        var b = party.Join("Bob", "ranger", "--netsim", "lag=10");
        Assert.True(party.Until(() => Hero(a) != null && Hero(b) != null));
        int ada = Id(a);
        var from = Hero(a)!.Position;

        // Moves and the torch: the server follows them, and the other game draws them.
        Hold(party, a, "move_forward", 30);
        Key(a, "torch");
        var moved = party.Creature(ada);
        Assert.True(party.Until(() => View(b)!.Remote.Visuals.GetValueOrDefault(ada) is { } drawn
            && drawn.GetNodeOrNull<OmniLight3D>("TorchLight") is { Visible: true }
            && drawn.Position.DistanceTo(moved.Position) < 0.5f, 60));
        Assert.True(moved.Position.DistanceTo(from) > 3);
        Assert.True(moved.Controller.TorchLit);

        // Held against the ladder, the hero climbs and stands on the ledge (its top at 3 m).
        Hold(party, a, "move_back", 200, () => Hero(a)!.Position.Z > 15.3f);
        Hold(party, a, "move_left", 150, () => Hero(a)!.Position.X < -17f);
        Hold(party, a, "move_forward", 120, () => Hero(a)!.Position.Y > 3.85f && Hero(a)!.IsOnFloor());
        Assert.True(party.Until(() => moved.IsOnFloor() && moved.Position is { Y: > 3.85f, Z: < 15f }, 30));

        // A swing at a monster in reach: a damage number, and its hit points fall in the snapshot.
        var monster = Before(party, a);
        Hold(party, a, "primary", 2);
        Assert.True(party.Until(() => ClientOf(a).LastSnapshot!.Creatures.Any(c => c.Id == monster.Id && c.Hp < monster.Def.Hp), 30));
        Assert.Contains(Nodes(a).OfType<Label3D>(), l => l.Text == $"-{monster.Def.Hp - monster.Hp}");

        // The ranger's arrow is drawn at once, and gone once the server has ended it.
        var arrows = Nodes(b).OfType<ArrowView>().Single();
        var ended = new List<int>();
        ClientOf(b).Transport.Received += (_, m) => { if (m is ArrowEnded e) ended.Add(e.ArrowId); };
        int Flying() => arrows.GetChildren().Count(n => !n.IsQueuedForDeletion());
        var before = Flying();
        Hold(party, b, "primary", 10, () => Flying() > before);
        Assert.True(Flying() > before);
        Assert.True(party.RealUntil(() => ended.Count > 0 && Flying() == 0, 5));

        // What the server keeps from this game's snapshot is not drawn.
        var unseen = Nodes(party.ServerHost).OfType<Creature>().Select(c => c.Id)
            .Except(ClientOf(b).LastSnapshot!.Creatures.Select(c => c.Id)).ToList();
        Assert.NotEmpty(unseen);
        Assert.Empty(unseen.Intersect(View(b)!.Remote.Visuals.Keys));

        // Held against the hall's edge, the hero stays on the floor.
        Hold(party, b, "move_left", 150);
        var held = party.Creature(Id(b));
        Assert.True(held.IsOnFloor() && held.Position.X > -20);

        // The overlay shows the link; the sim key turns off only the sim that was configured.
        var overlay = Nodes(b).OfType<StatsOverlay>().Single();
        Key(b, "stats_overlay");
        Key(a, "netsim_toggle");
        Key(b, "netsim_toggle");
        party.RealUntil(() => false, 0.5);
        Assert.True(overlay.Visible);
        Assert.Matches(@"ping -?\d+ ms\n(.*\n)?loss \d+\.\d %\nserver tick [1-9]\d*\n(.*\n)*netsim off$",
            overlay.GetNode<Label>("Label").Text);
        Assert.Equal((true, false), (ClientOf(a).Transport.SimOn, ClientOf(b).Transport.SimOn));
        Key(b, "stats_overlay");
        party.Until(() => false, 2);
        Assert.False(overlay.Visible);
    }

    [Fact]
    public void AFallenHeroLeavesItsBodyAndWatchesEachLivingAllyInTurn()
    {
        using var party = new Party(18302, "--start-at", "3");
        var (a, b, c) = Started(party, ("Ada", "paladin"), ("Bob", "paladin"), ("Cyd", "ranger")) is var g ? (g[0], g[1], g[2]) : default;
        int ada = Id(a);
        party.ServerHost.Do(() => party.Creature(ada).Damage(1000));

        // The body stays where it fell, and the HUD watches the first living ally the server names.
        Assert.True(party.Until(() => ClientOf(a).Watched == Id(b) && View(b)!.Remote.RagdollOf(ada) != null, 90));
        Assert.True(ClientOf(a).Fallen);
        Assert.True(Shows(a, "Watching Bob. Click for the next ally, right click for the one before."));
        foreach (var (key, next) in new[] { ("primary", c), ("primary", b), ("secondary", c) })
        {
            Key(a, key);
            Assert.True(party.Until(() => ClientOf(a).Watched == Id(next), 30));
            Assert.True(Shows(a, $"Watching {(next == b ? "Bob" : "Cyd")}."));
        }

        // The game dies mid-run; its note (the writer gone) makes the character fallen at the next start.
        party.Stop(a);
        var note = Directory.GetFiles(party.Store("Ada"), "*.run.json").Single();
        var written = CharacterFile.ParseNote(File.ReadAllText(note))!;
        File.WriteAllText(note, CharacterFile.NoteJson(written with { Pid = 999_999_999 }));
        Assert.Equal(["Ada, Paladin: Fallen"], Roster(party.Game("Ada", "paladin")));
    }

    [Fact]
    public void TheEndScreenShowsEachHeroAndTheCharacterFilesKeepTheOutcome()
    {
        using var party = new Party(18303, "--start-at", "2");
        // Bob stands at the first spawn, Ada at the second, straight up the hall from the exit.
        var (b, a) = Started(party, ("Bob", "paladin"), ("Ada", "paladin")) is var g ? (g[0], g[1]) : default;
        var monster = Before(party, a, hp: 1);
        Hold(party, a, "primary", 2);
        Assert.True(party.Until(() => monster.Dead, 30));
        party.ServerHost.Do(() => party.Creature(Id(b)).Damage(1000));
        a.Do(() => Input.ActionPress("move_forward"));
        Assert.True(party.Until(() => Nodes(a).OfType<End>().Single().Visible, 600));
        a.Do(() => Input.ActionRelease("move_forward"));
        party.Until(() => Nodes(b).OfType<End>().Single().Visible, 30);

        int xp = Xp.ForKill(monster.Def.Id);
        foreach (var (game, lines) in new[] { (a, $"Bob: fell, 0 XP\nAda (you): won, {xp} XP"), (b, $"Bob (you): fell, 0 XP\nAda: won, {xp} XP") })
        {
            var end = Nodes(game).OfType<End>().Single();
            Assert.Equal(("The party won", lines), (end.TitleText, end.HeroesText));
            Press(game, end.GetNode<Button>("Center/Box/Quit"));
        }
        Assert.Equal([$"Ada, Paladin, {xp} XP"], Roster(a));
        Assert.Equal(["Bob, Paladin: Fallen"], Roster(b));
        Assert.Empty(Directory.GetFiles(party.Store("Ada"), "*.run.json"));
    }

    static Button Button(Host game, string text) => Nodes(game).OfType<Button>().Single(b => b.Text == text && b.IsVisibleInTree());

    /// <summary>The drop comes back after the three seconds' wait (the loop's clock). Gone for good,
    /// the server's port answers every try with a refusal, so each of the ten fails at once rather
    /// than after the five real seconds of a silent port.</summary>
    [Fact]
    public void ADroppedGameComesBackToItsHeroAndAfterTenFailedTriesGoesBackWithItsXp()
    {
        using var party = new Party(18304, "--start-at", "1");
        var a = Started(party, ("Ada", "paladin"))[0];
        var (ada, run) = (Id(a), ClientOf(a).Welcome!.RunId);
        var monster = Before(party, a, hp: 1);
        Hold(party, a, "primary", 2);
        Assert.True(party.Until(() => Directory.GetFiles(party.Store("Ada"), "*.run.json").Length == 1, 30));

        var dropped = View(a);
        a.Do(() => ClientOf(a).DropConnection());
        party.Until(() => false, 2);
        Assert.True(Shows(a, "Reconnecting..."));
        Assert.False(party.Until(() => View(a) != dropped, 80));
        Assert.True(party.Until(() => View(a) != dropped && Hero(a) != null, 60));
        Assert.Equal((ada, run), (Id(a), ClientOf(a).Welcome!.RunId));
        Assert.False(Shows(a, "Reconnecting..."));

        party.Stop(party.ServerHost);
        var door = new ENetMultiplayerPeer();
        door.CreateServer(party.Port, 0);
        var tries = new HashSet<ClientView>();
        Assert.True(party.Until(() =>
        {
            door.Poll();
            if (View(a) is { } v) tries.Add(v);
            return Shows(a, "The connection to the game is lost");
        }, 30 * 45));
        door.Close();
        Assert.Equal(1 + 10, tries.Count);
        Press(a, Button(a, "Back to your characters"));
        Assert.Equal([$"Ada, Paladin, {Xp.ForKill(monster.Def.Id)} XP"], Roster(a));
    }

    /// <summary>Leaving by choice (the HUD's menu holding the hero meanwhile) and after falling save
    /// as such; a run that ends while the character file cannot be read keeps the note.</summary>
    [Theory]
    [InlineData(18305, "left")]
    [InlineData(18306, "fell")]
    [InlineData(18307, "unreadable")]
    public void LeavingFallingAndAnUnreadableFileSaveEachTheirWay(int port, string how)
    {
        using var party = new Party(port, "--start-at", how == "fell" ? "2" : "1");
        var a = Started(party, how == "fell" ? [("Ada", "paladin"), ("Bob", "paladin")] : [("Ada", "paladin")])[0];
        var file = Directory.GetFiles(party.Store("Ada")).Single();
        if (how != "left") party.ServerHost.Do(() => party.Creature(Id(a)).Damage(1000));
        if (how == "unreadable")
        {
            File.WriteAllText(file, "{");
            Assert.True(party.Until(() => Nodes(a).OfType<End>().Single().Visible));
            Assert.Equal("The party was lost", Nodes(a).OfType<End>().Single().TitleText);
            Assert.Equal("{", File.ReadAllText(file));
            Assert.True(CharacterFile.ParseNote(File.ReadAllText(Directory.GetFiles(party.Store("Ada"), "*.run.json").Single()))!.Fallen);
            return;
        }
        Assert.True(party.Until(() => ClientOf(a).Fallen == (how == "fell"), 30));
        Key(a, "ui_cancel");
        party.Until(() => false, 2);
        if (how == "left")
        {
            var at = Hero(a)!.Position.Z;
            Hold(party, a, "move_forward", 15);
            Assert.Equal(at, Hero(a)!.Position.Z);
        }
        Press(a, Button(a, "Leave the run"));
        Assert.True(party.Until(() => Nodes(a).OfType<Characters>().Any(), 60));
        Assert.Equal([how == "left" ? "Ada, Paladin, 0 XP" : "Ada, Paladin: Fallen"], Roster(a));
        Assert.Single(Directory.GetFiles(party.Store("Ada")));
    }
}
