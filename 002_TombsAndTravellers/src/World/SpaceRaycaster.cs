using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Rules.Senses;

namespace TombsAndTravellers.World;

/// <summary>
/// The senses' line test over the physics space of a node's world: only static geometry
/// counts, so a creature standing in the way is looked through (as Arrow skips what it may
/// not hit). Read during physics frames, where the space state is valid.
/// </summary>
public sealed class SpaceRaycaster(Node3D owner) : IRaycaster
{
    /// <summary>The world's collision layer, as Controller probes it.</summary>
    private const uint WorldLayer = 1u;

    /// <summary>Walls counted at most along one segment; hearing halves per wall, so beyond
    /// eight the answer no longer changes anything (a number the code does not name).</summary>
    private const int MaxWalls = 8;

    public int WallsCrossed(System.Numerics.Vector3 a, System.Numerics.Vector3 b)
    {
        var skip = new Godot.Collections.Array<Rid>();
        var walls = 0;
        // Each wall met is skipped on the next cast, so a thick wall counts once.
        while (walls < MaxWalls && Cast(a, b, skip) is { } hit)
        {
            skip.Add(hit["rid"].AsRid());
            walls++;
        }
        return walls;
    }

    public bool Clear(System.Numerics.Vector3 a, System.Numerics.Vector3 b) => !FirstHit(a, b, out _);

    public bool FirstHit(System.Numerics.Vector3 a, System.Numerics.Vector3 b, out System.Numerics.Vector3 hit)
    {
        var found = Cast(a, b, new Godot.Collections.Array<Rid>());
        hit = found is null ? default : found["position"].AsVector3().ToNum();
        return found is not null;
    }

    /// <summary>The first static contact from a to b, past any creature's body.</summary>
    private Godot.Collections.Dictionary Cast(System.Numerics.Vector3 a, System.Numerics.Vector3 b, Godot.Collections.Array<Rid> skip)
    {
        var space = owner.GetWorld3D().DirectSpaceState;
        while (true)
        {
            var hit = space.IntersectRay(PhysicsRayQueryParameters3D.Create(
                new Vector3(a.X, a.Y, a.Z), new Vector3(b.X, b.Y, b.Z), WorldLayer, skip));
            if (hit.Count == 0) return null;
            if (hit["collider"].AsGodotObject() is not Creature) return hit;
            skip.Add(hit["rid"].AsRid());
        }
    }
}
