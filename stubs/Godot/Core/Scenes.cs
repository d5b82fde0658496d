// Stand-in for GodotSharp 4.4.1 (not the engine): Godot's text formats (.tscn, .tres, project.godot, ConfigFile),
// PackedScene, ResourceLoader and ConfigFile.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Godot.StandIn;

namespace Godot;

/// Sections of `key = value` in Godot's variant syntax. Values: long, double, bool, null, string, StringName,
/// NodePath, math structs, List&lt;object&gt;, Dictionary&lt;object, object&gt;, packed arrays as CLR arrays,
/// objects made by Object(Type, ...), and Ref for SubResource/ExtResource.
static class TextResource
{
    internal sealed record Ref(string Kind, string Id);
    internal sealed record ScriptRef(string Path);

    internal sealed class Section
    {
        public string Tag = "";
        public readonly Dictionary<string, object> Attrs = new();
        public readonly List<(string Key, object Value)> Entries = new();
    }

    internal static List<Section> Parse(string text) => new Reader(text).Sections();

    /// The stand-in's class for a Godot class name (C# spells CSGBox3D as CsgBox3D, AudioStreamWAV as AudioStreamWav).
    internal static Type GodotType(string name) => name == null ? null : typeof(GodotObject).Assembly.GetType("Godot." + name, false, true);

    internal static Dictionary<string, object> ReadSettings(string text)
    {
        var all = new Dictionary<string, object>();
        foreach (var s in Parse(text))
            foreach (var (k, v) in s.Entries) all[s.Tag == "" ? k : s.Tag + "/" + k] = v;
        return all;
    }

    sealed class Reader(string s)
    {
        int p;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        char Peek() { Ws(); return p < s.Length ? s[p] : '\0'; }

        void Ws()
        {
            while (p < s.Length)
                if (char.IsWhiteSpace(s[p])) p++;
                else if (s[p] is ';' or '#') while (p < s.Length && s[p] != '\n') p++;
                else break;
        }

        void Expect(char c)
        {
            if (Peek() != c) throw new FormatException($"Expected '{c}' at {p}");
            p++;
        }

        string Until(Func<char, bool> stop)
        {
            int start = p;
            while (p < s.Length && !stop(s[p])) p++;
            return s[start..p];
        }

        public List<Section> Sections()
        {
            var cur = new Section();
            var list = new List<Section> { cur };
            while (Peek() != '\0')
            {
                if (s[p] == '[')
                {
                    p++;
                    list.Add(cur = new Section { Tag = Until(c => char.IsWhiteSpace(c) || c == ']') });
                    while (Peek() != ']') { var k = Key(); Expect('='); cur.Attrs[k] = Value(); }
                    p++;
                }
                else { var k = Key(); Expect('='); cur.Entries.Add((k, Value())); }
            }
            return list;
        }

        string Key() => Peek() == '"' ? Str() : Until(c => char.IsWhiteSpace(c) || c == '=');

        string Str()
        {
            Expect('"');
            var b = new StringBuilder();
            for (; s[p] != '"'; p++)
            {
                if (s[p] != '\\') { b.Append(s[p]); continue; }
                char e = s[++p];
                if (e == 'u') { b.Append((char)Convert.ToInt32(s.Substring(p + 1, 4), 16)); p += 4; }
                else b.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', 'b' => '\b', 'f' => '\f', _ => e });
            }
            p++;
            return b.ToString();
        }

        List<object> List(char close)
        {
            var l = new List<object>();
            while (Peek() != close)
            {
                l.Add(Value());
                if (Peek() == ',') p++;
            }
            p++;
            return l;
        }

        object Value()
        {
            char c = Peek();
            switch (c)
            {
                case '"': return Str();
                case '&': p++; return new StringName(Str());
                case '^': p++; return new NodePath(Str());
                case '[': p++; return List(']');
                case '{':
                    p++;
                    var d = new Dictionary<object, object>();
                    while (Peek() != '}')
                    {
                        var k = Value();
                        Expect(':');
                        d[k] = Value();
                        if (Peek() == ',') p++;
                    }
                    p++;
                    return d;
            }
            if (char.IsDigit(c) || c is '-' or '+' or '.')
            {
                var t = Until(ch => !(char.IsLetterOrDigit(ch) || ch is '-' or '+' or '.' or '_'));
                return t.IndexOfAny(['.', 'e', 'E', 'i', 'n']) >= 0 && !t.StartsWith("0x")
                    ? double.Parse(t.Replace("inf", "Infinity").Replace("nan", "NaN"), Inv)
                    : t.StartsWith("0x") ? Convert.ToInt64(t[2..], 16) : long.Parse(t, Inv);
            }
            var id = Until(ch => !(char.IsLetterOrDigit(ch) || ch == '_'));
            switch (id)
            {
                case "true": return true;
                case "false": return false;
                case "null" or "nil": return null;
                case "inf": return double.PositiveInfinity;
                case "inf_neg": return double.NegativeInfinity;
                case "nan": return double.NaN;
                case "": throw new FormatException($"Unexpected '{c}' at {p}");
            }
            // The bracketed element type of a typed Array or Dictionary is skipped, so those come
            // back untyped, while Godot keeps the type.
            if (Peek() == '[') for (int depth = 0; ; p++) { if (s[p] == '[') depth++; if (s[p] == ']' && --depth == 0) { p++; break; } }
            Expect('(');
            if (id != "Object") return Construct(id, List(')'));
            var type = Until(ch => ch == ',' || ch == ')' || char.IsWhiteSpace(ch));
            var props = new List<(string, object)>();
            while (Peek() != ')')
            {
                if (s[p] == ',') { p++; continue; }
                var k = Str();
                Expect(':');
                props.Add((k, Value()));
            }
            p++;
            if (GodotType(type) is not { IsAbstract: false } t2) return null;
            var made = Activator.CreateInstance(t2);
            foreach (var (k, v) in props) try { Props.Set(made, k, v); } catch (Exception) { }
            return made;
        }

        static object Construct(string id, List<object> a)
        {
            float F(int i) => Convert.ToSingle(a[i], Inv);
            T[] Packed<T>(int n, Func<int, T> make) => Enumerable.Range(0, a.Count / n).Select(i => make(i * n)).ToArray();
            // Constructors not listed, such as Vector2i, Vector4, Quaternion, Rect2, Transform2D
            // or Projection, have their arguments parsed but give null, although Godot builds all
            // of them.
            return id switch
            {
                "Vector2" => new Vector2(F(0), F(1)),
                "Vector3" => new Vector3(F(0), F(1), F(2)),
                "Color" => new Color(F(0), F(1), F(2), a.Count > 3 ? F(3) : 1),
                "Basis" => new Basis(F(0), F(1), F(2), F(3), F(4), F(5), F(6), F(7), F(8)),
                "Transform3D" => new Transform3D(F(0), F(1), F(2), F(3), F(4), F(5), F(6), F(7), F(8), F(9), F(10), F(11)),
                "AABB" => new Aabb(new Vector3(F(0), F(1), F(2)), new Vector3(F(3), F(4), F(5))),
                "Plane" => new Plane(new Vector3(F(0), F(1), F(2)), F(3)),
                "NodePath" => new NodePath((string)a[0]),
                "StringName" => new StringName((string)a[0]),
                "SubResource" or "ExtResource" => new Ref(id, a[0].ToString()),
                "PackedStringArray" => a.Select(x => (string)x).ToArray(),
                "PackedFloat32Array" => Packed(1, F),
                "PackedFloat64Array" => Packed(1, i => Convert.ToDouble(a[i], Inv)),
                "PackedInt32Array" => Packed(1, i => Convert.ToInt32(a[i], Inv)),
                "PackedInt64Array" => Packed(1, i => Convert.ToInt64(a[i], Inv)),
                "PackedByteArray" => a is [string b64] ? Convert.FromBase64String(b64) : Packed(1, i => Convert.ToByte(a[i], Inv)),
                "PackedVector2Array" => Packed(2, i => new Vector2(F(i), F(i + 1))),
                "PackedVector3Array" => Packed(3, i => new Vector3(F(i), F(i + 1), F(i + 2))),
                "PackedColorArray" => Packed(4, i => new Color(F(i), F(i + 1), F(i + 2), F(i + 3))),
                "Array" or "Dictionary" => a.Count > 0 ? a[0] : null,
                _ => null,
            };
        }
    }

    /// Writes a value in the variant syntax (for ConfigFile.Save).
    internal static string Write(object v) => v switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        string str => "\"" + str.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        StringName n => "&" + Write((string)n),
        NodePath n => "NodePath(" + Write((string)n) + ")",
        float or double => Real(Convert.ToDouble(v)),
        byte or int or long or uint or ulong or short => Convert.ToString(v, CultureInfo.InvariantCulture),
        Vector2 q => $"Vector2({Real(q.X)}, {Real(q.Y)})",
        Vector3 q => $"Vector3({Real(q.X)}, {Real(q.Y)}, {Real(q.Z)})",
        Color q => $"Color({Real(q.R)}, {Real(q.G)}, {Real(q.B)}, {Real(q.A)})",
        string[] arr => "PackedStringArray(" + string.Join(", ", arr.Select(Write)) + ")",
        Variant va => Write(va.Obj),
        IDictionary d => "{\n" + string.Join(",\n", d.Keys.Cast<object>().Select(k => Write(k) + ": " + Write(d[k]))) + "\n}",
        Collections.Dictionary d => "{\n" + string.Join(",\n", d.Select(e => Write(e.Key) + ": " + Write(e.Value))) + "\n}",
        IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Write)) + "]",
        _ => v.ToString(),
    };

    static string Real(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsInfinity(d)) return d > 0 ? "inf" : "inf_neg";
        var t = d.ToString("R", CultureInfo.InvariantCulture);
        return t.Contains('.') || t.Contains('E') ? t : t + ".0";
    }
}

public partial class PackedScene : Resource
{
    public enum GenEditState : long { Disabled, Instance, Main, MainInherited }

    internal List<TextResource.Section> Nodes = new();
    internal Func<object, object> Resolve = v => v;

    public bool CanInstantiate() => Nodes.Count > 0;
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
    public T InstantiateOrNull<T>(GenEditState editState = GenEditState.Disabled) where T : class => Instantiate(editState) as T;

    /// Builds the nodes in file order: each gets its type (or its script's class, or the instanced scene),
    /// name, properties, metadata and groups, then joins its parent with the scene's root as owner.
    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        Node root = null;
        foreach (var sec in Nodes)
        {
            var a = sec.Attrs;
            string name = a.GetValueOrDefault("name") as string, parentPath = a.GetValueOrDefault("parent") as string;
            var parent = parentPath == null ? null : root?.GetNodeOrNull(parentPath);
            if (parentPath != null && parent == null) { GD.PushError($"{ResourcePath}: no parent {parentPath} for {name}"); continue; }
            Node n;
            if (a.TryGetValue("instance", out var inst)) n = (Resolve(inst) as PackedScene)?.Instantiate();
            else if (a.TryGetValue("type", out var type))
            {
                var script = sec.Entries.Where(e => e.Key == "script").Select(e => Resolve(e.Value)).FirstOrDefault() as TextResource.ScriptRef;
                var t = (script != null ? ResourceLoader.ScriptClass(script.Path) : null)
                    ?? TextResource.GodotType(type as string);
                if (t == null) GD.PushWarning($"{ResourcePath}: unknown type {type}, using Node");
                n = (Node)Activator.CreateInstance(t ?? typeof(Node));
            }
            else n = parent?.GetNodeOrNull(name);
            if (n == null) { GD.PushError($"{ResourcePath}: cannot make node {name}"); continue; }
            n.Name = name;
            foreach (var (key, value) in sec.Entries)
            {
                if (key == "script") continue;
                var v = Resolve(value);
                if (key.StartsWith("metadata/")) { n.SetMeta(key[9..], Variant.Wrap(v)); continue; }
                try { Props.Set(n, key, v); }
                catch (Exception e) { GD.PushWarning($"{ResourcePath}: {name}.{key}: {e.InnerException?.Message ?? e.Message}"); }
            }
            if (a.GetValueOrDefault("groups") is IEnumerable<object> groups)
                foreach (var g in groups) n.AddToGroup((string)g);
            if (parentPath == null) root = n;
            else if (n.GetParent() == null) { parent.AddChild(n); n.Owner = root; }
        }
        return root;
    }
}

public static partial class ResourceLoader
{
    public enum CacheMode : long { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    static readonly ConcurrentDictionary<string, Resource> Cache = new();
    static readonly ConcurrentDictionary<string, Type> Scripts = new();

    /// <summary>
    /// typeHint is ignored and only the file itself is checked; Godot also counts resources that
    /// exist through import or remapping.
    /// </summary>
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));
    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Load(path, typeHint, cacheMode) as T;

    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
    {
        var full = ProjectSettings.GlobalizePath(path);
        // Only Reuse reads the cache; Replace and the Deep modes load afresh and overwrite the
        // cached entry, where Godot's Replace updates the resource already in the cache.
        if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(full, out var cached)) return cached;
        if (!File.Exists(full)) { GD.PushError($"Resource file not found: {path}"); return null; }
        try
        {
            // Every file is parsed as Godot's text format, whereas Godot picks a loader by type,
            // reading binary .scn/.res files and imported assets such as images in their own
            // formats.
            var res = Read(path, File.ReadAllText(full));
            if (res != null && cacheMode != CacheMode.Ignore) Cache[full] = res;
            return res;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or IndexOutOfRangeException or ArgumentException)
        {
            GD.PushError($"Failed loading resource {path}: {e.Message}");
            return null;
        }
    }

    static Resource Read(string path, string text)
    {
        var sections = TextResource.Parse(text);
        var ext = new Dictionary<string, object>();
        var sub = new Dictionary<string, Resource>();
        object Resolve(object v) => v switch
        {
            TextResource.Ref { Kind: "ExtResource" } r => ext.GetValueOrDefault(r.Id),
            TextResource.Ref r => sub.GetValueOrDefault(r.Id),
            List<object> l => l.Select(Resolve).ToList(),
            _ => v,
        };
        Resource Make(string type, TextResource.Section sec)
        {
            var t = TextResource.GodotType(type);
            if (t == null || t.IsAbstract || !typeof(Resource).IsAssignableFrom(t)) return null;
            var r = (Resource)Activator.CreateInstance(t);
            foreach (var (k, v) in sec.Entries)
                try { if (k.StartsWith("metadata/")) r.SetMeta(k[9..], Variant.Wrap(Resolve(v))); else Props.Set(r, k, Resolve(v)); }
                catch (Exception e) { GD.PushWarning($"{path}: {type}.{k}: {e.InnerException?.Message ?? e.Message}"); }
            return r;
        }
        var scene = new PackedScene { ResourcePath = path, Resolve = Resolve };
        Resource main = scene;
        foreach (var sec in sections)
        {
            var a = sec.Attrs;
            string type = a.GetValueOrDefault("type") as string, id = a.GetValueOrDefault("id")?.ToString(), p = a.GetValueOrDefault("path") as string;
            // Sections other than these, [connection] and [editable] among them, are passed over,
            // so signal connections saved in a scene are never made, unlike in Godot.
            switch (sec.Tag)
            {
                case "ext_resource":
                    ext[id] = type == "Script" ? new TextResource.ScriptRef(p) : Load(p);
                    break;
                case "sub_resource":
                    sub[id] = Make(type, sec);
                    break;
                case "node":
                    scene.Nodes.Add(sec);
                    break;
                case "gd_resource":
                    main = null;
                    break;
                case "resource":
                    main = Make(sections.First(x => x.Tag == "gd_resource").Attrs.GetValueOrDefault("type") as string, sec);
                    if (main != null) main.ResourcePath = path;
                    break;
            }
        }
        return main;
    }

    /// The C# class named like the script file, from the loaded assemblies (or those beside this one).
    internal static Type ScriptClass(string path) => Scripts.GetOrAdd(Path.GetFileNameWithoutExtension(path), name =>
    {
        Type Find() => AppDomain.CurrentDomain.GetAssemblies().Where(a => a != typeof(Node).Assembly)
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
            .FirstOrDefault(t => t.Name == name && !t.IsAbstract && typeof(GodotObject).IsAssignableFrom(t));
        var found = Find();
        if (found != null) return found;
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet();
        foreach (var dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            if (!loaded.Contains(Path.GetFileNameWithoutExtension(dll)))
                try { System.Reflection.Assembly.LoadFrom(dll); } catch (Exception) { }
        return Find() ?? throw new InvalidOperationException($"No C# class {name} for script {path}");
    });
}

public partial class ConfigFile : RefCounted
{
    readonly Dictionary<string, Dictionary<string, object>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        // A null value erases the key but leaves the section in place even when it becomes empty,
        // whereas Godot also removes the emptied section.
        if (value.Obj == null) { EraseSectionKey(section, key); return; }
        if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = new();
        keys[key] = value.Obj;
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var v)) return Variant.Wrap(v);
        if (@default.Obj == null) GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public bool HasSection(string section) => _sections.ContainsKey(section);
    public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var k) && k.ContainsKey(key);
    public string[] GetSections() => _sections.Keys.ToArray();
    public string[] GetSectionKeys(string section) => _sections.TryGetValue(section, out var k) ? k.Keys.ToArray() : [];
    public void EraseSection(string section) => _sections.Remove(section);
    public void EraseSectionKey(string section, string key) { if (_sections.TryGetValue(section, out var k)) k.Remove(key); }
    public void Clear() => _sections.Clear();

    public Error Load(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        try
        {
            var parsed = TextResource.Parse(File.ReadAllText(full));
            foreach (var sec in parsed)
                foreach (var (k, v) in sec.Entries) SetValue(sec.Tag, k, Variant.Wrap(v));
            return Error.Ok;
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or OverflowException) { return Error.ParseError; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    public Error Save(string path)
    {
        var b = new StringBuilder();
        foreach (var (name, keys) in _sections)
        {
            if (b.Length > 0) b.Append('\n');
            b.Append('[').Append(name).Append("]\n\n");
            foreach (var (k, v) in keys) b.Append(k).Append('=').Append(TextResource.Write(v)).Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), b.ToString()); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }
}
