// Stand-in for GodotSharp 4.4.1 (not the engine): SceneTree with its frame steps, timers and tweens.
using Godot.Collections;
using Godot.StandIn;

namespace Godot;

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
    internal Host Host;
    readonly List<SceneTreeTimer> _timers = new();
    readonly List<Tween> _tweens = new();
    readonly List<Node> _deleteQueue = new();
    MultiplayerApi _multiplayer;
    internal bool QuitRequested;
    internal int ExitCode;

    public SceneTree() { }

    public Window Root { get; } = new() { Name = "root" };
    public Window GetRoot() => Root;
    public Node CurrentScene { get; set; }

    public event Action ProcessFrame, PhysicsFrame;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame", PhysicsFrame = "physics_frame";
    }

    /// <summary>
    /// forPath here and rootPath in SetMultiplayer are ignored: one MultiplayerApi serves the whole
    /// tree, while Godot can give a branch its own.
    /// </summary>
    public MultiplayerApi GetMultiplayer(NodePath forPath = null) => _multiplayer ??= new SceneMultiplayer();
    public void SetMultiplayer(MultiplayerApi multiplayer, NodePath rootPath = null) => _multiplayer = multiplayer;

    /// <summary>
    /// processAlways and ignoreTimeScale are ignored: the timer counts down by each raw delta,
    /// whereas Godot honours pause and Engine.TimeScale unless these flags say otherwise.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec, InPhysics = processInPhysics };
        _timers.Add(t);
        return t;
    }

    public Tween CreateTween() => AddTween(new Tween());
    internal Tween AddTween(Tween t) { _tweens.Add(t); return t; }

    public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }
    public long GetFrame() => (long)(Host?.ProcessFrames ?? 0);
    public Array<Node> GetNodesInGroup(StringName group) => new(All(Root, false).Where(n => n.IsInGroup(group)));

    internal void QueueDelete(Node node) => _deleteQueue.Add(node);

    /// The nodes under from in tree order; with active, only those whose process mode lets them run.
    internal static List<Node> All(Node from, bool active)
    {
        var list = new List<Node>();
        void Walk(Node n, bool disabled)
        {
            // Only Disabled, or Inherit under a disabled parent, stops a node; pause plays no part
            // here as it does in Godot.
            disabled = n.ProcessMode == Node.ProcessModeEnum.Disabled || n.ProcessMode == Node.ProcessModeEnum.Inherit && disabled;
            if (!(active && disabled)) list.Add(n);
            foreach (var c in n._children) Walk(c, disabled);
        }
        Walk(from, false);
        return list;
    }

    internal void Start()
    {
        Root.Enter(this);
        Root.PropagateReady();
    }

    internal void Physics(double delta)
    {
        Node.Guard(() => EmitSignal(SignalName.PhysicsFrame));
        foreach (var n in All(Root, true))
            if (n._physics && n._tree == this) Node.Guard(() => n._PhysicsProcess(delta));
        Timers(delta, true);
        Host.FlushDeferred();
        FlushDelete();
    }

    internal void Process(double delta)
    {
        Node.Guard(() => _multiplayer?.Poll());
        Node.Guard(() => EmitSignal(SignalName.ProcessFrame));
        Host.FlushDeferred();
        foreach (var n in All(Root, true))
            if (n._process && n._tree == this) Node.Guard(() => n._Process(delta));
        Host.FlushDeferred();
        Timers(delta, false);
        foreach (var t in _tweens.ToArray())
            if (!t.Step(delta)) _tweens.Remove(t);
        Host.FlushDeferred();
        FlushDelete();
    }

    internal void Input(InputEvent e)
    {
        var nodes = All(Root, true);
        nodes.Reverse();
        Root._handled = false;
        foreach (var n in nodes)
            if (n._input && n._tree == this && !Root._handled) Node.Guard(() => n._Input(e));
        foreach (var n in nodes)
            if (n._unhandled && n._tree == this && !Root._handled) Node.Guard(() => n._UnhandledInput(e));
    }

    void Timers(double delta, bool physics)
    {
        foreach (var t in _timers.ToArray())
        {
            if (t.InPhysics != physics) continue;
            t.TimeLeft -= delta;
            if (t.TimeLeft > 0) continue;
            _timers.Remove(t);
            Node.Guard(() => t.EmitSignal(SceneTreeTimer.SignalName.Timeout));
        }
    }

    internal void FlushDelete()
    {
        while (_deleteQueue.Count > 0)
        {
            var batch = _deleteQueue.ToArray();
            _deleteQueue.Clear();
            foreach (var n in batch) Node.Guard(n.Free);
        }
    }

    /// As Godot does when the main loop ends: the whole tree exits, then is freed.
    internal void Finish()
    {
        FlushDelete();
        Root.Exit();
        Root.AfterExit();
        Node.Guard(Root.Free);
        _timers.Clear();
        _tweens.Clear();
    }
}

public partial class SceneTreeTimer : RefCounted
{
    internal bool InPhysics;
    public double TimeLeft { get; set; }
    public double GetTimeLeft() => TimeLeft;
    public void SetTimeLeft(double time) => TimeLeft = time;
    public event Action Timeout;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }
}

/// Steps run one after another; the tweeners of one step run side by side. Property tweeners set their final
/// value when their time is up (nothing is drawn, so nothing in between is shown).
public partial class Tween : RefCounted
{
    public enum TransitionType : long { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
    public enum EaseType : long { In, Out, InOut, OutIn }

    internal Node Bound;
    readonly List<List<Tweener>> _steps = new();
    bool _parallel, _nextParallel, _killed;
    double _t;
    int _at;

    public event Action Finished;

    T Add<T>(T tweener) where T : Tweener
    {
        if (_steps.Count == 0 || !_nextParallel) _steps.Add(new());
        _steps[^1].Add(tweener);
        _nextParallel = _parallel;
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Add(new PropertyTweener { Target = @object, Property = property, Final = finalVal, Duration = duration });
    public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener { Callback = callback });
    public IntervalTweener TweenInterval(double time) => Add(new IntervalTweener { Duration = time });
    public Tween SetParallel(bool parallel = true) { _parallel = _nextParallel = parallel; return this; }
    public Tween Parallel() { _nextParallel = true; return this; }
    public Tween Chain() { _nextParallel = false; return this; }
    /// <summary>
    /// Transition and ease are ignored on tweens and property tweeners alike, whereas Godot shapes
    /// the values in between with them.
    /// </summary>
    public Tween SetTrans(TransitionType trans) => this;
    public Tween SetEase(EaseType ease) => this;
    public void Kill() => _killed = true;
    public bool IsRunning() => !_killed && _at < _steps.Count;
    public bool IsValid() => !_killed;

    internal bool Step(double delta)
    {
        if (_killed || _steps.Count == 0 || Bound != null && !IsInstanceValid(Bound)) return false;
        _t += delta;
        for (; _at < _steps.Count; _at++)
        {
            double length = 0;
            foreach (var tw in _steps[_at])
            {
                if (!tw.Done && _t >= tw.Delay + tw.Duration)
                {
                    tw.Done = true;
                    Node.Guard(tw.Finish);
                    Node.Guard(() => tw.EmitSignal(Tweener.SignalName.Finished));
                }
                if (_killed) return false;
                length = Math.Max(length, tw.Delay + tw.Duration);
            }
            if (_t < length) return true;
            _t -= length;
        }
        Node.Guard(() => EmitSignal("finished"));
        return false;
    }
}

public abstract partial class Tweener : RefCounted
{
    internal double Delay, Duration;
    internal bool Done;
    internal abstract void Finish();
    public event Action Finished;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Finished = "finished";
    }
}

public partial class PropertyTweener : Tweener
{
    internal GodotObject Target;
    internal string Property;
    internal Variant Final;

    public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;
    public PropertyTweener SetEase(Tween.EaseType ease) => this;

    internal override void Finish()
    {
        if (!GodotObject.IsInstanceValid(Target)) return;
        var parts = Property.Split(':');
        if (parts.Length == 1) { Props.Set(Target, parts[0], Final.Obj); return; }
        var whole = Props.Get(Target, parts[0]);
        // Only one subname is handled, by setting the value's field named as that subname
        // upper-cased ("modulate:a" sets field A), whereas Godot resolves any indexed path,
        // properties included.
        var field = whole?.GetType().GetField(parts[1].ToUpperInvariant());
        if (field == null) return;
        field.SetValue(whole, Props.Convert(Final.Obj, field.FieldType));
        Props.Set(Target, parts[0], whole);
    }
}

public partial class CallbackTweener : Tweener
{
    internal Callable Callback;
    public CallbackTweener SetDelay(double delay) { Delay = delay; return this; }
    internal override void Finish() => Callback.Call();
}

public partial class IntervalTweener : Tweener
{
    internal override void Finish() { }
}
