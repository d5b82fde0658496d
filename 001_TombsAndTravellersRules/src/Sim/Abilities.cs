/*
 * Defines the fixed set of combat abilities and the small rules for choosing and applying them.
 * Each ability is created once as a static instance and listed in All, which Get searches by Id.
 * IsReady measures cooldowns in simulation ticks, and Primary and Secondary swap or drop bow
 * abilities when a torch is lit or an enemy is close. Shielded and Healed adjust hit point
 * amounts.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Net;

namespace TombsAndTravellers.Rules.Sim;

public abstract record AbilityDef(string Id, float Cooldown, float Range, int Damage);

public static class Abilities
{
    public static readonly Blow Strike = new("Strike", 0.8f, 2f, 20, ArcDeg: 90f, Push: 300f);
    public static readonly Blow Rapier = new("Rapier", 0.6f, 2f, 12, ArcDeg: 40f, Push: 0f);
    public static readonly Bow Shoot = new("Shoot", 0.7f, 24f, 15, Arrows: 1);
    public static readonly Bow Volley = new("Volley", 4f, 24f, 9, Arrows: 3);
    public static readonly HolyBurst HolyLight = new("HolyLight", 10f, 4f, 25);

    public static readonly AbilityDef[] All = { Strike, Rapier, Shoot, Volley, HolyLight };

    public const float CloseRange = 1.5f;
    public const float ShieldReduction = 0.25f;

    /// <summary>
    /// Single throws unless exactly one ability has the id.
    /// </summary>
    public static AbilityDef Get(string id) => All.Single(a => a.Id == id);

    /// <summary>
    /// An ability that was never used is ready. The cooldown is rounded to whole ticks, and
    /// unsigned subtraction keeps the gap right across a wrap of the tick counter.
    /// </summary>
    public static bool IsReady(AbilityDef def, uint? lastUsedTick, uint tick) =>
        lastUsedTick is not { } t || tick - t >= (uint)Math.Round(def.Cooldown / TickClock.TickSeconds);

    public static string Primary(CreatureDef def, bool enemyNear, bool torchLit) =>
        enemyNear && def.CloseRangePrimary != "" ? def.CloseRangePrimary
        : torchLit && NeedsBothHands(def.Primary) ? def.CloseRangePrimary
        : def.Primary;

    public static string Secondary(CreatureDef def, bool torchLit) =>
        torchLit && NeedsBothHands(def.Secondary) ? "" : def.Secondary;

    static bool NeedsBothHands(string id) => id != "" && Get(id) is Bow;

    public static bool EnemyNear(Vector3 at, Team team, IEnumerable<(Vector3 At, Team Team, bool Dead)> others) =>
        others.Any(o => !o.Dead && o.Team != team && Vector3.Distance(o.At, at) <= CloseRange);

    /// <summary>
    /// Removes a quarter and rounds the result, so 20 damage becomes 15.
    /// </summary>
    public static int Shielded(int damage) => (int)MathF.Round(damage * (1 - ShieldReduction));

    /// <summary>
    /// Caps at maxHp: hp 90, max 100 and amount 25 give 100.
    /// </summary>
    public static int Healed(int hp, int maxHp, int amount) => Math.Min(maxHp, hp + amount);
}
