using System;

namespace TombsAndTravellers.Rules.Net;

/// What a creature let the world hear about the last step it took: whether it left
/// the ground, whether its torch was lit, whether it moved quietly, whether it was
/// grounded or climbing, and whether an enemy was near.
[Flags]
public enum MoveFlags : byte
{
    /// <summary>
    /// These bits differ from CreatureFlags: Leaping is 1 here and 2 there, so a cast between the
    /// two enums does not convert them.
    /// </summary>
    None = 0,
    Leaping = 1,
    TorchLit = 2,
    /// The step was taken quietly.
    Quiet = 4,
    Grounded = 8,
    /// The step ended while the creature is climbing.
    Climbing = 16,
    EnemyNear = 32,
}
