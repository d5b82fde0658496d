// Stand-in geometry for the stand-in physics: boxes, capsules and spheres placed in the world,
// their distances (negative when overlapping), and ray hits. Plain code of its own, not Godot's.
namespace Godot;

/// One shape placed in the world: a box (Half) or a capsule along its local Y (HalfSegment, Radius; a sphere has HalfSegment 0).
internal struct Placed
{
    public bool IsBox;
    public Transform3D Xf;      // orthonormal basis
    public Vector3 Half;
    public float HalfSegment, Radius;
    public Aabb Bounds;
    public GodotObject Owner;
    public int ShapeIndex;

    /// Places a shape node's shape at a transform, or returns false for a shape it does not know.
    public static bool Make(Shape3D shape, Transform3D at, GodotObject owner, int index, out Placed p)
    {
        p = default;
        var s = at.Basis.Scale.Abs();
        p.Xf = new Transform3D(at.Basis.Orthonormalized(), at.Origin);
        p.Owner = owner;
        p.ShapeIndex = index;
        switch (shape)
        {
            case BoxShape3D b: p.IsBox = true; p.Half = b.Size * 0.5f * s; break;
            case CapsuleShape3D c:
                p.Radius = c.Radius * MathF.Max(s.X, s.Z);
                p.HalfSegment = MathF.Max(0f, c.Height * 0.5f * s.Y - p.Radius);
                break;
            case SphereShape3D sp: p.Radius = sp.Radius * MathF.Max(s.X, MathF.Max(s.Y, s.Z)); break;
            default: return false;
        }
        var half = p.IsBox ? p.Half : new Vector3(p.Radius, p.HalfSegment + p.Radius, p.Radius);
        p.Bounds = p.Xf * new Aabb(-half, half * 2f);
        return true;
    }

    public readonly Vector3 SegA => Xf * new Vector3(0f, -HalfSegment, 0f);
    public readonly Vector3 SegB => Xf * new Vector3(0f, HalfSegment, 0f);
    public readonly float Thickness => IsBox ? MathF.Min(Half.X, MathF.Min(Half.Y, Half.Z)) : Radius;
}

internal static class Collide
{
    /// Signed distance from a local point to a box of half size h, and the outward direction there.
    static float BoxSdf(Vector3 p, Vector3 h, out Vector3 n)
    {
        var q = p.Abs() - h;
        if (q.X > 0f || q.Y > 0f || q.Z > 0f)
        {
            var d = p - new Vector3(Math.Clamp(p.X, -h.X, h.X), Math.Clamp(p.Y, -h.Y, h.Y), Math.Clamp(p.Z, -h.Z, h.Z));
            var len = d.Length();
            n = d / len;
            return len;
        }
        int i = q.X >= q.Y && q.X >= q.Z ? 0 : q.Y >= q.Z ? 1 : 2;
        n = Vector3.Zero;
        n[i] = p[i] < 0f ? -1f : 1f;
        return q[i];
    }

    /// The least signed distance from a segment to a box (convex along the segment, so a golden-section search finds it).
    static float SegmentBox(Vector3 a, Vector3 b, Vector3 h, out Vector3 n)
    {
        float lo = 0f, hi = 1f;
        if (a != b)
        {
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = BoxSdf(a.Lerp(b, x1), h, out _), f2 = BoxSdf(a.Lerp(b, x2), h, out _);
            for (int k = 0; k < 28; k++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = BoxSdf(a.Lerp(b, x1), h, out _); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = BoxSdf(a.Lerp(b, x2), h, out _); }
            }
        }
        return BoxSdf(a.Lerp(b, (lo + hi) * 0.5f), h, out n);
    }

    /// Closest points of segments p1-q1 and p2-q2.
    static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
    {
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = d1.Dot(d1), e = d2.Dot(d2), f = d2.Dot(r), s, t;
        if (a <= 1e-12f && e <= 1e-12f) { s = t = 0f; }
        else if (a <= 1e-12f) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
        else
        {
            float c = d1.Dot(r);
            if (e <= 1e-12f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
            else
            {
                float b = d1.Dot(d2), den = a * e - b * b;
                s = den > 1e-12f ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
            }
        }
        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
    }

    /// Distance between two placed shapes (negative when they overlap) and the direction that moves a away from b.
    public static float Distance(in Placed a, in Placed b, out Vector3 normal)
    {
        if (!a.IsBox && b.IsBox)
        {
            var inv = b.Xf.Inverse();
            var d = SegmentBox(inv * a.SegA, inv * a.SegB, b.Half, out var n) - a.Radius;
            normal = b.Xf.Basis * n;
            return d;
        }
        if (a.IsBox && !b.IsBox)
        {
            var d = Distance(b, a, out var n);
            normal = -n;
            return d;
        }
        if (!a.IsBox)
        {
            SegmentSegment(a.SegA, a.SegB, b.SegA, b.SegB, out var ca, out var cb);
            var diff = ca - cb;
            var len = diff.Length();
            normal = len > 1e-6f ? diff / len : Vector3.Up;
            return len - a.Radius - b.Radius;
        }
        return BoxBox(a, b, out normal);
    }

    /// Separating-axis test of two boxes: the largest gap over the 15 axes (a lower bound of the distance when apart,
    /// minus the least penetration when overlapping).
    static float BoxBox(in Placed a, in Placed b, out Vector3 normal)
    {
        Span<Vector3> ax = stackalloc Vector3[15];
        Basis ba = a.Xf.Basis, bb = b.Xf.Basis;
        ax[0] = ba.X; ax[1] = ba.Y; ax[2] = ba.Z; ax[3] = bb.X; ax[4] = bb.Y; ax[5] = bb.Z;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) ax[6 + i * 3 + j] = ax[i].Cross(ax[3 + j]);
        var centre = a.Xf.Origin - b.Xf.Origin;
        float best = float.NegativeInfinity;
        normal = Vector3.Up;
        foreach (var raw in ax)
        {
            var l2 = raw.LengthSquared();
            if (l2 < 1e-8f) continue;
            var l = raw / MathF.Sqrt(l2);
            float ra = a.Half.X * MathF.Abs(ba.X.Dot(l)) + a.Half.Y * MathF.Abs(ba.Y.Dot(l)) + a.Half.Z * MathF.Abs(ba.Z.Dot(l));
            float rb = b.Half.X * MathF.Abs(bb.X.Dot(l)) + b.Half.Y * MathF.Abs(bb.Y.Dot(l)) + b.Half.Z * MathF.Abs(bb.Z.Dot(l));
            var c = centre.Dot(l);
            var gap = MathF.Abs(c) - ra - rb;
            if (gap > best + 1e-6f) { best = gap; normal = c < 0f ? -l : l; }
        }
        return best;
    }

    /// Where a segment from-to first enters a placed shape, as a fraction of the segment; a start inside is no hit.
    public static bool Ray(in Placed s, Vector3 from, Vector3 to, out float t, out Vector3 normal)
    {
        t = 0f;
        normal = Vector3.Zero;
        var inv = s.Xf.Inverse();
        Vector3 o = inv * from, d = inv.Basis * (to - from);
        if (s.IsBox)
        {
            float tmin = 0f, tmax = 1f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f) { if (MathF.Abs(o[i]) > s.Half[i]) return false; continue; }
                float t1 = (-s.Half[i] - o[i]) / d[i], t2 = (s.Half[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;   // started inside
            var n = Vector3.Zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            t = tmin;
            normal = s.Xf.Basis * n;
            return true;
        }
        var h = s.HalfSegment;
        var r2 = s.Radius * s.Radius;
        var closest = new Vector3(0f, Math.Clamp(o.Y, -h, h), 0f);
        if ((o - closest).LengthSquared() <= r2) return false;   // started inside
        float best = float.PositiveInfinity;
        Vector3 bestN = default;
        // The side: x² + z² = r² with |y| within the segment.
        float qa = d.X * d.X + d.Z * d.Z, qb = 2f * (o.X * d.X + o.Z * d.Z), qc = o.X * o.X + o.Z * o.Z - r2;
        if (qa > 1e-12f && h > 0f)
        {
            var disc = qb * qb - 4f * qa * qc;
            if (disc >= 0f)
            {
                var tc = (-qb - MathF.Sqrt(disc)) / (2f * qa);
                var p = o + d * tc;
                if (tc >= 0f && tc <= 1f && MathF.Abs(p.Y) <= h) { best = tc; bestN = new Vector3(p.X, 0f, p.Z) / s.Radius; }
            }
        }
        // The two end spheres.
        foreach (var cy in stackalloc float[] { -h, h })
        {
            var oc = o - new Vector3(0f, cy, 0f);
            float sa = d.Dot(d), sb = 2f * oc.Dot(d), sc = oc.Dot(oc) - r2;
            var disc = sb * sb - 4f * sa * sc;
            if (sa < 1e-12f || disc < 0f) continue;
            var ts = (-sb - MathF.Sqrt(disc)) / (2f * sa);
            if (ts >= 0f && ts <= 1f && ts < best) { best = ts; bestN = (oc + d * ts) / s.Radius; }
        }
        if (float.IsPositiveInfinity(best)) return false;
        t = best;
        normal = s.Xf.Basis * bestN;
        return true;
    }
}
