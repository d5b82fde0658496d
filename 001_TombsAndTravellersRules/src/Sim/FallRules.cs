namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// Example: a 6.25 m drop costs (6.25 − 4) × 10 = 22.5, which rounds to 22 because MathF.Round
/// sends halves to even.
/// </summary>
public static class FallRules
{
    /// <summary>The drop a body survives without hurt.</summary>
    private const float SafeMetres = 4f;

    /// <summary>The hurt each metre past the safe drop costs.</summary>
    private const float DamagePerMetre = 10f;

    /// <summary>
    /// The hurt a fall that long costs — zero at or under <see cref="SafeMetres"/>, ten an extra
    /// metre past it. Fractions round to the nearest whole point.
    /// </summary>
    public static int Damage(float dropMetres) =>
        dropMetres <= SafeMetres
            ? 0
            : (int)MathF.Round((dropMetres - SafeMetres) * DamagePerMetre);
}
