namespace TombsAndTravellers.Rules.Net;

/// <summary>Why an attempt was refused — the machine-readable half of <see cref="Refused"/>.</summary>
public abstract record Refusal
{
    /// <summary>The character file does not parse as this rule set's schema — an older game's, usually.</summary>
    public sealed record BadCharacter : Refusal;

    /// <summary>The game is at capacity.</summary>
    public sealed record Full : Refusal;

    /// <summary>The descent has begun; admissions close.</summary>
    public sealed record Started : Refusal;

    /// <summary>They left and will not come back to this run.</summary>
    public sealed record LeftByChoice : Refusal;

    /// <summary>The client and server disagree on the rule set.</summary>
    public sealed record Outdated : Refusal;

    /// <summary>Another connection arrived with this peer id and now owns their seat.</summary>
    public sealed record TakenOver : Refusal;
}
