using System.Numerics;

namespace TombsAndTravellers.Rules.Senses;

/// <summary>
/// A creature's body was struck and lost health this tick: who was struck, where the blow
/// came from, and who struck it.
/// </summary>
public readonly record struct Hurt(int VictimId, Vector3 From, int AttackerId);
