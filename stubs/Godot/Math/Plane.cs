// Stand-in for GodotSharp's Plane (real_t = float): the members the project calls.
namespace Godot;

public struct Plane : IEquatable<Plane>
{
    public Vector3 Normal { readonly get; set; }
    public float D { readonly get; set; }

    public Plane(Vector3 normal, float d) { Normal = normal; D = d; }
    public Plane(Vector3 normal, Vector3 point) { Normal = normal; D = normal.Dot(point); }

    public readonly float DistanceTo(Vector3 point) => Normal.Dot(point) - D;
    public readonly bool IsPointOver(Vector3 point) => Normal.Dot(point) > D;
    public readonly Vector3 Project(Vector3 point) => point - Normal * DistanceTo(point);

    /// Where the ray from `from` along `dir` meets the plane, or null when parallel or behind.
    public readonly Vector3? IntersectsRay(Vector3 from, Vector3 dir)
    {
        var den = Normal.Dot(dir);
        if (Mathf.IsZeroApprox(den)) return null;
        var dist = (D - Normal.Dot(from)) / den;
        if (dist < -Mathf.Epsilon) return null;
        return from + dir * dist;
    }

    public static bool operator ==(Plane left, Plane right) => left.Equals(right);
    public static bool operator !=(Plane left, Plane right) => !left.Equals(right);
    public readonly bool Equals(Plane other) => Normal == other.Normal && D == other.D;
    public override readonly bool Equals(object obj) => obj is Plane p && Equals(p);
    public override readonly int GetHashCode() => HashCode.Combine(Normal, D);
    public override readonly string ToString() => $"{Normal}, {D}";
}
