/*
 * Fills in and shows the run's final screen from a RunEnded message: a title chosen by how the run
 * ended, then one line per hero joined by newlines. Every label and the button are looked up by
 * path under Center/Box, so the scene must supply Title, Heroes and Quit there. The Quit button
 * runs whatever Quit holds at the moment of the press.
 */
using System;
using System.Linq;
using Godot;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Client.Screens;

/// <summary>
/// The last screen: whether the party won, and how each hero ended the run.
/// </summary>
public partial class End : Godot.Control
{
    /// <summary>
    /// These read and write the scene's controls directly and hold no state of their own.
    /// </summary>
    public string TitleText => GetNode<Label>("Center/Box/Title").Text;
    public string QuitText { set => GetNode<Button>("Center/Box/Quit").Text = value; }
    public string HeroesText => GetNode<Label>("Center/Box/Heroes").Text;

    public Action Quit { get; set; } = () => { };

    /// <summary>
    /// The lambda reads Quit at press time, so assigning Quit after _Ready still takes effect.
    /// </summary>
    public override void _Ready() =>
        GetNode<Button>("Center/Box/Quit").Pressed += () => Quit();

    public void Present(RunEnded ended, Func<int, string> nameOf)
    {
        GetNode<Label>("Center/Box/Title").Text = Title(ended.State);
        // nameOf is called once per hero with its creature id, and only the hero whose id equals
        // YourCreatureId gets " (you)", giving a line such as "Ana (you): won, 120 XP".
        GetNode<Label>("Center/Box/Heroes").Text = string.Join("\n", ended.Heroes.Select(h =>
            Line(h, h.CreatureId == ended.YourCreatureId, nameOf(h.CreatureId))));
        Show();
    }

    /// <summary>
    /// An Ended value not listed here throws SwitchExpressionException, and the same holds for
    /// Words.
    /// </summary>
    public static string Title(RunState.Ended state) => state switch
    {
        RunState.Ended.Won => "The party won",
        RunState.Ended.Lost => "The party was lost",
        RunState.Ended.Abandoned => "The host's game ended the run",
    };

    /// <summary>A hero's line; <paramref name="name"/> takes the character's own name over the
    /// definition's, which is all this fallback knows.</summary>
    public static string Line(HeroResult h, bool own, string? name = null) =>
        $"{name ?? Defs.All[h.DefIndex].Id}{(own ? " (you)" : "")}: {Words(h.Outcome)}, {h.Xp} XP";

    static string Words(HeroOutcome outcome) => outcome switch
    {
        HeroOutcome.Won => "won",
        HeroOutcome.Lost => "lost",
        HeroOutcome.Fallen => "fell",
        HeroOutcome.LeftSafely => "left safely",
        HeroOutcome.LeftByChoice => "left the run",
    };
}
