// Stand-in for GodotSharp's Node3D: a local transform composed up the Node3D parents.
namespace Godot;

public class Node3D : Node
{
    Transform3D _local = Transform3D.Identity;
    Vector3? _euler;   // the rotation as last set, read back unchanged as Godot does
    bool _visible = true;

    public Node3D() { }

    public bool TopLevel { get; set; }

    public Transform3D Transform { get => _local; set { _local = value; _euler = null; } }
    public Vector3 Position { get => _local.Origin; set => _local.Origin = value; }
    public Basis Basis { get => _local.Basis; set { _local.Basis = value; _euler = null; } }

    public Vector3 Scale
    {
        get => _local.Basis.Scale;
        set { var r = Rotation; _local.Basis = Compose(r, value); _euler = r; }
    }

    public Vector3 Rotation
    {
        get => _euler ??= _local.Basis.GetEuler();
        set { _local.Basis = Compose(value, _local.Basis.Scale); _euler = value; }
    }

    public Vector3 RotationDegrees
    {
        get => Rotation * (180f / Mathf.Pi);
        set => Rotation = value * (Mathf.Pi / 180f);
    }

    static Basis Compose(Vector3 euler, Vector3 scale)
    {
        var b = Basis.FromEuler(euler);
        return new Basis(b.X * scale.X, b.Y * scale.Y, b.Z * scale.Z);
    }

    /// The nearest parent that is a Node3D, unless this node is top-level.
    public Node3D GetParentNode3D() => GetParent() as Node3D;

    public Transform3D GlobalTransform
    {
        get => !TopLevel && GetParentNode3D() is { } p ? p.GlobalTransform * _local : _local;
        set => Transform = !TopLevel && GetParentNode3D() is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var g = GlobalTransform; g.Origin = value; var e = _euler; GlobalTransform = g; _euler = e; }
    }

    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set { var g = GlobalTransform; g.Basis = value; GlobalTransform = g; }
    }

    public Vector3 GlobalRotation
    {
        get => GlobalTransform.Basis.GetEuler();
        set { var g = GlobalTransform; g.Basis = Compose(value, g.Basis.Scale); GlobalTransform = g; }
    }

    /// <summary>
    /// Unlike Godot, this stub gives the plain global transform with no blend between physics
    /// frames, even when physics interpolation would be on.
    /// </summary>
    public Transform3D GetGlobalTransformInterpolated() => GlobalTransform;

    public bool Visible { get => _visible; set => _visible = value; }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisible() => _visible;
    /// <summary>
    /// Godot also needs the node to be in the scene tree; this stub checks only the visible flags
    /// of this node and its Node3D parents.
    /// </summary>
    public bool IsVisibleInTree() => _visible && (GetParentNode3D() is not { } p || p.IsVisibleInTree());

    public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;
    public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var g = GlobalTransform;
        var s = g.Basis.Scale;
        g = g.LookingAt(target, up ?? Vector3.Up, useModelFront);
        g.Basis = new Basis(g.Basis.X * s.X, g.Basis.Y * s.Y, g.Basis.Z * s.Z);
        GlobalTransform = g;
    }


    /// The World3D of the viewport this node is in; that world's space is the tree under the viewport.
    public World3D GetWorld3D()
    {
        var viewport = GetViewport();
        var world = viewport?.World3D;
        if (world != null) world.Root ??= viewport;
        return world;
    }
}

public class Marker3D : Node3D
{
    public float GizmoExtents { get; set; } = 0.25f;
}
