using System.Numerics;

namespace TombsAndTravellers.Rules.Ai;

/// What one AI can currently know. Sight needs a clear line, so it is per creature
/// rather than shared: a hero cannot see what only another hero sees. Hearing is the
/// shared part, read off sounds that are really there.
///
/// <c>SeenSince</c> is a frame number and not a flag because 'I saw this a while ago'
/// has to decay and 'stop seeing something' must not pull the path out from under
/// you — both are judgments about how long ago, which only a frame number can give.
/// <c>Stuck</c> rides along rather than living where the goal is chosen: noticing a
/// wall is a body's observation, and making the choice read a field keeps the choice
/// free of state and testable.
public readonly record struct Percept(
    int? SeenId,
    Vector3? LastKnown,
    uint SeenSince,
    Vector3? HeardAt,
    bool Stuck);
