namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// Marker for "I'd all but certainly survive this, so I'll detonate now".
/// <para>
/// The burst always happens where the undead died, so a fled burst isn't an inaccurate one — it's
/// a wasted move. What the fear buys is the right to take it: against a pack, surrounded, or with
/// nowhere to back away to, the purifier's greatest tool is one it shouldn't reach for, and there
/// is a decision to be had about when it may.
/// </para>
/// </summary>
public sealed record HolyBurst(string Id, float Cooldown, float Range, int Damage)
    : AbilityDef(Id, Cooldown, Range, Damage);
