namespace TombsAndTravellers.Rules.Perf;

/// The numbers that make the perf scenario the scenario, shared by the app that
/// drives it and the measurement that reads it back — so they cannot drift apart.
public static class PerfScenario
{
    public const int Seed = 51;
    public const int Heroes = 5;
    /// <summary>
    /// The whole run lasts 10 + 60 + 10 = 80 seconds, and only the middle 60 is measured.
    /// </summary>
    public const double WarmUpSeconds = 10;
    public const double MeasuredSeconds = 60;
    public const double TailSeconds = 10;
}
