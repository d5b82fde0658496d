// Stand-in for GodotSharp's World3D and its physics query types. The physics space of a world is
// every collision object in the tree under the viewport that owns the world.
namespace Godot;

public class World3D : Resource
{
    static readonly Dictionary<ulong, WeakReference<World3D>> Maps = new();

    internal Viewport Root;
    readonly Rid _space = Rid.Allocate(), _map = Rid.Allocate();
    PhysicsDirectSpaceState3D _state;
    (ulong, ulong, int) _stamp = (ulong.MaxValue, 0, 0);
    static int _version;
    readonly List<(Node3D Node, List<(Shape3D, Transform3D)> Shapes, float Reach)> _solids = new();
    readonly List<NavigationRegion3D> _regions = new();

    public World3D() { lock (Maps) Maps[_map.Id] = new(this); }

    public Rid Space => _space;
    public Rid NavigationMap => _map;
    public PhysicsDirectSpaceState3D DirectSpaceState => _state ??= new PhysicsDirectSpaceState3D(this);

    internal static World3D ForMap(Rid map)
    {
        lock (Maps) return Maps.TryGetValue(map.Id, out var w) && w.TryGetTarget(out var world) ? world : null;
    }

    /// Colliders, collision shapes and regions call this as they enter the tree.
    internal static void Changed() => Interlocked.Increment(ref _version);

    /// Finds the colliders and navigation regions under the root once per frame, and again after one entered the
    /// tree; those that left it since are skipped.
    void Refresh()
    {
        var stamp = (Engine.GetProcessFrames(), Engine.GetPhysicsFrames(), _version);
        if (stamp == _stamp) return;
        _stamp = stamp;
        _solids.Clear();
        _regions.Clear();
        if (Root != null) Walk(Root);
    }

    void Walk(Node node)
    {
        if (node is CollisionObject3D || node is CsgShape3D { UseCollision: true })
        {
            var shapes = LocalShapes((Node3D)node);
            var reach = 0f;
            foreach (var (shape, xf) in shapes)
                if (Placed.Make(shape, xf, node, 0, out var p)) reach = MathF.Max(reach, (p.Bounds.Position.Abs().Max(p.Bounds.End.Abs())).Length());
            _solids.Add(((Node3D)node, shapes, reach));
        }
        else if (node is NavigationRegion3D region) _regions.Add(region);
        foreach (var child in node._children) if (child is not Viewport) Walk(child);
    }

    internal IEnumerable<NavigationRegion3D> Regions() { Refresh(); return _regions.Where(r => r.IsInsideTree()); }

    /// The placed shapes of the colliders in the given layers that reach into the region.
    internal List<Placed> Gather(Aabb region, uint mask, bool bodies, bool areas, Func<Node3D, bool> skip)
    {
        Refresh();
        var found = new List<Placed>();
        foreach (var (node, shapes, reach) in _solids)
        {
            if (shapes.Count == 0 || skip != null && skip(node)) continue;
            if (node is Area3D area ? !areas || !area.Monitorable : !bodies) continue;
            var layer = node is CollisionObject3D co ? co.CollisionLayer : ((CsgShape3D)node).CollisionLayer;
            if ((layer & mask) == 0 || !node.IsInsideTree()) continue;
            // A cheap look first: the sphere around the shapes, scaled by the node's largest axis.
            var at = node.GlobalTransform;
            var r = reach * MathF.Sqrt(MathF.Max(at.Basis.X.LengthSquared(), MathF.Max(at.Basis.Y.LengthSquared(), at.Basis.Z.LengthSquared())));
            if (!region.Grow(r).HasPoint(at.Origin)) continue;
            Place(node, shapes, at, found, region);
        }
        return found;
    }

    /// A collider's enabled shapes, each with its transform in the collider's space.
    internal static List<(Shape3D, Transform3D)> LocalShapes(Node3D node)
    {
        var list = new List<(Shape3D, Transform3D)>();
        if (node is CsgBox3D box) list.Add((new BoxShape3D { Size = box.Size }, Transform3D.Identity));
        else
            foreach (var child in node._children)
                if (child is CollisionShape3D { Disabled: false, Shape: { } shape } cs) list.Add((shape, cs.Transform));
        return list;
    }

    /// Places the shapes with the collider at `at`, adding those that reach into the region (all when none given).
    internal static void Place(Node3D node, List<(Shape3D, Transform3D)> shapes, Transform3D at, List<Placed> into, Aabb? region = null)
    {
        for (int i = 0; i < shapes.Count; i++)
            if (Placed.Make(shapes[i].Item1, at * shapes[i].Item2, node, i, out var p) && (region == null || p.Bounds.Intersects(region.Value)))
                into.Add(p);
    }
}

public class PhysicsDirectSpaceState3D : GodotObject
{
    readonly World3D _world;

    internal PhysicsDirectSpaceState3D(World3D world) => _world = world;

    /// The first collider the segment enters: position, normal, collider_id, collider, shape, rid, face_index. Empty when none.
    public Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters)
    {
        Vector3 from = parameters.From, to = parameters.To;
        var region = new Aabb(from, Vector3.Zero).Expand(to).Grow(0.01f);
        var exclude = parameters.Exclude;
        var shapes = _world.Gather(region, parameters.CollisionMask, parameters.CollideWithBodies, parameters.CollideWithAreas,
            exclude == null || exclude.Count == 0 ? null : n => n is CollisionObject3D co && exclude.Contains(co.GetRid()));
        float best = float.PositiveInfinity;
        Placed hit = default;
        Vector3 normal = default;
        foreach (var s in shapes)
            if (Collide.Ray(s, from, to, out var t, out var n) && t < best) { best = t; hit = s; normal = n; }
        var result = new Collections.Dictionary();
        if (hit.Owner == null) return result;
        result["position"] = from.Lerp(to, best);
        result["normal"] = normal;
        result["collider_id"] = hit.Owner.GetInstanceId();
        result["collider"] = hit.Owner;
        result["shape"] = hit.ShapeIndex;
        result["rid"] = hit.Owner is CollisionObject3D co ? co.GetRid() : default;
        result["face_index"] = -1;
        return result;
    }
}

public class PhysicsRayQueryParameters3D : RefCounted
{
    public Vector3 From { get; set; }
    public Vector3 To { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
    public Collections.Array<Rid> Exclude { get; set; } = new();
    public bool CollideWithBodies { get; set; } = true;
    public bool CollideWithAreas { get; set; }
    public bool HitFromInside { get; set; }
    public bool HitBackFaces { get; set; } = true;

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = 4294967295, Collections.Array<Rid> exclude = null)
        => new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new() };
}

public class KinematicCollision3D : RefCounted
{
    internal Vector3 Travel, Remainder, Point, Normal;
    internal GodotObject Collider;
    internal int ShapeIndex;
    internal float Depth;

    public Vector3 GetTravel() => Travel;
    public Vector3 GetRemainder() => Remainder;
    public float GetDepth() => Depth;
    public int GetCollisionCount() => 1;
    public Vector3 GetPosition(int collisionIndex = 0) => Point;
    public Vector3 GetNormal(int collisionIndex = 0) => Normal;
    public float GetAngle(int collisionIndex = 0, Vector3? upDirection = null) => MathF.Acos(Math.Clamp(Normal.Dot(upDirection ?? Vector3.Up), -1f, 1f));
    public GodotObject GetCollider(int collisionIndex = 0) => Collider;
    public ulong GetColliderId(int collisionIndex = 0) => Collider?.GetInstanceId() ?? 0;
    public Rid GetColliderRid(int collisionIndex = 0) => Collider is CollisionObject3D co ? co.GetRid() : default;
    public int GetColliderShapeIndex(int collisionIndex = 0) => ShapeIndex;
}
