using System.Numerics;

namespace TombsAndTravellers.Rules.Net;

/// <summary>One creature at the render tick: pos is interpolated between the two snapshots,
/// or extrapolated past the newest; yaw is wrapped when interpolating.</summary>
public readonly record struct SampledCreature(
    int Id, byte DefIndex, Vector3 Position, float Yaw,
    short Hp, byte Flags, byte Lit, Vector3 Velocity, Vector2 Knock);
