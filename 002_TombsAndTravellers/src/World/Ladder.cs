using System.Collections.Generic;
using Godot;

namespace TombsAndTravellers.World;

/// <summary>A ladder's climb zone: a box-shaped area that registers itself while in the
/// tree, so a world point can be matched to it through At.</summary>
public partial class Ladder : Area3D
{
    /// <summary>
    /// Shared by all ladders. A ladder is listed only while it is in the tree.
    /// </summary>
    static readonly List<Ladder> Live = new();

    Vector3 _halfSize;
    Transform3D _toLocal;

    /// <summary>The way the climber faces while on the ladder — into the wall, the node's
    /// -Z flattened onto the XZ plane.</summary>
    public Vector2 TowardWall { get; private set; }

    public override void _EnterTree()
    {
        // The "Shape" child must hold a BoxShape3D, or the cast throws.
        _halfSize = ((BoxShape3D)GetNode<CollisionShape3D>("Shape").Shape).Size / 2;
        (_toLocal, var z) = (GlobalTransform.AffineInverse(), GlobalTransform.Basis.Z);
        TowardWall = new Vector2(-z.X, -z.Z);
        Live.Add(this);
    }

    public override void _ExitTree() => Live.Remove(this);

    /// <summary>Which climb zone a world point is inside, if any.</summary>
    public static Ladder At(Vector3 worldPoint)
    {
        foreach (var node in Live)
        {
            // The test runs in the ladder's local space, so rotated zones match. When zones
            // overlap, the first one registered wins.
            var local = node._toLocal * worldPoint;
            if (Mathf.Abs(local.X) <= node._halfSize.X && Mathf.Abs(local.Y) <= node._halfSize.Y && Mathf.Abs(local.Z) <= node._halfSize.Z) return node;
        }
        return null;
    }
}
