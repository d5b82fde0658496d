namespace TombsAndTravellers.Rules.Run;

/// <summary>How a hero left the run. Closed family.</summary>
public closed record HeroOutcome
{
    /// <summary>
    /// No case carries data, so Parse's fresh instance equals any existing one by value:
    /// Parse(o.Wire) gives back an equal outcome.
    /// </summary>
    public sealed record Won : HeroOutcome;
    public sealed record Lost : HeroOutcome;
    public sealed record Fallen : HeroOutcome;
    public sealed record LeftSafely : HeroOutcome;
    /// <summary>
    /// A new case must be added to BanksXp, Wire and Parse; changing a spelling makes stored values
    /// parse to null.
    /// </summary>
    public sealed record LeftByChoice : HeroOutcome;

    /// <summary>Everyone but left-by-choice banks their findings.</summary>
    public bool BanksXp => this switch
    {
        Won or Lost or Fallen or LeftSafely => true,
        LeftByChoice => false,
    };

    /// <summary>The stored spelling of the outcome.</summary>
    public string Wire => this switch
    {
        Won => "won",
        Lost => "lost",
        Fallen => "fallen",
        LeftSafely => "left_safely",
        LeftByChoice => "left_by_choice",
    };

    /// <summary>Inverse of <see cref="Wire"/>; null for an unknown spelling.</summary>
    public static HeroOutcome? Parse(string wire) => wire switch
    {
        "won" => new Won(),
        "lost" => new Lost(),
        "fallen" => new Fallen(),
        "left_safely" => new LeftSafely(),
        "left_by_choice" => new LeftByChoice(),
        _ => null,
    };
}

/// <summary>A hero's standing in the world and at the exit.</summary>
public readonly record struct HeroStatus(bool InWorld, bool Alive, bool InExit)
{
    /// <summary>In the world and alive.</summary>
    public bool Present => InWorld && Alive;
}
