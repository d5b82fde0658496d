using System.Numerics;

namespace TombsAndTravellers.Rules.Senses;

/// <summary>
/// A point that throws illumination — a torch in hand, a spell's glow, a lamp.
/// </summary>
public readonly record struct Light(Vector3 Position, float Reach, bool On)
{
    /// <summary>The reach of a torch.</summary>
    public const float TorchReach = 8f;
}
