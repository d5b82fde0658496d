// Stand-in for GodotSharp's Mathf (real_t = float): the members the project calls.
namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    public const float Epsilon = 1e-06f;

    public static float Abs(float s) => MathF.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    /// <summary>
    /// NaN gives 0 here. GodotSharp's version returns 0 only for s == 0 and otherwise tests s &lt;
    /// 0, so NaN gives 1 there.
    /// </summary>
    public static int Sign(float s) => s > 0f ? 1 : s < 0f ? -1 : 0;
    public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;
    public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
    public static float MoveToward(float from, float to, float delta) => MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
}
