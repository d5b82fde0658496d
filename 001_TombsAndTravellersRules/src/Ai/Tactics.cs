using System.Numerics;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Ai;

/// How a fight is run, and the data the rest of the AI reads off it.
public readonly record struct Fight(Vector3 Goal, bool Fire, Band Band);

/// How a fight is run. The band a creature is already in is kept while it still
/// applies, so a creature does not flicker between closing, backing off and holding
/// at the edges of its preferred range.
public static class Tactics
{
    public const float BandMargin = 1f;

    /// The smallest distance a closing creature stops at.
    public const float MinGap = 1f;

    /// How far past the band's near edge a retreating creature aims.
    public const float RetreatSlack = 0.5f;

    /// Where to stand and whether to fire. A blow fires only once its struck patch
    /// reaches the foe, so a creature inside its own blow's band closes to the edge
    /// instead of standing back and swinging at nothing. A bow fires only in range.
    public static Fight Fight(CreatureDef self, Vector3 selfPos, Vector3 lastKnown, Band band)
    {
        var dist = Vector3.Distance(selfPos, lastKnown);
        var ability = Abilities.Get(self.Primary);
        var reaches = ability switch
        {
            Blow b => b.Reaches(lastKnown - selfPos),
            Bow or HolyBurst => dist <= ability.Range,
        };
        // Example with KeepMin 2 and KeepMax 5: closing stops at 4 and backing off stops at 3.
        // Each overshoots into the band, so the creature does not sit on its edge.
        var minGap = MathF.Max(MathF.Max(self.KeepMax - BandMargin, self.KeepMin), Tactics.MinGap);
        var maxGap = MathF.Min(self.KeepMin + BandMargin, self.KeepMax);
        // A band is kept only while its own stop point is not yet reached. Otherwise one is chosen
        // afresh from KeepMin and KeepMax.
        Band chosen = band switch
        {
            Closing when dist > minGap => band,
            BackingOff when dist < maxGap => band,
            null or Closing or BackingOff or Holding =>
                dist > self.KeepMax ? new Closing() : dist < self.KeepMin ? new BackingOff() : new Holding(),
        };
        // A blow cannot hold out of reach.
        if (chosen is Holding && ability is Blow && !reaches) chosen = new Closing();
        var goal = chosen switch
        {
            Closing => lastKnown,
            BackingOff => RetreatPoint(selfPos, lastKnown, maxGap + RetreatSlack),
            Holding => selfPos,
        };
        // Fire follows reach alone, so a creature may fire while closing or backing off.
        return new Fight(goal, reaches, chosen);
    }

    /// <paramref name="selfPos"/> is where the creature stands; <paramref name="from"/>
    /// is what it is moving away from.
    static Vector3 RetreatPoint(Vector3 selfPos, Vector3 from, float distance)
    {
        var away = new Vector2(selfPos.X - from.X, selfPos.Z - from.Z);
        // On the foe's exact spot, +X is used, because normalizing zero gives NaN.
        var dir = away == Vector2.Zero ? Vector2.UnitX : Vector2.Normalize(away);
        var flat = new Vector2(from.X, from.Z) + dir * distance;
        // Only the flat offset moves, and the creature keeps its own height.
        return new Vector3(flat.X, selfPos.Y, flat.Y);
    }
}
