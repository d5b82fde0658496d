// Stand-in for GodotSharp's collision objects, bodies, areas and shapes. Bodies collide by their
// CollisionShape3D children (box, capsule, sphere) against the colliders of their world.
namespace Godot;

public class CollisionObject3D : Node3D
{
    Rid _rid;

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
    public float CollisionPriority { get; set; } = 1f;

    public Rid GetRid() => _rid.IsValid ? _rid : _rid = Rid.Allocate();

    public override void _Notification(int what) { base._Notification(what); if (what == NotificationEnterTree) World3D.Changed(); }

    /// <summary>
    /// A layer number outside 1 to 32 is not rejected here as it is in Godot; 0 reaches bit 31,
    /// since C# masks the shift count to five bits.
    /// </summary>
    public bool GetCollisionLayerValue(int layerNumber) => (CollisionLayer & (1u << (layerNumber - 1))) != 0;
    public bool GetCollisionMaskValue(int layerNumber) => (CollisionMask & (1u << (layerNumber - 1))) != 0;
    public void SetCollisionLayerValue(int layerNumber, bool value) =>
        CollisionLayer = value ? CollisionLayer | 1u << (layerNumber - 1) : CollisionLayer & ~(1u << (layerNumber - 1));
    public void SetCollisionMaskValue(int layerNumber, bool value) =>
        CollisionMask = value ? CollisionMask | 1u << (layerNumber - 1) : CollisionMask & ~(1u << (layerNumber - 1));
}

public class PhysicsBody3D : CollisionObject3D
{
    readonly HashSet<Node> _exceptions = new();
    internal const float Margin = 0.001f;

    public void AddCollisionExceptionWith(Node body) => _exceptions.Add(body);
    public void RemoveCollisionExceptionWith(Node body) => _exceptions.Remove(body);

    /// Whether moving from `from` by `motion` would hit a collider in this body's mask.
    public bool TestMove(Transform3D from, Vector3 motion, KinematicCollision3D collision = null, float safeMargin = 0.001f,
        bool recoveryAsCollision = false, int maxCollisions = 1)
    {
        // safeMargin and maxCollisions are ignored and the fixed Margin is used instead, where
        // Godot honours both.
        var shapes = Obstacles(from, motion);
        var start = from.Origin;
        Recover(ref from, shapes);
        var hit = Cast(from, motion, shapes, collision ?? new KinematicCollision3D());
        return hit || recoveryAsCollision && from.Origin != start;
    }

    /// <summary>
    /// As in TestMove, safeMargin and maxCollisions are ignored; recoveryAsCollision is too, so a
    /// push out of overlap alone returns null, unlike Godot.
    /// </summary>
    public KinematicCollision3D MoveAndCollide(Vector3 motion, bool testOnly = false, float safeMargin = 0.001f,
        bool recoveryAsCollision = false, int maxCollisions = 1)
    {
        var at = GlobalTransform;
        var shapes = Obstacles(at, motion);
        Recover(ref at, shapes);
        var collision = new KinematicCollision3D();
        var hit = Cast(at, motion, shapes, collision);
        if (!testOnly) GlobalPosition = at.Origin + collision.Travel;
        return hit ? collision : null;
    }

    /// The colliders near a move, in this body's mask, leaving out this body and its exceptions.
    /// Also takes this body's own shapes for the casts that follow.
    internal List<Placed> Obstacles(Transform3D at, Vector3 motion)
    {
        _own = World3D.LocalShapes(this);
        var world = GetWorld3D();
        if (world == null) return new();
        var mine = Own(at);
        var box = mine.Count == 0 ? new Aabb(at.Origin, Vector3.Zero) : mine.Select(p => p.Bounds).Aggregate((a, b) => a.Merge(b));
        return world.Gather(box.Grow(motion.Length() + 0.1f), CollisionMask, true, false, n => n == this || _exceptions.Contains(n));
    }

    List<(Shape3D, Transform3D)> _own = new();
    readonly List<Placed> _placed = new();

    List<Placed> Own(Transform3D at)
    {
        _placed.Clear();
        World3D.Place(this, _own, at, _placed);
        return _placed;
    }

    /// Pushes the transform out of any collider it overlaps.
    internal void Recover(ref Transform3D at, List<Placed> obstacles)
    {
        for (int pass = 0; pass < 4; pass++)
        {
            var moved = false;
            foreach (var m in Own(at))
                foreach (var o in obstacles)
                {
                    var d = Collide.Distance(m, o, out var n);
                    if (d >= 0f) continue;
                    at.Origin += n * (-d + Margin * 0.5f);
                    moved = true;
                }
            if (!moved) return;
        }
    }

    /// Moves as far along the motion as it goes clear; fills the collision when something stops it. Along a straight move
    /// the distance of two convex shapes is convex, so stepping by distance over closing speed never passes the first
    /// touch; the earliest touch over all shape pairs stops the move.
    internal bool Cast(Transform3D from, Vector3 motion, List<Placed> obstacles, KinematicCollision3D collision)
    {
        collision.Travel = motion;
        collision.Remainder = Vector3.Zero;
        collision.Collider = null;
        if (obstacles.Count == 0 || motion == Vector3.Zero) return false;
        var best = float.PositiveInfinity;
        var slow = 1e-6f * motion.Length();
        Placed with = default;
        Vector3 normal = default;
        var depth = 0f;
        foreach (var start in Own(from))
            foreach (var o in obstacles)
            {
                var m = start;
                for (float t = 0f; t <= 1f && t < best;)
                {
                    m.Xf.Origin = start.Xf.Origin + motion * t;
                    var d = Collide.Distance(m, o, out var n);
                    var closing = -n.Dot(motion);
                    if (closing <= slow) break;   // moving apart, and a convex distance never closes in again
                    if (d < Margin + 1e-5f) { best = t; with = o; normal = n; depth = d; break; }
                    t += (d - Margin) / closing;
                }
            }
        if (with.Owner == null) return false;
        collision.Travel = motion * best;
        collision.Remainder = motion - collision.Travel;
        collision.Normal = normal;
        collision.Collider = with.Owner;
        collision.ShapeIndex = with.ShapeIndex;
        collision.Depth = MathF.Max(0f, -depth);
        collision.Point = ContactPoint(new Transform3D(from.Basis, from.Origin + collision.Travel), normal);
        return true;
    }

    Vector3 ContactPoint(Transform3D at, Vector3 normal)
    {
        // The point of this body's shapes furthest along -normal, a fair stand-in for where the two touch.
        var best = at.Origin;
        var reach = float.NegativeInfinity;
        foreach (var m in Own(at))
        {
            Vector3 p;
            if (m.IsBox)
            {
                var local = m.Xf.Basis.Transposed() * -normal;
                p = m.Xf * new Vector3(MathF.Sign(local.X) * m.Half.X, MathF.Sign(local.Y) * m.Half.Y, MathF.Sign(local.Z) * m.Half.Z);
            }
            else p = (m.SegA.Dot(-normal) > m.SegB.Dot(-normal) ? m.SegA : m.SegB) - normal * m.Radius;
            if (p.Dot(-normal) > reach) { reach = p.Dot(-normal); best = p; }
        }
        return best;
    }
}

public class StaticBody3D : PhysicsBody3D
{
    /// <summary>
    /// Plain data: unlike Godot, these velocities never carry touching bodies along.
    /// </summary>
    public Vector3 ConstantLinearVelocity { get; set; }
    public Vector3 ConstantAngularVelocity { get; set; }
}

/// Plain data: the stand-in runs no rigid-body dynamics.
public class RigidBody3D : PhysicsBody3D
{
    public enum FreezeModeEnum : long { Static = 0, Kinematic = 1 }

    public float Mass { get; set; } = 1f;
    public float GravityScale { get; set; } = 1f;
    public Vector3 LinearVelocity { get; set; }
    public Vector3 AngularVelocity { get; set; }
    public bool Freeze { get; set; }
    public FreezeModeEnum FreezeMode { get; set; }
    public bool ContinuousCd { get; set; }
    public bool Sleeping { get; set; }
    public bool CanSleep { get; set; } = true;
    public bool LockRotation { get; set; }
}

/// Overlaps are worked out when asked, from the shapes where they stand now.
public class Area3D : CollisionObject3D
{
    public bool Monitoring { get; set; } = true;
    public bool Monitorable { get; set; } = true;
    public int Priority { get; set; }

    IEnumerable<Node3D> Overlapping(bool areas)
    {
        var world = GetWorld3D();
        // With Monitoring off this yields nothing quietly, where Godot's overlap queries report an
        // error.
        if (!Monitoring || world == null) yield break;
        var mine = new List<Placed>();
        World3D.Place(this, World3D.LocalShapes(this), GlobalTransform, mine);
        if (mine.Count == 0) yield break;
        var region = mine.Select(p => p.Bounds).Aggregate((a, b) => a.Merge(b));
        var seen = new HashSet<GodotObject>();
        foreach (var other in world.Gather(region, CollisionMask, !areas, areas, n => n == this))
            if (!seen.Contains(other.Owner) && mine.Any(m => Collide.Distance(m, other, out _) < 0f) && seen.Add(other.Owner))
                yield return (Node3D)other.Owner;
    }

    public Collections.Array<Node3D> GetOverlappingBodies() => new(Overlapping(false));
    public Collections.Array<Area3D> GetOverlappingAreas() => new(Overlapping(true).Cast<Area3D>());
    public bool HasOverlappingBodies() => Overlapping(false).Any();
    public bool HasOverlappingAreas() => Overlapping(true).Any();
    public bool OverlapsBody(Node body) => Overlapping(false).Contains(body);
    public bool OverlapsArea(Node area) => Overlapping(true).Contains(area);
}

public class CollisionShape3D : Node3D
{
    public override void _Notification(int what) { base._Notification(what); if (what == NotificationEnterTree) World3D.Changed(); }

    public Shape3D Shape { get; set; }
    public bool Disabled { get; set; }
}

public class Shape3D : Resource
{
    public float Margin { get; set; } = 0.04f;
}

public class BoxShape3D : Shape3D
{
    public Vector3 Size { get; set; } = new(1f, 1f, 1f);
}

public class CapsuleShape3D : Shape3D
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
}

public class SphereShape3D : Shape3D
{
    public float Radius { get; set; } = 0.5f;
}
