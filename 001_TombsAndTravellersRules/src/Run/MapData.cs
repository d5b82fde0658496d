using System.Numerics;

namespace TombsAndTravellers.Rules.Run
{
/// <summary>An axis aligned box in level space, its faces included.</summary>
public readonly record struct Box(Vector3 Min, Vector3 Max)
{
    /// <summary>Whether a point lies within this box, faces included.</summary>
    public bool Contains(Vector3 p) =>
        p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
}

/// <summary>One place enemies may be placed in a level: where, what kind, and which way the one
/// standing there faces.</summary>
public sealed record EnemySpot(Vector3 Position, string[] Tags, Vector3 Facing);

/// <summary>One torch in the level: where, how far its light carries, and whether it may be lit.</summary>
public sealed record Torch(Vector3 Position, float Reach, bool MaybeLit);

/// <summary>What the rules are told of a level: the hero spawns, the enemy spots, the torches, the
/// pieces the fog may reveal, the outdoors box and the exit box.</summary>
public sealed record MapData(
    Vector3[] HeroSpawns,
    EnemySpot[] EnemySpots,
    Torch[] Torches,
    Box[] RevealPieces,
    Box Outdoors,
    Box Exit);

/// <summary>One spawn: which definition, and which of the map's enemy spots it is placed at.</summary>
public readonly record struct Spawn(string DefId, int SpotIndex);
}
