using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MistsofAvalor
{
    /// <summary>
    /// One director per scene; it acts only on the server and serves every player inside the maze,
    /// owning the active-mob list, the Warden's state and the exit cache.
    /// </summary>
    public class AvalorMobDirector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently woken director wins if two ever exist.
        /// </summary>
        public static AvalorMobDirector Instance { get; private set; }

        private float spawnTimer = 0f;
        private float firstPresentTime = -1f; // when the current group first entered the maze; -1 while nobody is in it
        private List<ZDOID> _activeMobIds = new List<ZDOID>();
        private const float MAX_MOB_DISTANCE = 50f; // mobs despawn only well past any realistic chase, so a fleeing player is never morphed into a fresh mob mid-pursuit
        private const float MIN_MOB_DISTANCE = 20f;
        private const float SUBBOSS_CHANCE = 0.15f;
        public const float SPAWN_GRACE = 20f; // a fresh entry is left alone this long, so the spawn point is visibly monster-clear
        /// <summary>
        /// Reset by OnMazeWiped, so the restart recovery runs at most once per maze build.
        /// </summary>
        private bool _recoveredThisMaze = false;

        // The mutation that makes a mob special - its name, bar and stronger stats - is normally applied only on
        // the machine that instantiated it.  On a dedicated server the client that TRIGGERS the spawn claims
        // ownership, so when the mob was already streamed to that player the spawner never sees the new object
        // (it merely adopts it), and when it was not, the spawner is not its owner and applies the mutation to
        // nothing.  Either way the member sees a plain enemy that they never heard announced.  The variant is
        // therefore also recorded in the mob's ZDO during mutation, and every machine applies the SAME mutation
        // to whatever copy of the mob it holds.
        public const string RevenantNameToken = "$enemy_avalor_revenant"; // localized name shown on the revenant and its bar
        public const string RevenantZDOKey = "AvalorRevenant";
        private const float REVENANT_CHANCE = 0.02f; // 1-in-50: the rare named mob that may drop the Avalorian shortsword
        private static readonly string[] RevenantVariants = new string[] { "Draugr_Elite", "Charred_Melee", "Skeleton_Poison" };

        // Marks a mob this director put into the maze.
        public const string SoMStealthExemptKey = "SoMStealthExempt";

        // The maze-floor BOSS: an objective with a health bar, guarding the EXIT.  It is raised when a player first
        // comes within BossTriggerRange of the exit, not when a random mob wanders past, so it reads as a boss
        // fight rather than a wandering monster.
        public const string WardenNameToken = "$enemy_avalor_warden";
        public const string WardenFallbackName = "The Avalorian Warden"; // reached only if the localization resource were somehow missing
        public const string WardenZDOKey = "AvalorWarden";
        const string WardenKilledZDOKey = "AvalorWardenDown"; // records that THIS maze's boss fell, so every client knows the way is clear
        const float BossTriggerRange = 34f;
        bool _endBossKilled = false;
        private ZDOID _endBossId = ZDOID.None;
        private static readonly string[] EndBossVariants = new string[] { "Skeleton_Hildir_nochest", "Charred_Melee_Dyrnwyn", "Draugr_Elite" };
        public static readonly Color WardenBarColour = new Color(0.85f, 0.72f, 0.2f);

        // The cached exit position, refreshed at most every 30 seconds.
        private static Vector3 _exitCache;
        private static bool _exitCacheValid;
        private static float _exitCacheTime = -999f;

        // Prefabs already reported missing, so each is warned about only once.
        private static readonly HashSet<string> _reportedMissingPrefabs = new HashSet<string>();

        // ==========================================
        // THE HUNT SENSE: a hunting mob sees, hears and is alerted at least this far.
        // ==========================================
        const float HuntSenseRange = 60f;

        void Awake()
        {
            Instance = this;
        }

        void Update()
        {
            AvalorNet.EnsureRegistered();
            spawnTimer += Time.deltaTime;
            // The director runs every 5 seconds rather than every frame; each pass can still place
            // up to 3 mobs per player.
            if (spawnTimer >= 5f)
            {
                spawnTimer = 0f;
                ManageMobs();
            }
        }

        static bool _spawnDiagLogged = false;

        void ManageMobs()
        {
            // Only the server spawns, culls and tracks mobs, so clients never build a second
            // population.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            // every live member of the maze right now - one director serves the whole dungeon, so a mob claims the
            // NEAREST member rather than whoever shares its character file with this machine
            var players = AvalorNet.GetMazePlayers(300f);
            if (players.Count == 0)
            {
                // Resetting the clock means the next arrival gets the full SPAWN_GRACE again.
                firstPresentTime = -1f;
                // An empty maze keeps no mobs, so nothing stays simulated with nobody present.
                ClearAllMobs();
                return;
            }
            if (firstPresentTime < 0f) firstPresentTime = Time.time;

            // RESTART RECOVERY: _activeMobIds is memory, so a save/restart would otherwise strand every
            // mob the server had put in the maze - invisible to the 50 m sweep below, which only knows
            // the mobs it counts. Once per arrival, find the live ones already in the world and take
            // them back under management, so the director's count and the tidy-up sweep see them again.
            if (!_recoveredThisMaze)
            {
                _recoveredThisMaze = true;
                // Recovery runs only when the list is empty, so mobs still tracked in memory are
                // never added a second time.
                if (_activeMobIds.Count == 0) RecoverActiveMobs();
            }

            // Ids whose ZDO has vanished (killed or destroyed elsewhere) are dropped first, so the
            // count and the sweep see only live mobs.
            _activeMobIds.RemoveAll(id =>
                id == ZDOID.None ||
                ZDOMan.instance.GetZDO(id) == null);

            // Despawn mobs far from ALL members. The exit Warden (AvalorWarden) is never culled.
            for (int i = _activeMobIds.Count - 1; i >= 0; i--)
            {
                var zdoCheck = ZDOMan.instance.GetZDO(_activeMobIds[i]);
                if (zdoCheck != null)
                {
                    Vector3 mobPos = zdoCheck.GetPosition();
                    bool nearAny = false;
                    for (int pi = 0; pi < players.Count; pi++)
                        if (Vector3.Distance(players[pi].pos, mobPos) < MAX_MOB_DISTANCE) { nearAny = true; break; }
                    if (!nearAny)
                    {
                        DestroyMobZdo(zdoCheck);
                        _activeMobIds.RemoveAt(i);
                    }
                }
            }

            // A fresh arrival is left alone for a moment, so the spawn point is clear of monsters.
            if (Time.time - firstPresentTime < SPAWN_GRACE) return;

            // Runs before the top-up, but the Warden is never added to _activeMobIds, so it never
            // counts toward minMobs.
            ManageEndBoss(players);

            int spawnTarget;
            // A missing config falls back to 1, which lands in the default case of 7 per player.
            switch ((DifficultyLevel)(MistsofAvalorPlugin.DifficultyConfig != null ? (int)MistsofAvalorPlugin.DifficultyConfig.Value : 1))
            {
                case DifficultyLevel.Easy: spawnTarget = 5; break;
                case DifficultyLevel.Hardcore: spawnTarget = 14; break;
                default: spawnTarget = 7; break;
            }

            // SCALES WITH HOW FULL THE MAZE IS: with players in it, the maze fills toward
            // spawnTarget per player.
            int minMobs = players.Count * spawnTarget;

            if (_activeMobIds.Count < minMobs)
            {
                // every new mob keeps clear of the others already placed this tick, so a spawn does not drop a second
                // monster on top of the first
                HashSet<Vector3Int> usedCells = new HashSet<Vector3Int>();
                foreach (AvalorNet.PlayerPresence pp in players)
                {
                    int nearby = 0;
                    for (int i = 0; i < _activeMobIds.Count; i++)
                    {
                        var zdoCheck = ZDOMan.instance.GetZDO(_activeMobIds[i]);
                        if (zdoCheck != null && Vector3.Distance(zdoCheck.GetPosition(), pp.pos) < MAX_MOB_DISTANCE) nearby++;
                    }
                    // a few per player per pass, over several passes, so the maze fills out rather than dumping its
                    // whole population in one second on whoever happens to be closest
                    int want = Mathf.Min(3, spawnTarget - nearby);
                    for (int w = 0; w < want; w++)
                        SpawnMobNearPlayer(pp, usedCells);
                }
            }

            // Diagnostic for the "mobs spawn for some, not others" report: per machine, which role it is
            // acting as and how many maze mobs it is managing.
            if (MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo($"[Avalor] Mobs: mode={AvalorNet.Role} active={_activeMobIds.Count} " +
                         $"target={minMobs} players-in-maze={players.Count} grid-cells={AvalorMazeGrid.CachedCellCount}");
        }

        /// <summary>
        /// Removes a mob the only way that is safe on a dedicated server.  A maze mob's ZDO is owned by whichever
        /// client runs the AI for it, and on a non-owning machine destroying the ZDO does not stick.  So the
        /// instance claims ownership first and is then destroyed through ZNetScene; without an instance the ZDO
        /// is claimed and destroyed directly.
        /// </summary>
        static void DestroyMobZdo(ZDO zdo)
        {
            if (zdo == null) return;
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                // Claiming first lets the destroy take effect on this machine even when a client
                // ran the mob's AI.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            // No instance reference but maybe the ZDO only - claim it and let the owner clear it.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        void ClearAllMobs()
        {
            // Runs backwards and skips ids whose ZDO is already gone; the list is cleared either
            // way.
            for (int i = _activeMobIds.Count - 1; i >= 0; i--)
            {
                var zdoCheck = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_activeMobIds[i]) : null;
                if (zdoCheck != null) DestroyMobZdo(zdoCheck);
            }
            _activeMobIds.Clear();
        }

        /// <summary>
        /// After a restart _activeMobIds is empty while the maze's persistent ZDOs are live again - the
        /// director would treat them as absent (recount and overfill) and the distance sweep could not
        /// see them. This walks the grid's candidate ZDOs and takes back the characters that are still
        /// standing. Bounded to the cache - never a whole-world scan.
        /// </summary>
        void RecoverActiveMobs()
        {
            var candidates = AvalorMazeGenerator.GetZDODictionary();
            // A null dictionary leaves the list empty and clears the flag, so the next pass tries again.
            if (candidates == null) { _recoveredThisMaze = false; return; }

            int recovered = 0;
            foreach (var kv in candidates)
            {
                ZDO zdo = kv.Value;
                if (zdo == null || !AvalorRegion.InSkyMaze(zdo.GetPosition())) continue;
                // managed characters only
                if (zdo.GetInt(SoMStealthExemptKey, 0) != 1) continue;
                // the boss stands outside the cap, exactly as ManageEndBoss treats it: recording it here
                // would make the director count it against the target and cull it with the others
                if (zdo.GetInt(WardenZDOKey, 0) == 1) continue;

                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                // Only prefabs with a Character count; other marked objects are ignored.
                if (prefab == null || prefab.GetComponent<Character>() == null) continue;

                _activeMobIds.Add(zdo.m_uid);
                recovered++;
            }
            if (recovered > 0)
                Jotunn.Logger.LogInfo($"[Avalor] director recovered {recovered} live maze mob(s) after a restart.");
        }

        static void MarkAsAvalorMob(GameObject go, Character c)
        {
            ZNetView zNetView = go.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid() && zNetView.GetZDO() != null)
                zNetView.GetZDO().Set(SoMStealthExemptKey, 1); // the marker the SoM stealth audit exempts - without it the stealth gate is blind to this mob
            // register at the spawn instant, so the stealth compatibility layer knows this mob
            if (c != null) AvalorStealthCompat.Register(c);
        }

        // ==========================================
        // CHARACTERDROP: 60% chance of dropping the custom shortsword
        // ==========================================
        /// <summary>
        /// The rare revenant drops the Avalorian shortsword at SHORTSWORD_DROP_CHANCE, one per player.
        /// A mob that already carries the drop is left as it is.
        /// </summary>
        const float SHORTSWORD_DROP_CHANCE = 0.6f;

        internal static void AttachShortswordDrop(GameObject mob)
        {
            GameObject sword = ZNetScene.instance?.GetPrefab("Avalor_Shortsword");
            if (sword == null) return;
            CharacterDrop cd = mob.GetComponent<CharacterDrop>();
            if (cd == null) cd = mob.AddComponent<CharacterDrop>();
            if (cd.m_drops == null) cd.m_drops = new List<CharacterDrop.Drop>();
            foreach (CharacterDrop.Drop existing in cd.m_drops)
                if (existing.m_prefab == sword) return;   // already carries it (saved sessions, re-entry)
            cd.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = sword,
                m_amountMin = 1,
                m_amountMax = 1,
                m_chance = SHORTSWORD_DROP_CHANCE,
                m_onePerPlayer = true,          // one blade per player, not per drop wave
                m_levelMultiplier = false,
                m_dontScale = true,             // the amount does not scale with level
            });
        }

        public void OnMazeWiped()
        {
            _endBossId = ZDOID.None;
            _endBossKilled = false;
            _exitCacheValid = false;
            // -999 makes the next TryFindExit rescan instead of using the cached position.
            _exitCacheTime = -999f;      // the way back in has been rebuilt - never trust the old spot

            // the grid's ZDOs are about to be discarded by the rebuild - drop our references so nothing
            // dead lingers in the list and the next director pass refills from the fresh mob quota
            _activeMobIds.Clear();
            _recoveredThisMaze = false; // a fresh maze may already hold mobs from a restart - recover once more
            // Runs after the list is cleared, so the next pass reads fresh cells.
            AvalorMazeGrid.Invalidate(); // the cache would still hold the cleaned cells
        }

        /// <summary>
        /// Records on the exit's ZDO that this maze's Warden has fallen.
        /// </summary>
        static void MarkWardenDown()
        {
            // Only the exit ZDO is used; the warden outputs are ignored here.
            ScanWardenState(out ZDO exitZdo, out bool wardenExists, out ZDOID wardenId);
            if (exitZdo != null)
            {
                // The flag is written only as owner, so it is taken over first; if no exit ZDO is
                // found the fall is never recorded.
                if (!exitZdo.IsOwner()) exitZdo.SetOwner(ZDOMan.GetSessionID());
                exitZdo.Set(WardenKilledZDOKey, 1);
            }
        }

        /// <summary>
        /// Finds the maze's exit ZDO and whether a Warden already stands in the maze.
        /// </summary>
        static void ScanWardenState(out ZDO exitZdo, out bool wardenExists, out ZDOID wardenId)
        {
            exitZdo = null;
            wardenExists = false;
            wardenId = ZDOID.None;
            var candidates = AvalorMazeGenerator.GetZDODictionary();
            if (candidates == null) return;

            // Either the exit or the overworld portal prefab marks the exit.
            int exitHash = "Avalor_ExitPortal".GetStableHashCode();
            int overworldHash = "Avalor_OverworldPortal".GetStableHashCode();
            foreach (var kv in candidates)
            {
                ZDO zdo = kv.Value;
                if (zdo == null || !AvalorRegion.InSkyMaze(zdo.GetPosition())) continue;
                if (!wardenExists && zdo.GetInt(WardenZDOKey, 0) == 1)
                {
                    wardenExists = true;
                    wardenId = zdo.m_uid;
                }
                if (exitZdo == null)
                {
                    int prefab = zdo.GetPrefab();
                    if (prefab == exitHash || prefab == overworldHash) exitZdo = zdo;
                }
                // Stops early once both are found; otherwise the whole cache is walked.
                if (wardenExists && exitZdo != null) return;
            }
        }

        void ManageEndBoss(List<AvalorNet.PlayerPresence> players)
        {
            // the Warden's ZDO is gone: it was killed
            if (!_endBossId.IsNone() && ZDOMan.instance.GetZDO(_endBossId) == null)
            {
                _endBossKilled = true;
                _endBossId = ZDOID.None;
                MarkWardenDown();
                if (MistsofAvalorPlugin.DebugLogging.Value)
                    Jotunn.Logger.LogInfo("[Avalor] the Avalorian Warden has fallen - the way out is unguarded.");
            }
            // Once a Warden is tracked or known dead, nothing else happens this pass.
            if (!_endBossId.IsNone() || _endBossKilled) return;

            if (!TryFindExit(out Vector3 exitPos)) return;

            bool playerNear = false;
            for (int i = 0; i < players.Count; i++)
                if (Vector3.Distance(players[i].pos, exitPos) < BossTriggerRange) { playerNear = true; break; }
            if (!playerNear) return;

            // a Warden from an earlier session may still stand, or may already have fallen
            ScanWardenState(out ZDO exitZdo, out bool wardenExists, out ZDOID wardenId);
            // Adopts a Warden already in the maze rather than raising a second one.
            if (wardenExists)
            {
                _endBossId = wardenId;
                return;
            }
            // The persisted flag keeps a defeated Warden from respawning after a restart.
            if (exitZdo != null && exitZdo.GetInt(WardenKilledZDOKey, 0) == 1)
            {
                _endBossKilled = true;
                return;
            }

            string prefabName = EndBossVariants[Random.Range(0, EndBossVariants.Length)];
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null)
            {
                // The warning prints once per name, but spawning is retried every pass until a
                // valid variant is rolled.
                if (_reportedMissingPrefabs.Add(prefabName))
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] end-boss prefab '" + prefabName + "' not found - no Warden will guard this maze while that variant keeps being rolled.");
                return;
            }

            // Placed 0.5 m up and 3 m along -z from the exit, so it does not stand inside the
            // portal.
            GameObject boss = Instantiate(prefab, exitPos + new Vector3(0f, 0.5f, -3f), Quaternion.identity);
            Character c = boss.GetComponent<Character>();
            if (c == null) return;

            ZNetView view = boss.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO() != null)
                view.GetZDO().Set(WardenZDOKey, 1);
            MarkAsAvalorMob(boss, c);
            MutateIntoEndBoss(boss, c, (DifficultyLevel)(MistsofAvalorPlugin.DifficultyConfig != null ? (int)MistsofAvalorPlugin.DifficultyConfig.Value : 1));

            if (view != null && view.IsValid() && view.GetZDO() != null)
            {
                _endBossId = view.GetZDO().m_uid;
                // the nearest member runs the boss's AI
                long owner = NearestPlayerUid(players, boss.transform.position);
                // A result of 0 means no member had a known owner uid, and ownership then stays
                // here.
                if (owner != 0L) view.GetZDO().SetOwner(owner);
            }

            if (MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo("[Avalor] the Avalorian Warden rises at the exit as '" + prefabName + "' " +
                                      $"({c.GetMaxHealth():F0} hp) at {boss.transform.position:F0}.");
        }

        static long NearestPlayerUid(List<AvalorNet.PlayerPresence> players, Vector3 pos)
        {
            long bestUid = 0L;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                float dist = Vector3.Distance(players[i].pos, pos);
                // Players without a known uid (0) are skipped, so 0 is returned only when none has
                // one.
                if (dist < bestDist && players[i].ownerUid != 0L)
                {
                    bestDist = dist;
                    bestUid = players[i].ownerUid;
                }
            }
            return bestUid;
        }

        static void MutateIntoEndBoss(GameObject go, Character c, DifficultyLevel diff)
        {
            c.SetLevel(3);
            // Health compounds: 1.2 times the default 4.5 gives 5.4 times the prefab's maximum
            // health.
            c.SetMaxHealth(c.GetMaxHealth() * 1.2f);

            float healthMult;
            switch (diff)
            {
                case DifficultyLevel.Easy: healthMult = 3f; break;
                case DifficultyLevel.Hardcore: healthMult = 7f; break;
                default: healthMult = 4.5f; break;
            }
            c.SetMaxHealth(c.GetMaxHealth() * healthMult);
            // Refills to the raised maximum, since SetMaxHealth alone leaves current health as it
            // was.
            c.SetHealth(c.GetMaxHealth());

            c.m_name = WardenNameToken;
            AvalorBossBar.Instance?.Track(c, WardenNameToken, WardenFallbackName, WardenBarColour, true);
            ApplyWardenLocal(go, c);

            BaseAI ai = go.GetComponent<BaseAI>();
            if (ai != null) ai.Alert();
        }

        /// <summary>
        /// The Warden's machine-local part: it cannot be staggered, never flees, and carries its loot.
        /// </summary>
        internal static void ApplyWardenLocal(GameObject go, Character c)
        {
            if (c == null) return;
            c.m_staggerDamageFactor = 0f;
            MonsterAI monsterAI = go.GetComponent<BaseAI>() as MonsterAI;
            if (monsterAI != null)
            {
                monsterAI.m_fleeIfNotAlerted = false;
                monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
            }
            AddWardenDrops(go);
        }

        static void AddWardenDrops(GameObject mob)
        {
            CharacterDrop cd = mob.GetComponent<CharacterDrop>();
            if (cd == null) cd = mob.AddComponent<CharacterDrop>();
            if (cd.m_drops == null) cd.m_drops = new List<CharacterDrop.Drop>();

            // the recall rune marks a Warden whose loot is already in place
            GameObject rune = ZNetScene.instance?.GetPrefab("Avalor_RecallRune");
            // If the rune prefab is missing the guard cannot tell, so repeated calls would add the
            // other drops again.
            if (rune != null)
                foreach (CharacterDrop.Drop existing in cd.m_drops)
                    if (existing.m_prefab == rune) return;

            AddDrop(cd, "Avalor_RecallRune", 1, 1, 1f);
            AddDrop(cd, "Avalor_Shortsword", 1, 1, 0.25f);
            AddDrop(cd, "GemstoneRed", 1, 2, 0.5f);
            AddDrop(cd, "GemstoneBlue", 1, 2, 0.5f);
            AddDrop(cd, "GemstoneGreen", 1, 2, 0.5f);
            AddDrop(cd, "SurtlingCore", 6, 14, 0.8f);
            AddDrop(cd, "BlackMetal", 8, 20, 0.7f);
            AddDrop(cd, "Flametal", 4, 10, 0.45f);
            AddDrop(cd, "Coins", 200, 600, 0.9f);
        }

        static void AddDrop(CharacterDrop cd, string prefabName, int min, int max, float chance)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            // Unknown prefab names are skipped silently, so the loot table shrinks rather than
            // failing.
            if (prefab == null) return;
            cd.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = min,
                m_amountMax = max,
                m_chance = chance,
                m_onePerPlayer = false,
                m_levelMultiplier = false,
                m_dontScale = true,
            });
        }

        /// <summary>
        /// Finds the maze's exit portal. A found position is cached for 30 seconds.
        /// </summary>
        public static bool TryFindExit(out Vector3 pos)
        {
            // A found exit is reused for 30 s; a miss is not cached, so every call rescans until
            // one is found.
            if (_exitCacheValid && Time.time - _exitCacheTime < 30f)
            {
                pos = _exitCache;
                return true;
            }
            pos = Vector3.zero;

            var candidates = AvalorMazeGenerator.GetZDODictionary();
            if (candidates == null) return false;

            int exitHash = "Avalor_ExitPortal".GetStableHashCode();
            int overworldHash = "Avalor_OverworldPortal".GetStableHashCode();
            foreach (var kv in candidates)
            {
                ZDO zdo = kv.Value;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab != exitHash && prefab != overworldHash) continue;
                Vector3 exitPos = zdo.GetPosition();
                if (!AvalorRegion.InSkyMaze(exitPos)) continue;

                _exitCache = exitPos;
                _exitCacheValid = true;
                _exitCacheTime = Time.time;
                pos = exitPos;
                return true;
            }
            // A miss sets the time but leaves _exitCacheValid false, so the next call scans again.
            _exitCacheTime = Time.time;
            return false;
        }

        /// <summary>
        /// Sets a mob hunting: it seeks the player, senses at least HuntSenseRange, never flees, and is alerted.
        /// </summary>
        public static void MakeItHunt(GameObject mob)
        {
            BaseAI ai = mob.GetComponent<BaseAI>();
            if (ai == null) return;

            ai.SetHuntPlayer(true);
            // Max keeps any prefab sense range already larger than 60 m.
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, HuntSenseRange);
            ai.m_hearRange = Mathf.Max(ai.m_hearRange, HuntSenseRange);

            MonsterAI monsterAI = ai as MonsterAI;
            if (monsterAI != null)
            {
                monsterAI.m_enableHuntPlayer = true;
                monsterAI.m_fleeIfNotAlerted = false;
                monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
                monsterAI.m_alertRange = Mathf.Max(monsterAI.m_alertRange, HuntSenseRange);
            }

            // The begin/end pair is kept balanced by finally, even if Alert throws.
            AvalorStealthCompat.BeginRealAlertRead();
            try
            {
                ai.Alert();
            }
            finally
            {
                AvalorStealthCompat.EndRealAlertRead();
            }
        }

        void SpawnMobNearPlayer(AvalorNet.PlayerPresence p, HashSet<Vector3Int> usedCells)
        {
            // No open cell means no spawn this try; usedCells collects each placement so later
            // spawns this tick avoid it.
            if (!AvalorMazeGrid.TryFindOpenSpawnNear(p.pos, p.rot, out Vector3 spawnPos, usedCells))
                return;

            List<string> pool = new List<string> { "Draugr", "Draugr_Elite", "Skeleton", "Skeleton_Poison", "Wraith", "Ghost", "Draugr_Ranged" };
            // Unlike ManageMobs, this reads DifficultyConfig without a null check.
            if (MistsofAvalorPlugin.DifficultyConfig.Value == DifficultyLevel.Hardcore)
                pool.AddRange(new string[] { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher" });

            // Rolled before the pool pick: 2% of spawns are revenants, drawn only from
            // RevenantVariants.
            bool isRevenant = Random.value < REVENANT_CHANCE;
            string prefabName = isRevenant
                ? RevenantVariants[Random.Range(0, RevenantVariants.Length)]
                : pool[Random.Range(0, pool.Count)];

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                if (_reportedMissingPrefabs.Add(prefabName))
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] spawn-pool prefab '" + prefabName + "' does not exist - every roll of it spawns NOTHING. Fix the variant list.");
                return;
            }

            GameObject mob = Instantiate(prefab, spawnPos, Quaternion.identity);
            // the revenant is always mutated, at level 3
            if (isRevenant || Random.value < SUBBOSS_CHANCE)
                AvalorMobModifier.MutateIntoSubBoss(mob, MistsofAvalorPlugin.DifficultyConfig.Value, isRevenant ? 3 : 0);

            Character c = mob.GetComponent<Character>();
            ZNetView view = mob.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO() != null)
                _activeMobIds.Add(view.GetZDO().m_uid);
            MarkAsAvalorMob(mob, c);

            if (isRevenant)
            {
                ZNetView revenantView = mob.GetComponent<ZNetView>();
                if (revenantView != null && revenantView.IsValid() && revenantView.GetZDO() != null)
                    revenantView.GetZDO().Set(RevenantZDOKey, 1);
                if (c != null)
                {
                    c.m_name = RevenantNameToken;
                    AvalorBossBar.Instance?.Track(c, RevenantNameToken, "Avalorian Revenant", AvalorCryptEnvZone.AvalorGreen, false);
                }
                AttachShortswordDrop(mob);
                if (MistsofAvalorPlugin.DebugLogging.Value)
                    Jotunn.Logger.LogInfo($"[Avalor] Avalorian Revenant ('{prefabName}') spawned at {spawnPos:F0} " +
                                          $"carrying the shortsword drop at {SHORTSWORD_DROP_CHANCE:P0}.");
            }

            MakeItHunt(mob);

            // the player the mob was spawned for runs its AI
            if (view != null && view.IsValid() && view.GetZDO() != null && p.ownerUid != 0L)
                view.GetZDO().SetOwner(p.ownerUid);

            // Logged only for the first spawn of the session, to check that mob ZDOs are
            // persistent.
            if (!_spawnDiagLogged && view != null && view.GetZDO() != null)
            {
                _spawnDiagLogged = true;
                bool persistent = view.GetZDO().Persistent;
                string msg = $"[Avalor] first director spawn '{prefabName}': persistent={persistent} " +
                             $"owner={view.GetZDO().GetOwner()} (this session={ZDOMan.GetSessionID()})";
                if (persistent)
                    Jotunn.Logger.LogInfo(msg);
                else
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] " + msg + " - NON-PERSISTENT mob ZDOs are never ownership-assigned to clients; on a dedicated server this mob will neither simulate nor be culled. The prefab's ZNetView must be persistent.");
            }
        }
    }
}
