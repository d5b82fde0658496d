namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// Every def here sets JumpSpeed to half its Speed, e.g. paladin 5 → 2.5 and skeleton 3.5 → 1.75.
/// Keep that ratio when adding one. Tags use the Shield and Undead constants rather than literal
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
        MaxHealth: 120, Speed: 5f, JumpSpeed: 2.5f,
        AttackRange: 12f, AttackCooldown: 360f, AttackDamage: 6f, AttackInterval: 1.0f,
        GuardRange: 4f, LightReach: 90f,
        Tags: new[] { Shield },
        Side: Team.Ally,
        Primary: "Strike", Secondary: "HolyLight");

    /// <summary>
    /// THE RANGER — faster than the paladin, with less health and the longest reach.
    /// </summary>
    public static readonly CreatureDef Ranger = new(
        "ranger",
        MaxHealth: 90, Speed: 5.5f, JumpSpeed: 2.75f,
        AttackRange: 24f, AttackCooldown: 360f, AttackDamage: 8f, AttackInterval: 1.2f,
        GuardRange: 5f, LightReach: 70f,
        Tags: System.Array.Empty<string>(),
        Side: Team.Ally,
        Primary: "Shoot", Secondary: "Volley", "Rapier");

    /// <summary>
    /// THE GOBLIN ARCHER — a frail enemy that shoots.
    /// </summary>
    public static readonly CreatureDef GoblinArcher = new(
        "goblin_archer",
        MaxHealth: 40, Speed: 4.5f, JumpSpeed: 2.25f,
        AttackRange: 12f, AttackCooldown: 120f, AttackDamage: 3f, AttackInterval: 1.0f,
        GuardRange: 3f, LightReach: 40f,
        Tags: System.Array.Empty<string>(),
        Side: Team.Enemy,
        Primary: "Shoot", Secondary: "", "", 6f, 10f);

    /// <summary>
    /// THE SKELETON WARRIOR — an undead enemy, slow and hard-hitting.
    /// </summary>
    public static readonly CreatureDef SkeletonWarrior = new(
        "skeleton_warrior",
        MaxHealth: 60, Speed: 3.5f, JumpSpeed: 1.75f,
        AttackRange: 12f, AttackCooldown: 120f, AttackDamage: 12f, AttackInterval: 0.5f,
        GuardRange: 3f, LightReach: 60f,
        Tags: new[] { Undead },
        Side: Team.Enemy,
        Primary: "Strike", Secondary: "", "", 0f, 1.5f);

    /// <summary>Every creature definition, in roster order.</summary>
    public static readonly CreatureDef[] All = { Paladin, Ranger, GoblinArcher, SkeletonWarrior };
}
