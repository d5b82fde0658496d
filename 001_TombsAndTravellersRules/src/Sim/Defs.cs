namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// Every def here sets QuietSpeed to half its WalkSpeed, e.g. paladin 5 → 2.5 and skeleton 3.5 → 1.75.
/// Keep that ratio when adding one. Traits use the Shield and Undead constants rather than literal
/// strings, so tag checks compare against one spelling. A def left out of All is missing from
/// anything that walks All.
/// </summary>
public static class Defs
{
    /// <summary>The height from the feet to the body's centre.</summary>
    public const float CentreHeight = 0.95f;

    /// <summary>The tag an undead creature carries.</summary>
    public const string Undead = "Undead";

    /// <summary>The tag a shield-bearer carries.</summary>
    public const string Shield = "Shield";

    /// <summary>
    /// THE PALADIN — the tank: the most health of the party, a shield, and a holy light.
    /// </summary>
    public static readonly CreatureDef Paladin = new(
        "paladin",
        Hp: 120, WalkSpeed: 5f, QuietSpeed: 2.5f,
        SightRange: 12f, ViewConeDeg: 360f, DarkvisionRange: 6f, HearingFactor: 1.0f,
        JumpReach: 4f, Mass: 90f,
        Traits: new[] { Shield },
        Team: Team.Heroes,
        Primary: "Strike", Secondary: "HolyLight");

    /// <summary>
    /// THE RANGER — faster than the paladin, with less health and the longest reach.
    /// </summary>
    public static readonly CreatureDef Ranger = new(
        "ranger",
        Hp: 90, WalkSpeed: 5.5f, QuietSpeed: 2.75f,
        SightRange: 24f, ViewConeDeg: 360f, DarkvisionRange: 8f, HearingFactor: 1.2f,
        JumpReach: 5f, Mass: 70f,
        Traits: System.Array.Empty<string>(),
        Team: Team.Heroes,
        Primary: "Shoot", Secondary: "Volley", "Rapier");

    /// <summary>
    /// THE GOBLIN ARCHER — a frail enemy that shoots.
    /// </summary>
    public static readonly CreatureDef GoblinArcher = new(
        "goblin_archer",
        Hp: 40, WalkSpeed: 4.5f, QuietSpeed: 2.25f,
        SightRange: 12f, ViewConeDeg: 120f, DarkvisionRange: 3f, HearingFactor: 1.0f,
        JumpReach: 3f, Mass: 40f,
        Traits: System.Array.Empty<string>(),
        Team: Team.Monsters,
        Primary: "Shoot", Secondary: "", "", 6f, 10f);

    /// <summary>
    /// THE SKELETON WARRIOR — an undead enemy, slow and hard-hitting.
    /// </summary>
    public static readonly CreatureDef SkeletonWarrior = new(
        "skeleton_warrior",
        Hp: 60, WalkSpeed: 3.5f, QuietSpeed: 1.75f,
        SightRange: 12f, ViewConeDeg: 120f, DarkvisionRange: 12f, HearingFactor: 0.5f,
        JumpReach: 3f, Mass: 60f,
        Traits: new[] { Undead },
        Team: Team.Monsters,
        Primary: "Strike", Secondary: "", "", 0f, 1.5f);

    /// <summary>Every creature definition, in roster order.</summary>
    public static readonly CreatureDef[] All = { Paladin, Ranger, GoblinArcher, SkeletonWarrior };
}
