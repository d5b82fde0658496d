namespace TombsAndTravellers.Rules.Run;

/// <summary>Where the expedition stands. Closed family: a switch over these is exhaustive.</summary>
public closed record RunState
{
    /// <summary>
    /// Running is the only state outside Ended, so anything else is a finished run.
    /// </summary>
    public sealed record Running : RunState;

    /// <summary>The expedition resolved.</summary>
    public closed record Ended : RunState
    {
        public sealed record Won : Ended;
        public sealed record Lost : Ended;
        public sealed record Abandoned : Ended;
    }
}
