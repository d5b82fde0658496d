using System.Numerics;

namespace TombsAndTravellers.Rules.Senses;

/// <summary>
/// The sun: the box that counts as outdoors, and the direction toward the sun.
/// </summary>
public readonly record struct Sun(Run.Box Outdoors, Vector3 ToSun)
{
    /// <summary>How far above the point the ray toward the sun starts.</summary>
    public const float RayLift = 0.1f;

    /// <summary>How far toward the sun the ray is cast.</summary>
    public const float RayLength = 100f;

    /// <summary>The default direction toward the sun.</summary>
    public static readonly Vector3 DefaultDirection = Vector3.Normalize(new(0.4f, 1f, 0.3f));

    /// <summary>The sun over the given outdoors, from the default direction.</summary>
    public static Sun Over(Run.Box outdoors) => new(outdoors, DefaultDirection);
}

/// <summary>
/// How lit ONE spot is, in &#91;0, 1&#93;: the strongest lamp with a clear line to it, and full
/// daylight where the spot is outdoors and has a clear line toward the sun.
/// </summary>
public static class LightModel
{
    public static float Lit(Vector3 p, IReadOnlyList<Light> lights, Sun? sun, IRaycaster ray)
    {
        // Starting at 0 means a spot beyond every lamp's reach and without sun returns 0, because
        // negative strengths never win.
        var brightest = 0f;
        foreach (var lamp in lights)
        {
            if (!lamp.On) continue;
            // With torch reach 8 at 2 m, strength is 1 − 2/8 = 0.75. Reach 0 gives −∞ or NaN,
            // which the test below rejects.
            var strength = 1f - Vector3.Distance(lamp.Position, p) / lamp.Reach;   // 1 at the lamp, 0 at the rim
            // A lamp no brighter than the best so far needs no ray.
            if (!(strength > brightest)) continue;
            // Rays are cast only for lamps that would raise the result. Lamp order changes how
            // many rays run, not the answer.
            if (ray.Clear(lamp.Position, p)) brightest = strength;
        }
        // Outdoors with a clear ray toward the sun is full daylight.
        if (brightest < 1f
            && sun is { } s
            && Inside(s.Outdoors, p)
            && ray.Clear(p + Vector3.UnitY * Sun.RayLift, p + s.ToSun * Sun.RayLength))
            brightest = 1f;
        return brightest;
    }

    /// <summary>Whether the point lies within the box.</summary>
    static bool Inside(Run.Box b, Vector3 p) =>
        p.X >= b.Min.X && p.X <= b.Max.X && p.Y >= b.Min.Y && p.Y <= b.Max.Y && p.Z >= b.Min.Z && p.Z <= b.Max.Z;
}
