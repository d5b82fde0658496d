// Stand-in for GodotSharp's 3D navigation: a path is the straight segment from start to target (each
// put on the nearest point of the enabled regions' meshes), with no search over the polygons or links.
namespace Godot;

public class NavigationMesh : Resource
{
    public Vector3[] Vertices { get; set; } = [];
    public Collections.Array Polygons { get; set; } = new();
}

public class NavigationRegion3D : Node3D
{
    public NavigationMesh NavigationMesh { get; set; }
    public bool Enabled { get; set; } = true;
    public uint NavigationLayers { get; set; } = 1;
    public float EnterCost { get; set; }
    public float TravelCost { get; set; } = 1f;

    public override void _Notification(int what) { base._Notification(what); if (what == NotificationEnterTree) World3D.Changed(); }
}

public class NavigationLink3D : Node3D
{
    public bool Enabled { get; set; } = true;
    public bool Bidirectional { get; set; } = true;
    public uint NavigationLayers { get; set; } = 1;
    public Vector3 StartPosition { get; set; }
    public Vector3 EndPosition { get; set; }
    public float EnterCost { get; set; }
    public float TravelCost { get; set; } = 1f;
}

public class NavigationPathQueryParameters3D : RefCounted
{
    [Flags]
    public enum PathMetadataFlags : long { None = 0, Types = 1, Rids = 2, Owners = 4, All = Types | Rids | Owners }

    public Rid Map { get; set; }
    public Vector3 StartPosition { get; set; }
    public Vector3 TargetPosition { get; set; }
    public uint NavigationLayers { get; set; } = 1;
    public PathMetadataFlags MetadataFlags { get; set; } = PathMetadataFlags.All;
}

public class NavigationPathQueryResult3D : RefCounted
{
    public enum PathSegmentType : long { Region = 0, Link = 1 }

    public Vector3[] Path { get; set; } = [];
    public int[] PathTypes { get; set; } = [];
    public Collections.Array<Rid> PathRids { get; set; } = new();
    public long[] PathOwnerIds { get; set; } = [];

    public void Reset() { Path = []; PathTypes = []; PathRids = new(); PathOwnerIds = []; }
}

public class NavigationServer3D
{
    NavigationServer3D() { }

    /// The straight segment, when the map's world has an enabled region in the query's layers; else an empty path.
    public static void QueryPath(NavigationPathQueryParameters3D parameters, NavigationPathQueryResult3D result)
    {
        result.Reset();
        var regions = Enabled(parameters.Map, parameters.NavigationLayers);
        if (regions.Count == 0) return;
        result.Path = [Closest(regions, parameters.StartPosition), Closest(regions, parameters.TargetPosition)];
        var flags = parameters.MetadataFlags;
        var owner = (long)regions[0].GetInstanceId();
        if (flags.HasFlag(NavigationPathQueryParameters3D.PathMetadataFlags.Types)) result.PathTypes = [0, 0];
        if (flags.HasFlag(NavigationPathQueryParameters3D.PathMetadataFlags.Owners)) result.PathOwnerIds = [owner, owner];
    }

    /// The nearest point on the enabled regions' mesh polygons; the point itself when no region has a mesh.
    public static Vector3 MapGetClosestPoint(Rid map, Vector3 toPoint) => Closest(Enabled(map, uint.MaxValue), toPoint);

    static List<NavigationRegion3D> Enabled(Rid map, uint layers) =>
        World3D.ForMap(map)?.Regions().Where(r => r.Enabled && (r.NavigationLayers & layers) != 0).ToList() ?? new();

    static Vector3 Closest(List<NavigationRegion3D> regions, Vector3 point)
    {
        var best = point;
        var bestDistance = float.PositiveInfinity;
        foreach (var region in regions)
        {
            if (region.NavigationMesh is not { } mesh) continue;
            var xf = region.GlobalTransform;
            foreach (var polygon in mesh.Polygons)
            {
                var corners = polygon.As<int[]>().Select(i => xf * mesh.Vertices[i]).ToArray();
                var q = OnPolygon(corners, point);
                var d = q.DistanceSquaredTo(point);
                if (d < bestDistance) { bestDistance = d; best = q; }
            }
        }
        return best;
    }

    /// The nearest point of a flat convex polygon: the point dropped onto its plane when that falls inside, else the nearest edge point.
    static Vector3 OnPolygon(Vector3[] corners, Vector3 point)
    {
        if (corners.Length < 3) return corners.Length > 0 ? corners[0] : point;
        var normal = (corners[1] - corners[0]).Cross(corners[2] - corners[0]).Normalized();
        var dropped = point - normal * normal.Dot(point - corners[0]);
        int sides = 0;
        var best = dropped;
        var bestDistance = float.PositiveInfinity;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 a = corners[i], b = corners[(i + 1) % corners.Length], ab = b - a;
            sides += Math.Sign((ab.Cross(dropped - a)).Dot(normal));
            var t = ab.LengthSquared() > 0f ? Math.Clamp((point - a).Dot(ab) / ab.LengthSquared(), 0f, 1f) : 0f;
            var onEdge = a + ab * t;
            if (onEdge.DistanceSquaredTo(point) < bestDistance) { bestDistance = onEdge.DistanceSquaredTo(point); best = onEdge; }
        }
        return Math.Abs(sides) == corners.Length ? dropped : best;
    }
}
