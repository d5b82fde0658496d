// Stand-in for GodotSharp 4.4.1 (not the engine): base objects, names, paths, callables and signal awaiting.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Godot.StandIn;

namespace Godot;

public partial class GodotObject
{
    static ulong _nextId;
    static readonly ConcurrentDictionary<ulong, WeakReference<GodotObject>> Live = new();
    static readonly ConcurrentDictionary<(Type, string), FieldInfo> EventFields = new();
    readonly ulong _id = Interlocked.Increment(ref _nextId);
    internal bool _freed;
    Dictionary<string, Variant> _meta;
    List<(string Signal, SignalAwaiter Awaiter)> _awaiters;

    public const long NotificationPredelete = 1;

    public GodotObject() { }

    /// <summary>
    /// Ids come from one counter starting at 1, and an object enters the lookup table only once its
    /// id is asked for. So InstanceFromId gives null for a live object whose id was never read,
    /// unlike Godot, where every object can be found by its id.
    /// </summary>
    public ulong GetInstanceId() { Live.TryAdd(_id, new(this)); return _id; }
    public static GodotObject InstanceFromId(ulong instanceId) =>
        Live.TryGetValue(instanceId, out var w) && w.TryGetTarget(out var o) && !o._freed ? o : null;
    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance._freed;

    public virtual void _Notification(int what) { }
    /// <summary>
    /// The reversed flag is ignored here; in Godot it decides whether base or derived classes get
    /// the notification first.
    /// </summary>
    public void Notification(int what, bool reversed = false) => _Notification(what);

    public void Free() { if (!_freed) FreeCore(); }

    internal virtual void FreeCore()
    {
        _Notification((int)NotificationPredelete);
        Release();
    }

    internal void Release()
    {
        _freed = true;
        Live.TryRemove(_id, out _);
    }

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    public Variant GetMeta(StringName name, Variant @default = default) =>
        _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
    public bool HasMeta(StringName name) => _meta?.ContainsKey(name) == true;

    public void Set(StringName property, Variant value) => Props.Set(this, property, value.Obj);
    public Variant Get(StringName property) => Variant.Wrap(Props.Get(this, property));

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        // With no Host.Current the call is dropped and never runs, while Godot always queues it
        // for idle time; a queued call is also skipped if the object was freed meanwhile.
        Host.Current?.Defer(() => { if (IsInstanceValid(this)) Call(method, args); });
        return default;
    }

    public Variant Call(StringName method, params Variant[] args)
    {
        var m = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(m => (m.Name == method || m.Name == Props.Pascal(method)) && m.GetParameters().Length == args.Length);
        if (m == null) { GD.PushError($"Method not found: {method}"); return default; }
        return Variant.Wrap(m.Invoke(this, m.GetParameters().Select((p, i) => Props.Convert(args[i].Obj, p.ParameterType)).ToArray()));
    }

    /// Raises the C# event named like the signal (snake_case or PascalCase) and resumes ToSignal awaiters.
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        string name = Props.Pascal(signal);
        var field = EventFields.GetOrAdd((GetType(), name), k =>
        {
            for (var t = k.Item1; t != null; t = t.BaseType)
                if (t.GetField(k.Item2, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } f
                    && typeof(Delegate).IsAssignableFrom(f.FieldType)) return f;
            return null;
        });
        if (field?.GetValue(this) is Delegate d)
        {
            var ps = d.Method.GetParameters();
            if (ps.Length == 0 && d is Action a) a();
            else d.DynamicInvoke(ps.Select((p, i) => i < args.Length ? Props.Convert(args[i].Obj, p.ParameterType) : null).ToArray());
        }
        if (_awaiters != null)
            foreach (var w in _awaiters.Where(w => Props.Pascal(w.Signal) == name).ToArray())
            {
                _awaiters.Remove(w);
                w.Awaiter.Complete(args);
            }
        // Ok is returned even when no event or awaiter matched, whereas Godot reports an error and
        // returns Unavailable for a signal the object doesn't have.
        return Error.Ok;
    }

    internal void AddAwaiter(StringName signal, SignalAwaiter a) => (_awaiters ??= new()).Add((signal, a));

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal, this);

    public bool IsQueuedForDeletion() => _queued;
    internal bool _queued;

    public override string ToString() => $"<{GetType().Name}#{_id}>";

    public class SignalName { }
}

public partial class RefCounted : GodotObject { }

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

public partial class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    Action _continuation;
    Variant[] _result;

    public SignalAwaiter(GodotObject source, StringName signal, GodotObject target) => source.AddAwaiter(signal, this);

    public bool IsCompleted { get; private set; }
    public void OnCompleted(Action continuation) { if (IsCompleted) continuation(); else _continuation = continuation; }
    public Variant[] GetResult() => _result;
    public IAwaiter<Variant[]> GetAwaiter() => this;

    internal void Complete(Variant[] args)
    {
        _result = args;
        IsCompleted = true;
        var c = _continuation;
        _continuation = null;
        c?.Invoke();
    }
}

public sealed partial class StringName : IEquatable<StringName>
{
    readonly string _s;
    public StringName() => _s = "";
    public StringName(string name) => _s = name ?? "";
    public bool IsEmpty => _s.Length == 0;
    public static implicit operator StringName(string from) => from == null ? null : new(from);
    public static implicit operator string(StringName from) => from?._s;
    public static bool operator ==(StringName left, StringName right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName left, StringName right) => !(left == right);
    public bool Equals(StringName other) => other is not null && other._s == _s;
    public override bool Equals(object obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _s.GetHashCode();
    public override string ToString() => _s;
}

public sealed partial class NodePath : IEquatable<NodePath>
{
    readonly string _s;
    public NodePath() => _s = "";
    public NodePath(string path) => _s = path ?? "";
    public bool IsEmpty => _s.Length == 0;
    public bool IsAbsolute() => _s.StartsWith('/');
    public int GetNameCount() => Names.Length;
    public string GetName(int idx) => Names[idx];
    internal string[] Names => _s.Split(':')[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
    public static implicit operator NodePath(string from) => from == null ? null : new(from);
    public static implicit operator string(NodePath from) => from?._s;
    public static bool operator ==(NodePath left, NodePath right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(NodePath left, NodePath right) => !(left == right);
    public bool Equals(NodePath other) => other is not null && other._s == _s;
    public override bool Equals(object obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _s.GetHashCode();
    public override string ToString() => _s;
}

public readonly partial struct Callable
{
    public Callable(GodotObject target, StringName method) { Target = target; Method = method; Delegate = null; }
    Callable(Delegate d) { Delegate = d; Target = d.Target as GodotObject; Method = d.Method.Name; }
    public GodotObject Target { get; }
    public StringName Method { get; }
    public Delegate Delegate { get; }

    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    public Variant Call(params Variant[] args)
    {
        if (Delegate is null) return Target.Call(Method, args);
        var ps = Delegate.Method.GetParameters();
        return Variant.Wrap(Delegate.DynamicInvoke(ps.Select((p, i) => Props.Convert(args[i].Obj, p.ParameterType)).ToArray()));
    }

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        Host.Current?.Defer(() => self.Call(args));
    }
}

public enum Error : long
{
    Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory, FileNotFound, FileBadDrive,
    FileBadPath, FileNoPermission, FileAlreadyInUse, FileCantOpen, FileCantWrite, FileCantRead, FileUnrecognized,
    FileCorrupt, FileMissingDependencies, FileEof, CantOpen, CantCreate, QueryFailed, AlreadyInUse, Locked, Timeout,
    CantConnect, CantResolve, ConnectionError, CantAcquireResource, CantFork, InvalidData, InvalidParameter,
    AlreadyExists, DoesNotExist, DatabaseCantRead, DatabaseCantWrite, CompilationFailed, MethodNotFound, LinkFailed,
    ScriptFailed, CyclicLink, InvalidDeclaration, DuplicateSymbol, ParseError, Busy, Skip, Help, Bug, PrinterOnFire,
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed partial class ExportAttribute : Attribute { }
