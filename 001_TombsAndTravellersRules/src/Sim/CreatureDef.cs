namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// What a creature is — its numbers, shared by server and client.
/// </summary>
public sealed record CreatureDef(
    string Id,
    int Hp,
    float WalkSpeed,
    float QuietSpeed,
    float SightRange,
    float ViewConeDeg,
    float DarkvisionRange,
    float HearingFactor,
    float JumpReach,
    float Mass,
    string[] Traits,
    Team Team,
    string Primary,
    string Secondary = "",
    // The ability used instead of Primary at close range.
    string CloseRangePrimary = "",
    // The band the creature keeps from a visible target — default 0..0, off.
    float KeepMin = 0f,
    float KeepMax = 0f);
