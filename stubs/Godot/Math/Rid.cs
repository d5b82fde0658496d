// Stand-in for GodotSharp's Rid: an id handed out by the stand-in's own servers.
namespace Godot;

public readonly struct Rid : IEquatable<Rid>
{
    static ulong _next;

    public ulong Id { get; }
    public bool IsValid => Id != 0;

    internal Rid(ulong id) => Id = id;
    internal static Rid Allocate() => new(Interlocked.Increment(ref _next));

    public static bool operator ==(Rid left, Rid right) => left.Id == right.Id;
    public static bool operator !=(Rid left, Rid right) => left.Id != right.Id;
    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => $"RID({Id})";
}
