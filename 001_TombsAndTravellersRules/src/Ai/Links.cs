using System.Numerics;

using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Ai;

/// <summary>Whether a move from start to end may be taken: always by ladder, otherwise only as a jump
/// within reach that lands without fall damage.</summary>
public static class Links
{
    /// <summary>
    /// A ladder skips both checks; a jump also needs a drop that causes no damage.
    /// </summary>
    public static bool MayTake(Vector3 start, Vector3 end, float jumpReach, bool ladder)
        => ladder || (JumpRules.Check(start, end, jumpReach, true).Ok && FallRules.Damage(start.Y - end.Y) == 0);
}
