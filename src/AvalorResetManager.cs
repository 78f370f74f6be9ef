/*
 * Keeps the sky-region maze fresh by wiping and regenerating it, either on a server-side real-time
 * timer or on demand. Update counts real seconds since MarkGenerated and calls TryResetMaze, which
 * rebuilds only when nobody is inside. ForceResetMaze and WipeSkyZoneAfterEvacuation first
 * broadcast an evacuation RPC when players are inside, wait up to about ten seconds, and then
 * wipe. WipeSkyZone halts the generator, clears hunt state, and destroys every ZDO and loaded
 * ZNetView in the sky region within the radius. Players and graves are spared, as decided by
 * NeverWiped, and the server then sends any spared graves to the graveyard.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace MistsofAvalor
{
    public class AvalorResetManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the other classes reach the manager through this, so it is null until the
        /// component has awoken.
        /// </summary>
        public static AvalorResetManager Instance { get; private set; }
        /// <summary>
        /// Bound in Awake and read by Update every minute; the accepted range is 0.5 to 720 hours,
        /// and the setting is admin-only.
        /// </summary>
        public static ConfigEntry<float> ResetTimerHours;

        /// <summary>
        /// Stays 0 until MarkGenerated runs, and Update treats 0 as "no maze yet", so the timer
        /// never fires before the first generation.
        /// </summary>
        private float lastGeneratedTime;
        private float checkTimer;

        // Prefab hashes of the objects a wipe must never touch.
        private static readonly int PlayerHash    = "Player".GetStableHashCode();
        /// <summary>
        /// PlayerHash and TombstoneHash let NeverWiped answer for the two common cases without a
        /// prefab lookup.
        /// </summary>
        private static readonly int TombstoneHash = "Player_tombstone".GetStableHashCode();

        // Per prefab hash: whether a wipe must leave objects of that prefab alone.
        private static readonly Dictionary<int, bool> _neverWipedByHash = new Dictionary<int, bool>();

        private void Awake()
        {
            Instance = this;
            ResetTimerHours = MistsofAvalorPlugin.Instance.Config.Bind("General", "MazeResetIntervalHours", 24f,
                new ConfigDescription("How often (in real hours) the maze regenerates automatically.",
                new AcceptableValueRange<float>(0.5f, 720f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        public void MarkGenerated()
        {
            lastGeneratedTime = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            // Only the server runs the reset timer; on clients this method does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            checkTimer += Time.deltaTime;
            // checkTimer collects frame time, so the elapsed-hours test runs about once every 60
            // seconds rather than every frame.
            if (checkTimer < 60f) return; // Check every minute
            checkTimer = 0f;

            if (lastGeneratedTime == 0f) return; // Not initialized yet
            if (ResetTimerHours.Value <= 0f) return; // Disabled

            // Example: generated at 100 s, now 86,500 s, so (86,500 - 100) / 3600 = 24 hours,
            // which meets the default 24 and triggers a reset.
            float hours = (Time.realtimeSinceStartup - lastGeneratedTime) / 3600f;
            if (hours >= ResetTimerHours.Value)
            {
                // lastGeneratedTime is not touched here, so while players stay inside, the check
                // repeats each minute until the maze is empty.
                TryResetMaze();
            }
        }

        private void TryResetMaze()
        {
            // Check if anyone is inside
            bool playersInside = AvalorNet.AnyPlayersInMaze(400f);

            // If nobody is inside, reset immediately. Otherwise wait for the next check.
            if (!playersInside)
            {
                if (MistsofAvalorPlugin.DebugLogging.Value) Jotunn.Logger.LogInfo("Avalor Reset Timer reached. No players inside. Regenerating maze.");
                // The wipe must come before the new generation, because WipeSkyZone stops all of
                // the generator's coroutines and would kill a generation that had already started.
                WipeSkyZone(AvalorMazeGenerator.MazeCenter, 2000f);
                AvalorMazeGenerator.Instance?.StartCoroutine(AvalorMazeGenerator.Instance.GenerateMaze(null));
            }
            else
            {
                if (MistsofAvalorPlugin.DebugLogging.Value) Jotunn.Logger.LogInfo("Avalor Reset Timer reached, but players are inside. Waiting...");
            }
        }

        public void ForceResetMaze(bool remote = false)
        {
            Vector3 mazeCenter = AvalorMazeGenerator.MazeCenter;
            // Only a local, non-remote call is range-checked, using the same 2000 radius the wipe
            // covers; remote calls and calls with no local player skip this check.
            if (Player.m_localPlayer != null && !remote && Vector3.Distance(Player.m_localPlayer.transform.position, mazeCenter) > 2000f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You must be inside Avalor to run avalor_reset!");
                Jotunn.Logger.LogWarning("avalor_reset failed: Player is too far away. The maze zone is not loaded.");
                return;
            }

            // Players in the maze are evacuated over the routed RPC first. Nobody in the maze means
            // nothing to evacuate and an immediate reset.
            bool playersInside = AvalorNet.AnyPlayersInMaze(400f);
            // The three outcomes are: players inside with RPC means evacuate then wipe; players
            // inside without RPC means abandon; nobody inside means wipe at once.
            bool hasRpcChannel = ZRoutedRpc.instance != null;

            if (playersInside && hasRpcChannel)
            {
                Jotunn.Logger.LogInfo($"[Avalor] maze reset with players inside - broadcasting evacuation first " +
                    $"(decided by {AvalorNet.Role}, remote={remote}).");
                // Target 0L sends the evacuation to every peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, AvalorNet.EvacuateRPC);
                // This runs on the reset manager, not on the generator, so the generator's
                // StopAllCoroutines inside WipeSkyZone does not cancel it.
                StartCoroutine(WipeAfterEvacuation(remote));
                return;
            }
            if (playersInside && !hasRpcChannel)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] maze reset: players ARE inside but there is no " +
                    "routed RPC channel to evacuate them with. Wiping anyway would drop them into the " +
                    "void, so the reset is ABANDONED. Try again once the world is fully joined.");
                return;
            }

            Jotunn.Logger.LogInfo($"[Avalor] maze reset: no players detected inside (decided by {AvalorNet.Role}, " +
                $"remote={remote}) - wiping without an evacuation broadcast. If someone WAS in there, this is " +
                $"the line that got it wrong.");
            DoForceReset(remote);
        }

        private System.Collections.IEnumerator WipeAfterEvacuation(bool remote)
        {
            // Timing: 3.5 s first, then one-second polls while waited stays under 10. waited then
            // goes 3.5, 4.5 and so on up to 10.5, giving at most seven polls and about 10.5 s in
            // all. The wipe follows whether or not everyone has left.
            yield return new WaitForSeconds(3.5f);
            // Wait while anyone is still in the maze, capped at ~10s total, before the wipe.
            for (float waited = 3.5f; waited < 10f && AvalorNet.AnyPlayersInMaze(400f); waited += 1f)
                yield return new WaitForSeconds(1f);
            DoForceReset(remote);
        }

        private void DoForceReset(bool remote)
        {
            if (MistsofAvalorPlugin.DebugLogging.Value) Jotunn.Logger.LogInfo("Forcing Maze Reset! Wiping zone safely...");

            WipeSkyZone(
                AvalorMazeGenerator.MazeCenter,
                2000f
            );
            
            if (AvalorMazeGenerator.Instance != null)
            {
                // Any generation still running is halted before the new one starts, so two builds
                // cannot interleave.
                AvalorMazeGenerator.Instance.StopAllCoroutines();
                // The callback runs once generation finishes, and the remote flag decides whether
                // the local player is moved.
                AvalorMazeGenerator.Instance.StartCoroutine(AvalorMazeGenerator.Instance.GenerateMaze(() => {
                    // Teleport the local player to the start after generation finishes.
                    if (Player.m_localPlayer != null && !remote)
                    {
                        // Safety platform first, then the teleport.
                        AvalorSafePlatform.Drop(AvalorMazeGenerator.StartLocation, 10f, 10f);
                        // The 10 by 10 platform lasts 10 seconds and is dropped before the
                        // teleport so there is ground under the arrival point; the teleport result
                        // is handed to the arrival watch.
                        bool teleported = Player.m_localPlayer.TeleportTo(AvalorMazeGenerator.StartLocation,
                            Player.m_localPlayer.transform.rotation, true);
                        AvalorArrivalWatch.Begin(Player.m_localPlayer, AvalorMazeGenerator.StartLocation, "return to the rebuilt entrance", teleported);
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Maze reset! Teleported to start.");
                    }
                    else if (Player.m_localPlayer != null && remote)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            "Maze reset remotely! You have not been teleported.");
                    }
                }));
            }
        }

        /// <summary>
        /// Wipes the sky region, evacuating any players in the labyrinth first. An empty labyrinth
        /// wipes immediately.
        /// </summary>
        public void WipeSkyZoneAfterEvacuation(string what)
        {
            // Like ForceResetMaze but without regeneration: the routine only wipes, and `what`
            // names the caller in the log lines.
            StartCoroutine(WipeSkyZoneAfterEvacuationRoutine(what));
        }

        private System.Collections.IEnumerator WipeSkyZoneAfterEvacuationRoutine(string what)
        {
            if (AvalorNet.AnyPlayersInMaze(400f))
            {
                if (ZRoutedRpc.instance == null)
                {
                    Jotunn.Logger.LogWarning($"[Avalor][FAIL] {what}: players are in the labyrinth and there is no routed " +
                        $"RPC channel to evacuate them with. ABANDONED - wiping would have dropped them into the void.");
                    // Nothing is wiped on this path.
                    yield break;
                }
                Jotunn.Logger.LogInfo($"[Avalor] {what} with players inside - broadcasting evacuation first " +
                    $"(decided by {AvalorNet.Role}).");
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, AvalorNet.EvacuateRPC);
                yield return new WaitForSeconds(3.5f);
                for (float waited = 3.5f; waited < 10f && AvalorNet.AnyPlayersInMaze(400f); waited += 1f)
                    yield return new WaitForSeconds(1f);
            }
            else
            {
                Jotunn.Logger.LogInfo($"[Avalor] {what}: no players detected in the labyrinth's airspace " +
                    $"(decided by {AvalorNet.Role}) - wiping without an evacuation broadcast.");
            }
            // Reached both after the evacuation wait and straight from the empty case.
            WipeSkyZone(AvalorMazeGenerator.MazeCenter, 2000f);
        }

        public void WipeSkyZone(Vector3 center, float radius)
        {
            // Returns silently with nothing stopped or cleared when the scene or the ZDO manager
            // is not up.
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;

            AvalorMazeGenerator.Instance?.StopAllCoroutines();
            // Generation is stopped and its ZDO list emptied before destruction, so the generator
            // keeps no handles to objects about to go.
            AvalorMazeGenerator.Instance?.spawnedZDOs.Clear();

            // The maze the hunt registry points at is about to stop existing.
            AvalorMobDirector.Instance?.OnMazeWiped();
            AvalorHuntEnforcer.Forget();

            // A radius of zero or less disables the distance filter, and the whole sky region
            // beyond SkyRegionX is wiped.
            bool useRadius = radius > 0;

            int graveKept = 0;

            // 1. Destroy ZDOs directly to handle objects not yet instantiated as GameObjects locally
            Dictionary<ZDOID, ZDO> zdos = AvalorMazeGenerator.GetZDODictionary();
            // Matches are collected first and destroyed in a separate loop, keeping the
            // enumeration of zdos apart from the destroy calls.
            List<ZDO> zdosToDestroy = new List<ZDO>();
            if (zdos != null)
            {
                foreach (KeyValuePair<ZDOID, ZDO> kvp in zdos)
                {
                    ZDO z = kvp.Value;
                    if (z == null) continue;
                    Vector3 pos = z.GetPosition();
                    // Example: a ZDO at x = 24,999 is skipped, while one at x = 25,001 goes on to
                    // the radius test.
                    if (pos.x <= AvalorRegion.SkyRegionX) continue; // only the sky region
                    if (useRadius && Vector3.Distance(pos, center) > radius) continue;

                    int prefabHash = z.GetPrefab();

                    if (NeverWiped(prefabHash))
                    {
                        // Players / graves stay
                        if (prefabHash != PlayerHash) graveKept++;
                        continue;
                    }

                    zdosToDestroy.Add(z);
                }
            }
            // The session ID lets this peer claim unowned ZDOs before it destroys them.
            long session = ZDOMan.GetSessionID();
            foreach (var z in zdosToDestroy)
            {
                ZNetView znv = ZNetScene.instance.FindInstance(z);
                if (znv != null) 
                {
                    // Loaded instance: destroy the GameObject (its own ZDO destroys with it).
                    znv.ClaimOwnership();
                    ZNetScene.instance.Destroy(znv.gameObject);
                }
                else 
                {
                    // No GameObject: take ownership and destroy the ZDO itself.
                    if (!z.IsOwner()) z.SetOwner(session);
                    ZDOMan.instance.DestroyZDO(z);
                }
            }

            // 2. Destroy any loaded stragglers left in the sky region.
            int stragglersDestroyed = 0;
            // The second pass catches loaded objects the ZDO pass did not reach, including the
            // whole wipe when the dictionary was unavailable.
            foreach (ZNetView znv in UnityEngine.Object.FindObjectsByType<ZNetView>(UnityEngine.FindObjectsSortMode.None))
            {
                if (znv == null) continue;
                Vector3 pos = znv.transform.position;
                if (pos.x <= AvalorRegion.SkyRegionX) continue; // whole sky region (see the ZDO pass above)
                if (useRadius && Vector3.Distance(pos, center) > radius) continue;

                if (AvalorResetManager.NeverWiped(znv))
                {
                    // Never destroy a grave or a player. A grave is counted here only when there was
                    // no dictionary pass to count it.
                    if (zdos == null && znv.GetComponentInChildren<TombStone>(true)) graveKept++;
                    continue;
                }

                ZNetScene.instance.Destroy(znv.gameObject);
                stragglersDestroyed++;
            }

            // DebugLogging is null-checked here because a wipe can run before the plugin's config
            // exists.
            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo($"[Avalor] WipeSkyZone cleared {zdosToDestroy.Count} ZDO(s) + " +
                    $"{stragglersDestroyed} loaded straggler(s) in the sky region; {graveKept} grave(s) spared.");
            }

            // Any spared grave triggers the sweep, which needs the server.
            if (graveKept > 0)
            {
                Jotunn.Logger.LogInfo($"[Avalor] WipeSkyZone: {graveKept} grave(s) were standing in the " +
                    "labyrinth and were spared - sending them to the graveyard now.");

                // Only the server can move the spared graves.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    AvalorGraveGuard.Sweep("maze wipe", true);
                else
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] WipeSkyZone ran on a machine that is not the " +
                        "server, so the spared grave(s) cannot be moved from here. They are NOT lost - the " +
                        "server's next periodic grave sweep, or avalor_recover_graves, sets them down at " +
                        "the gate.");
            }
        }

        /// <summary>
        /// Whether objects of this prefab (players and graves) must never be wiped. Verdicts are
        /// cached per prefab hash once the prefab is known.
        /// </summary>
        internal static bool NeverWiped(int prefabHash)
        {
            // Players and tombstones are answered without a prefab load.
            if (prefabHash == PlayerHash || prefabHash == TombstoneHash) return true; // no prefab load
            if (_neverWipedByHash.TryGetValue(prefabHash, out bool cached)) return cached;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            // Unknown prefabs return false without caching, so they are wiped this time and looked
            // up again on a later call.
            if (prefab == null) return false; // not cached: retry later
            bool verdict = prefab.GetComponentInChildren<TombStone>(true) != null ||
                           prefab.GetComponentInChildren<Player>(true) != null;
            // Example: a prefab carrying a TombStone anywhere in its children caches true and is
            // spared on every later wipe.
            _neverWipedByHash[prefabHash] = verdict;
            return verdict;
        }

        /// <summary>
        /// Same guard for a loaded instance.
        /// </summary>
        internal static bool NeverWiped(ZNetView znv)
        {
            // A null view counts as never-wiped, so the straggler loop skips it instead of
            // destroying it.
            if (znv == null) return true;
            if (znv.GetComponentInChildren<Player>(true) != null) return true;
            if (znv.GetComponentInChildren<TombStone>(true) != null) return true;
            ZDO zdo = znv.GetZDO();
            // Falls back to the prefab verdict; a view with no ZDO returns false and can be wiped.
            return zdo != null && NeverWiped(zdo.GetPrefab());
        }
    }
}
