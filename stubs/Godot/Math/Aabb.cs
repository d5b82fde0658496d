// Stand-in for GodotSharp's Aabb (real_t = float): the members the project calls.
namespace Godot;

public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position { readonly get; set; }
    public Vector3 Size { readonly get; set; }
    public Vector3 End { readonly get => Position + Size; set => Size = value - Position; }

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

    public readonly Vector3 GetCenter() => Position + Size * 0.5f;
    public readonly bool HasPoint(Vector3 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.Z >= Position.Z && point.X <= End.X && point.Y <= End.Y && point.Z <= End.Z;
    public readonly bool Intersects(Aabb with) =>
        Position.X < with.End.X && End.X > with.Position.X && Position.Y < with.End.Y && End.Y > with.Position.Y
        && Position.Z < with.End.Z && End.Z > with.Position.Z;
    public readonly Aabb Grow(float by) => new(Position - Vector3.One * by, Size + Vector3.One * (2f * by));

    public readonly Aabb Merge(Aabb with)
    {
        Vector3 a = Position, b = End, c = with.Position, d = with.End;
        var min = new Vector3(MathF.Min(a.X, c.X), MathF.Min(a.Y, c.Y), MathF.Min(a.Z, c.Z));
        var max = new Vector3(MathF.Max(b.X, d.X), MathF.Max(b.Y, d.Y), MathF.Max(b.Z, d.Z));
        return new(min, max - min);
    }

    public readonly Aabb Expand(Vector3 point) => Merge(new Aabb(point, Vector3.Zero));

    public static bool operator ==(Aabb left, Aabb right) => left.Equals(right);
    public static bool operator !=(Aabb left, Aabb right) => !left.Equals(right);
    public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Aabb a && Equals(a);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
