// Stand-in only (no Godot counterpart): the engine's main loop over one SceneTree, for the runner and for tests.
//   var host = new Host(projectDir, userArgs, userDataDir);   // reads project.godot, loads the main scene
//   host.Step(seconds) / host.StepFrames(n)                   // frames without sleeping
//   host.RunUntil(() => cond, timeoutSeconds, otherHosts...)  // frames paced to real time
//   host.Do(() => button.EmitSignal(BaseButton.SignalName.Pressed))  // code run as this host's loop code
//   host.Tree, host.Root, host.HasQuit, host.ExitCode, host.Errors
// Several hosts may live in one process: OS, Input, ProjectSettings, Engine and user:// read Host.Current,
// the host stepping on this thread (else the last one created).
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Godot.StandIn;

public sealed class Host
{
    [ThreadStatic] static Host _current;
    static Host _last;
    public static Host Current => _current ?? _last;

    readonly LoopContext _context = new();
    readonly List<Action> _deferred = new();
    readonly ConcurrentQueue<InputEvent> _events = new();
    internal readonly Dictionary<string, object> Settings;
    internal readonly Dictionary<string, Input.ActionState> Actions = new();
    internal readonly Dictionary<string, List<InputEvent>> InputMap = new();
    StreamWriter _log;
    double _accumulated, _fpsTime;
    int _fpsFrames;

    public string ProjectDir { get; }
    public string UserDataDir { get; }
    public string[] EngineArgs { get; }
    public string[] UserArgs { get; }
    public bool Headless { get; }
    public bool Editor { get; }
    /// What OS.GetExecutablePath returns: by default the runner's apphost beside this library, if there.
    public string ExecutablePath { get; set; }
    public SceneTree Tree { get; }
    public Window Root => Tree.Root;
    public bool HasQuit { get; private set; }
    public int ExitCode => Tree.ExitCode;
    /// Every GD.PushError of this host.
    public List<string> Errors { get; } = new();

    public ulong ProcessFrames { get; private set; }
    public ulong PhysicsFrames { get; private set; }
    public int PhysicsTicksPerSecond { get; set; }
    internal bool InPhysicsFrame, InProcessFrame;
    internal double ProcessDelta, Fraction, Fps;

    /// projectDir holds project.godot; userDataDir replaces user:// (else Godot's Linux folder under
    /// $XDG_DATA_HOME or ~/.local/share); mainScene replaces run/main_scene ("" loads none).
    public Host(string projectDir, string[] userArgs = null, string userDataDir = null, bool headless = true,
        bool editor = true, string logFile = null, string mainScene = null, string[] engineArgs = null)
    {
        ProjectDir = Path.GetFullPath(projectDir).TrimEnd('/');
        UserArgs = userArgs ?? [];
        EngineArgs = engineArgs ?? [];
        Headless = headless;
        Editor = editor;
        var file = Path.Combine(ProjectDir, "project.godot");
        Settings = File.Exists(file) ? TextResource.ReadSettings(File.ReadAllText(file)) : new();
        PhysicsTicksPerSecond = Convert.ToInt32(Settings.GetValueOrDefault("physics/common/physics_ticks_per_second", 60L));
        foreach (var (key, value) in Settings)
            if (key.StartsWith("input/") && value is IDictionary<object, object> action)
                InputMap[key[6..]] = (action.TryGetValue("events", out var ev) ? ev as IEnumerable<object> : null)?
                    .OfType<InputEvent>().ToList() ?? new();
        UserDataDir = userDataDir ?? DefaultUserDir((Settings.GetValueOrDefault("application/config/name") as string) ?? "");
        Directory.CreateDirectory(UserDataDir);
        var runner = Path.Combine(AppContext.BaseDirectory, "GodotRunner");
        ExecutablePath = File.Exists(runner) ? runner : Environment.ProcessPath;
        if (logFile != null)
        {
            logFile = ProjectSettingsPath(logFile);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile))!);
            _log = new StreamWriter(logFile, false) { AutoFlush = true };
        }
        _last = this;
        Tree = new SceneTree { Host = this };
        using var _ = Enter();
        Tree.Start();
        mainScene ??= Settings.GetValueOrDefault("application/run/main_scene") as string ?? "";
        if (mainScene == "") return;
        var scene = ResourceLoader.Load<PackedScene>(mainScene)?.Instantiate();
        if (scene == null) { GD.PushError($"Cannot load the main scene {mainScene}"); Tree.Quit(1); return; }
        Root.AddChild(scene);
        Tree.CurrentScene = scene;
    }

    /// `[--headless] [--path DIR] [--log-file F] [-- user args]`, as the runner takes it.
    public static Host FromCommandLine(string[] args)
    {
        int sep = Array.IndexOf(args, "--");
        var engine = sep < 0 ? args : args[..sep];
        string path = null, log = null;
        for (int i = 0; i < engine.Length; i++)
        {
            if (engine[i] == "--path" && i + 1 < engine.Length) path = engine[++i];
            else if (engine[i] == "--log-file" && i + 1 < engine.Length) log = engine[++i];
        }
        return new Host(path ?? Directory.GetCurrentDirectory(), sep < 0 ? [] : args[(sep + 1)..], null,
            engine.Contains("--headless"), path != null, log, null, engine);
    }

    static string DefaultUserDir(string appName)
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data) || !Path.IsPathRooted(data))
            data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        foreach (var c in ":*?\"<>|/\\") appName = appName.Replace(c, '_');
        appName = appName.Trim();
        return Path.Combine(data, "godot", "app_userdata", appName == "" ? "[unnamed project]" : appName);
    }

    internal string ProjectSettingsPath(string path) =>
        path.StartsWith("res://") ? ProjectDir + path[5..] : path.StartsWith("user://") ? UserDataDir + path[6..] : path;

    IDisposable Enter()
    {
        var (host, context) = (_current, SynchronizationContext.Current);
        _current = this;
        SynchronizationContext.SetSynchronizationContext(_context);
        return new Restore(() => { _current = host; SynchronizationContext.SetSynchronizationContext(context); });
    }

    sealed class Restore(Action a) : IDisposable { public void Dispose() => a(); }

    /// One frame of the given length: the input events, the physics ticks that fit, then one process frame.
    public void Step(double seconds)
    {
        if (HasQuit) return;
        using var _ = Enter();
        while (_events.TryDequeue(out var e)) Tree.Input(e);
        double tick = 1.0 / PhysicsTicksPerSecond;
        _accumulated += seconds;
        while (_accumulated >= tick - 1e-9 && !Tree.QuitRequested)
        {
            _accumulated = Math.Max(0, _accumulated - tick);
            PhysicsFrames++;
            InPhysicsFrame = true;
            try { Tree.Physics(tick); }
            finally { InPhysicsFrame = false; }
        }
        Fraction = _accumulated / tick;
        ProcessFrames++;
        ProcessDelta = seconds;
        InProcessFrame = true;
        try { Tree.Process(seconds); }
        finally { InProcessFrame = false; }
        _context.Run();
        _fpsFrames++;
        if ((_fpsTime += seconds) >= 1) { Fps = _fpsFrames; _fpsFrames = 0; _fpsTime %= 1; }
        if (!Tree.QuitRequested) return;
        Tree.Finish();
        HasQuit = true;
        lock (Errors) { _log?.Dispose(); _log = null; }
    }

    /// Runs code as the loop does (this host current, its synchronization context), e.g. a test's
    /// button.EmitSignal(BaseButton.SignalName.Pressed) or Input.ActionPress, so its awaits resume on this loop.
    public void Do(Action action)
    {
        using var _ = Enter();
        action();
    }

    /// n frames of one physics tick each.
    public void StepFrames(int n)
    {
        for (int i = 0; i < n && !HasQuit; i++) Step(1.0 / PhysicsTicksPerSecond);
    }

    /// Steps this host and the others in real time (up to 60 frames a second) until done() or the
    /// timeout (real seconds) or this host quits; returns done().
    public bool RunUntil(Func<bool> done, double timeoutSeconds, params Host[] others)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!done() && !HasQuit && clock.Elapsed.TotalSeconds < timeoutSeconds)
        {
            double now = clock.Elapsed.TotalSeconds;
            double delta = Math.Min(now - last, 8.0 / PhysicsTicksPerSecond);
            last = now;
            Step(delta);
            foreach (var h in others) h.Step(delta);
            double wait = 1.0 / 60 - (clock.Elapsed.TotalSeconds - now);
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        return done();
    }

    /// The runner's loop: real time until Quit; returns the exit code.
    public int Run()
    {
        RunUntil(() => HasQuit, double.PositiveInfinity);
        return ExitCode;
    }

    internal void Defer(Action a) { lock (_deferred) _deferred.Add(a); }

    internal void FlushDeferred()
    {
        while (true)
        {
            Action[] batch;
            lock (_deferred) { batch = _deferred.ToArray(); _deferred.Clear(); }
            if (batch.Length == 0) return;
            foreach (var a in batch) Node.Guard(a);
        }
    }

    internal void Queue(InputEvent e) => _events.Enqueue(e);

    internal void Log(string text, bool error)
    {
        (error ? Console.Error : Console.Out).WriteLine(text);
        lock (Errors) _log?.WriteLine(text);
    }

    /// Async continuations posted here run on the loop, once per frame after the process step.
    sealed class LoopContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        public override SynchronizationContext CreateCopy() => this;
        public void Run()
        {
            while (_queue.TryDequeue(out var w)) Node.Guard(() => w.Item1(w.Item2));
        }
    }
}
