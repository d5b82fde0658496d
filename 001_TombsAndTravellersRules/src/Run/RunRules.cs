namespace TombsAndTravellers.Rules.Run;

using System.Collections.Generic;


/// <summary>How a run ends, from the heroes at hand.</summary>
public static class RunRules
{
    /// <summary>
    /// One shared instance per state, so State allocates nothing per call.
    /// </summary>
    private static readonly RunState Running = new RunState.Running();
    private static readonly RunState.Ended.Lost Lost = new();
    private static readonly RunState.Ended.Won Won = new();

    /// <summary>
    /// If no hero stands, the run is a loss. If every hero that stands has
    /// reached the exit, it is a win. Otherwise it is still open.
    /// </summary>
    public static RunState State(IReadOnlyList<HeroStatus> heroes)
    {
        if (heroes.Count == 0)
        {
            // Exploration is still pending; there is nothing to judge yet.
            return Running;
        }

        var anyPresent = false;
        var allInExit = true;
        for (var i = 0; i < heroes.Count; i++)
        {
            var hero = heroes[i];
            // Absent heroes are ignored, so they neither block a win nor count as standing.
            if (!hero.Present)
            {
                continue;
            }

            anyPresent = true;
            // Once any standing hero is outside the exit, this stays false for the rest of the
            // loop.
            allInExit &= hero.InExit;
        }

        // The list was not empty, so reaching here means every hero is absent.
        if (!anyPresent)
        {
            return Lost;
        }

        return allInExit ? Won : Running;
    }

    /// <summary>
    /// A hero's outcome. Falling comes first, then leaving by choice, then
    /// running out of grace. Only after those does the run's end decide.
    /// First match wins; order is design intent.
    /// </summary>
    public static HeroOutcome Outcome(
        bool fallen,
        bool leftByChoice,
        bool graceRanOut,
        RunState.Ended end) =>
        fallen ? new HeroOutcome.Fallen() : leftByChoice ? new HeroOutcome.LeftByChoice()
            : graceRanOut ? new HeroOutcome.LeftSafely()
            : end switch
            { RunState.Ended.Won => new HeroOutcome.Won(), RunState.Ended.Lost => new HeroOutcome.Lost(), RunState.Ended.Abandoned => new HeroOutcome.LeftSafely() };
}
