/*
 * Builds and maintains a procedurally generated multi-floor labyrinth at a fixed point in the sky
 * region, and tracks every networked object it places. GenerateMaze runs as a coroutine and first
 * wipes old objects near MazeCenter. It then carves a cell grid with a stack-based depth-first
 * walk, adds loops and chambers, and runs a breadth-first search from the entrance cell to pick
 * the farthest cell for the exit portal and prize chest. Next it stores wall masks on 4x4 chunk
 * objects and decorates each cell, yielding regularly so the work spreads over frames. Every
 * placement goes through InstantiatePiece, which tags the object's ZDO and records its id;
 * MazeExistsInWorld, RecoverSpawnedZDOs and RemoveCeiling rely on that tag and list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace MistsofAvalor
{
    public class AvalorMazeGenerator : MonoBehaviour
    {
        /// <summary>
        /// Radius, in metres, of the wipe before a rebuild. Sky-region objects farther than this
        /// straight-line distance from MazeCenter are left alone.
        /// </summary>
        public const float SkyWipeRadius = 2000f;
        /// <summary>
        /// Set in Awake. Static callers such as MazeExistsInWorld read its spawnedZDOs as a
        /// shortcut, so it stays null until the component has awoken.
        /// </summary>
        public static AvalorMazeGenerator Instance { get; private set; }
        /// <summary>
        /// Cleared only at the very end of GenerateMaze, so it stays true while the coroutine is
        /// suspended between frames.
        /// </summary>
        public bool IsGenerating { get; private set; }
        /// <summary>
        /// Player spawn point inside the labyrinth: the position of cell (0,0,0) raised 1.5 m.
        /// GenerateMaze and ComputeStartLocation write it, and RecoverSpawnedZDOs writes it while
        /// it is still zero. Depth01 and the near-start checks measure from it.
        /// </summary>
        public static Vector3 StartLocation { get; private set; }
        /// <summary>
        /// Ids of the networked objects placed through InstantiatePiece during the current
        /// generation, or rebuilt from the world by RecoverSpawnedZDOs. GenerateMaze clears it
        /// after its wipe, and RemoveCeiling walks it.
        /// </summary>
        public List<ZDOID> spawnedZDOs = new List<ZDOID>();
        /// <summary>
        /// Cached reflection handle for ZDOMan's object map. It is looked up on the first
        /// GetZDODictionary call and reused; while it is still null, every later call looks it up
        /// again.
        /// </summary>
        private static FieldInfo s_zdoDictField;

        // The labyrinth is a fixed landmark. MazeCenter is the ONLY placement value; the player start is
        // derived from the maze size via ComputeStartLocation.
        public static readonly Vector3 MazeCenter = new Vector3(30000f, 500.0f, 30000f);
        /// <summary>
        /// 90° yaw that InstantiateClutter applies on top of every clutter rotation. Wall hangings
        /// pre-multiply its inverse, so their net rotation is the bare face rotation.
        /// </summary>
        private static readonly Quaternion ClutterTurn = Quaternion.Euler(0f, 90f, 0f);

        // Floor-surface lifts, world metres.
        private const float FloorSurface = 0.1f;
        /// <summary>
        /// Height above the cell base at which chests and floor props are seated.
        /// </summary>
        private const float ChestSeat = 0.02f;
        private const float WallDecorDrop = 0.55f;

        /// <summary>
        /// Answers whether a labyrinth already stands. It checks this session's tracked ids first;
        /// otherwise it scans every ZDO for the AvalorMazePiece tag east of SkyRegionX. It returns
        /// false while the network or zone managers are not up.
        /// </summary>
        public static bool MazeExistsInWorld()
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return false;

            // O(1) in-memory confirmation; the full scan below survives only until the first generation.
            if (Instance != null && Instance.spawnedZDOs.Count > 0) return true;

            // Null when reflection fails, in which case the method reports no maze.
            var objectsByID = GetZDODictionary();
            if (objectsByID != null)
            {
                foreach (KeyValuePair<ZDOID, ZDO> kvp in objectsByID)
                {
                    ZDO z = kvp.Value;
                    if (z == null) continue;
                    // Only tagged objects east of SkyRegionX count; the tag value 1 is what
                    // InstantiatePiece writes.
                    if (z.GetPosition().x > AvalorRegion.SkyRegionX && z.GetInt("AvalorMazePiece", 0) == 1) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads ZDOMan's object map by reflection and returns the dictionary object itself;
        /// callers here only enumerate it. Any reflection exception is logged and turned into null,
        /// and every caller handles a null result.
        /// </summary>
        internal static Dictionary<ZDOID, ZDO> GetZDODictionary()
        {
            if (ZDOMan.instance == null) return null;
            try
            {
                if (s_zdoDictField == null)
                    s_zdoDictField = typeof(ZDOMan).GetField("m_objectsByID",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The `as` cast yields null rather than throwing if the field value has another
                // type; the null-conditional covers a field that was not found.
                return s_zdoDictField?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            }
            catch (System.Exception ex) { Logger.LogError($"Avalor: ZDOMan reflection failed: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// Finds the overworld portal nearest the StartTemple location icon, ignoring any portal at
        /// or past SkyRegionX. Without the icon it returns the first match met during enumeration.
        /// pos is zero whenever the method returns false.
        /// </summary>
        public static bool TryGetGraveyardPortal(out Vector3 pos)
        {
            pos = Vector3.zero;
            var objectsByID = GetZDODictionary();
            if (objectsByID == null) return false;

            int portalHash = "Avalor_OverworldPortal".GetStableHashCode();
            Vector3 graveyard = Vector3.zero;
            // haveGraveyard is false when the zone system is absent or the icon lookup fails.
            bool haveGraveyard = ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out graveyard);

            // Take the portal nearest the start temple instead of the first hash match in an unspecified
            // dictionary order.
            float best = float.MaxValue;
            bool found = false;
            foreach (KeyValuePair<ZDOID, ZDO> kvp in objectsByID)
            {
                ZDO z = kvp.Value;
                if (z == null || z.GetPrefab() != portalHash) continue;
                Vector3 p = z.GetPosition();
                if (p.x >= AvalorRegion.SkyRegionX) continue; // labyrinth-internal portals are never the exit
                // With no graveyard every distance is 0, so the first match wins and the break
                // below ends the scan.
                float d = haveGraveyard ? Vector3.Distance(p, graveyard) : 0f;
                if (!found || d < best) { best = d; pos = p; found = true; }
                if (!haveGraveyard) break;
            }
            return found;
        }

        /// <summary>
        /// Rebuilds spawnedZDOs after a reload by collecting every tagged ZDO in the sky region,
        /// which gives RemoveCeiling and the fast path in MazeExistsInWorld ids to work with. It
        /// does nothing while the list already holds ids, so entries are not duplicated. It also
        /// does nothing before the network managers exist.
        /// </summary>
        public void RecoverSpawnedZDOs()
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return;
            if (spawnedZDOs.Count > 0) return;

            var objectsByID = GetZDODictionary();
            if (objectsByID != null)
            {
                foreach (KeyValuePair<ZDOID, ZDO> kvp in objectsByID)
                {
                    ZDO z = kvp.Value;
                    if (z == null) continue;
                    if (z.GetPosition().x > AvalorRegion.SkyRegionX && z.GetInt("AvalorMazePiece", 0) == 1) spawnedZDOs.Add(z.m_uid);
                }
            }

            if (MistsofAvalorPlugin.DebugLogging.Value) Logger.LogInfo("Avalor Labyrinth: Recovered " + spawnedZDOs.Count + " ZDOs from memory.");
            // A zero StartLocation means nothing has set it this session, so it is derived from
            // the configured size instead of leaving the spawn at the world origin.
            if (StartLocation == Vector3.zero) StartLocation = ComputeStartLocation();
        }

        /// <summary>
        /// Must stay in step with the sizes and cellSize used in GenerateMaze. Example with Hard
        /// (40x40): startX = (0 - 20) * 6 = -120, giving MazeCenter + (-120, 1.5, -120).
        /// </summary>
        public static Vector3 ComputeStartLocation()
        {
            // Hard, the default branch, is 40x40; Normal is 20x20 and Extreme 60x60. These must
            // match the table in GenerateMaze, or the start point drifts off cell (0,0,0).
            int width = 40, depth = 40;
            var c = MistsofAvalorPlugin.ComplexityConfig.Value;
            if (c == MazeComplexity.Normal) { width = 20; depth = 20; }
            else if (c == MazeComplexity.Extreme) { width = 60; depth = 60; }

            var cellSize = AvalorMazeGrid.CellSize;
            var startX = (0 - width / 2f) * cellSize;
            var startZ = (0 - depth / 2f) * cellSize;
            // The two lifts add up to the same 1.5 m that GenerateMaze adds to the start.
            return MazeCenter + new Vector3(startX, 0.5f, startZ) + new Vector3(0f, 1f, 0f);
        }

        /// <summary>
        /// The last component to awaken becomes the static instance.
        /// </summary>
        private void Awake() { Instance = this; }

        /// <summary>
        /// One maze cell, where a true wall flag means that side is closed. Top is +z, Bottom -z,
        /// Right +x and Left -x; Ceiling leads to the cell above and Floor to the cell below.
        /// distance holds the BFS step count from the entrance once that search has run.
        /// </summary>
        private struct MazeCell
        {
            public bool visited; public bool wallTop, wallBottom, wallRight, wallLeft, wallCeiling, wallFloor; public int distance;
            /// <summary>
            /// Only this constructor closes all six walls. Array elements start as default with
            /// every wall open, which is why GenerateMaze assigns new MazeCell() to each element
            /// before carving.
            /// </summary>
            public MazeCell() { visited = false; wallTop = true; wallBottom = true; wallRight = true; wallLeft = true; wallCeiling = true; wallFloor = true; distance = 0; }
        }

        // Assembled ONCE per GenerateMaze invocation - every field is invariant for the whole run apart
        // from the counters, and the placement helpers each need all of it.
        private struct GenContext
        {
            public AvalorMazeGenerator gen;
            public GameObject torchPrefab;
            // Hard torch budget enforced at instantiate time: capped at 200.
            public int torchCount;
            /// <summary>
            /// Half the cell size, the distance from a cell's centre to its walls. It pushes
            /// torches, clutter and arches out toward a wall.
            /// </summary>
            public float offset;
            public GameObject[] floorPropPrefabs, wallBasePropPrefabs, wallHangPrefabs, wallShieldPrefabs;
            /// <summary>
            /// The same instance the carving steps used, so decoration continues one random
            /// sequence.
            /// </summary>
            public System.Random rnd;
            // Ground clutter budget, enforced at instantiate time.
            public int clutterCount, maxClutter;
        }
        // Per-cell values passed to the placement helpers.
        private struct CellContext
        {
            public Vector3 cellPos;
        }

        // ---- Clutter helpers ----
        private GameObject InstantiateClutter(GameObject prefab, Vector3 pos, Quaternion rot, ref GenContext ctx)
        {
            // A null prefab or a spent budget places nothing and returns null. A maxClutter of 0
            // (clutter off) blocks every piece.
            if (prefab == null || ctx.clutterCount >= ctx.maxClutter) return null;
            ctx.clutterCount++;
            // The counter is charged once the prefab is non-null, whether or not the result
            // carries a ZDO.
            return InstantiatePiece(prefab, pos, rot * ClutterTurn);
        }

        // Floor clutter: a random prop at the given offset in the cell, with a random yaw.
        private void PlaceFloorProp(float xOff, float zOff, ref GenContext ctx, ref CellContext cctx)
        {
            // An empty pool (every floor prop unresolved) places nothing and consumes no random
            // numbers.
            if (ctx.floorPropPrefabs.Length == 0) return;
            GameObject prefab = ctx.floorPropPrefabs[ctx.rnd.Next(ctx.floorPropPrefabs.Length)];
            Vector3 pos = cctx.cellPos + new Vector3(xOff, ChestSeat, zOff);
            InstantiateClutter(prefab, pos, Quaternion.Euler(0, ctx.rnd.Next(0, 360), 0), ref ctx);
        }

        // Wall clutter: faces INTO the room along `inward` (the wall's normal), sits near the wall and slides
        // laterally along it.
        private void PopulateWallClutter(Vector3 inward, Quaternion faceRot, ref GenContext ctx, ref CellContext cctx)
        {
            // Rotating inward by 90° about Y gives the direction along the wall. Example: inward =
            // Vector3.left (-1,0,0) gives tangent (0,0,-1) and wallPoint (1,0,0), so pieces land
            // against the +x wall, matching the wallRight call site.
            Vector3 tangent = new Vector3(-inward.z, 0f, inward.x);
            Vector3 wallPoint = -inward;

            // 85% chance of a base prop. It draws from the wall-base pool 70% of the time when
            // that pool has entries, otherwise from the floor pool.
            if (ctx.rnd.NextDouble() < 0.85)
            {
                GameObject[] pool = (ctx.wallBasePropPrefabs.Length > 0 && ctx.rnd.NextDouble() < 0.7)
                    ? ctx.wallBasePropPrefabs : ctx.floorPropPrefabs;
                if (pool.Length > 0)
                {
                    // Random slide in [-1.7, 1.7) m along the wall. The prop sits offset - 0.4 m
                    // from the centre toward the wall, at chest-seat height.
                    float along = (float)(ctx.rnd.NextDouble() * 3.4 - 1.7); // corner to corner
                    Vector3 pos = cctx.cellPos + wallPoint * (ctx.offset - 0.4f) + tangent * along + new Vector3(0, ChestSeat, 0);
                    InstantiateClutter(pool[ctx.rnd.Next(pool.Length)], pos,
                        faceRot * Quaternion.Euler(0, ctx.rnd.Next(-20, 20), 0), ref ctx);
                }
            }

            // Independent 50% roll for one raised item: either a shield at 1.55 m or a hanging at
            // 1.45 m, both within [-1.5, 1.5) m along the wall.
            if (ctx.rnd.NextDouble() < 0.5)
            {
                float along = (float)(ctx.rnd.NextDouble() * 3.0 - 1.5);
                // Shields are chosen when there are no hangings, or on a further 50% roll. With no
                // shields the hanging branch runs, and with both pools empty nothing is placed.
                if (ctx.wallShieldPrefabs.Length > 0 && (ctx.wallHangPrefabs.Length == 0 || ctx.rnd.NextDouble() < 0.5))
                {
                    // Shields mount with their local +Y along the wall normal.
                    Vector3 pos = cctx.cellPos + wallPoint * (ctx.offset - 0.22f) + tangent * along + new Vector3(0, 1.55f, 0);
                    // FromToRotation turns local +Y onto the inward normal, and InstantiateClutter
                    // then adds ClutterTurn on top.
                    InstantiateClutter(ctx.wallShieldPrefabs[ctx.rnd.Next(ctx.wallShieldPrefabs.Length)], pos,
                        Quaternion.FromToRotation(Vector3.up, inward), ref ctx);
                }
                else if (ctx.wallHangPrefabs.Length > 0)
                {
                    // Banners/chains hang against the wall, facing inward.
                    Vector3 pos = cctx.cellPos + wallPoint * (ctx.offset - 0.15f) + tangent * along + new Vector3(0, 1.45f, 0);
                    // Multiplying by the inverse cancels the ClutterTurn that InstantiateClutter
                    // appends, so hangings end up with exactly faceRot.
                    InstantiateClutter(ctx.wallHangPrefabs[ctx.rnd.Next(ctx.wallHangPrefabs.Length)], pos,
                        faceRot * Quaternion.Inverse(ClutterTurn), ref ctx);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole labyrinth as a coroutine. It yields null to spread work over frames
        /// and yields PlaceExitAndPrize as a nested routine, so a MonoBehaviour must run it.
        /// onStartAreaReady fires once, before the wipe, as soon as StartLocation is known. The
        /// routine ends by marking generation complete and invalidating the grid cache again.
        /// </summary>
        public IEnumerator GenerateMaze(System.Action onStartAreaReady = null)
        {
            float t0 = Time.realtimeSinceStartup;
            Vector3 center = MazeCenter;
            // Set before any yield, so callers can see that a build is in progress.
            IsGenerating = true;
            // Drop any cached grid before rebuilding.
            AvalorMazeGrid.Invalidate();
            bool debug = MistsofAvalorPlugin.DebugLogging.Value;
            if (debug) Logger.LogInfo("[Avalor] Generating Labyrinth at " + center);

            // The start location is derivable from the maze size, so it exists before anything is built.
            StartLocation = ComputeStartLocation();

            // Signal as soon as the start location exists, before the long build.
            onStartAreaReady?.Invoke();

            // Sky-region wipe before the rebuild: every old piece in the footprint goes, except players and
            // tombstones. Without a ZDO dictionary, fall back to the tracked pieces.
            List<ZDO> oldPieces = new List<ZDO>();
            // Prefab hashes excluded from the wipe, compared against each ZDO's prefab hash.
            int playerHash = "Player".GetStableHashCode(), tombHash = "Player_tombstone".GetStableHashCode();
            {
                var objectsByID = GetZDODictionary();
                if (objectsByID != null)
                {
                    foreach (KeyValuePair<ZDOID, ZDO> kvp in objectsByID)
                    {
                        ZDO z = kvp.Value;
                        if (z == null) continue;
                        Vector3 zp = z.GetPosition();
                        // In the dictionary path, only objects east of SkyRegionX and within
                        // SkyWipeRadius of the centre are collected. The fallback path takes every
                        // tracked id without this filter.
                        if (zp.x <= AvalorRegion.SkyRegionX || Vector3.Distance(zp, center) > SkyWipeRadius) continue;
                        int prefab = z.GetPrefab();
                        if (prefab == playerHash || prefab == tombHash) continue; // corpse/body drops survive
                        oldPieces.Add(z);
                    }
                }
                else
                {
                    foreach (ZDOID id in spawnedZDOs)
                    {
                        if (id == ZDOID.None) continue;
                        ZDO z = ZDOMan.instance.GetZDO(id);
                        if (z != null) oldPieces.Add(z);
                    }
                }
            }
            // Time-sliced destruction, 50 pieces per frame.
            int destroyCount = 0;
            // Session id used to take ownership of unloaded ZDOs before destroying them.
            long sessionId = ZDOMan.GetSessionID();
            foreach (ZDO z in oldPieces)
            {
                if (z == null) continue;
                ZNetView view = ZNetScene.instance.FindInstance(z);
                // A loaded object is destroyed through the scene after claiming ownership. An
                // unloaded one has no instance, so its ZDO is destroyed directly.
                if (view != null) { view.ClaimOwnership(); ZNetScene.instance.Destroy(view.gameObject); }
                else
                {
                    // Unloaded pieces: take ownership before destroying the ZDO.
                    if (!z.IsOwner()) z.SetOwner(sessionId);
                    ZDOMan.instance.DestroyZDO(z);
                }
                destroyCount++;
                // Example: 230 old pieces yield after 50, 100, 150 and 200, and the last 30 go in
                // a fifth frame.
                if (destroyCount >= 50)
                {
                    destroyCount = 0;
                    yield return null;
                }
            }
            // Cleared only after the wipe, because the fallback branch above iterates this list;
            // from here on InstantiatePiece refills it with the new pieces.
            spawnedZDOs.Clear();
            if (debug) Logger.LogInfo($"[Avalor] Sky-region wipe removed {oldPieces.Count} old ZDO(s) before rebuild.");

            // These sizes must match ComputeStartLocation. Hard is 40x40x2 with 15 arenas.
            int width = 40, depth = 40, floors = 2, arenaCount = 15;
            // Any complexity other than Normal or Extreme keeps the Hard sizes.
            var complexity = MistsofAvalorPlugin.ComplexityConfig.Value;
            if (complexity == MazeComplexity.Normal) { width = 20; depth = 20; floors = 1; arenaCount = 5; }
            else if (complexity == MazeComplexity.Extreme) { width = 60; depth = 60; floors = 3; arenaCount = 30; }
            if (debug) Logger.LogInfo($"[Avalor] Config: complexity={MistsofAvalorPlugin.ComplexityConfig.Value} " +
                $"size={width}x{depth}x{floors} arenas={arenaCount} difficulty={MistsofAvalorPlugin.DifficultyConfig.Value} " +
                $"clutter={MistsofAvalorPlugin.ClutterConfig.Value} lighting={MistsofAvalorPlugin.LightingConfig.Value} mist={MistsofAvalorPlugin.MistConfig.Value}");

            float cellSize = AvalorMazeGrid.CellSize;
            float floorHeight = AvalorMazeGrid.FloorHeight;

            // Maze extent: Depth01 scales distance-from-start over this span for loot.
            mazeSpan = new Vector2(width * cellSize, depth * cellSize).magnitude;

            // Offset of cell (0,0,0) from the centre, since cell x sits at (x - width/2) *
            // cellSize. Example: Hard puts cell 0 twenty cell widths west and south of MazeCenter.
            // mazeSpan above is the footprint diagonal: 40x40 cells gives about 56.6 cell widths.
            float startX = (0 - width / 2f) * cellSize;
            float startZ = (0 - depth / 2f) * cellSize;

            var start = center + new Vector3(startX, 0, startZ);
            // Recomputes the same point ComputeStartLocation gave, from this method's own sizes.
            // The slab and dais below are placed at the unraised point.
            StartLocation = start + new Vector3(0f, 1.5f, 0f);

            // Megafloor base slab.
            GameObject mf = ZNetScene.instance?.GetPrefab("Avalor_MegaFloor");
            if (mf != null)
            {
                InstantiatePiece(mf, start, Quaternion.identity);
            }

            // Entrance dais.
            GameObject entDias = ZNetScene.instance?.GetPrefab("Avalor_StartDais");
            if (entDias != null)
            {
                InstantiatePiece(entDias, start, Quaternion.identity);
            }
            if (debug) Logger.LogInfo($"[Avalor] Entrance platform placed at {StartLocation}.");

            // Indexed [x, floor, z]. Each element gets the constructor, so every wall starts
            // closed.
            MazeCell[,,] grid = new MazeCell[width, floors, depth];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < floors; y++)
                {
                    for (int z = 0; z < depth; z++) grid[x, y, z] = new MazeCell();
                }
            }

            // Unseeded, so each generation differs; every later random choice draws from this one
            // instance.
            System.Random rnd = new System.Random();
            Stack<Vector3Int> stack = new Stack<Vector3Int>();
            // Carving starts at the entrance cell (0,0,0).
            Vector3Int currentNode = new Vector3Int(0, 0, 0);

            grid[currentNode.x, currentNode.y, currentNode.z].visited = true;
            stack.Push(currentNode);

            // Iterative depth-first carving. The popped cell is pushed back while it still has an
            // unvisited neighbour; the wall to a random neighbour is removed and that neighbour is
            // pushed on top. When a pop finds no neighbour, the cell is dropped and the walk
            // resumes from the cell beneath it on the stack.
            while (stack.Count > 0)
            {
                currentNode = stack.Pop();
                // Vertical neighbours appear only on a 15% roll inside GetUnvisitedNeighbors, so
                // each pop has a fresh chance of offering stairs.
                List<Vector3Int> neighbors = GetUnvisitedNeighbors(currentNode, grid, width, floors, depth, rnd);
                
                if (neighbors.Count > 0)
                {
                    stack.Push(currentNode);
                    Vector3Int chosen = neighbors[rnd.Next(neighbors.Count)];
                    RemoveWall(currentNode, chosen, grid);
                    grid[chosen.x, chosen.y, chosen.z].visited = true;
                    stack.Push(chosen);
                }
            }

            // --- Loop-Breaking Ruins ---
            // Randomly punch 35% of dead-ends into dilapidated alternative pathways without dead-ends.
            for (int x = 1; x < width - 1; x++)
            {
                // Only interior columns are considered (x from 1 to width-2, z from 1 to depth-2),
                // so no loop is punched through the outer boundary.
                for (int y = 0; y < floors; y++)
                {
                    for (int z = 1; z < depth - 1; z++)
                    {
                        // This counts closed walls. A value of 3 or more means
                        // the cell is a dead end.
                        int closedWalls = 0;
                        // Only the four side walls are counted, so ceiling and floor openings do
                        // not matter here. A cell connected only vertically counts 4.
                        if (grid[x, y, z].wallTop) closedWalls++;
                        if (grid[x, y, z].wallBottom) closedWalls++;
                        if (grid[x, y, z].wallLeft) closedWalls++;
                        if (grid[x, y, z].wallRight) closedWalls++;

                        // If it is a dead-end cell (3 closed walls)
                        if (closedWalls >= 3 && rnd.NextDouble() < 0.35) 
                        {
                            // Punch a loop through one of the remaining 3 closed walls
                            List<Vector3Int> candidates = new List<Vector3Int>();
                            if (grid[x, y, z].wallTop && z < depth - 1) candidates.Add(new Vector3Int(x, y, z + 1));
                            if (grid[x, y, z].wallBottom && z > 0) candidates.Add(new Vector3Int(x, y, z - 1));
                            if (grid[x, y, z].wallLeft && x > 0) candidates.Add(new Vector3Int(x - 1, y, z));
                            if (grid[x, y, z].wallRight && x < width - 1) candidates.Add(new Vector3Int(x + 1, y, z));

                            // Example: a cell open only to the south has north, west and east as
                            // candidates. One is picked, and RemoveWall opens that wall on both
                            // sides.
                            if (candidates.Count > 0)
                            {
                                Vector3Int chosen = candidates[rnd.Next(candidates.Count)];
                                RemoveWall(new Vector3Int(x, y, z), chosen, grid);
                            }
                        }
                    }
                }
            }

            // --- THE CHAMBERS: Witch Lair & Treasure Vaults ---
            for (int i = 0; i < arenaCount; i++)
            {
                // Width 2x2, Width 3x3, or Width 4x4
                int ax = rnd.Next(1, width - 4);
                // ax lies in [1, width-5] and aWidth in [2, 4], so the block's last column
                // ax+aWidth-1 is at most width-2 and never reaches the outer ring; the same holds
                // for z. Nothing stops chambers from overlapping each other.
                int ay = rnd.Next(0, floors);
                int az = rnd.Next(1, depth - 4);
                int aWidth = rnd.Next(2, 5); // 2, 3, or 4

                // Carve out the arena
                for (int x = ax; x < ax + aWidth; x++)
                {
                    for (int z = az; z < az + aWidth; z++)
                    {
                        // Opens every wall between two cells inside the block on floor ay,
                        // clearing each shared wall on both cells. The block's outer walls stay as
                        // they were.
                        if (x < ax + aWidth - 1) { grid[x, ay, z].wallRight = false; grid[x + 1, ay, z].wallLeft = false; }
                        if (x > ax) { grid[x, ay, z].wallLeft = false; grid[x - 1, ay, z].wallRight = false; }
                        if (z < az + aWidth - 1) { grid[x, ay, z].wallTop = false; grid[x, ay, z + 1].wallBottom = false; }
                        if (z > az) { grid[x, ay, z].wallBottom = false; grid[x, ay, z - 1].wallTop = false; }
                    }
                }

                // World coordinates of the arena center.
                float arenaCenterX = (ax + (aWidth - 1) / 2f - width / 2f) * cellSize;
                // Centre of the block, which lies between cells for even sizes. Example: ax = 5,
                // aWidth = 3 and width = 40 give (5 + 1 - 20) = -14 cell widths on x; with aWidth
                // = 2 it is -14.5.
                float arenaCenterZ = (az + (aWidth - 1) / 2f - depth / 2f) * cellSize;
                // Floors are stacked floorHeight apart above MazeCenter.
                Vector3 arenaPos = center + new Vector3(arenaCenterX, ay * floorHeight, arenaCenterZ);

                GameObject lairChestPrefab = ZNetScene.instance?.GetPrefab("Avalor_Chest");

                // Witch Lair Arena (Spawning mobs + High-value chests)
                string[] spawnerNames = new string[] { "Spawner_DraugrPile", "BonePileSpawner" };
                GameObject spawnerPrefab = ZNetScene.instance?.GetPrefab(spawnerNames[rnd.Next(spawnerNames.Length)]);

                if (lairChestPrefab != null)
                {
                    // One chest per corner, up to aWidth - 1 chests.
                    int n = Mathf.Min(aWidth - 1, 4);
                    // Chests go at (±dist, ±dist) from the chamber centre, taking corners in the
                    // listed order. Example: aWidth = 3 gives two chests at (4.5, 4.5) and (-4.5,
                    // 4.5); aWidth = 2 gives one chest 3 m out on each axis.
                    float dist = aWidth * 1.5f;
                    Vector3[] corners = new Vector3[]
                    {
                        new Vector3(dist, 0, dist),
                        new Vector3(-dist, 0, dist),
                        new Vector3(-dist, 0, -dist),
                        new Vector3(dist, 0, -dist)
                    };
                    for (int ci = 0; ci < n; ci++)
                    {
                        Vector3 cPos = arenaPos + new Vector3(corners[ci].x, 0.02f, corners[ci].z);
                        GameObject placedChest = InstantiatePiece(lairChestPrefab, cPos, Quaternion.Euler(0, rnd.Next(0, 360), 0));
                        // Only 4x4 chambers can roll tier 2, with a 50% chance per chest; all
                        // others use tier 1.
                        int chestTier = aWidth == 4 && rnd.NextDouble() < 0.5 ? 2 : 1;
                        PopulateChest(placedChest, MistsofAvalorPlugin.DifficultyConfig.Value, chestTier);
                    }
                }

                // 55% chance per chamber of a single spawner when its prefab resolved.
                if (spawnerPrefab != null && aWidth >= 2 && rnd.NextDouble() < 0.55)
                {
                    // One spawner per qualifying arena, offset diagonally from the center.
                    int n = 1;
                    for (int s = 0; s < n; s++)
                    {
                        // Each sign is an independent coin toss, so the spawner lands on one of
                        // four diagonals aWidth metres out on both axes, for example (3, 3) or
                        // (-3, 3) in a 3x3 chamber.
                        int rxSign = rnd.NextDouble() > 0.5 ? 1 : -1;
                        int rzSign = rnd.NextDouble() > 0.5 ? 1 : -1;
                        float rx = rxSign * (aWidth * 1.0f);
                        float rz = rzSign * (aWidth * 1.0f);
                        Vector3 cPos = arenaPos + new Vector3(rx, AvalorMazeGenerator.FloorSurfaceLift(ay), rz);
                        InstantiatePiece(spawnerPrefab, cPos, Quaternion.identity);
                    }
                }
            }

            // --- Open the entrance cell toward its neighbours ---
            grid[0, 0, 0].wallRight = false;
            // Opens the entrance cell east and north, on both sides of each wall, so the start
            // cell always has those two exits. The width and depth checks guard a one-cell-wide
            // grid.
            if (width > 1) grid[1, 0, 0].wallLeft = false;
            grid[0, 0, 0].wallTop = false;
            if (depth > 1) grid[0, 0, 1].wallBottom = false;

            // Breadth-first search from the entrance over open walls on all six sides; every cell
            // it reaches gets its step count in distance.
            Queue<Vector3Int> bfsQueue = new Queue<Vector3Int>();
            bfsQueue.Enqueue(new Vector3Int(0, 0, 0));
            Vector3Int furthestCell = new Vector3Int(0, 0, 0);
            int maxDist = 0;

            // Reset visited flags for BFS
            for (int x = 0; x < width; x++) { for (int y = 0; y < floors; y++) { for (int z = 0; z < depth; z++) { grid[x, y, z].visited = false; } } }
            // The carving left visited flags set, so they are cleared first. The entrance is
            // marked before the loop so it is never enqueued again.
            grid[0, 0, 0].visited = true;

            while (bfsQueue.Count > 0)
            {
                Vector3Int c = bfsQueue.Dequeue();
                // Cells come off the queue in order of distance, so the value read is final.
                int d = grid[c.x, c.y, c.z].distance;

                // Strict > keeps the first cell found at the largest distance. Cells the search
                // never reaches keep distance 0 and cannot be chosen.
                if (d > maxDist) { maxDist = d; furthestCell = c; }

                if (!grid[c.x, c.y, c.z].wallTop && c.z < depth - 1 && !grid[c.x, c.y, c.z + 1].visited) { grid[c.x, c.y, c.z + 1].visited = true; grid[c.x, c.y, c.z + 1].distance = d + 1; bfsQueue.Enqueue(new Vector3Int(c.x, c.y, c.z + 1)); }
                if (!grid[c.x, c.y, c.z].wallBottom && c.z > 0 && !grid[c.x, c.y, c.z - 1].visited) { grid[c.x, c.y, c.z - 1].visited = true; grid[c.x, c.y, c.z - 1].distance = d + 1; bfsQueue.Enqueue(new Vector3Int(c.x, c.y, c.z - 1)); }
                if (!grid[c.x, c.y, c.z].wallRight && c.x < width - 1 && !grid[c.x + 1, c.y, c.z].visited) { grid[c.x + 1, c.y, c.z].visited = true; grid[c.x + 1, c.y, c.z].distance = d + 1; bfsQueue.Enqueue(new Vector3Int(c.x + 1, c.y, c.z)); }
                if (!grid[c.x, c.y, c.z].wallLeft && c.x > 0 && !grid[c.x - 1, c.y, c.z].visited) { grid[c.x - 1, c.y, c.z].visited = true; grid[c.x - 1, c.y, c.z].distance = d + 1; bfsQueue.Enqueue(new Vector3Int(c.x - 1, c.y, c.z)); }
                // Vertical moves follow the ceiling and floor flags that RemoveWall clears in
                // pairs.
                if (!grid[c.x, c.y, c.z].wallCeiling && c.y < floors - 1 && !grid[c.x, c.y + 1, c.z].visited) { grid[c.x, c.y + 1, c.z].visited = true; grid[c.x, c.y + 1, c.z].distance = d + 1; bfsQueue.Enqueue(new Vector3Int(c.x, c.y + 1, c.z)); }
                if (!grid[c.x, c.y, c.z].wallFloor && c.y > 0 && !grid[c.x, c.y - 1, c.z].visited) { grid[c.x, c.y - 1, c.z].visited = true; grid[c.x, c.y - 1, c.z].distance = d + 1; bfsQueue.Enqueue(new Vector3Int(c.x, c.y - 1, c.z)); }
            }

            // EXIT = the BFS apex, PRIZE = an open neighbour of it on the same floor (or the exit cell itself
            // when it has none).
            Vector3Int exitCell = furthestCell;
            // With ChooseAdjacentOpenCell's order, an exit open to the east puts the prize one
            // cell east.
            Vector3Int prizeCell = ChooseAdjacentOpenCell(grid, furthestCell, width, depth);
            // Yielding the IEnumerator makes Unity run the nested routine to its end, including
            // its one-frame pause, before chunk spawning starts.
            yield return PlaceExitAndPrize(center, exitCell, prizeCell, width, depth, cellSize, floorHeight);

            // --- Spawning procedural chunks ---
            GameObject chunkPrefab = ZNetScene.instance?.GetPrefab("Avalor_MazeChunk");
            // Counts only chunks that instantiated, for the debug summary.
            int spawnedChunks = 0;

            // 4x4-cell chunk footprints.
            int chunkWidth = 4;
            int chunkDepth = 4;

            // Calculate chunk grid counts to cover the main maze grid.
            int chunksX = Mathf.CeilToInt((float)width / chunkWidth);
            // Rounds up so a partial strip of cells still gets a chunk. Example: 20 / 4 = 5 and 60
            // / 4 = 15 chunks per axis, and Hard makes 10 x 10 = 100 chunks.
            int chunksZ = Mathf.CeilToInt((float)depth / chunkDepth);

            // Collect chunk coordinates and sort them outward from the chunk-grid origin.
            List<Vector2Int> chunkCoords = new List<Vector2Int>();
            for (int cx = 0; cx < chunksX; cx++)
            {
                for (int cz = 0; cz < chunksZ; cz++)
                {
                    chunkCoords.Add(new Vector2Int(cx, cz));
                }
            }

            // Sorts by squared distance from chunk (0,0), which holds the entrance cell, so chunks
            // near the start spawn in the first frames. List.Sort is unstable, so chunks at equal
            // distance, such as (1,0) and (0,1), come in no fixed order.
            chunkCoords.Sort((a, b) =>
            {
                float da = a.x * a.x + a.y * a.y;
                float db = b.x * b.x + b.y * b.y;
                return da.CompareTo(db);
            });

            for (int k = 0; k < chunkCoords.Count; k++)
            {
                var coord = chunkCoords[k];
                int cx = coord.x;
                int cz = coord.y;

                // chunkWidth x chunkDepth x floors wall masks
                byte[] chunkData = new byte[chunkWidth * chunkDepth * floors];
                // Flat layout per chunk: index = y * 16 + ix * 4 + iz, so floor varies slowest,
                // then x, then z.
                int dataIdx = 0;

                for (int y = 0; y < floors; y++)
                {
                    for (int ix = 0; ix < chunkWidth; ix++)
                    {
                        for (int iz = 0; iz < chunkDepth; iz++)
                        {
                            // Chunk cell (ix, iz) maps to grid cell (cx*4 + ix, cz*4 + iz); cells
                            // past the grid edge keep mask 0.
                            int gridX = cx * chunkWidth + ix;
                            int gridZ = cz * chunkDepth + iz;

                            byte mask = 0;
                            if (gridX < width && gridZ < depth)
                            {
                                var cell = grid[gridX, y, gridZ];
                                // Bits per cell are 1 top (+z), 2 bottom, 4 left, 8 right, 16
                                // floor, 32 ceiling and 64 open shaft. Example: a cell closed only
                                // on top and right, with floor and ceiling intact, gives 1 + 8 +
                                // 16 + 32 = 57.
                                if (cell.wallTop) mask |= 1;
                                if (cell.wallBottom) mask |= 2;
                                if (cell.wallLeft) mask |= 4;
                                if (cell.wallRight) mask |= 8;
                                if (cell.wallFloor) mask |= 16;
                                if (cell.wallCeiling) mask |= 32;
                                // Bit 64: open shaft - this cell's floor is gone and it is not on the
                                // bottom floor.
                                if (!cell.wallFloor && y > 0) mask |= 64;
                            }
                            chunkData[dataIdx++] = mask;
                        }
                    }
                }

                // World coordinates of the center of this chunk.
                float chunkCenterX = (cx * chunkWidth + (chunkWidth - 1) / 2f - width / 2f) * cellSize;
                // Centre of the 4x4 block. Chunk (0,0) with width 40 sits at (0 + 1.5 - 20) =
                // -18.5 cell widths on x, midway between its second and third columns. Chunks sit
                // at MazeCenter height whatever the floor count.
                float chunkCenterZ = (cz * chunkDepth + (chunkDepth - 1) / 2f - depth / 2f) * cellSize;
                Vector3 chunkPos = center + new Vector3(chunkCenterX, 0, chunkCenterZ);

                if (chunkPrefab != null)
                {
                    GameObject spawnedChunk = InstantiatePiece(chunkPrefab, chunkPos, Quaternion.identity);
                    if (spawnedChunk != null)
                    {
                        spawnedChunks++;
                        ZNetView view = spawnedChunk.GetComponent<ZNetView>();
                        if (view != null && view.GetZDO() != null)
                        {
                            // The mask array is stored on the chunk's ZDO together with its
                            // dimensions. A chunk whose instance has no ZNetView or ZDO carries no
                            // data, though it is still counted.
                            view.GetZDO().Set("Avalor_ChunkData", chunkData);
                            view.GetZDO().Set("Avalor_ChunkWidth", chunkWidth);
                            view.GetZDO().Set("Avalor_ChunkDepth", chunkDepth);
                            view.GetZDO().Set("Avalor_ChunkFloors", floors);
                        }
                    }
                }

                // One chunk per frame.
                yield return null;
            }

            // Each lookup falls back to a second prefab name when the first is not registered.
            GameObject mistPrefab = ZNetScene.instance?.GetPrefab("Avalor_Mist") ?? ZNetScene.instance?.GetPrefab("vfx_swamp_mist");
            GameObject torchPrefab = ZNetScene.instance?.GetPrefab("Avalor_CryptTorch") ?? ZNetScene.instance?.GetPrefab("piece_walltorch");

            GameObject spikePrefab = ZNetScene.instance?.GetPrefab("Avalor_SpikeTrap");
            GameObject poisonPrefab = ZNetScene.instance?.GetPrefab("Avalor_PoisonTrap");
            GameObject chainPrefab = ZNetScene.instance?.GetPrefab("Avalor_Clutter_Chain");
            GameObject gatePrefab = ZNetScene.instance?.GetPrefab("Avalor_Gate");
            GameObject vaultChestPrefab = ZNetScene.instance?.GetPrefab("Avalor_VaultChest") ?? ZNetScene.instance?.GetPrefab("Avalor_Chest");
            GameObject archwayPrefab = ZNetScene.instance?.GetPrefab("Avalor_Archway");

            // Static decor clones.
            string[] floorPropNames = new[] { "Avalor_Clutter_stone_pile", "Avalor_Clutter_BoneFragments", "Avalor_Clutter_Pickable_SunkenCryptRandom", "Avalor_Clutter_Pickable_ForestCryptRandom", "Avalor_Clutter_Pickable_ForestCryptRemains01", "Avalor_Clutter_Pickable_ForestCryptRemains02", "Avalor_Clutter_Pickable_ForestCryptRemains03", "Avalor_Clutter_Pickable_ForestCryptRemains04" };
            string[] wallBasePropNames = new[] { "Avalor_Clutter_dvergrprops_crate", "Avalor_Clutter_dvergrprops_barrel", "Avalor_Clutter_dvergrprops_crate_long", "Avalor_Clutter_crypt_skeleton_chest", "Avalor_Clutter_wood_stack", "Avalor_Clutter_bone_stack" };
            string[] wallHangNames = new[] { "Avalor_Clutter_piece_banner01", "Avalor_Clutter_piece_banner02", "Avalor_Clutter_piece_banner03", "Avalor_Clutter_piece_banner04", "Avalor_Clutter_piece_banner05", "Avalor_Clutter_dvergrprops_banner", "Avalor_Clutter_dvergrprops_hooknchain" }; // dvergrprops_hooknchain is a chain+hook banner-ish strip
            string[] wallShieldNames = new[] { "Avalor_Clutter_ShieldWood", "Avalor_Clutter_ShieldBronzeBuckler", "Avalor_Clutter_ShieldIronBuckler", "Avalor_Clutter_ShieldSerpentscale", "Avalor_Clutter_ShieldCarapace" };

            // Built once and passed by ref to the placement helpers, so their torch and clutter
            // counters build up across the whole pass. The clutter budget is 850 for Extreme, 0
            // for None and 480 for every other density.
            GenContext genCtx = new GenContext
            {
                gen = this,
                torchPrefab = torchPrefab,
                torchCount = 0,
                offset = cellSize / 2f,
                rnd = rnd,
                floorPropPrefabs = ResolvePrefabs(floorPropNames),
                wallBasePropPrefabs = ResolvePrefabs(wallBasePropNames),
                wallHangPrefabs = ResolvePrefabs(wallHangNames),
                wallShieldPrefabs = ResolvePrefabs(wallShieldNames),
                clutterCount = 0,
                maxClutter = MistsofAvalorPlugin.ClutterConfig.Value == ClutterDensity.Extreme ? 850 : (MistsofAvalorPlugin.ClutterConfig.Value == ClutterDensity.None ? 0 : 480),
            };
            if (debug)
                Logger.LogInfo($"[Avalor] Clutter resolved: floorProps={genCtx.floorPropPrefabs.Length}/{floorPropNames.Length} " +
                    $"wallBase={genCtx.wallBasePropPrefabs.Length}/{wallBasePropNames.Length} hang={genCtx.wallHangPrefabs.Length}/{wallHangNames.Length} " +
                    $"shields={genCtx.wallShieldPrefabs.Length}/{wallShieldNames.Length}");
            // Fires only in debug mode, and only when at least one pool lost a name.
            if (debug && (genCtx.floorPropPrefabs.Length < floorPropNames.Length || genCtx.wallBasePropPrefabs.Length < wallBasePropNames.Length ||
                          genCtx.wallHangPrefabs.Length < wallHangNames.Length || genCtx.wallShieldPrefabs.Length < wallShieldNames.Length))
                Logger.LogWarning("[Avalor] Some clutter prefabs failed to resolve - check the Avalor_Clutter_* clones in ClonePrefabs.");

            // Per-wall torch chance, rolled on right, top and left walls; bottom walls never get a
            // torch roll.
            float torchChance = 0.35f;
            int mistCount = 0;
            int chainCount = 0;
            int vaults = 0;
            int loopCounter = 0;

            // Reused across cells; only cellPos is rewritten for each cell.
            CellContext cellCtx = default;

            // Visits every cell, floor by floor. Within a cell the rolls run in a fixed order:
            // mist, chain, trap, floor props, walls, then vault.
            for (int y = 0; y < floors; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int z = 0; z < depth; z++)
                    {
                        MazeCell cell = grid[x, y, z];

                        // Uses the same cell-centre formula as the start and exit positions, so
                        // cell (0,0,0) lies exactly at the unraised start point.
                        float cellWorldX = (x - width / 2f) * cellSize;
                        float cellWorldZ = (z - depth / 2f) * cellSize;

                        cellCtx.cellPos = center + new Vector3(cellWorldX, y * floorHeight, cellWorldZ);

                        // 1.5% per cell with a cap of 16 mist volumes. Once the cap is reached the
                        // && short-circuits and no random number is drawn.
                        if (mistPrefab != null && mistCount < 16 && genCtx.rnd.NextDouble() < 0.015)
                        {
                            mistCount++;
                            InstantiatePiece(mistPrefab, cellCtx.cellPos, Quaternion.identity);
                        }

                        // Chain hanging from the ceiling; none when clutter is off.
                        if (MistsofAvalorPlugin.ClutterConfig.Value != ClutterDensity.None
                            && chainPrefab != null && chainCount < 40 && genCtx.rnd.NextDouble() < 0.05) // max 40 chains
                        {
                            chainCount++;
                            // Uniform offset in [-(cellSize/2 - 1), cellSize/2 - 1), which keeps
                            // the chain at least 1 m inside the cell edges. It hangs at
                            // floorHeight - FloorSurface above the cell base, just under the next
                            // floor level.
                            float lx = (float)(genCtx.rnd.NextDouble() * (cellSize - 2f) - (cellSize / 2f - 1f));
                            float lz = (float)(genCtx.rnd.NextDouble() * (cellSize - 2f) - (cellSize / 2f - 1f));
                            InstantiatePiece(chainPrefab, cellCtx.cellPos + new Vector3(lx, floorHeight - FloorSurface, lz),
                                Quaternion.Euler(0, genCtx.rnd.Next(0, 360), 0));
                        }

                        // Any difficulty other than Normal or Hardcore uses 2%.
                        float spawnChance = 0.02f;
                        if (MistsofAvalorPlugin.DifficultyConfig.Value == DifficultyLevel.Normal)
                            spawnChance = 0.08f;
                        else if (MistsofAvalorPlugin.DifficultyConfig.Value == DifficultyLevel.Hardcore)
                            spawnChance = 0.15f;

                        // Traps go only on the ground floor and more than 30 m from StartLocation.
                        // Example: on Hardcore about 15% of qualifying cells get a trap, split
                        // evenly between spike and poison.
                        if (y == 0 && Vector3.Distance(cellCtx.cellPos, StartLocation) > 30f && genCtx.rnd.NextDouble() < spawnChance)
                        {
                            GameObject prefab = (genCtx.rnd.NextDouble() < 0.5) ? spikePrefab : poisonPrefab;
                            if (prefab != null)
                            {
                                // Placed 2.5 m below the cell base height.
                                InstantiatePiece(prefab, cellCtx.cellPos + new Vector3(0, -2.5f, 0), Quaternion.identity);
                            }
                        }

                        // Generated Local Ground Clutter (Decals & Pickables)
                        ClutterDensity cLevel = MistsofAvalorPlugin.ClutterConfig.Value;
                        // None gives 0 passes; High 1 at 75%; Higher 2 at 75%; Extreme 3 at 90%;
                        // any other value 1 at 45%. The overall maxClutter budget still caps the
                        // total.
                        int propPasses;
                        double propChance;
                        switch (cLevel)
                        {
                            case ClutterDensity.None: propPasses = 0; propChance = 0.0; break;
                            case ClutterDensity.High: propPasses = 1; propChance = 0.75; break;
                            case ClutterDensity.Higher: propPasses = 2; propChance = 0.75; break;
                            case ClutterDensity.Extreme: propPasses = 3; propChance = 0.90; break;
                            default: propPasses = 1; propChance = 0.45; break; // Normal
                        }

                        // Props land within ±(cellSize/2 - 1.5) on each axis, keeping them 1.5 m
                        // clear of the walls.
                        for (int p = 0; p < propPasses; p++)
                            if (genCtx.rnd.NextDouble() < propChance)
                                PlaceFloorProp((float)(genCtx.rnd.NextDouble() * (cellSize - 3f) - (cellSize / 2f - 1.5f)),
                                    (float)(genCtx.rnd.NextDouble() * (cellSize - 3f) - (cellSize / 2f - 1.5f)),
                                    ref genCtx, ref cellCtx);

                        // Generated Wall Clutter & Torches
                        int closedWalls = 0;
                        // Each closed side adds to closedWalls for the vault test below, may get a
                        // torch, and always gets a PopulateWallClutter call with the normal
                        // pointing back into the cell.
                        if (cell.wallRight)
                        {
                            closedWalls++;
                            if (genCtx.rnd.NextDouble() < torchChance)
                            {
                                // The torch sits 0.8 m in from the wall at FloorSurface height.
                                // Each wall has its own yaw: -90° right, 180° top, 90° left.
                                Vector3 torchPos = cellCtx.cellPos + new Vector3(genCtx.offset - 0.8f, FloorSurface, 0);
                                Quaternion torchRot = Quaternion.Euler(0, -90, 0);
                                InstantiateTorch(torchPos, torchRot, ref genCtx);
                            }
                            PopulateWallClutter(Vector3.left, Quaternion.LookRotation(Vector3.left, Vector3.up), ref genCtx, ref cellCtx);
                        }
                        if (cell.wallTop)
                        {
                            closedWalls++;
                            if (genCtx.rnd.NextDouble() < torchChance)
                            {
                                Vector3 torchPos = cellCtx.cellPos + new Vector3(0, FloorSurface, genCtx.offset - 0.8f);
                                Quaternion torchRot = Quaternion.Euler(0, 180, 0);
                                InstantiateTorch(torchPos, torchRot, ref genCtx);
                            }
                            PopulateWallClutter(Vector3.back, Quaternion.LookRotation(Vector3.back, Vector3.up), ref genCtx, ref cellCtx);
                        }
                        // Bottom walls get clutter but no torch roll.
                        if (cell.wallBottom)
                        {
                            closedWalls++;
                            PopulateWallClutter(Vector3.forward, Quaternion.LookRotation(Vector3.forward, Vector3.up), ref genCtx, ref cellCtx);
                        }
                        if (cell.wallLeft)
                        {
                            closedWalls++;
                            if (genCtx.rnd.NextDouble() < torchChance)
                            {
                                Vector3 torchPos = cellCtx.cellPos + new Vector3(-genCtx.offset + 0.8f, FloorSurface, 0);
                                Quaternion torchRot = Quaternion.Euler(0, 90, 0);
                                InstantiateTorch(torchPos, torchRot, ref genCtx);
                            }
                            PopulateWallClutter(Vector3.right, Quaternion.LookRotation(Vector3.right, Vector3.up), ref genCtx, ref cellCtx);
                        }

                        // Gated vault: gate, archway and vault chest in a dead-end cell - never at a stair,
                        // start, exit or prize cell.
                        bool isStairs = !cell.wallFloor || !cell.wallCeiling;
                        // Cells with any vertical opening, cells within 30 m of the spawn, and the
                        // exit and prize cells are all excluded from vaults.
                        bool isNearStart = Vector3.Distance(cellCtx.cellPos, StartLocation) < 30f;
                        bool isExit = (x == exitCell.x && y == exitCell.y && z == exitCell.z);
                        bool isPrize = (x == prizeCell.x && y == prizeCell.y && z == prizeCell.z);
                        // As above, 3 or more closed walls means a dead end
                        // with one open side.
                        if (closedWalls >= 3 && !isStairs && !isNearStart && !isExit && !isPrize && gatePrefab != null && vaultChestPrefab != null && genCtx.rnd.NextDouble() < 0.4)
                        {
                            // The arch goes on the first open side found in the order top, bottom,
                            // right, left, half a cell from the centre. Z sides keep identity
                            // rotation and x sides turn 90°. A cell closed on all four sides keeps
                            // the arch at its centre.
                            Vector3 archPos = cellCtx.cellPos;
                            Quaternion archRot = Quaternion.identity;
                            if (!cell.wallTop) { archPos += new Vector3(0, 0, genCtx.offset); archRot = Quaternion.identity; }
                            else if (!cell.wallBottom) { archPos += new Vector3(0, 0, -genCtx.offset); archRot = Quaternion.identity; }
                            else if (!cell.wallRight) { archPos += new Vector3(genCtx.offset, 0, 0); archRot = Quaternion.Euler(0, 90, 0); }
                            else if (!cell.wallLeft) { archPos += new Vector3(-genCtx.offset, 0, 0); archRot = Quaternion.Euler(0, 90, 0); }
                            // Keeps the arch at the cell's base height.
                            archPos.y = cellCtx.cellPos.y;

                            InstantiatePiece(gatePrefab, archPos, archRot);

                            if (archwayPrefab != null)
                            {
                                InstantiatePiece(archwayPrefab, archPos, archRot);
                            }

                            // Vault chests always use loot tier 3.
                            GameObject placedVaultChest = InstantiatePiece(vaultChestPrefab, cellCtx.cellPos + new Vector3(0, ChestSeat, 0), Quaternion.Euler(0, genCtx.rnd.Next(0, 360), 0));
                            PopulateChest(placedVaultChest, MistsofAvalorPlugin.DifficultyConfig.Value, 3);
                            vaults++;
                        }

                            // Yields after every 30 cells. Example: Hard has 40 x 40 x 2 = 3200
                            // cells, so about 106 frames.
                            loopCounter++;
                            if (loopCounter >= 30)
                            {
                                loopCounter = 0;
                                yield return null;
                            }
                    }
                }
            }

            if (debug)
            {
                Logger.LogInfo($"[Avalor] Generation complete in {Time.realtimeSinceStartup - t0:F1}s: " +
                    $"chunks={spawnedChunks} torches={genCtx.torchCount}/{200} vaults={vaults} tracked-ZDOs={spawnedZDOs.Count}");
            }
            // Commit the persistent generated flag only now, after this generation walked to completion.
            AvalorResetManager.Instance?.MarkGenerated();
            // Cleared after MarkGenerated, so a finished build is recorded before callers see the
            // flag drop.
            IsGenerating = false;
            AvalorMazeGrid.Invalidate(); // fresh pieces, fresh colliders - don't trust a stale walk
        }

        // Prefers an open same-floor neighbour: east, west, north, south; falls back to the cell itself.
        private static Vector3Int ChooseAdjacentOpenCell(MazeCell[,,] grid, Vector3Int cell, int width, int depth)
        {
            // The bounds checks stop an open flag on the grid edge from pointing outside. When no
            // side is open, the exit cell itself comes back, and PlaceExitAndPrize puts the chest
            // beside the portal.
            MazeCell c = grid[cell.x, cell.y, cell.z];
            if (!c.wallRight && cell.x < width - 1) return new Vector3Int(cell.x + 1, cell.y, cell.z);
            if (!c.wallLeft && cell.x > 0) return new Vector3Int(cell.x - 1, cell.y, cell.z);
            if (!c.wallTop && cell.z < depth - 1) return new Vector3Int(cell.x, cell.y, cell.z + 1);
            if (!c.wallBottom && cell.z > 0) return new Vector3Int(cell.x, cell.y, cell.z - 1);
            return cell;
        }

        // Torch placement under a hard cap of 200.
        private GameObject InstantiateTorch(Vector3 pos, Quaternion rot, ref GenContext ctx)
        {
            // A null prefab, or 200 torches already placed, returns null without counting.
            if (ctx.torchPrefab == null || ctx.torchCount >= 200) return null;
            ctx.torchCount++;
            return InstantiatePiece(ctx.torchPrefab, pos, rot);
        }

        // Instantiate-time ZDO tagging: O(placed pieces).
        private GameObject InstantiatePiece(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            // Every object this class creates comes through here, so the spawnedZDOs list and the
            // AvalorMazePiece tag cover all of them that carry a ZDO.
            if (prefab == null) return null;
            GameObject piece = Instantiate(prefab, position, rotation);
            ZNetView netView = piece.GetComponent<ZNetView>();
            // Objects without a ZNetView or ZDO are created but neither tagged nor tracked, so the
            // wipe and recovery scans cannot find them later.
            if (netView != null && netView.GetZDO() != null)
            {
                // Tag the ZDO so maze pieces can be found again after a reload.
                netView.GetZDO().Set("AvalorMazePiece", 1);
                spawnedZDOs.Add(netView.GetZDO().m_uid);
            }
            return piece;
        }

        /// <summary>
        /// Empties the chest's default drops and adds exactly one Avalor_Greatsword. A null chest,
        /// or one without a Container, is skipped.
        /// </summary>
        private void PlaceGreatswordPrize(GameObject chestObj)
        {
            if (chestObj == null) return;
            Container container = chestObj.GetComponent<Container>();
            if (container == null) return;

            container.m_defaultItems.m_drops.Clear();

            // The prize chest holds the Greatsword only; a missing item is never replaced by a random roll.
            if (!AvalorLootManager.AddGuaranteed(container, "Avalor_Greatsword", 1))
            {
                Logger.LogWarning("[Avalor] Avalor_Greatsword not registered - prize chest left EMPTY.");
                return;
            }
            if (MistsofAvalorPlugin.DebugLogging.Value)
                Logger.LogInfo("[Avalor] greatsword prize placed in the blackmetal chest at the escape portal.");
        }

        // Clears the default drops and fills the chest by difficulty, tier and depth.
        private void PopulateChest(GameObject chestObj, DifficultyLevel diff, int lootTier = 1)
        {
            // A null chest, a missing Container or a missing inventory leaves the object as it was
            // placed.
            if (chestObj == null) return;

            Container container = chestObj.GetComponent<Container>();
            if (container == null || container.GetInventory() == null) return;

            // The default drops are cleared so that only the loot manager's roll fills the chest.
            container.m_defaultItems.m_drops.Clear();

            // Example: a chest 100 m from StartLocation with a 200 m mazeSpan gets depth01 0.5.
            float depth01 = Depth01(chestObj.transform.position);
            AvalorLootManager.PopulateChest(container, diff, lootTier, depth01, null);
        }

        // Normalised distance from the start - drives depth01 for loot.
        private float Depth01(Vector3 pos)
        {
            // mazeSpan stays 0 until GenerateMaze sets it, so a neutral 0.5 is returned before
            // then.
            if (mazeSpan <= 0f) return 0.5f;
            return Mathf.Clamp01(Vector3.Distance(pos, StartLocation) / mazeSpan);
        }

        /// <summary>
        /// Footprint diagonal in metres; 40 x 40 cells gives about 56.6 cell widths.
        /// </summary>
        private float mazeSpan; // set once per generation: extent of the maze footprint in metres

        /// <summary>
        /// Places the shrine, exit portal and recall rune at the exit cell, waits one frame, then
        /// places and fills the prize chest. The portal and chest prefabs each fall back to a
        /// second name, and each failure is logged rather than thrown.
        /// </summary>
        private IEnumerator PlaceExitAndPrize(Vector3 center, Vector3Int exitCell, Vector3Int prizeCell, int width, int depth, float cellSize, float floorHeight)
        {
            float eX = (exitCell.x - width / 2f) * cellSize;
            float eZ = (exitCell.z - depth / 2f) * cellSize;
            float exitFloorY = exitCell.y * floorHeight; // the exit cell's own floor level

            // Centre of the cell on x and z, 0.5 m above the exit cell's own floor.
            Vector3 exitPos = center + new Vector3(eX, exitFloorY + 0.5f, eZ);

            // The shrine stands on the cell floor, behind the portal.
            GameObject shrinePrefab = ZNetScene.instance?.GetPrefab("Avalor_EndShrine");
            // The shrine stands 2.4 m toward +z from the portal, at floor level.
            if (shrinePrefab != null)
                InstantiatePiece(shrinePrefab, new Vector3(exitPos.x, center.y + exitFloorY, exitPos.z + 2.4f), Quaternion.identity);

            // Exit portal; the overworld portal is the fallback when the exit portal is not registered.
            GameObject exitPortalPrefab = ZNetScene.instance?.GetPrefab("Avalor_ExitPortal");
            if (exitPortalPrefab == null)
            {
                exitPortalPrefab = ZNetScene.instance?.GetPrefab("Avalor_OverworldPortal");
                Logger.LogWarning("[Avalor][FAIL] Avalor_ExitPortal is not registered - falling back to the 7m overworld monument at the maze exit. It will clip the ceiling, but the labyrinth stays completable. Check CreateExitPortal in AvalorAssetManager.");
            }
            if (exitPortalPrefab != null)
            {
                // The log separates a failed instantiate from success; the rune is placed in
                // either case once a portal prefab exists.
                if (InstantiatePiece(exitPortalPrefab, exitPos, Quaternion.identity) == null)
                    Logger.LogError("[Avalor][FAIL] the exit portal failed to instantiate - THIS LABYRINTH HAS NO WAY OUT. Use avalor_reset to regenerate it.");
                else
                    Logger.LogInfo($"[Avalor] exit portal placed at cell {exitCell} -> {exitPos:F1}.");
                // A recall rune stone beside the portal.
                GameObject runePrefab = ZNetScene.instance?.GetPrefab("Avalor_RecallRune");
                // The rune sits 2 m toward -z, on the opposite side of the portal from the shrine.
                if (runePrefab != null)
                    InstantiatePiece(runePrefab, exitPos + new Vector3(0, 0, -2.0f), Quaternion.identity);
            }
            else Logger.LogError("[Avalor][FAIL] neither Avalor_ExitPortal nor Avalor_OverworldPortal is registered - THIS LABYRINTH HAS NO WAY OUT. Prefab cloning failed; check the load log for 'CreateExitPortal failed'.");

            // Prize chest in the neighbouring open cell, or beside the portal when there is none.
            yield return null;
            // This lookup runs after the one-frame pause. With no prefab under either name the
            // routine ends and the labyrinth has no prize.
            GameObject prizeChestPrefab = ZNetScene.instance?.GetPrefab("Avalor_PrizeChest");
            if (prizeChestPrefab == null)
            {
                prizeChestPrefab = ZNetScene.instance?.GetPrefab("piece_chest_blackmetal");
                Logger.LogWarning("[Avalor][FAIL] Avalor_PrizeChest is not registered - falling back to raw piece_chest_blackmetal, which WILL destroy itself on the maze floor. Check CreatePrizeChest in AvalorAssetManager.");
            }
            if (prizeChestPrefab == null)
            {
                Logger.LogError("[Avalor][FAIL] no prize chest prefab at all - the Avalorian Greatsword was NOT placed in this labyrinth.");
                yield break;
            }

            Vector3 prizePos;
            // The chest goes at the centre of the prize cell on its own floor, at chest-seat
            // height. When ChooseAdjacentOpenCell returned the exit itself, the chest goes 1.6 m
            // east of the portal instead.
            if (prizeCell != exitCell)
            {
                float pX = (prizeCell.x - width / 2f) * cellSize;
                float pZ = (prizeCell.z - depth / 2f) * cellSize;
                prizePos = center + new Vector3(pX, prizeCell.y * floorHeight + ChestSeat, pZ);
            }
            else
            {
                prizePos = new Vector3(exitPos.x + 1.6f, center.y + exitFloorY + ChestSeat, exitPos.z); // fallback: a floor spot beside the portal
                Logger.LogWarning("[Avalor][FAIL] exit cell reports no open side - prize chest placed in-cell as a fallback. It shares the portal's cell but is still reachable.");
            }
            GameObject placed = InstantiatePiece(prizeChestPrefab, prizePos, Quaternion.Euler(0, 90, 0));
            if (placed == null)
                Logger.LogError("[Avalor][FAIL] the greatsword prize chest failed to instantiate.");
            else
                Logger.LogInfo($"[Avalor] greatsword prize chest placed at cell {prizeCell} -> {prizePos:F1}.");
            // PlaceGreatswordPrize returns at once for a null chest, so a failed instantiate ends
            // with only the error above.
            PlaceGreatswordPrize(placed);
        }

        /// <summary>
        /// Lists the four same-floor neighbours not yet visited, plus the floors below and above on
        /// a 15% roll. Example: corner cell (0,0,0) on a 2-floor grid can offer at most east, north
        /// and, on the roll, the cell above.
        /// </summary>
        private List<Vector3Int> GetUnvisitedNeighbors(Vector3Int current, MazeCell[,,] grid, int width, int floors, int depth, System.Random rnd)
        {
            var list = new List<Vector3Int>();
            if (current.x > 0 && !grid[current.x - 1, current.y, current.z].visited) list.Add(new Vector3Int(current.x - 1, current.y, current.z));
            if (current.x < width - 1 && !grid[current.x + 1, current.y, current.z].visited) list.Add(new Vector3Int(current.x + 1, current.y, current.z));
            if (current.z > 0 && !grid[current.x, current.y, current.z - 1].visited) list.Add(new Vector3Int(current.x, current.y, current.z - 1));
            if (current.z < depth - 1 && !grid[current.x, current.y, current.z + 1].visited) list.Add(new Vector3Int(current.x, current.y, current.z + 1));
            
            // The roll is drawn on every call, even when both vertical moves are out of range.
            if (rnd.NextDouble() < 0.15)
            {
                if (current.y > 0 && !grid[current.x, current.y - 1, current.z].visited) list.Add(new Vector3Int(current.x, current.y - 1, current.z));
                if (current.y < floors - 1 && !grid[current.x, current.y + 1, current.z].visited) list.Add(new Vector3Int(current.x, current.y + 1, current.z));
            }
            return list;
        }

        /// <summary>
        /// Opens the wall shared by two adjacent cells on both sides, so each cell's flags agree
        /// with its neighbour's. Pairs that differ on more than one axis change nothing.
        /// </summary>
        private void RemoveWall(Vector3Int current, Vector3Int chosen, MazeCell[,,] grid)
        {
            // Same column: a vertical link clears the lower cell's ceiling and the upper cell's
            // floor.
            if (current.x == chosen.x && current.z == chosen.z)
            {
                if (current.y < chosen.y) { grid[current.x, current.y, current.z].wallCeiling = false; grid[chosen.x, chosen.y, chosen.z].wallFloor = false; }
                else if (current.y > chosen.y) { grid[current.x, current.y, current.z].wallFloor = false; grid[chosen.x, chosen.y, chosen.z].wallCeiling = false; }
            }
            else if (current.y == chosen.y)
            {
                // Same floor: moving +z clears top and bottom, moving +x clears right and left,
                // and the reverse directions mirror them.
                if (current.x == chosen.x && current.z < chosen.z) { grid[current.x, current.y, current.z].wallTop = false; grid[chosen.x, chosen.y, chosen.z].wallBottom = false; }
                else if (current.x == chosen.x && current.z > chosen.z) { grid[current.x, current.y, current.z].wallBottom = false; grid[chosen.x, chosen.y, chosen.z].wallTop = false; }
                else if (current.x < chosen.x && current.z == chosen.z) { grid[current.x, current.y, current.z].wallRight = false; grid[chosen.x, chosen.y, chosen.z].wallLeft = false; }
                else if (current.x > chosen.x && current.z == chosen.z) { grid[current.x, current.y, current.z].wallLeft = false; grid[chosen.x, chosen.y, chosen.z].wallRight = false; }
            }
        }

        // Removes tracked maze pieces above y=505, yielding every 50 tracked ids.
        public IEnumerator RemoveCeiling()
        {
            // Counts tracked ids, not deletions, so the yield comes every 50 entries whether or
            // not they were removed.
            int destroyCount = 0;
            foreach (ZDOID id in spawnedZDOs)
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                // 505 is 5 m above MazeCenter's height of 500, so only pieces more than 5 m above
                // the labyrinth base go. Ids with no ZDO are skipped, and the list itself is left
                // unchanged.
                if (z != null && z.GetPosition().x > AvalorRegion.SkyRegionX && z.GetPosition().y > 505f)
                {
                    // Ownership is taken first: a destroy of a ZDO this machine does not own is ignored.
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                }
                destroyCount++;
                if (destroyCount >= 50)
                {
                    destroyCount = 0;
                    yield return null;
                }
            }
        }

        // Lift above a floor's base for pieces standing on it; the same on every floor.
        private static float FloorSurfaceLift(int floorIndex)
        {
            return FloorSurface;
        }

        // Resolves authored clones that are registered on this ZNet.
        private static GameObject[] ResolvePrefabs(string[] names)
        {
            // Keeps array order and drops names that are not registered, so the result can be
            // shorter than names or empty; the clutter helpers check for empty arrays before
            // drawing from them.
            var found = new List<GameObject>();
            for (int i = 0; i < names.Length; i++)
            {
                GameObject p = ZNetScene.instance?.GetPrefab(names[i]);
                if (p != null) found.Add(p);
            }
            return found.ToArray();
        }
    }
}
