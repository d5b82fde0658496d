namespace TombsAndTravellers.Rules.Run;

/// <summary>
/// Experience points granted for kills.
/// </summary>
public static class Xp
{
    /// <summary>Points for a single kill of the given unit definition id; unknown ids give none.</summary>
    public static int ForKill(string defId) =>
        defId switch
        {
            "goblin_archer" => 5,
            "skeleton_warrior" => 8,
            _ => 0,
        };
}
