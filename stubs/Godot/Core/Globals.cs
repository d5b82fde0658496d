// Stand-in for GodotSharp 4.4.1 (not the engine): GD, OS, Engine, Time, DisplayServer, ProjectSettings, Input
// and input events. Per-process state lives in the current Godot.StandIn.Host.
using System.Diagnostics;
using Godot.Collections;
using Godot.StandIn;

namespace Godot;

public static partial class GD
{
    public static void Print(string what) { if (Host.Current is { } h) h.Log(what, false); else Console.WriteLine(what); }
    public static void Print(params object[] what) => Print(string.Concat(what.Select(Variant.Wrap)));
    public static void PrintErr(string what) => Err(what);
    public static void PushError(string message)
    {
        if (Host.Current is { } h) lock (h.Errors) h.Errors.Add(message);
        Err("ERROR: " + message);
    }
    public static void PushError(params object[] what) => PushError(string.Concat(what.Select(Variant.Wrap)));
    public static void PushWarning(string message) => Err("WARNING: " + message);
    public static void PushWarning(params object[] what) => PushWarning(string.Concat(what.Select(Variant.Wrap)));
    static void Err(string text) { if (Host.Current is { } h) h.Log(text, true); else Console.Error.WriteLine(text); }

    public static float Randf() => Random.Shared.NextSingle();
    public static uint Randi() => (uint)Random.Shared.NextInt64(0, 1L << 32);
    public static double RandRange(double from, double to) => from + Random.Shared.NextDouble() * (to - from);
    public static int RandRange(int from, int to) => Random.Shared.Next(from, to + 1);
    /// <summary>
    /// Randomize does nothing in this stub, unlike Godot, which reseeds its global generator; the
    /// numbers above come from .NET's shared generator either way.
    /// </summary>
    public static void Randomize() { }

    public static Resource Load(string path) => ResourceLoader.Load(path);
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public static partial class OS
{
    public static string[] GetCmdlineArgs() => Host.Current?.EngineArgs ?? [];
    public static string[] GetCmdlineUserArgs() => Host.Current?.UserArgs ?? [];
    public static string GetExecutablePath() => Host.Current?.ExecutablePath ?? Environment.ProcessPath;
    public static int GetProcessId() => Environment.ProcessId;
    public static string GetUserDataDir() => Host.Current?.UserDataDir ?? "";
    /// <summary>
    /// The platform tags are fixed here: linux, pc and 64 are always true and any tag not named is
    /// false, whatever machine runs the code. Godot answers from the real platform and build.
    /// </summary>
    public static bool HasFeature(string tagName) => tagName switch
    {
        "editor" or "debug" => Host.Current?.Editor ?? false,
        "template" or "release" => !(Host.Current?.Editor ?? false),
        "linux" or "pc" or "64" => true,
        _ => false,
    };
}

public static partial class Engine
{
    public static bool IsInPhysicsFrame() => Host.Current?.InPhysicsFrame ?? false;
    public static double GetPhysicsInterpolationFraction() => Host.Current?.Fraction ?? 0;
    public static double GetFramesPerSecond() => Host.Current?.Fps ?? 0;
    public static ulong GetProcessFrames() => Host.Current?.ProcessFrames ?? 0;
    public static ulong GetPhysicsFrames() => Host.Current?.PhysicsFrames ?? 0;
    public static bool IsEditorHint() => false;
    public static int GetPhysicsTicksPerSecond() => PhysicsTicksPerSecond;
    public static int PhysicsTicksPerSecond
    {
        get => Host.Current?.PhysicsTicksPerSecond ?? 60;
        set { if (Host.Current is { } h) h.PhysicsTicksPerSecond = value; }
    }
}

public static partial class Time
{
    // Counted from the start of the process, as Godot counts from the engine's start.
    static readonly long Start = Stopwatch.GetTimestamp() -
        (long)((DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds * Stopwatch.Frequency);
    public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
    public static ulong GetTicksUsec() => (ulong)((Stopwatch.GetTimestamp() - Start) * 1_000_000.0 / Stopwatch.Frequency);
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}

public static partial class DisplayServer
{
    public static string GetName() => Host.Current?.Headless != false ? "headless" : "X11";
}

public static partial class ProjectSettings
{
    public static string GlobalizePath(string path) => Host.Current?.ProjectSettingsPath(path) ?? path;
    public static string LocalizePath(string path) =>
        Host.Current is { } h && path.StartsWith(h.ProjectDir + "/") ? "res://" + path[(h.ProjectDir.Length + 1)..] : path;
    public static bool HasSetting(string name) => Host.Current?.Settings.ContainsKey(name) == true;
    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        Host.Current?.Settings.TryGetValue(name, out var v) == true ? Variant.Wrap(v) : defaultValue;
}

/// Action state from ActionPress/ActionRelease and parsed action events; "just" means in the first
/// process (or physics) frame since the change.
public static partial class Input
{
    public enum MouseModeEnum : long { Visible, Hidden, Captured, Confined, ConfinedHidden, Max }

    internal sealed class ActionState
    {
        public bool Pressed;
        public float Strength;
        public ulong ProcessFrame, PhysicsFrame;
    }

    public static MouseModeEnum MouseMode { get; set; }

    static ActionState State(StringName action) =>
        Host.Current?.Actions.GetValueOrDefault(action) ?? new ActionState();

    static bool Now(ActionState s) => Host.Current is { } h &&
        (h.InPhysicsFrame ? s.PhysicsFrame == h.PhysicsFrames : s.ProcessFrame == h.ProcessFrames);

    public static bool IsActionPressed(StringName action, bool exactMatch = false) => State(action).Pressed;
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => State(action) is { Pressed: true } s && Now(s);
    public static bool IsActionJustReleased(StringName action, bool exactMatch = false) => State(action) is { Pressed: false } s && Now(s);
    public static float GetActionStrength(StringName action, bool exactMatch = false) => State(action).Strength;
    public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
        GetActionStrength(positiveAction) - GetActionStrength(negativeAction);

    /// <summary>
    /// The deadzone argument is ignored in this stub. Godot applies it, by default the average of
    /// the four actions' deadzones, so small inputs that read as zero there give a small vector
    /// here.
    /// </summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
    {
        float x = GetAxis(negativeX, positiveX), y = GetAxis(negativeY, positiveY), length = MathF.Sqrt(x * x + y * y);
        return length > 1 ? new Vector2(x / length, y / length) : new Vector2(x, y);
    }

    public static void ActionPress(StringName action, float strength = 1) => Change(action, true, strength);
    public static void ActionRelease(StringName action) => Change(action, false, 0);

    static void Change(string action, bool pressed, float strength)
    {
        if (Host.Current is not { } h) return;
        if (!h.Actions.TryGetValue(action, out var s)) h.Actions[action] = s = new ActionState();
        if (s.Pressed != pressed)
        {
            s.ProcessFrame = h.ProcessFrames + (h.InProcessFrame ? 0UL : 1);
            s.PhysicsFrame = h.PhysicsFrames + (h.InPhysicsFrame ? 0UL : 1);
        }
        s.Pressed = pressed;
        s.Strength = strength;
    }

    /// An action event changes the action's state; every event reaches _Input and _UnhandledInput at the
    /// start of the next frame.
    public static void ParseInputEvent(InputEvent @event)
    {
        if (@event is InputEventAction a) Change(a.Action, a.Pressed, a.Pressed ? a.Strength : 0);
        Host.Current?.Queue(@event);
    }
}

public static partial class InputMap
{
    public static bool HasAction(StringName action) => Host.Current?.InputMap.ContainsKey(action) == true;
    public static Array<StringName> GetActions() => new(Host.Current?.InputMap.Keys.Select(k => new StringName(k)) ?? []);
    public static void AddAction(StringName action, float deadzone = 0.2f) => Host.Current?.InputMap.TryAdd(action, new());
    public static void ActionAddEvent(StringName action, InputEvent @event) => Host.Current?.InputMap[action].Add(@event);
}

public partial class InputEvent : Resource
{
    public int Device { get; set; }
    public virtual bool IsPressed() => false;
    public bool IsEcho() => false;
    /// <summary>
    /// Only InputEventAction events match an action by name here. Godot also matches key, mouse and
    /// joypad events against the events the InputMap lists for that action.
    /// </summary>
    public bool IsAction(StringName action, bool exactMatch = false) => this is InputEventAction a && a.Action == action;
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => IsAction(action) && IsPressed();
    public bool IsActionReleased(StringName action, bool exactMatch = false) => IsAction(action) && !IsPressed();
}

public partial class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1;
    public override bool IsPressed() => Pressed;
}

public partial class InputEventFromWindow : InputEvent { public long WindowId { get; set; } }
public partial class InputEventWithModifiers : InputEventFromWindow { }
public partial class InputEventMouse : InputEventWithModifiers { public Vector2 Position { get; set; } }

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
    public Vector2 Velocity { get; set; }
}
