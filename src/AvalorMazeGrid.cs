using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor;

/// <summary>
/// Reads the chunked Avalor maze from anywhere. It caches the grid of every maze chunk ZDO, placed
/// relative to the maze centre. Callers can then ask for the cell at a point, an open neighbour of it,
/// or an open spawn tile near a player.
/// </summary>
public static class AvalorMazeGrid
{
    /// <summary>
    /// One cell is 6 m square and one storey is 4 m tall. Grid keys are these units counted from
    /// the maze centre, so a point 13 m east of centre falls in cell X round(13/6) = 2.
    /// </summary>
    public const float CellSize = 6f;
    public const float FloorHeight = 4f;
    public const float SpawnLift = 0.30f;

    /// <summary>
    /// (cell X, floor, cell Z) relative to the maze centre -> cell bits, merged from every chunk ZDO.
    /// Rebuilt when the cache is invalid or older than <see cref="CacheTTL"/> seconds.
    /// </summary>
    private static readonly Dictionary<Vector3Int, byte> _cells = new();
    private static bool _valid;
    private static float _builtAt = -999f;
    private static int _chunkCount;
    private const float CacheTTL = 60f;

    public static int CachedCellCount => _valid ? _cells.Count : 0;

    public static void Invalidate()
    {
        _valid = false;
        _cells.Clear();
        _chunkCount = 0;
    }

    /// <summary>
    /// A valid cache is reused for up to CacheTTL seconds. While the generator is running, whatever
    /// was cached before is kept, even if it has expired.
    /// </summary>
    private static void EnsureBuilt()
    {
        // The first call sets no timestamp, but _valid is still false, so the cache is always
        // built on first use.
        if (_valid && Time.realtimeSinceStartup - _builtAt < CacheTTL)
            return;

        // Don't read a labyrinth the builder is still writing.
        if (AvalorMazeGenerator.Instance != null && AvalorMazeGenerator.Instance.IsGenerating)
            return;

        Dictionary<ZDOID, ZDO> dict = AvalorMazeGenerator.GetZDODictionary();
        if (dict == null) return;

        // The cache is rebuilt from scratch, so chunks that have been removed drop out.
        _cells.Clear();
        _chunkCount = 0;
        Vector3 center = AvalorMazeGenerator.MazeCenter;
        int chunkPrefabHash = StringExtensionMethods.GetStableHashCode("Avalor_MazeChunk");

        foreach (KeyValuePair<ZDOID, ZDO> kvp in dict)
        {
            ZDO zdo = kvp.Value;
            if (zdo == null || zdo.GetPrefab() != chunkPrefabHash) continue;

            byte[] grid = zdo.GetByteArray("Avalor_ChunkData");
            if (grid == null || grid.Length == 0) continue;

            // If a chunk has no size ints, it falls back to 5×5 cells with 3 storeys. A chunk
            // whose array is shorter than w·d·floors is skipped rather than read past its end.
            int w = zdo.GetInt("Avalor_ChunkWidth", 5);
            int d = zdo.GetInt("Avalor_ChunkDepth", 5);
            int floors = zdo.GetInt("Avalor_ChunkFloors", 3);
            if (w <= 0 || d <= 0 || floors <= 0 || grid.Length < w * d * floors) continue;

            // The cell bits are stored in the chunk's own grid indices, so the chunk's world position
            // has to travel with them or two neighbouring chunks' indices would stomp each other.
            Vector3 cp = zdo.GetPosition();
            _chunkCount++;
            for (int y = 0; y < floors; y++)
                for (int x = 0; x < w; x++)
                    for (int z = 0; z < d; z++)
                    {
                        // The layout is storey-major, then X, then Z. With w = d = 5, the cell
                        // y=1, x=2, z=3 sits at (1·5+2)·5+3 = 38.
                        byte bits = grid[(y * w + x) * d + z];
                        // Cells are placed around the chunk's centre. With w = 5, x = 0 lies 2
                        // cells (12 m) toward -X from the chunk position.
                        float wx = cp.x + (x - (w - 1) / 2f) * CellSize;
                        float wz = cp.z + (z - (d - 1) / 2f) * CellSize;
                        var key = new Vector3Int(
                            Mathf.RoundToInt((wx - center.x) / CellSize),
                            y,
                            Mathf.RoundToInt((wz - center.z) / CellSize));
                        // If two chunks round to the same key, the chunk visited later overwrites
                        // the earlier one.
                        _cells[key] = bits;
                    }
        }

        _builtAt = Time.realtimeSinceStartup;
        // A scan that finds no cells leaves the cache invalid, so the next call scans again.
        _valid = _cells.Count > 0;

        if (_valid)
            Jotunn.Logger.LogInfo($"[Avalor] maze grid decoded {_cells.Count} cell(s) from {_chunkCount} chunk ZDO(s).");
    }

    /// <summary>
    /// The cell whose footprint contains <paramref name="world"/>, on the floor nearest to its height,
    /// with the centre of that cell in world space.
    /// </summary>
    public static bool TryGetCell(Vector3 world, out byte bits, out Vector3 cellCenter)
    {
        bits = 0;
        cellCenter = Vector3.zero;
        EnsureBuilt();
        if (!_valid) return false;

        Vector3 center = AvalorMazeGenerator.MazeCenter;
        // The storey is rounded from height. A point 5 m above the centre gives round(1.25) =
        // storey 1.
        var key = new Vector3Int(
            Mathf.RoundToInt((world.x - center.x) / CellSize),
            Mathf.RoundToInt((world.y - center.y) / FloorHeight),
            Mathf.RoundToInt((world.z - center.z) / CellSize));
        if (!_cells.TryGetValue(key, out bits))
            return false;

        cellCenter = new Vector3(center.x + key.x * CellSize, center.y + key.y * FloorHeight, center.z + key.z * CellSize);
        return true;
    }

    /// <summary>
    /// Whether a cell on storey <paramref name="y"/> can be stood in: it must exist, must not have all
    /// four walls, and above the ground storey must not have bit 64 set.
    /// </summary>
    public static bool IsOpenFloor(byte bits, int y)
    {
        // Zero bits means no cell was written there.
        if (bits == 0) return false;
        // The low four bits are the wall bits for ±X and ±Z (see TryFindOpenNeighbour).
        if ((bits & 0x0F) == 0x0F) return false;               // no open side: a dead end
        if (y > 0 && (bits & 64) != 0) return false;
        return true;
    }

    /// <summary>
    /// The first open neighbour, on the same storey, of the cell containing <paramref name="world"/>,
    /// reached through a side whose wall bit is clear.
    /// </summary>
    public static bool TryFindOpenNeighbour(Vector3 world, out Vector3 neighbourCenter)
    {
        neighbourCenter = Vector3.zero;
        if (!TryGetCell(world, out byte bits, out Vector3 cellCenter)) return false;

        // The storey is recovered from the snapped cell centre, so it always matches the key used
        // for this cell.
        int floor = Mathf.RoundToInt((cellCenter.y - AvalorMazeGenerator.MazeCenter.y) / FloorHeight);
        byte[] bitOf = { 8, 4, 1, 2 };    // wall bits toward +X, -X, +Z, -Z
        Vector3[] o = { new(CellSize, 0, 0), new(-CellSize, 0, 0), new(0, 0, CellSize), new(0, 0, -CellSize) };
        // Sides are tried in the fixed order +X, -X, +Z, -Z, and the first open one wins. Only
        // this cell's wall bit is checked before stepping across.
        for (int i = 0; i < bitOf.Length; i++)
        {
            if ((bits & bitOf[i]) != 0) continue;
            if (TryGetCell(cellCenter + o[i], out byte nb, out Vector3 nc) && IsOpenFloor(nb, floor))
            {
                neighbourCenter = nc;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An open spawn tile near a player, on the storey they are on. Tries first inside a cone ahead of
    /// them, then in any direction closer by. Returns false when no try finds an open tile.
    /// <paramref name="usedThisTick"/>, when supplied, holds tiles already taken; a tile found here is
    /// added to it, and a tile already in it is skipped.
    /// </summary>
    public static bool TryFindOpenSpawnNear(
        Vector3 playerPos,
        Quaternion playerRot,
        out Vector3 spawn,
        HashSet<Vector3Int> usedThisTick = null)
    {
        spawn = Vector3.zero;
        EnsureBuilt();
        if (!_valid) return false;

        Vector3 fwd = playerRot * Vector3.forward;
        fwd.y = 0f;
        // When the player faces almost straight up or down, the flattened forward vector is near
        // zero, so world forward is used instead.
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;

        Vector3 center = AvalorMazeGenerator.MazeCenter;
        // The player's storey is clamped to 0..8. Probes are forced to that storey's height, so a
        // spawn never lands on another floor.
        int floor = Mathf.Clamp(Mathf.RoundToInt((playerPos.y - center.y) / FloorHeight), 0, 8);

        // 20 tries: the first 13 in the forward cone, the rest in any direction.
        for (int i = 0; i < 20; i++)
        {
            Vector3 dir;
            float dist;
            if (i < 13)
            {
                // Within 70 degrees of where the player is facing, 10 to 26 metres out.
                dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-70f, 70f), 0f) * fwd;
                dist = UnityEngine.Random.Range(10f, 26f);
            }
            else
            {
                Vector2 c2 = UnityEngine.Random.insideUnitCircle.normalized;
                dir = new Vector3(c2.x, 0f, c2.y);
                dist = UnityEngine.Random.Range(6f, 16f);
            }

            Vector3 ask = playerPos + dir * dist;
            // The probe is pinned to the storey's exact height, so the floor rounding in
            // TryGetCell cannot drift.
            ask.y = center.y + floor * FloorHeight;

            if (!TryGetCell(ask, out byte bits, out Vector3 cellCenter)) continue;
            if (!IsOpenFloor(bits, floor)) continue;
            if (usedThisTick != null)
            {
                var tileKey = new Vector3Int(
                    Mathf.RoundToInt((cellCenter.x - center.x) / CellSize),
                    floor,
                    Mathf.RoundToInt((cellCenter.z - center.z) / CellSize));
                // Add returns false for a tile already taken this tick, which keeps two spawns off
                // the same cell. A tile is only claimed once it has passed the open-floor check.
                if (!usedThisTick.Add(tileKey)) continue;
            }

            // The spawn point is lifted 0.3 m above the cell centre.
            spawn = cellCenter + Vector3.up * SpawnLift;
            return true;
        }

        return false;
    }
}
