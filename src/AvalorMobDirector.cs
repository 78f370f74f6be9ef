/*
 * Keeps the sky maze stocked with hostile mobs and guards its exit with one end boss, the Warden,
 * working only on the server. Update adds up frame time and runs ManageMobs every five seconds.
 * ManageMobs finds players within 300 units of the maze and culls tracked mobs that are 50 or more
 * units from all of them. After a 20-second grace it runs ManageEndBoss and tops up mobs around
 * each player. Mobs are tracked by ZDOID in _activeMobIds and tagged with ZDO keys.
 * RecoverActiveMobs can re-adopt them after a restart, and the Warden's kill flag on the exit ZDO
 * outlives its Character. OnMazeWiped clears all per-maze state, including the static exit cache
 * that TryFindExit shares.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Singleton component: Awake assigns Instance unconditionally, so the most recently awakened
    /// director is the one Instance points at.
    /// </summary>
    public class AvalorMobDirector : MonoBehaviour
    {
        public static AvalorMobDirector Instance { get; private set; }
        private void Awake() { Instance = this; }
        /// <summary>
        /// Adds up Time.deltaTime in Update and is reset to zero, not reduced by 5, so any time
        /// past the five-second mark is dropped.
        /// </summary>
        private float spawnTimer = 0f;
        /// <summary>
        /// -1 means no player is in the maze. Otherwise it holds the Time.time of the first pass
        /// that saw a player, which starts the SPAWN_GRACE window.
        /// </summary>
        private float firstPresentTime = -1f;
        /// <summary>
        /// Radius used both to cull mobs far from every player and to count the mobs already "near"
        /// a player before topping up.
        /// </summary>
        private const float MAX_MOB_DISTANCE = 50f;
        private const float MIN_MOB_DISTANCE = 20f;
        
        /// <summary>
        /// ZDOIDs of the ordinary mobs this director owns. The Warden is tracked separately in
        /// _endBossId and never enters this list.
        /// </summary>
        private List<ZDOID> _activeMobIds = new List<ZDOID>();
        /// <summary>
        /// ZDOID.None means no Warden is tracked. Once set, the ZDO's disappearance is read as the
        /// Warden's death in ManageEndBoss.
        /// </summary>
        private ZDOID _endBossId = ZDOID.None;
        
        /// <summary>
        /// Chance per ordinary spawn of a sub-boss mutation. Revenants are always mutated whatever
        /// this roll gives.
        /// </summary>
        private const float SUBBOSS_CHANCE = 0.15f;
        /// <summary>
        /// Seconds after the first player arrives before spawning and the end boss start. Culling
        /// still runs during the grace.
        /// </summary>
        public const float SPAWN_GRACE = 20f;
        /// <summary>
        /// Falls back to 8 when the plugin's config entry has not been bound.
        /// </summary>
        internal static float WardenLeash =>
            MistsofAvalorPlugin.WardenLeash != null ? MistsofAvalorPlugin.WardenLeash.Value : 8f;
        // The Warden guards its post; only a short wander off it.
        private static float WardenPatrolRange => Mathf.Clamp(WardenLeash * 0.35f, 1.5f, WardenPatrolCap);
        // Avalorian Revenant (hunter) — an elite spawn-pool member wearing a
        // custom name and the Avalorian display colour on the boss bar.
        public const string RevenantNameToken = "$enemy_avalor_revenant";
        /// <summary>
        /// Written as 1 on a revenant's ZDO in SpawnMobNearPlayer.
        /// </summary>
        public const string RevenantZDOKey = "AvalorRevenant";
        // Set on every director-spawned mob; RecoverActiveMobs uses it to
        // reclaim the mobs after a restart.
        public const string SoMStealthExemptKey = "SoMStealthExempt";
        // Labyrinth Warden — the maze's end boss at the exit (see ManageEndBoss below).
        public const string WardenNameToken = "$enemy_avalor_warden";
        // Shown on the boss bar.
        public const string WardenFallbackName = "The Avalorian Warden";
        /// <summary>
        /// Written as 1 on the Warden's ZDO at spawn. ScanWardenState looks for it, and
        /// RecoverActiveMobs skips it so the Warden is never culled like an ordinary mob.
        /// </summary>
        public const string WardenZDOKey = "AvalorWarden";
        /// <summary>
        /// Per-maze flag: once true, ManageEndBoss does nothing more until OnMazeWiped or a change
        /// of exit ZDO clears it.
        /// </summary>
        private bool _endBossKilled = false;
        /// <summary>
        /// Kill flag stored on the exit ZDO, not on the Warden, so it survives the Warden's ZDO
        /// being destroyed.
        /// </summary>
        private const string WardenKilledZDOKey = "AvalorWardenDown";
        /// <summary>
        /// 2% of ordinary spawns become revenants, drawn from their own roster.
        /// </summary>
        private const float REVENANT_CHANCE = 0.02f;
        /// <summary>
        /// A player must come closer than this to the exit before the Warden is spawned or adopted.
        /// </summary>
        private const float BossTriggerRange = 34f;
        /// <summary>
        /// Height added to the Warden's post so it spawns just above the floor.
        /// </summary>
        private const float WardenSeat = 0.5f;
        /// <summary>
        /// Distance the post is moved from the open neighbour cell toward the exit cell's centre.
        /// </summary>
        private const float WardenStandOff = 2f;
        /// <summary>
        /// Upper bound for WardenPatrolRange: the default leash of 8 gives 8 × 0.35 = 2.8, inside
        /// [1.5, 4]; a leash of 20 gives 7, clamped to 4.
        /// </summary>
        private const float WardenPatrolCap = 4f;

        /// <summary>
        /// Static, so each missing prefab name is warned about once per process, however often it
        /// is rolled.
        /// </summary>
        private static readonly HashSet<string> _reportedMissingPrefabs = new HashSet<string>();
        /// <summary>
        /// One entry is picked uniformly at random for each Warden spawn.
        /// </summary>
        private static readonly string[] EndBossVariants = new[]
        {
            "Skeleton_Hildir_nochest",
            "Charred_Melee_Dyrnwyn",
            "Draugr_Elite"
        };

        // Avalorian regality: gold bar colour.
        public static readonly Color WardenBarColour = new Color(0.85f, 0.72f, 0.2f);



        // Exit position cache, matched by exact prefab hash.
        // Invalidated by OnMazeWiped().
        private static Vector3 _exitCache;
        /// <summary>
        /// True only after a scan found the exit. Each hit is still checked again against the live
        /// ZDO before it is trusted.
        /// </summary>
        private static bool _exitCacheValid;
        /// <summary>
        /// ZDOID of the cached exit, looked up again on every TryFindExit call.
        /// </summary>
        private static ZDOID _exitCacheId = ZDOID.None;
        /// <summary>
        /// Time of the last failed scan. -999 puts the first call outside the backoff window.
        /// </summary>
        private static float _exitMissTime = -999f;
        /// <summary>
        /// Seconds after a failed scan during which TryFindExit returns false without scanning
        /// again.
        /// </summary>
        private const float ExitMissBackoff = 5f;
        /// <summary>
        /// The exit ZDO whose maze the current Warden state belongs to. A different exit id means a
        /// different maze.
        /// </summary>
        private ZDOID _stateMazeExitId = ZDOID.None;
        /// <summary>
        /// Floor applied to view, hear and alert ranges in MakeItHunt. Ranges already larger are
        /// kept.
        /// </summary>
        private const float HuntSenseRange = 60f;
        /// <summary>
        /// Static, so only the first director spawn in the process logs the persistence diagnostic.
        /// </summary>
        private static bool _spawnDiagLogged;        

        /// <summary>
        /// Runs every frame on every machine. EnsureRegistered is called each frame, and ManageMobs
        /// itself returns at once on anything that is not the server.
        /// </summary>
        private void Update()
        {
            AvalorNet.EnsureRegistered();
            spawnTimer += Time.deltaTime;
            if (spawnTimer >= 5f)
            {
                spawnTimer = 0f;
                ManageMobs();
            }
        }

        private void ManageMobs()
        {
            // Spawning, culling and boss state are decided only by the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            List<AvalorNet.PlayerPresence> players = AvalorNet.GetMazePlayers(300f);
            // An empty maze resets the grace timer and destroys every tracked mob, so the next
            // arrival starts over.
            if (players.Count == 0)
            {
                firstPresentTime = -1f;
                ClearAllMobs();
                return;
            }
            if (firstPresentTime < 0f) firstPresentTime = Time.time;

            // The flag is set before the call. RecoverActiveMobs clears it again when it finds no
            // object table, so a failed attempt is retried.
            if (!_recoveredThisMaze)
            {
                _recoveredThisMaze = true;
                if (_activeMobIds.Count == 0) RecoverActiveMobs();
            }

            // Drops ids whose ZDO is gone, for example mobs killed or destroyed elsewhere, before
            // any distance checks.
            _activeMobIds.RemoveAll(id => id == ZDOID.None || ZDOMan.instance.GetZDO(id) == null);

            // Cull mobs that no player is near any more.
            for (int i = _activeMobIds.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt(i) does not skip the next entry.
                ZDO zdo = ZDOMan.instance.GetZDO(_activeMobIds[i]);
                if (zdo == null) continue;
                Vector3 mobPos = zdo.GetPosition();
                bool nearPlayer = false;
                for (int j = 0; j < players.Count; j++)
                {
                    if (Vector3.Distance(players[j].pos, mobPos) < MAX_MOB_DISTANCE)
                    {
                        nearPlayer = true;
                        break;
                    }
                }
                if (!nearPlayer)
                {
                    DestroyMobZdo(zdo);
                    _activeMobIds.RemoveAt(i);
                }
            }

            // During the grace, culling still runs but nothing spawns and the Warden is not
            // checked.
            if (Time.time - firstPresentTime < SPAWN_GRACE) return;

            ManageEndBoss(players);

            // A missing config entry counts as Normal difficulty.
            DifficultyLevel diff = MistsofAvalorPlugin.DifficultyConfig != null
                ? MistsofAvalorPlugin.DifficultyConfig.Value
                : DifficultyLevel.Normal;
            int perPlayer;
            switch (diff)
            {
                case DifficultyLevel.Easy:     perPlayer = 5;  break;
                case DifficultyLevel.Hardcore: perPlayer = 10; break;
                default:                       perPlayer = 7;  break;
            }
            // Example: two players on Normal give 2 × 7 = 14 mobs in total.
            int target = players.Count * perPlayer;

            // The global target only gates the top-up. Once under it, each player is filled toward
            // perPlayer separately, so the total can go over target.
            if (_activeMobIds.Count < target)
            {
                // One set is shared across all players in this pass and handed to every spawn
                // call.
                HashSet<Vector3Int> usedCells = new HashSet<Vector3Int>();
                foreach (AvalorNet.PlayerPresence p in players)
                {
                    int nearby = 0;
                    for (int i = 0; i < _activeMobIds.Count; i++)
                    {
                        ZDO zdo = ZDOMan.instance.GetZDO(_activeMobIds[i]);
                        if (zdo != null && Vector3.Distance(zdo.GetPosition(), p.pos) < MAX_MOB_DISTANCE)
                            nearby++;
                    }
                    // Mobs near the player are counted once, before spawning, and a mob near two
                    // players counts for both. Example on Normal: 5 nearby gives 2 spawns, 0
                    // nearby is capped at 3, and 9 nearby gives -2, so none.
                    int toSpawn = Mathf.Min(3, perPlayer - nearby);
                    for (int k = 0; k < toSpawn; k++)
                        SpawnMobNearPlayer(p, usedCells);
                }
            }

            if (MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo($"[Avalor] Mobs: mode={AvalorNet.Role} active={_activeMobIds.Count} " +
                                     $"target={target} players-in-maze={players.Count} grid-cells={AvalorMazeGrid.CachedCellCount}");
        }

        /// <summary>
        /// With a live instance, ownership is claimed and the scene destroys the GameObject. With
        /// only a ZDO, this session takes ownership and destroys the ZDO directly. Null is a no-op.
        /// </summary>
        private static void DestroyMobZdo(ZDO zdo)
        {
            if (zdo == null) return;
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Destroys in-world copies of tracked mobs that still exist, then empties the list even
        /// when ZDOMan is absent.
        /// </summary>
        private void ClearAllMobs()
        {
            for (int i = _activeMobIds.Count - 1; i >= 0; i--)
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(_activeMobIds[i]);
                if (zdo != null) DestroyMobZdo(zdo);
            }
            _activeMobIds.Clear();
        }

        /// <summary>
        /// Re-adopts mobs left in the maze from an earlier session. A ZDO qualifies only if it is
        /// inside the sky maze, carries SoMStealthExemptKey = 1, is not the Warden, and has a
        /// prefab with a Character component.
        /// </summary>
        private void RecoverActiveMobs()
        {
            var dict = AvalorMazeGenerator.GetZDODictionary();
            // With no object table yet the flag is cleared, so the next pass tries again.
            if (dict == null) { _recoveredThisMaze = false; return; }

            int recovered = 0;
            foreach (var kvp in dict)
            {
                ZDO zdo = kvp.Value;
                if (zdo == null) continue;
                if (!AvalorRegion.InSkyMaze(zdo.GetPosition())) continue;
                if (zdo.GetInt(SoMStealthExemptKey, 0) != 1) continue;
                // The Warden is left out so it is neither culled by distance nor counted toward
                // the mob target.
                if (zdo.GetInt(WardenZDOKey, 0) == 1) continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (prefab == null || prefab.GetComponent<Character>() == null) continue;
                _activeMobIds.Add(zdo.m_uid);
                recovered++;
            }
            if (recovered > 0)
                Jotunn.Logger.LogInfo($"[Avalor] director recovered {recovered} live maze mob(s) after a restart.");
        }

        /// <summary>
        /// Writes the director tag only when the ZNetView has a valid ZDO. The Character is
        /// registered with AvalorStealthCompat whenever it is non-null.
        /// </summary>
        private static void MarkAsAvalorMob(GameObject go, Character c)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO() != null)
                view.GetZDO().Set(SoMStealthExemptKey, 1);
            if (c != null)
                AvalorStealthCompat.Register(c);
        }

        /// <summary>
        /// Resets state only. Tracked mobs are forgotten, not destroyed, and clearing the recovery
        /// flag lets the next pass re-adopt any tagged mobs still in the new maze.
        /// </summary>
        public void OnMazeWiped()
        {
            _endBossId = ZDOID.None;
            _endBossKilled = false;
            _stateMazeExitId = ZDOID.None;
            _exitCacheValid = false;
            _exitCacheId = ZDOID.None;
            _exitMissTime = -999f;
            _activeMobIds.Clear();
            _recoveredThisMaze = false;
            AvalorMazeGrid.Invalidate();  // the new seed is a new maze
        }

        // One-shot recovery flag: RecoverActiveMobs runs once, the first time
        // ManageMobs holds a non-empty player list with no tracked mobs (again when it found no object table).
        private bool _recoveredThisMaze = false;
      
        /// <summary>
        /// Takes ownership before writing so this machine's write to the exit ZDO is the one that
        /// counts. If the exit ZDO is gone, nothing is recorded.
        /// </summary>
        private static void MarkWardenDown(ZDOID exitId)
        {
            // Record on the maze's exit ZDO that this maze's Warden is dead —
            // data that outlives the spawned Character.
            ZDO zdo = ZDOMan.instance?.GetZDO(exitId);
            if (zdo != null)
            {
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(WardenKilledZDOKey, 1);
            }
        }        

        /// <summary>
        /// Stops at the first Warden-tagged ZDO in the maze. With no object table it reports no
        /// Warden, but exitZdo is still looked up.
        /// </summary>
        private static void ScanWardenState(ZDOID exitId, out ZDO exitZdo, out bool wardenExists, out ZDOID wardenId)
        {
            // Single pass over the maze ZDO dictionary: the exit ZDO, whether a
            // live Warden still exists, and its id.
            exitZdo = ZDOMan.instance?.GetZDO(exitId);
            wardenExists = false;
            wardenId = ZDOID.None;

            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return;

            foreach (var kvp in dict)
            {
                ZDO zdo = kvp.Value;
                if (zdo == null) continue;
                if (!AvalorRegion.InSkyMaze(zdo.GetPosition())) continue;
                if (zdo.GetInt(WardenZDOKey, 0) == 1)
                {
                    wardenExists = true;
                    wardenId = zdo.m_uid;
                    return;
                }
            }
        }

        /// <summary>
        /// Convenience overload for callers that need only the position.
        /// </summary>
        public static bool TryFindExit(out Vector3 pos)
        {
            ZDOID exitId;
            return TryFindExit(out pos, out exitId);
        }

        // Scans the maze ZDO dictionary for the labyrinth's exit or overworld
        // portal, identified by its prefab's stable hash, inside the maze.
        public static bool TryFindExit(out Vector3 pos, out ZDOID exitId)
        {
            // A cached hit is trusted only while its ZDO still exists and still sits inside the
            // sky maze. The stored position is refreshed from the ZDO each time.
            if (_exitCacheValid)
            {
                ZDO cached = ZDOMan.instance?.GetZDO(_exitCacheId);
                if (cached != null)
                {
                    Vector3 cp = cached.GetPosition();
                    if (AvalorRegion.InSkyMaze(cp))
                    {
                        _exitCache = cp;
                        pos = cp;
                        exitId = _exitCacheId;
                        return true;
                    }
                }
                // A stale cache is dropped and the call falls through to a full scan, subject to
                // the backoff.
                _exitCacheValid = false;
                _exitCacheId = ZDOID.None;
            }

            pos = Vector3.zero;
            exitId = ZDOID.None;
            // Negative cache: a miss re-scans the whole maze ZDO dictionary, so
            // don't re-pay it on every tick while nothing has changed.
            if (Time.time - _exitMissTime < ExitMissBackoff) return false;
            // With no object table, the call returns false without starting the backoff window.
            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return false;

            // Both portal prefabs count as the exit. Their hashes are recomputed on each scan.
            int exitPortalHash = "Avalor_ExitPortal".GetStableHashCode();
            int overworldPortalHash = "Avalor_OverworldPortal".GetStableHashCode();
            foreach (var kvp in dict)
            {
                ZDO zdo = kvp.Value;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                // The first match in dictionary order that lies inside the maze wins.
                if (prefab != exitPortalHash && prefab != overworldPortalHash) continue;

                Vector3 p = zdo.GetPosition();
                if (!AvalorRegion.InSkyMaze(p)) continue;

                _exitCache = p;
                _exitCacheValid = true;   // a real find — positive cache
                _exitCacheId = zdo.m_uid;
                pos = p;
                exitId = zdo.m_uid;
                return true;
            }

            // Only a completed scan with no match starts the backoff. A failed cache check alone
            // does not.
            _exitMissTime = Time.time;  // a real miss — start the backoff window
            return false;
        }
        
        /// <summary>
        /// "Alive" here means the exit ZDO exists and has no kill flag. It is false for a None id,
        /// a missing ZDOMan or a missing exit ZDO, whether or not a Warden Character exists.
        /// </summary>
        public static bool WardenAlive(ZDOID exitId)
        {
            // The exit ZDO carries the kill flag once the Warden has fallen.
            if (exitId.IsNone() || ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(exitId);
            return zdo != null && zdo.GetInt(WardenKilledZDOKey, 0) == 0;
        }

        // Maze-exit end-boss Warden.
        private void ManageEndBoss(List<AvalorNet.PlayerPresence> players)
        {
            Vector3 exitPos;
            ZDOID exitZdoId;
            // Without a findable exit there is no post to guard, so the Warden logic waits for a
            // later pass.
            if (!TryFindExit(out exitPos, out exitZdoId)) return;

            // Detect a maze rebuild that wasn't announced through OnMazeWiped()
            // and re-arm the Warden state for the new maze.
            if (exitZdoId != _stateMazeExitId)
            {
                // The warning fires only when a previous exit was known. The first exit seen in a
                // session is adopted silently.
                if (!_stateMazeExitId.IsNone())
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] the labyrinth was replaced without this machine being told (no OnMazeWiped) - most likely a reset that ran on another machine. Re-arming the Warden for the new maze.");
                _stateMazeExitId = exitZdoId;
                _endBossId = ZDOID.None;
                _endBossKilled = false;
            }

            // A tracked Warden whose ZDO no longer exists is counted as killed. The flag is
            // written to the exit ZDO and the kill is recorded in stats once, because _endBossId
            // is cleared right after.
            if (!_endBossId.IsNone() && ZDOMan.instance.GetZDO(_endBossId) == null)
            {
                _endBossKilled = true;
                _endBossId = ZDOID.None;
                MarkWardenDown(exitZdoId);
                AvalorStats.RecordWardenKilled();
                if (MistsofAvalorPlugin.DebugLogging.Value)
                    Jotunn.Logger.LogInfo("[Avalor] the Avalorian Warden has fallen - the way out is unguarded.");
            }

            // Nothing more to do for this maze once its Warden is alive or
            // has already fallen.
            if (!_endBossId.IsNone() || _endBossKilled) return;

            // Trigger only once a player comes within BossTriggerRange of the exit.
            bool withinTrigger = false;
            // One player inside BossTriggerRange of the exit is enough.
            for (int i = 0; i < players.Count; i++)
            {
                if (Vector3.Distance(players[i].pos, exitPos) < BossTriggerRange)
                {
                    withinTrigger = true;
                    break;
                }
            }
            if (!withinTrigger) return;

            // Adopt an existing Warden if one is already standing in this
            // maze; otherwise spawn a fresh one.
            ZDO exitZdo;
            bool wardenExists;
            ZDOID existingWarden;
            // The scan runs only after the trigger, so the dictionary walk is not paid every pass
            // while nobody is near the exit.
            ScanWardenState(exitZdoId, out exitZdo, out wardenExists, out existingWarden);

            // Adopting an existing Warden avoids a second one, for example after a restart that
            // cleared _endBossId.
            if (wardenExists)
            {
                _endBossId = existingWarden;
                return;
            }

            // The killed-Warden flag on the exit ZDO outlives every spawned
            // Character: a fallen Warden stays fallen.
            if (exitZdo != null && exitZdo.GetInt(WardenKilledZDOKey, 0) == 1)
            {
                _endBossKilled = true;
                return;
            }

            // Random.Range with int bounds excludes the upper bound, so each of the three variants
            // has a one-in-three chance.
            string endBossPrefabName = EndBossVariants[UnityEngine.Random.Range(0, EndBossVariants.Length)];
            GameObject endBossPrefab = ZNetScene.instance?.GetPrefab(endBossPrefabName);
            if (endBossPrefab == null)
            {
                // HashSet.Add returns false for a name already reported, so the warning appears
                // once per name. Later passes roll again and may pick a variant that exists.
                if (_reportedMissingPrefabs.Add(endBossPrefabName))
                    Jotunn.Logger.LogWarning($"[Avalor][FAIL] end-boss prefab '{endBossPrefabName}' not found - no Warden will guard this maze while that variant keeps being rolled.");
                return;
            }

            // Spawned at the post worked out by WardenPost, not on the portal itself.
            GameObject go = UnityEngine.Object.Instantiate(
                endBossPrefab, WardenPost(exitPos), Quaternion.identity);
            Character c = go.GetComponent<Character>();
            if (c == null) return;
            // Write the ZDO sentinel right away so no second Warden is spawned
            // while this one is still unmarked.
            var wardenView = go.GetComponent<ZNetView>();
            // The sentinel is written before any other setup, so a later ScanWardenState finds
            // this Warden even if _endBossId is not set below.
            if (wardenView != null && wardenView.IsValid() && wardenView.GetZDO() != null)
                wardenView.GetZDO().Set(WardenZDOKey, 1);
            MarkAsAvalorMob(go, c);
            MutateIntoEndBoss(go, c, MistsofAvalorPlugin.DifficultyConfig != null
                ? MistsofAvalorPlugin.DifficultyConfig.Value
                : DifficultyLevel.Normal);

            if (wardenView != null && wardenView.IsValid() && wardenView.GetZDO() != null)
            {
                // Tracking starts only when the ZDO is valid. Its later disappearance is then read
                // as the kill.
                _endBossId = wardenView.GetZDO().m_uid;
                // Ownership goes to the nearest player, as it does for the
                // ordinary mobs.
                long ownerUid = NearestPlayerUid(players, go.transform.position);
                // NearestPlayerUid returns 0 when no player has a known uid. Ownership is then
                // left as it was.
                if (ownerUid != 0L) wardenView.GetZDO().SetOwner(ownerUid);
            }

            if (MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo($"[Avalor] the Avalorian Warden rises at the exit as '{endBossPrefabName}' " +
                                     $"({c.GetMaxHealth():F0} hp) at {go.transform.position:F0}.");
        }

        // The Warden's post — a short walk in from the maze exit.
        private static Vector3 WardenPost(Vector3 exit)
        {
            // Three outcomes. With no grid cell at the exit, the post is the exit position itself.
            // With no open neighbour, it is the exit cell's centre lifted by WardenSeat. Otherwise
            // it is the open neighbour pulled toward the exit, then lifted.
            Vector3 exitCenter;
            byte exitMask;
            if (!AvalorMazeGrid.TryGetCell(exit, out exitMask, out exitCenter))
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] no maze grid at the exit, so the Warden could not be given a post - it is spawning on the portal's own tile. Expect it to be standing in the doorway. This means the exit chunk's ZDO carries no layout data.");
                return exit;
            }
            Vector3 post;
            if (!AvalorMazeGrid.TryFindOpenNeighbour(exit, out post))
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] the exit cell reports no open side - the Warden is being placed on the portal's own tile. It will guard the way out, but it will be standing in the doorway.");
                return exitCenter + Vector3.up * WardenSeat;
            }
            // Pulls the post from the neighbour toward the exit cell's centre, flattened so the
            // shift stays horizontal. Example: exit centre (0,0,0) and neighbour (4,0,0) give
            // inward (-4,0,0), and the post moves to (2,0,0). The 0.01 check avoids normalising a
            // near-zero vector.
            Vector3 inward = exitCenter - post;
            inward.y = 0f;
            if (inward.sqrMagnitude > 0.01f) post += inward.normalized * WardenStandOff;
            return post + Vector3.up * WardenSeat;
        }

        /// <summary>
        /// Players with ownerUid 0 are skipped even when closest. Returns 0 when no player
        /// qualifies.
        /// </summary>
        private static long NearestPlayerUid(List<AvalorNet.PlayerPresence> players, Vector3 pos)
        {
            // Nearest player with a known owner UID.
            long best = 0L;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                float dist = Vector3.Distance(players[i].pos, pos);
                if (dist < bestDist && players[i].ownerUid != 0L)
                {
                    bestDist = dist;
                    best = players[i].ownerUid;
                }
            }
            return best;
        }

        /// <summary>
        /// The multipliers stack on whatever max health the Character reports after SetLevel(3).
        /// Example: 1000 becomes 1200, then 5400 on Normal, 3600 on Easy, 8400 on Hardcore. The
        /// Warden then starts at full health.
        /// </summary>
        private static void MutateIntoEndBoss(GameObject go, Character c, DifficultyLevel diff)
        {
            c.SetLevel(3);
            c.SetMaxHealth(c.GetMaxHealth() * 1.2f);

            float healthMult;
            switch (diff)
            {
                case DifficultyLevel.Easy:     healthMult = 3.0f; break;
                case DifficultyLevel.Hardcore: healthMult = 7.0f; break;
                default:                       healthMult = 4.5f; break;
            }
            c.SetMaxHealth(c.GetMaxHealth() * healthMult);
            c.SetHealth(c.GetMaxHealth());

            // Name the Warden by token.
            c.m_name = WardenNameToken;
            // The final true argument is passed for the Warden. Revenants pass false.
            AvalorBossBar.Instance?.Track(c, WardenNameToken, WardenFallbackName, WardenBarColour, true);

            // Identity settings that are not replicated are applied here on the spawning machine.
            // Peers can call ApplyWardenLocal themselves.
            ApplyWardenLocal(go, c);

            // Alerted right away so the Warden starts active rather than waiting to notice
            // players.
            BaseAI baseAI = go.GetComponent<BaseAI>();
            if (baseAI != null)
                baseAI.Alert();
        }

        // Avalorian Warden — non-network identity block, applied by the
        // owner through MutateIntoEndBoss and callable on replicating peers.
        internal static void ApplyWardenLocal(GameObject go, Character c)
        {
            // A null Character is a no-op. The GameObject is not null-checked here.
            if (c == null) return;

            // Stagger damage factor set to zero.
            c.m_staggerDamageFactor = 0f;

            // The flee, chase and roam settings are set only when the AI is a MonsterAI. Any other
            // BaseAI keeps its prefab values.
            MonsterAI monsterAI = go.GetComponent<BaseAI>() as MonsterAI;
            if (monsterAI != null)
            {
                monsterAI.m_fleeIfNotAlerted = false;  // never flee the endpoint it defends
                monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
                // Leash from the exit, patrol capped so it stays home until a player walks up.
                monsterAI.m_maxChaseDistance = WardenLeash;
                monsterAI.m_randomMoveRange = WardenPatrolRange;
            }

            // Leash enforcement is attached whatever AI type the object has.
            AvalorWardenLeash.Attach(go, c);
            
            // Inherited drops are removed first, only when anti-farm is on, so the Warden's own
            // list is added on top of an emptied table.
            if (AvalorMobModifier.AntiFarmOn)
                AvalorMobModifier.StripInheritedDrops(c);
            
            AddWardenDrops(go);
            
            AvalorMobModifier.EnsureKeyDrop(go, AvalorMobModifier.BossKeyChance);
        }

        /// <summary>
        /// Adds a CharacterDrop when the prefab lacks one. When the recall rune is registered and
        /// already in the list, it returns early, so repeated calls on the same object do not
        /// duplicate the drop table.
        /// </summary>
        private static void AddWardenDrops(GameObject mob)
        {
            CharacterDrop cd = mob.GetComponent<CharacterDrop>();
            if (cd == null) cd = mob.AddComponent<CharacterDrop>();
            if (cd.m_drops == null) cd.m_drops = new List<CharacterDrop.Drop>();

            GameObject recall = ZNetScene.instance?.GetPrefab("Avalor_RecallRune");
            if (recall != null)
            {
                foreach (var d in cd.m_drops) if (d.m_prefab == recall) return;
            }

            // Warn before the guaranteed add: if the prefab never registered,
            // AddDrop below silently no-ops and the Warden drops no greatsword.
            if (ZNetScene.instance?.GetPrefab("Avalor_Greatsword") == null)
                Jotunn.Logger.LogWarning("[Avalor][FAIL] Avalor_Greatsword is not registered - the Warden will drop NO greatsword and this labyrinth has no prize. Check CreateGreatsword in AvalorWeapons.");

            // AddDrop skips any unregistered prefab without a word, so only the greatsword gets an
            // explicit warning above.
            AddDrop(cd, "Avalor_Greatsword",  1,  1, 1.00f);  // guaranteed — the labyrinth's prize
            AddDrop(cd, "Avalor_RecallRune",  1,  1, 1.00f);  // guaranteed
            AddDrop(cd, "GemstoneRed",        1,  2, 0.50f);
            AddDrop(cd, "GemstoneBlue",       1,  2, 0.50f);
            AddDrop(cd, "GemstoneGreen",      1,  2, 0.50f);
            AddDrop(cd, "SurtlingCore",       6, 14, 0.80f);
            AddDrop(cd, "BlackMetal",         8, 20, 0.70f);
            AddDrop(cd, "Flametal",           4, 10, 0.45f);
            AddDrop(cd, "Coins",            200,600, 0.90f);
        }

        /// <summary>
        /// Chances lie in 0 to 1, and min and max give the inclusive amount range passed to the
        /// drop. An unregistered prefab name adds nothing.
        /// </summary>
        private static void AddDrop(CharacterDrop cd, string prefabName, int min, int max, float chance)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null) return;
            cd.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab, m_amountMin = min, m_amountMax = max,
                m_chance = chance, m_onePerPlayer = false, m_levelMultiplier = false, m_dontScale = true
            });
        }

        // Makes a mob actively hunt nearby players: hunt mode on, wider
        // senses, no fleeing, and an immediate alert.
        public static void MakeItHunt(GameObject mob)
        {
            // Without a BaseAI the mob is left exactly as spawned.
            BaseAI baseAI = mob.GetComponent<BaseAI>();
            if (baseAI == null) return;

            baseAI.SetHuntPlayer(true);
            // Mathf.Max only raises senses to HuntSenseRange and never shortens a larger prefab
            // value.
            baseAI.m_viewRange  = Mathf.Max(baseAI.m_viewRange,  HuntSenseRange);
            baseAI.m_hearRange  = Mathf.Max(baseAI.m_hearRange,  HuntSenseRange);

            MonsterAI monsterAI = baseAI as MonsterAI;
            if (monsterAI != null)
            {
                monsterAI.m_enableHuntPlayer = true;
                monsterAI.m_fleeIfNotAlerted = false;
                monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
                monsterAI.m_alertRange = Mathf.Max(monsterAI.m_alertRange, HuntSenseRange);
            }

            baseAI.Alert();
        }

        /// <summary>
        /// A new array is built on each call. Charred_Melee is added only on Hardcore.
        /// </summary>
        private static string[] RevenantVariantsFor(DifficultyLevel diff)
        {
            if (diff == DifficultyLevel.Hardcore)
                return new[] { "Draugr_Elite", "Charred_Melee", "Skeleton_Poison" };
            return new[] { "Draugr_Elite", "Skeleton_Poison" };
        }
        
        /// <summary>
        /// Picks an open cell near the player, rolls a variant, and tracks the new mob by ZDOID. It
        /// then tags, specialises and alerts the mob and hands ownership to that player.
        /// </summary>
        private void SpawnMobNearPlayer(AvalorNet.PlayerPresence p, HashSet<Vector3Int> usedCells)
        {
            Vector3 mazeSpawnPos;
            // With no open spot, nothing is spawned. ManageMobs tries again on its next pass
            // because the player is still under quota.
            if (!AvalorMazeGrid.TryFindOpenSpawnNear(p.pos, p.rot, out mazeSpawnPos, usedCells)) return;

            List<string> variants = new List<string> { "Draugr", "Draugr_Elite", "Skeleton", "Skeleton_Poison", "Wraith", "Ghost", "Draugr_Ranged" };
            // Hardcore adds four Charred variants, making eleven equally likely ordinary picks
            // instead of seven.
            if (MistsofAvalorPlugin.DifficultyConfig.Value == DifficultyLevel.Hardcore)
                variants.AddRange(new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher" });

            // The revenant roll comes first and replaces the ordinary roster entirely when it
            // succeeds.
            bool isRevenant = UnityEngine.Random.value < REVENANT_CHANCE;
            // Separate roster for the rare hunting variant.
            string[] revenantVariants = RevenantVariantsFor(MistsofAvalorPlugin.DifficultyConfig.Value);

            string mobPrefabName = isRevenant
                ? revenantVariants[UnityEngine.Random.Range(0, revenantVariants.Length)]
                : variants[UnityEngine.Random.Range(0, variants.Count)];

            // A missing prefab aborts this spawn only. The player stays under quota and the next
            // pass rolls again.
            GameObject prefab = ZNetScene.instance.GetPrefab(mobPrefabName);
            if (prefab == null)
            {
                if (_reportedMissingPrefabs.Add(mobPrefabName))
                    Jotunn.Logger.LogWarning($"[Avalor][FAIL] spawn-pool prefab '{mobPrefabName}' does not exist - every roll of it spawns NOTHING. Fix the variant list.");
                return;
            }

            GameObject mob = UnityEngine.Object.Instantiate(prefab, mazeSpawnPos, Quaternion.identity);

            // Revenants always mutate. Other mobs mutate 15% of the time, so about 0.02 + 0.98 ×
            // 0.15 ≈ 16.7% of spawns become sub-bosses. The last argument is 3 for revenants and 0
            // otherwise.
            if (isRevenant || UnityEngine.Random.value < SUBBOSS_CHANCE)
            {
                AvalorMobModifier.MutateIntoSubBoss(mob, MistsofAvalorPlugin.DifficultyConfig.Value, isRevenant ? 3 : 0);
            }

            Character mobChar = mob.GetComponent<Character>();
            ZNetView mobNetView = mob.GetComponent<ZNetView>();
            // A mob without a valid ZDO is never tracked, so it is neither counted toward quotas
            // nor culled by this director.
            if (mobNetView != null && mobNetView.IsValid() && mobNetView.GetZDO() != null)
                _activeMobIds.Add(mobNetView.GetZDO().m_uid);

            MarkAsAvalorMob(mob, mobChar);
            if (isRevenant)
            {
                // The revenant tag is written only when the ZDO is valid. The name and boss bar
                // depend only on the Character existing.
                var revenantView = mob.GetComponent<ZNetView>();
                if (revenantView != null && revenantView.IsValid() && revenantView.GetZDO() != null)
                    revenantView.GetZDO().Set(RevenantZDOKey, 1);
                if (mobChar != null)
                {
                    mobChar.m_name = RevenantNameToken;
                    AvalorBossBar.Instance?.Track(
                        mobChar, RevenantNameToken, "Avalorian Revenant",
                        AvalorCryptEnvZone.AvalorGreen, false);
                }

                AvalorMobModifier.EnsureKeyDrop(mob, AvalorMobModifier.BossKeyChance);

                if (MistsofAvalorPlugin.DebugLogging.Value)
                    Jotunn.Logger.LogInfo($"[Avalor] Avalorian Revenant ('{mobPrefabName}') spawned at {mazeSpawnPos:F0}.");
            }
            // Every director spawn hunts, including sub-bosses and revenants.
            MakeItHunt(mob);

            // Ownership goes to the player the mob was spawned for, when that player has a known
            // uid.
            if (mobNetView != null && mobNetView.IsValid() && mobNetView.GetZDO() != null && p.ownerUid != 0L) mobNetView.GetZDO().SetOwner(p.ownerUid);

            // Write-order check only — does not guarantee the mob's AI is
            // actually simulated.
            if (!_spawnDiagLogged && mobNetView != null && mobNetView.GetZDO() != null)
            {
                // Set before logging so the diagnostic runs once even if both branches log.
                _spawnDiagLogged = true;
                bool persistent = mobNetView.GetZDO().Persistent;
                string detail = $"[Avalor] first director spawn '{mobPrefabName}': persistent={persistent} " +
                                $"owner={mobNetView.GetZDO().GetOwner()} (this session={ZDOMan.GetSessionID()})";
                if (persistent)
                    Jotunn.Logger.LogInfo(detail);
                else
                    Jotunn.Logger.LogWarning($"[Avalor][FAIL] {detail} - NON-PERSISTENT mob ZDOs are never ownership-assigned to " +
                                             "clients; on a dedicated server this mob will neither simulate nor be culled. " +
                                             "The prefab's ZNetView must be persistent.");
            }
        }
    }
}
