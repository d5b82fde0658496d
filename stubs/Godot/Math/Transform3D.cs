// Stand-in for GodotSharp's Transform3D (real_t = float): the members the project calls.
namespace Godot;

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public Transform3D(Vector3 column0, Vector3 column1, Vector3 column2, Vector3 origin) : this(new Basis(column0, column1, column2), origin) { }
    public Transform3D(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz, float ox, float oy, float oz)
        : this(new Basis(xx, yx, zx, xy, yy, zy, xz, yz, zz), new Vector3(ox, oy, oz)) { }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse() { var inv = Basis.Inverse(); return new(inv, inv * -Origin); }
    public readonly Transform3D Inverse() { var inv = Basis.Transposed(); return new(inv, inv * -Origin); }
    public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
    public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        => new(Basis.LookingAt(target - Origin, up, useModelFront), Origin);
    public readonly Transform3D LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);
    public readonly bool IsEqualApprox(Transform3D other) => Basis.IsEqualApprox(other.Basis) && Origin.IsEqualApprox(other.Origin);

    public static Transform3D operator *(Transform3D left, Transform3D right) => new(left.Basis * right.Basis, left * right.Origin);
    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;
    public static Vector3 operator *(Vector3 vector, Transform3D transform) => (vector - transform.Origin) * transform.Basis;

    /// <summary>
    /// When Size has a negative component, half and ext are negative too, so a negative size is
    /// passed on. GodotSharp adds the smaller and larger of each basis term per axis, which always
    /// yields a non-negative size.
    /// </summary>
    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        // The box's centre moves with the transform; its half size grows by the absolute basis.
        var half = aabb.Size * 0.5f;
        var centre = transform * (aabb.Position + half);
        var b = transform.Basis;
        var ext = new Vector3(b.Row0.Abs().Dot(half), b.Row1.Abs().Dot(half), b.Row2.Abs().Dot(half));
        return new Aabb(centre - ext, ext * 2f);
    }

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);
    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object obj) => obj is Transform3D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}
