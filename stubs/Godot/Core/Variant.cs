// Stand-in for GodotSharp 4.4.1 (not the engine): Variant as a boxed managed value, plus the reflection
// helpers the stand-in uses to set properties by Godot's snake_case names and to convert values.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;

namespace Godot;

public partial struct Variant
{
    readonly object _obj;
    Variant(object obj) => _obj = obj is Variant v ? v._obj : obj;
    public object Obj => _obj;

    public static Variant From<T>(in T from) => new(from);
    internal static Variant Wrap(object from) => new(from);
    /// <summary>
    /// Failed conversions throw in this stub: an InvalidCastException from Props.Convert, or a
    /// FormatException when a string does not parse. GodotSharp hands these to the engine's Variant
    /// conversion instead, which, for example, reads the string "abc" as the int 0.
    /// </summary>
    public T As<T>() => (T)Props.Convert(_obj, typeof(T));

    public bool AsBool() => As<bool>();
    public int AsInt32() => As<int>();
    public long AsInt64() => As<long>();
    public float AsSingle() => As<float>();
    public double AsDouble() => As<double>();
    /// <summary>
    /// In this stub a double goes through .NET's invariant formatting, so 1.0 gives "1" and 0.5
    /// gives "0.5". Godot's own string conversion keeps the decimal point on a whole float and
    /// gives "1.0".
    /// </summary>
    public string AsString() => _obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _obj.ToString(),
    };
    public string[] AsStringArray() => As<string[]>();
    public byte[] AsByteArray() => As<byte[]>();
    public Vector2 AsVector2() => As<Vector2>();
    public Vector3 AsVector3() => As<Vector3>();
    public Color AsColor() => As<Color>();
    public StringName AsStringName() => As<StringName>();
    public NodePath AsNodePath() => As<NodePath>();
    public Rid AsRid() => As<Rid>();
    public GodotObject AsGodotObject() => _obj as GodotObject;
    public Collections.Array<T> AsGodotArray<T>() => As<Collections.Array<T>>();
    public Collections.Dictionary AsGodotDictionary() => As<Collections.Dictionary>();
    public override string ToString() => AsString();

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(ulong from) => new((long)from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(NodePath from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector3 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(Rid from) => new(from);
    public static implicit operator Variant(byte[] from) => new(from);
    public static implicit operator Variant(string[] from) => new(from);
    public static implicit operator Variant(Callable from) => new(from);
    public static implicit operator Variant(Collections.Dictionary from) => new(from);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator string[](Variant from) => from.AsStringArray();
    public static explicit operator byte[](Variant from) => from.AsByteArray();
    public static explicit operator Vector2(Variant from) => from.AsVector2();
    public static explicit operator Vector3(Variant from) => from.AsVector3();
    public static explicit operator Color(Variant from) => from.AsColor();
    public static explicit operator StringName(Variant from) => from.AsStringName();
    public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
}

/// Reflection over the stand-in's and the game's properties, by Godot (snake_case) or C# names.
static class Props
{
    static readonly ConcurrentDictionary<string, string> PascalNames = new();
    const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public static string Pascal(string name) => PascalNames.GetOrAdd(name ?? "", n =>
        string.Concat(n.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..])));

    static PropertyInfo Find(object target, string name) =>
        target.GetType().GetProperty(Pascal(name), Inst) ?? target.GetType().GetProperty(name, Inst);

    /// Sets a property; false when the object has no such writable property.
    public static bool Set(object target, string name, object value)
    {
        var p = Find(target, name);
        if (p?.SetMethod == null) return false;
        p.SetValue(target, Convert(value, p.PropertyType));
        return true;
    }

    public static object Get(object target, string name) => Find(target, name)?.GetValue(target);

    public static object Convert(object v, Type t)
    {
        if (v is Variant variant) v = variant.Obj;
        if (t == typeof(Variant)) return Variant.Wrap(v);
        if (t == typeof(object)) return v;
        if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsInstanceOfType(v)) return v;
        if (Nullable.GetUnderlyingType(t) is { } u) return Convert(v, u);
        if (t.IsEnum) return Enum.ToObject(t, System.Convert.ToInt64(v, CultureInfo.InvariantCulture));
        if (t == typeof(string)) return Variant.Wrap(v).AsString();
        if (t == typeof(StringName)) return new StringName(v.ToString());
        if (t == typeof(NodePath)) return new NodePath(v.ToString());
        if (t.IsPrimitive && v is IConvertible) return System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        if (v is IEnumerable items and not string)
        {
            var list = items.Cast<object>().ToList();
            if (t.IsArray)
            {
                var arr = Array.CreateInstance(t.GetElementType()!, list.Count);
                for (int i = 0; i < list.Count; i++) arr.SetValue(Convert(list[i], t.GetElementType()), i);
                return arr;
            }
            if (t.IsGenericType && typeof(IList).IsAssignableFrom(t) || t.GetInterface("ICollection`1") != null && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var elem = t.IsGenericType ? t.GetGenericArguments()[0] : typeof(Variant);
                var made = Activator.CreateInstance(t);
                var add = t.GetMethod("Add", [elem]);
                if (add != null)
                {
                    foreach (var x in list) add.Invoke(made, [Convert(x, elem)]);
                    return made;
                }
            }
        }
        if (t == typeof(Collections.Dictionary) && v is IDictionary dict)
        {
            var d = new Collections.Dictionary();
            foreach (DictionaryEntry e in dict) d[Variant.Wrap(e.Key)] = Variant.Wrap(e.Value);
            return d;
        }
        throw new InvalidCastException($"Cannot convert {v.GetType().Name} to {t.Name}");
    }
}
