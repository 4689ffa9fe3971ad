/*
 * Finds the characters within a 3D radius of a point by binning every character into a uniform X/Z
 * grid of 12-unit cells. Collect refills that shared static grid only when the game time or the
 * character count differs from the cached values. It then scans the cells covering the query box
 * and filters them by squared distance. Clear empties the grid and resets both cached values, so
 * the next Collect rebuilds it. NearbyGrid keeps emptied cell lists on a stack and hands them out
 * again on the next rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad;

/// <summary>
/// Collects characters within a radius. The grid of positions is rebuilt only
/// when the frame time or the character count changes, and only neighbouring
/// cells are queried.
/// </summary>
public static class NearbyCharacters
{
    static readonly NearbyGrid<Character> grid = new(12f);
    /// <summary>
    /// NaN never compares equal to anything, so the first Collect after startup or Clear always
    /// rebuilds.
    /// </summary>
    static float stamp = float.NaN;
    static int count = -1;

    public static void Clear()
    {
        grid.Clear();
        stamp = float.NaN;
        count = -1;
    }

    public static void Collect(Vector3 position, float radius,
        List<Character> result)
    {
        var all = Character.GetAllCharacters();
        // The count check catches characters added or removed at the same timestamp. Positions are
        // not re-binned until Time.time changes.
        if (stamp != Time.time || count != all.Count)
        {
            stamp = Time.time;
            count = all.Count;
            grid.Clear();
            foreach (var other in all)
                if (other)
                {
                    var p = other.transform.position;
                    grid.Add(p.x, p.z, other);
                }
        }

        result.Clear();
        float limit = radius * radius;
        // With radius 5 at x = 13, Cell(8) = 0 and Cell(18) = 1, so columns -1 to 2 are scanned.
        // The extra ring on each side also reaches characters that have moved up to a cell away
        // since the grid was filled.
        int minX = grid.Cell(position.x - radius) - 1;
        int maxX = grid.Cell(position.x + radius) + 1;
        int minZ = grid.Cell(position.z - radius) - 1;
        int maxZ = grid.Cell(position.z + radius) + 1;
        for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                var cell = grid.At(x, z);
                if (cell is null) continue;
                // Binning ignores height, but this test uses the live 3D position. A character in
                // a scanned cell can still be rejected.
                foreach (var other in cell)
                    if (other &&
                        (other.transform.position - position).sqrMagnitude <=
                        limit)
                        result.Add(other);
            }
    }
}

/// <summary>X/Z bins whose lists are reused after clearing.</summary>
public sealed class NearbyGrid<T>
{
    readonly float size;
    readonly Dictionary<long, List<T>> cells = new();
    readonly Stack<List<T>> spare = new();

    public NearbyGrid(float size)
    {
        if (size <= 0f) throw new ArgumentOutOfRangeException(nameof(size));
        this.size = size;
    }

    /// <summary>
    /// Floor keeps negative coordinates in their own cell: -0.5 / 12 gives cell -1, not 0 as
    /// truncation would.
    /// </summary>
    public int Cell(float value) => (int)Math.Floor(value / size);
    /// <summary>
    /// x fills the high 32 bits. z is cast to uint so it fills only the low 32 bits without sign
    /// extension. For example, z = -1 becomes 0x00000000FFFFFFFF, so it cannot overwrite x.
    /// </summary>
    static long Key(int x, int z) =>
        ((long)x << 32) ^ (uint)z;

    public List<T>? At(int x, int z) =>
        cells.TryGetValue(Key(x, z), out var value) ? value : null;

    public void Add(float x, float z, T value)
    {
        long key = Key(Cell(x), Cell(z));
        if (!cells.TryGetValue(key, out var cell))
            cells[key] = cell = spare.Count > 0 ? spare.Pop() : new List<T>();
        cell.Add(value);
    }

    public void Clear()
    {
        // Cleared lists are kept for reuse instead of allocating new ones.
        foreach (var cell in cells.Values)
        {
            cell.Clear();
            spare.Push(cell);
        }
        cells.Clear();
    }
}
