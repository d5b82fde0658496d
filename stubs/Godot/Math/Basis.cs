// Stand-in for GodotSharp's Basis and EulerOrder (real_t = float): the members the project calls.
namespace Godot;

public enum EulerOrder : long { Xyz = 0, Xzy = 1, Yxz = 2, Yzx = 3, Zxy = 4, Zyx = 5 }

public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new(column0.X, column1.X, column2.X);
        Row1 = new(column0.Y, column1.Y, column2.Y);
        Row2 = new(column0.Z, column1.Z, column2.Z);
    }

    public Basis(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz)
        : this(new Vector3(xx, xy, xz), new Vector3(yx, yy, yz), new Vector3(zx, zy, zz)) { }

    /// Rotation of angle radians about the unit axis.
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        Row0 = new(t * x * x + c, t * x * y - s * z, t * x * z + s * y);
        Row1 = new(t * x * y + s * z, t * y * y + c, t * y * z - s * x);
        Row2 = new(t * x * z - s * y, t * y * z + s * x, t * z * z + c);
    }

    public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);

    public Vector3 X { readonly get => new(Row0.X, Row1.X, Row2.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; } }
    public Vector3 Y { readonly get => new(Row0.Y, Row1.Y, Row2.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; } }
    public Vector3 Z { readonly get => new(Row0.Z, Row1.Z, Row2.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; } }
    public Vector3 Column0 { readonly get => X; set => X = value; }
    public Vector3 Column1 { readonly get => Y; set => Y = value; }
    public Vector3 Column2 { readonly get => Z; set => Z = value; }

    /// <summary>
    /// When the basis is singular (determinant exactly 0), this stub returns the plain column
    /// lengths, because the sign factor falls back to 1. GodotSharp multiplies by Mathf.Sign of the
    /// determinant, which is 0 here, so it returns a zero vector.
    /// </summary>
    public readonly Vector3 Scale => new Vector3(X.Length(), Y.Length(), Z.Length()) * (Determinant() < 0f ? -1f : 1f);

    public readonly float Determinant() => Row0.Dot(Row1.Cross(Row2));
    public readonly Basis Transposed() => new(Row0, Row1, Row2);

    public readonly Basis Inverse()
    {
        var det = Determinant();
        if (det == 0f) throw new InvalidOperationException("Basis is singular.");
        // The inverse is the transposed cofactor matrix over the determinant; its rows are the cross products of the columns.
        Vector3 x = X, y = Y, z = Z;
        var r = new Basis { Row0 = y.Cross(z) / det, Row1 = z.Cross(x) / det, Row2 = x.Cross(y) / det };
        return r;
    }

    public readonly Basis Orthonormalized()
    {
        var x = X.Normalized();
        var y = (Y - x * x.Dot(Y)).Normalized();
        var z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new(x, y, z);
    }

    public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    /// The named order lists the axes in matrix order: Yxz is Y * X * Z, so Z turns first.
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        Basis x = new(Vector3.Right, euler.X), y = new(Vector3.Up, euler.Y), z = new(Vector3.Back, euler.Z);
        return order switch
        {
            EulerOrder.Xyz => x * y * z,
            EulerOrder.Xzy => x * z * y,
            EulerOrder.Yxz => y * x * z,
            EulerOrder.Yzx => y * z * x,
            EulerOrder.Zxy => z * x * y,
            _ => z * y * x,
        };
    }

    /// Angles of an unscaled basis; only the Yxz order (Godot's default) is done here.
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        if (order != EulerOrder.Yxz) throw new NotSupportedException("Stand-in Basis.GetEuler does only EulerOrder.Yxz.");
        var b = Orthonormalized();
        var sx = -b.Row1.Z;
        if (sx >= 0.99999f || sx <= -0.99999f)
            return new(MathF.Asin(Math.Clamp(sx, -1f, 1f)), MathF.Atan2(-b.Row2.X, b.Row0.X), 0f);
        return new(MathF.Asin(sx), MathF.Atan2(b.Row0.Z, b.Row2.Z), MathF.Atan2(b.Row1.X, b.Row1.Y));
    }

    /// -Z toward target (+Z when useModelFront).
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var z = target.Normalized();
        if (!useModelFront) z = -z;
        var x = (up ?? Vector3.Up).Cross(z);
        if (x.IsZeroApprox()) throw new ArgumentException("Target and up vectors are colinear.");
        x = x.Normalized();
        return new(x, z.Cross(x), z);
    }

    public static Basis LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);

    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
    public static Vector3 operator *(Basis basis, Vector3 vector) => new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));
    public static Vector3 operator *(Vector3 vector, Basis basis) => new(basis.X.Dot(vector), basis.Y.Dot(vector), basis.Z.Dot(vector));
    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public readonly bool IsEqualApprox(Basis other) => Row0.IsEqualApprox(other.Row0) && Row1.IsEqualApprox(other.Row1) && Row2.IsEqualApprox(other.Row2);
    public readonly bool Equals(Basis other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
    public override readonly bool Equals(object obj) => obj is Basis b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}
