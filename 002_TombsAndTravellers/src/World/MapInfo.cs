using System.Linq;
using System.Numerics;
using Godot;
using TombsAndTravellers.Rules.Run;
using Vector3 = System.Numerics.Vector3;

namespace TombsAndTravellers.World;

/// <summary>Reads a slice's authored markers into the rules' map data: hero spawns, enemy
/// spots with their tags and facing, torches, reveal pieces, and the outdoors and
/// exit boxes.</summary>
public static class MapInfo
{
    /// <summary>
    /// The slice needs "Outdoors" and "Exit" children. Markers must carry "tags", "reach" and
    /// "maybe_lit" metadata, or the reads fail.
    /// </summary>
    public static MapData Read(Node slice) => new(
        InGroup(slice, "hero_spawn").Select(n => Convert(n.GlobalPosition)).ToArray(),
        InGroup(slice, "enemy_spot").Select(n => new EnemySpot(
            Convert(n.GlobalPosition),
            n.GetMeta("tags").AsStringArray(),
            Forward(n))).ToArray(),
        TorchMarkers(slice).Select(n => new Torch(
            Convert(n.GlobalPosition),
            (float)n.GetMeta("reach"),
            (bool)n.GetMeta("maybe_lit"))).ToArray(),
        RevealNodes(slice).Select(Bounds).ToArray(),
        AreaBox(slice.GetNode<Area3D>("Outdoors")),
        AreaBox(slice.GetNode<Area3D>("Exit")));

    /// <summary>The slice's torch markers: every node in the "torch" group.</summary>
    public static Node3D[] TorchMarkers(Node slice) => InGroup(slice, "torch").ToArray();

    /// <summary>True once every CSG shape in the slice has a non-empty bounding box.</summary>
    public static bool BoundsBuilt(Node slice) => slice.FindChildren("*", "CSGShape3D", true, false)
        .Cast<CsgShape3D>().All(s => s.GetAabb().Size != Godot.Vector3.Zero);

    public static Node3D[] RevealNodes(Node slice) => InGroup(slice, "reveal").ToArray();

    static System.Collections.Generic.IEnumerable<Node3D> InGroup(Node slice, string group)
        => slice.FindChildren("*", "", true, false).OfType<Node3D>().Where(n => n.IsInGroup(group));

    static Box Bounds(Node3D piece)
    {
        // Each reveal piece needs at least one CSG shape below it, or shapes[0] throws.
        var shapes = piece.FindChildren("*", "CSGShape3D", true, false).Cast<CsgShape3D>().ToList();
        // Each box is carried into world space and then merged, so the result is one axis-aligned
        // box around all shapes. Before CSG bounds are built they report zero size; BoundsBuilt
        // checks for that.
        var total = shapes[0].GlobalTransform * shapes[0].GetAabb();
        foreach (var s in shapes.Skip(1)) total = total.Merge(s.GlobalTransform * s.GetAabb());
        return new Box(Convert(total.Position), Convert(total.End));
    }

    /// <summary>The detection box of an `Area3D` with a `BoxShape3D` — axis-aligned, so its
    /// corners are its centre plus-or-minus half its size.</summary>
    static Box AreaBox(Area3D area)
    {
        // Uses only the area's global position plus half the box size. Area rotation, area scale
        // and the shape's own offset are not applied.
        var half = ((BoxShape3D)area.GetNode<CollisionShape3D>("Shape").Shape).Size / 2;
        var centre = area.GlobalPosition;
        return new Box(Convert(centre - half), Convert(centre + half));
    }

    /// <summary>Which way the marker faces (its -Z), flattened onto the ground plane.</summary>
    static Vector3 Forward(Node3D n)
    {
        var z = n.GlobalBasis.Z;
        // Y is dropped before normalizing, so a tilted marker still gives a unit ground direction.
        return Convert(new Godot.Vector3(-z.X, 0, -z.Z).Normalized());
    }

    /// <summary>
    /// Copies a Godot vector into System.Numerics component by component.
    /// </summary>
    static Vector3 Convert(Godot.Vector3 v) => new(v.X, v.Y, v.Z);
}
