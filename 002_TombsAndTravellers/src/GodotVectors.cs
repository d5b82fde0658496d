namespace TombsAndTravellers;

/// <summary>Godot's vectors as the rules library's System.Numerics ones.</summary>
public static class GodotVectors
{
    public static System.Numerics.Vector3 ToNum(this Godot.Vector3 v) => new(v.X, v.Y, v.Z);

    public static System.Numerics.Vector2 ToNum(this Godot.Vector2 v) => new(v.X, v.Y);
}
