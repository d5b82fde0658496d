/*
 * Describes a bow ability: the shared cooldown, range and damage fields, plus an arrow count.
 */
namespace TombsAndTravellers.Rules.Sim;

public sealed record Bow(string Id, float Cooldown, float Range, int Damage, int Arrows)
    : AbilityDef(Id, Cooldown, Range, Damage);
