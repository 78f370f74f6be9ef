using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;

namespace MistsofAvalor
{
    // Reconstruct a maze chunk's geometry from its stored connectivity blob, then combine the
    // wall, floor, ceiling and stair tiles into a handful of meshes and bake each mesh's collider
    // off the main thread instead of one tiny collider per tile. Skipped on headless instances.
    public class AvalorMazeChunkRenderer : MonoBehaviour
    {
        public const float CellSize = 6f;
        public const float FloorHeight = 4f;

        // Maximum number of chunks allowed to bake meshes at once across the world. Extra chunks
        // wait until a slot frees.
        private static int s_activeBuilds;
        private const int MaxConcurrentBuilds = 4;

        private bool _holdingSlot;

        private void Start()
        {
            // Headless instances never render, so no geometry or colliders are built there.
            if (AvalorNet.IsHeadless) return;
            StartCoroutine(BuildRoutine());
        }

        private IEnumerator BuildRoutine()
        {
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) yield break;
            if (nview.GetZDO() == null) yield break;
            byte[] blob = nview.GetZDO().GetByteArray("Avalor_ChunkData", null);
            if (blob == null) yield break;
            // An empty array marks a chunk with nothing to build.
            if (blob.Length == 0) yield break;   // empty slot
            // Missing keys fall back to a 5 x 5 x 3 layout, and that layout must match how the
            // blob was written.
            int width = nview.GetZDO().GetInt("Avalor_ChunkWidth", 5);
            int depth = nview.GetZDO().GetInt("Avalor_ChunkDepth", 5);
            int floors = nview.GetZDO().GetInt("Avalor_ChunkFloors", 3);

            GameObject[] wallPrefabs =
            {
                ZNetScene.instance.GetPrefab("Avalor_CompositeWall"),
                ZNetScene.instance.GetPrefab("Avalor_CompositeWallB"),
                ZNetScene.instance.GetPrefab("Avalor_CompositeWallC"),
            };
            GameObject[] floorPrefabs =
            {
                ZNetScene.instance.GetPrefab("Avalor_CompositeFloor"),
                ZNetScene.instance.GetPrefab("Avalor_CompositeFloorB"),
                ZNetScene.instance.GetPrefab("Avalor_CompositeFloorC"),
            };
            GameObject ceilPrefab = ZNetScene.instance.GetPrefab("Avalor_CompositeCeiling");
            GameObject stairPrefab = ZNetScene.instance.GetPrefab("Avalor_CompositeStairTile");

            List<Matrix4x4>[] wallMats = { new List<Matrix4x4>(), new List<Matrix4x4>(), new List<Matrix4x4>() };
            List<Matrix4x4>[] floorMats = { new List<Matrix4x4>(), new List<Matrix4x4>(), new List<Matrix4x4>() };
            List<Matrix4x4> ceilMats = new List<Matrix4x4>();
            List<Matrix4x4> stairMats = new List<Matrix4x4>();
            HashSet<long> seenWalls = new HashSet<long>();

            float half = CellSize / 2f;
            int idx = 0;
            for (int f = 0; f < floors; f++)
            for (int x = 0; x < width; x++)
            for (int z = 0; z < depth; z++)
            {
                // The break leaves only the z loop. Later x and f iterations each hit this check
                // again, so a short blob simply stops adding tiles.
                if (idx >= blob.Length) break;
                byte wm = blob[idx++];
                bool up = (wm & 1) != 0;
                bool down = (wm & 2) != 0;
                bool right = (wm & 8) != 0;
                bool left = (wm & 4) != 0;
                bool stair = (wm & 64) != 0;

                // This centres the grid on the object. With width 5, x = 0 gives -12 and x = 4
                // gives +12.
                float wx = (x - (width - 1f) / 2f) * CellSize;
                float wz = (z - (depth - 1f) / 2f) * CellSize;
                Vector3 cell = new Vector3(wx, f * FloorHeight, wz);

                // One wall per closed side; shared edges between neighbouring cells are deduplicated.
                if (right) AddWall(wallMats, seenWalls, cell + new Vector3(half, 0f, 0f), 90);
                if (up) AddWall(wallMats, seenWalls, cell + new Vector3(0f, 0f, half), 0);
                if (down) AddWall(wallMats, seenWalls, cell + new Vector3(0f, 0f, -half), 0);
                if (left) AddWall(wallMats, seenWalls, cell + new Vector3(-half, 0f, 0f), 270);

                // Floor and ceiling slabs that stairs pass through are suppressed (except on the
                // ground floor) so the stair shaft stays open.
                bool keepFloor = !stair || f == 0;
                // Positions are scaled to hundredths and rounded before hashing, so float noise
                // cannot split one position into two keys. This key only picks the floor variant.
                long cellKey = Mathf.RoundToInt(cell.x * 100f) * 73856093L
                    ^ Mathf.RoundToInt(cell.y * 100f) * 19349663L ^ Mathf.RoundToInt(cell.z * 100f) * 83492791L;
                // The variant depends only on the cell position, so the roof slab and any ramp use
                // the same asset as the floor.
                int fvar = Variant(cellKey, floorMats.Length);
                if (keepFloor)
                    floorMats[fvar].Add(Matrix4x4.TRS(cell, Quaternion.identity, Vector3.one));
                // The ground floor gets no ceiling slab. A slab at floor f's height is the ceiling
                // of floor f - 1.
                if (keepFloor && f > 0)
                    ceilMats.Add(Matrix4x4.TRS(cell, Quaternion.identity, Vector3.one));

                // Top floor always has a walkable surface; the next floor's cells supply their ceiling slabs.
                if (f == floors - 1)
                {
                    Vector3 roof = cell + new Vector3(0f, FloorHeight, 0f);
                    floorMats[fvar].Add(Matrix4x4.TRS(roof, Quaternion.identity, Vector3.one));
                    ceilMats.Add(Matrix4x4.TRS(roof, Quaternion.identity, Vector3.one));
                }

                if (stair)
                {
                    // The stair tile starts one floor down; its direction follows the open side
                    // of the same cell on the floor below.
                    if (stairPrefab != null)
                    {
                        float yaw = 0f;
                        if (f > 0)
                        {
                            // Same order as the f, x, z loop: the byte for (f, x, z) sits at
                            // (f*width + x)*depth + z. With width = depth = 5, cell (2, 3) one
                            // floor below floor 1 is at (0*5 + 2)*5 + 3 = 13.
                            int belowIdx = ((f - 1) * width + x) * depth + z;
                            if (belowIdx >= 0 && belowIdx < blob.Length)
                            {
                                byte belowBits = blob[belowIdx];
                                // The sides are tested in the order bit 2, 1, 4, 8, and the first
                                // open one sets the yaw. If all four are closed, the yaw stays 0.
                                if ((belowBits & 2) == 0) yaw = 0f;
                                else if ((belowBits & 1) == 0) yaw = 180f;
                                else if ((belowBits & 4) == 0) yaw = 90f;
                                else if ((belowBits & 8) == 0) yaw = -90f;
                            }
                        }
                        // The stair is placed one floor below the cell that carries the stair bit,
                        // so it spans the shaft between the two floors.
                        stairMats.Add(Matrix4x4.TRS(cell + new Vector3(0f, -FloorHeight, 0f),
                            Quaternion.Euler(0f, yaw, 0f), Vector3.one));
                    }
                    else
                    {
                        // Without a stair tile, a tilted, stretched floor slab serves as a ramp.
                        float angle = Mathf.Atan2(FloorHeight, CellSize) * Mathf.Rad2Deg;
                        float length = Mathf.Sqrt(CellSize * CellSize + FloorHeight * FloorHeight);
                        float yaw = 0f;
                        if (f > 0)
                        {
                            int belowIdx = ((f - 1) * width + x) * depth + z;
                            if (belowIdx >= 0 && belowIdx < blob.Length)
                            {
                                byte belowBits = blob[belowIdx];
                                if ((belowBits & 2) == 0) yaw = 0f;
                                else if ((belowBits & 1) == 0) yaw = 180f;
                                else if ((belowBits & 4) == 0) yaw = 90f;
                                else if ((belowBits & 8) == 0) yaw = -90f;
                            }
                        }
                        // The ramp's centre sits half a floor (2 units) below the cell floor, so its
                        // ends meet both floors, and its pitch is applied before the yaw.
                        floorMats[fvar].Add(Matrix4x4.TRS(cell + new Vector3(0f, -FloorHeight / 2f, 0f),
                            Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-angle, 0f, 0f),
                            new Vector3(1f, 1f, length / CellSize)));
                    }
                }
            }

            // Throttle concurrent mesh baking.
            float waitStart = Time.realtimeSinceStartup;
            // The wait lasts at most 5 s of real time. After that the chunk builds anyway, so more
            // than MaxConcurrentBuilds chunks can bake at once.
            while (s_activeBuilds >= MaxConcurrentBuilds && Time.realtimeSinceStartup - waitStart < 5f)
                yield return null;
            // The slot is taken only after the wait, and released in the finally block or in
            // OnDestroy.
            s_activeBuilds++;
            _holdingSlot = true;
            try
            {
                for (int i = 0; i < wallPrefabs.Length; i++)
                {
                    if (wallPrefabs[i] == null || wallMats[i].Count == 0) continue;
                    Mesh wm = null;
                    MeshCollider wc = null;
                    // The meshes are combined and baked one after another, so a chunk holds its
                    // slot for its whole build.
                    yield return AvalorAssetManager.CombineTileMeshesThreaded(wallPrefabs[i], gameObject, wallMats[i],
                        (mesh, coll) => { wm = mesh; wc = coll; });
                    yield return BakeAndAssign(wm, wc);
                }
                for (int i = 0; i < floorPrefabs.Length; i++)
                {
                    if (floorPrefabs[i] == null || floorMats[i].Count == 0) continue;
                    Mesh fm = null;
                    MeshCollider fc = null;
                    yield return AvalorAssetManager.CombineTileMeshesThreaded(floorPrefabs[i], gameObject, floorMats[i],
                        (mesh, coll) => { fm = mesh; fc = coll; });
                    yield return BakeAndAssign(fm, fc);
                }
                if (stairPrefab != null && stairMats.Count > 0)
                {
                    Mesh sm = null;
                    MeshCollider sc = null;
                    yield return AvalorAssetManager.CombineTileMeshesThreaded(stairPrefab, gameObject, stairMats,
                        (mesh, coll) => { sm = mesh; sc = coll; });
                    yield return BakeAndAssign(sm, sc);
                }
                if (ceilPrefab != null && ceilMats.Count > 0)
                {
                    Mesh cm = null;
                    MeshCollider cc = null;
                    yield return AvalorAssetManager.CombineTileMeshesThreaded(ceilPrefab, gameObject, ceilMats,
                        (mesh, coll) => { cm = mesh; cc = coll; });
                    yield return BakeAndAssign(cm, cc);
                }
            }
            finally
            {
                // This runs only if the coroutine ends or is disposed. OnDestroy covers the other
                // path, and the flag makes sure the shared count drops exactly once.
                if (_holdingSlot)
                {
                    s_activeBuilds--;
                    _holdingSlot = false;
                }
            }
        }

        private static void AddWall(List<Matrix4x4>[] mats, HashSet<long> seen, Vector3 pos, int yaw)
        {
            // yaw % 180 gives 0 and 180 the same key, and 90 and 270 the same key. So the wall two
            // neighbouring cells share on one edge is added only once, whichever cell adds it
            // first.
            long key = Mathf.RoundToInt(pos.x * 100f) * 73856093L
                ^ Mathf.RoundToInt(pos.y * 100f) * 19349663L ^ Mathf.RoundToInt(pos.z * 100f) * 83492791L ^ (yaw % 180);
            if (!seen.Add(key)) return;
            mats[Variant(key, mats.Length)].Add(Matrix4x4.TRS(pos, Quaternion.Euler(0f, yaw, 0f), Vector3.one));
        }

        // Stable per-element tile variant, independent of where the element sits in the merge list,
        // so the same block is the same asset every time its chunk rebuilds.
        private static int Variant(long key, int count)
        {
            if (count <= 1) return 0;
            unchecked
            {
                // Multiplying by a large odd constant and folding in the high bits spreads nearby
                // keys across the variants. unchecked lets the multiply wrap, and the result is
                // always in [0, count).
                ulong h = (ulong)key * 0x9E3779B97F4A7C15UL;
                h ^= h >> 29;
                return (int)(h % (ulong)count);
            }
        }

        private void OnDestroy()
        {
            // Stopping the coroutine by destroying the object may skip its finally block, so the
            // slot is also released here. The cleared flag stops a second decrement.
            if (_holdingSlot)
            {
                s_activeBuilds--;
                _holdingSlot = false;
            }
        }

        // Bake the collider's physics mesh off the main thread, then attach. Assigning sharedMesh
        // is what builds the physics shapes, so it waits for the bake rather than going straight in.
        private IEnumerator BakeAndAssign(Mesh mesh, MeshCollider collider)
        {
            if (mesh == null || collider == null) yield break;
            int meshId = mesh.GetInstanceID();
            bool baked = false;
            bool queued = false;
            try
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Errors are swallowed so that baked is still set and the waiting loop ends
                    // early instead of timing out.
                    try { Physics.BakeMesh(meshId, false); } catch { }
                    baked = true;
                });
                queued = true;
            }
            catch
            {
                queued = false;
            }
            if (queued)
            {
                float guard = 0f;
                // guard adds up scaled frame time, not real time. Once it passes 5, the mesh is
                // assigned even if the bake has not finished.
                while (!baked && guard < 5f)
                {
                    guard += Time.deltaTime;
                    yield return null;
                }
            }
            // The collider may have been destroyed during the wait, and Unity's null check catches
            // that.
            if (collider != null) collider.sharedMesh = mesh;
        }
    }
}
