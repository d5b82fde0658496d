// Stand-in for GodotSharp's Godot.Collections.Array<T> and Dictionary: plain managed lists.
using System.Collections;

namespace Godot.Collections;

public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
    readonly List<T> _items;

    public Array() => _items = new();
    public Array(IEnumerable<T> collection) => _items = new(collection);

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public override string ToString() => "[" + string.Join(", ", _items) + "]";
}

public sealed class Array : IList<Variant>, IReadOnlyList<Variant>
{
    readonly List<Variant> _items = new();

    public Array() { }

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Any(v => Equals(v.Obj, item.Obj));
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.FindIndex(v => Equals(v.Obj, item.Obj));
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) { var i = IndexOf(item); if (i >= 0) _items.RemoveAt(i); return i >= 0; }
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// Keys match by value, as Godot compares variants.
public sealed class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
{
    readonly List<KeyValuePair<Variant, Variant>> _pairs = new();

    public Dictionary() { }

    /// <summary>
    /// Each lookup scans the pairs in insertion order, comparing Obj with object.Equals, so its
    /// cost grows with Count, whereas Godot's dictionary is hashed.
    /// </summary>
    int Find(Variant key)
    {
        for (int i = 0; i < _pairs.Count; i++)
            if (Equals(_pairs[i].Key.Obj, key.Obj)) return i;
        return -1;
    }

    public Variant this[Variant key]
    {
        get { var i = Find(key); return i >= 0 ? _pairs[i].Value : throw new KeyNotFoundException($"Key not found: {key}"); }
        set { var i = Find(key); if (i >= 0) _pairs[i] = new(_pairs[i].Key, value); else _pairs.Add(new(key, value)); }
    }

    public int Count => _pairs.Count;
    public bool IsReadOnly => false;
    public ICollection<Variant> Keys => _pairs.Select(p => p.Key).ToList();
    public ICollection<Variant> Values => _pairs.Select(p => p.Value).ToList();
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;

    public void Add(Variant key, Variant value) { if (Find(key) >= 0) throw new ArgumentException("An element with the same key already exists."); _pairs.Add(new(key, value)); }
    public bool ContainsKey(Variant key) => Find(key) >= 0;
    public bool Remove(Variant key) { var i = Find(key); if (i >= 0) _pairs.RemoveAt(i); return i >= 0; }
    public bool TryGetValue(Variant key, out Variant value) { var i = Find(key); value = i >= 0 ? _pairs[i].Value : default; return i >= 0; }
    public void Clear() => _pairs.Clear();
    /// <summary>
    /// Does nothing here. GodotSharp's Dispose frees the native dictionary behind the object.
    /// </summary>
    public void Dispose() { }
    void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) => _pairs.Contains(item);
    void ICollection<KeyValuePair<Variant, Variant>>.CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => _pairs.CopyTo(array, arrayIndex);
    bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => _pairs.Remove(item);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _pairs.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
