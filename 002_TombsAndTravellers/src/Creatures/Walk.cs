using System.Numerics;

namespace TombsAndTravellers.Creatures;

/// One tick's movement wish: the steering vector, an optional leap target,
/// an optional point to face, and whether the walker gave up
public readonly record struct Walk(
    Vector2 Move,
    Vector3? JumpTarget = null,
    Vector3? FaceTowards = null,
    bool Stuck = false);
