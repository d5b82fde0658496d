using System.Numerics;

namespace TombsAndTravellers.Rules.Ai;

/// Buckets positions by XZ cell so a query meets only nearby creatures rather than
/// every other one.
public sealed class SpatialHash
{
    readonly Dictionary<long, List<int>> _cells;
    float _cellSize;

    public SpatialHash(float cellSize)
    {
        _cellSize = cellSize;
        _cells = new Dictionary<long, List<int>>();
    }

    public void Clear()
    {
        // Lists are emptied but kept, so the buckets are reused from frame to frame.
        foreach (var list in _cells.Values) list.Clear();
    }

    public void Add(int index, Vector2 position)
    {
        var key = Key(Cell(position.X), Cell(position.Y));
        if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<int>();
        list.Add(index);
    }

    /// Candidates from the 3×3 block around <paramref name="position"/> — enough while
    /// the radius is the same size as a cell.
    public void Query(Vector2 position, List<int> found)
    {
        // Appends to found without clearing it. Candidates may still lie beyond any radius.
        var cx = Cell(position.X);
        var cz = Cell(position.Y);
        for (var x = cx - 1; x <= cx + 1; x++)
            for (var z = cz - 1; z <= cz + 1; z++)
                if (_cells.TryGetValue(Key(x, z), out var list))
                    found.AddRange(list);
    }

    /// <summary>
    /// Floor rather than a cast, so -0.5 lands in cell -1 and not cell 0.
    /// </summary>
    int Cell(float coordinate) => (int)MathF.Floor(coordinate / _cellSize);
    /// <summary>
    /// x fills the high 32 bits and z the low. The uint cast stops a negative z from sign-extending
    /// over x.
    /// </summary>
    static long Key(int x, int z) => ((long)x << 32) | (uint)z;
}
