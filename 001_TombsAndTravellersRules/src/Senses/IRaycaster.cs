using System.Numerics;

namespace TombsAndTravellers.Rules.Senses;

/// A line test through static geometry.
public interface IRaycaster
{
    /// <summary>
    /// All three test the same segment from a to b. One reports a count, one a yes or no, one the
    /// first contact.
    /// </summary>
    int WallsCrossed(Vector3 a, Vector3 b);
    bool Clear(Vector3 a, Vector3 b);
    bool FirstHit(Vector3 a, Vector3 b, out Vector3 hit);
}
