// Stand-in for GodotSharp 4.4.1 (not the engine): Node with Godot's tree callback order, Viewport and Window.
using System.Collections.Concurrent;
using System.Reflection;
using Godot.Collections;
using Godot.StandIn;

namespace Godot;

public partial class Node : GodotObject
{
    public const long NotificationEnterTree = 10, NotificationExitTree = 11, NotificationReady = 13,
        NotificationParented = 18, NotificationApplicationFocusOut = 2017;

    public enum ProcessModeEnum : long { Inherit, Pausable, WhenPaused, Always, Disabled }
    public enum InternalMode : long { Disabled, Front, Back }
    public enum PhysicsInterpolationModeEnum : long { Inherit, On, Off }

    static readonly ConcurrentDictionary<(Type, string), bool> Overridden = new();
    static long _names;
    internal Node _parent;
    internal readonly List<Node> _children = new();
    internal SceneTree _tree;
    bool _readyFirst = true, _readyNotified;
    internal bool _process, _physics, _input, _unhandled;
    HashSet<string> _groups;
    StringName _name = "";

    public Node() { }

    public StringName Name { get => _name; set => _name = value ?? ""; }
    public void SetName(string name) => Name = name;
    public StringName GetName() => _name;
    public Node Owner { get; set; }
    public Node GetOwner() => Owner;
    public ProcessModeEnum ProcessMode { get; set; }
    public PhysicsInterpolationModeEnum PhysicsInterpolationMode { get; set; }

    public event Action Ready, TreeEntered, TreeExiting, TreeExited;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "ready", TreeEntered = "tree_entered", TreeExiting = "tree_exiting",
            TreeExited = "tree_exited";
    }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || node._parent != null || node == this || node._freed)
        {
            GD.PushError($"Can't add child '{node?.Name}' to '{Name}': it is null, freed or already has a parent.");
            return;
        }
        if (node._name.IsEmpty || _children.Any(c => c._name == node._name))
        {
            var baseName = node._name.IsEmpty ? GodotClass(node.GetType()) : (string)node._name;
            node._name = forceReadableName ? baseName : $"@{baseName}@{Interlocked.Increment(ref _names)}";
            for (int n = 2; _children.Any(c => c._name == node._name); n++) node._name = baseName + n;
        }
        node._parent = this;
        _children.Add(node);
        Guard(() => node._Notification((int)NotificationParented));
        if (_tree == null) return;
        node.Enter(_tree);
        if (_readyNotified && node._tree != null) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node?._parent != this) { GD.PushError($"Can't remove child '{node?.Name}': not a child of '{Name}'."); return; }
        bool inTree = node._tree != null;
        if (inTree) node.Exit();
        _children.Remove(node);
        node._parent = null;
        if (inTree) node.AfterExit();
    }

    internal void Enter(SceneTree tree)
    {
        _tree = tree;
        Guard(() => _Notification((int)NotificationEnterTree));
        Guard(_EnterTree);
        EmitSignal(SignalName.TreeEntered);
        for (int i = 0; i < _children.Count; i++)
            if (_children[i]._tree == null) _children[i].Enter(tree);
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in _children.ToArray())
            if (child._parent == this && child._tree != null) child.PropagateReady();
        if (!_readyFirst || _tree == null) return;
        _readyFirst = false;
        _process |= Overrides(nameof(_Process));
        _physics |= Overrides(nameof(_PhysicsProcess));
        _input |= Overrides(nameof(_Input));
        _unhandled |= Overrides(nameof(_UnhandledInput));
        Guard(() => _Notification((int)NotificationReady));
        Guard(_Ready);
        EmitSignal(SignalName.Ready);
    }

    internal void Exit()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i]._tree != null) _children[i].Exit();
        Guard(_ExitTree);
        EmitSignal(SignalName.TreeExiting);
        Guard(() => _Notification((int)NotificationExitTree));
        _tree = null;
        _readyNotified = false;
    }

    internal void AfterExit()
    {
        foreach (var child in _children.ToArray()) child.AfterExit();
        if (Owner != null && !Owner.IsAncestorOf(this)) Owner = null;
        EmitSignal(SignalName.TreeExited);
    }

    bool Overrides(string method) => Overridden.GetOrAdd((GetType(), method), k =>
        k.Item1.GetMethod(k.Item2, BindingFlags.Public | BindingFlags.Instance)?.DeclaringType != typeof(Node));

    internal static string GodotClass(Type t)
    {
        while (t.Assembly != typeof(Node).Assembly) t = t.BaseType;
        return t.Name;
    }

    /// Godot logs an exception thrown by a script callback and goes on.
    internal static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }

    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    /// <summary>
    /// An index out of range throws here. Godot instead pushes an error and returns null.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx);
    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent;
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    /// <summary>
    /// A node that is not a child is ignored silently here, where Godot pushes an error.
    /// </summary>
    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode?._parent != this) return;
        _children.Remove(childNode);
        _children.Insert(Math.Clamp(toIndex < 0 ? _children.Count + 1 + toIndex : toIndex, 0, _children.Count), childNode);
    }

    public bool IsInsideTree() => _tree != null;
    public SceneTree GetTree() => _tree;
    public bool IsNodeReady() => !_readyFirst && _readyNotified;

    public bool IsAncestorOf(Node node)
    {
        for (var n = node?._parent; n != null; n = n._parent) if (n == this) return true;
        return false;
    }

    /// <summary>
    /// This path is built from the parent chain even for a node outside the tree. Godot pushes an
    /// error in that case instead.
    /// </summary>
    public NodePath GetPath()
    {
        var names = new List<string>();
        for (var n = this; n != null; n = n._parent) names.Insert(0, n._name);
        return "/" + string.Join('/', names);
    }

    public Viewport GetViewport()
    {
        if (_tree == null) return null;
        for (var n = this; n != null; n = n._parent) if (n is Viewport v) return v;
        return null;
    }

    /// <summary>
    /// A "%Name" segment only strips the percent sign and looks among the direct children here.
    /// Godot finds the node marked as a unique name anywhere under the same owner.
    /// </summary>
    public Node GetNodeOrNull(NodePath path)
    {
        if (path == null || path.IsEmpty) return null;
        var names = path.Names;
        Node n = this;
        int i = 0;
        if (path.IsAbsolute())
        {
            while (n._parent != null) n = n._parent;
            if (names.Length == 0 || names[0] != n._name) return null;
            i = 1;
        }
        for (; i < names.Length && n != null; i++)
            n = names[i] switch
            {
                "." => n,
                ".." => n._parent,
                var name => n._children.FirstOrDefault(c => c._name == name.TrimStart('%')),
            };
        return n;
    }

    public Node GetNode(NodePath path)
    {
        var n = GetNodeOrNull(path);
        if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
        return n;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;
    public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;

    public Node FindChild(string pattern, bool recursive = true, bool owned = true) =>
        Find(pattern, "", recursive, owned).FirstOrDefault();

    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true) =>
        new(Find(pattern, type, recursive, owned));

    IEnumerable<Node> Find(string pattern, string type, bool recursive, bool owned)
    {
        foreach (var c in _children.ToArray())
        {
            if ((!owned || c.Owner != null) && Match(c._name, pattern) && (type == "" || IsClass(c.GetType(), type)))
                yield return c;
            if (recursive) foreach (var d in c.Find(pattern, type, true, owned)) yield return d;
        }
    }

    static bool IsClass(Type t, string name)
    {
        for (; t != null; t = t.BaseType) if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return true; // CSGShape3D is CsgShape3D
        return false;
    }

    internal static bool Match(string s, string pattern) =>
        System.Text.RegularExpressions.Regex.IsMatch(s, "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*").Replace("\\?", ".") + "$");

    public void AddToGroup(StringName group, bool persistent = false) => (_groups ??= new()).Add(group);
    public void RemoveFromGroup(StringName group) => _groups?.Remove(group);
    public bool IsInGroup(StringName group) => _groups?.Contains(group) == true;
    public Array<StringName> GetGroups() => new((_groups ?? new()).Select(g => new StringName(g)));

    public void SetProcess(bool enable) => _process = enable;
    public void SetPhysicsProcess(bool enable) => _physics = enable;
    public void SetProcessInput(bool enable) => _input = enable;
    public void SetProcessUnhandledInput(bool enable) => _unhandled = enable;
    public bool IsProcessing() => _process;
    public bool IsPhysicsProcessing() => _physics;
    public double GetProcessDeltaTime() => _tree?.Host.ProcessDelta ?? 0;
    public double GetPhysicsProcessDeltaTime() => 1.0 / Engine.PhysicsTicksPerSecond;
    /// <summary>
    /// This does nothing in the stub. Godot clears the node's interpolated transform history so the
    /// next frame does not blend from the old position.
    /// </summary>
    public void ResetPhysicsInterpolation() { }

    public void QueueFree()
    {
        if (_freed || _queued) return;
        _queued = true;
        (_tree ?? Host.Current?.Tree)?.QueueDelete(this);
    }

    internal override void FreeCore()
    {
        Guard(() => _Notification((int)NotificationPredelete));
        _parent?.RemoveChild(this);
        for (int i = _children.Count - 1; i >= 0; i--)
        {
            var c = _children[i];
            _children.RemoveAt(i);
            c._parent = null;
            c.Free();
        }
        Release();
    }

    public Tween CreateTween() => (_tree ?? Host.Current?.Tree)?.AddTween(new Tween { Bound = this });

    public MultiplayerApi Multiplayer => GetMultiplayer();
    public MultiplayerApi GetMultiplayer() => _tree?.GetMultiplayer();
}

public partial class Viewport : Node
{
    World3D _world3D;
    Vector2 _mouse;
    internal bool _handled;

    public World3D World3D
    {
        get => _world3D ??= new World3D { Root = this };
        set { _world3D = value; if (value != null) value.Root = this; }
    }

    public World3D GetWorld3D() => World3D;
    public Vector2 GetMousePosition() => _mouse;
    public void WarpMouse(Vector2 position) => _mouse = position;
    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;
}

public partial class Window : Viewport
{
    public string Title { get; set; } = "";
}
