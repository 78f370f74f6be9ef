/*
 * Watches the local player's teleport after a trip starts, logging what the loading screen still
 * waits on and, for sky-maze targets, ending the hold itself. Begin is the entry point: it
 * explains a refused trip, or else replaces any running watch with a new Watch coroutine on the
 * single Instance set in Awake. Watch adds frame time until the player stops teleporting or is
 * destroyed, calls Report first at 12s and then every 10s, and from 45s on calls TryForceArrival.
 * That call waits for the target zone to load unless 90s have passed, then clears private Player
 * teleport fields found by reflection and drops a temporary platform.
 */
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;

namespace MistsofAvalor
{
    public class AvalorArrivalWatch : MonoBehaviour
    {
        /// <summary>
        /// The first report comes 12 seconds into the hold.
        /// </summary>
        private const float ReportAfter = 12f;
        /// <summary>
        /// Gap between later reports: with ReportAfter at 12, reports land near 12, 22, 32 and so
        /// on seconds of accumulated time.
        /// </summary>
        private const float ReportEvery = 10f;
        /// <summary>
        /// Earliest time a forced arrival is tried, and only for targets inside the sky maze.
        /// </summary>
        private const float ForceAfter = 45f;
        /// <summary>
        /// Past this time, forcing no longer waits for the target zone to report itself loaded.
        /// </summary>
        private const float ForceRegardlessAfter = 90f;
        /// <summary>
        /// Lifetime handed to the platform dropped under a forced arrival; the forced-arrival log
        /// describes it as three minutes.
        /// </summary>
        private const float SlabLife = 180f;

        /// <summary>
        /// Looked up once for the class; if either teleport field is null, TryForceArrival logs and
        /// gives up instead of forcing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_Teleporting =
            AccessTools.Field(typeof(Player), "m_teleporting");
        private static readonly System.Reflection.FieldInfo F_TeleportTimer =
            AccessTools.Field(typeof(Player), "m_teleportTimer");
        /// <summary>
        /// Optional: when this lookup is null, a forced arrival skips the cloth reset and still
        /// completes.
        /// </summary>
        private static readonly System.Reflection.MethodInfo M_ResetCloth =
            AccessTools.Method(typeof(Player), "ResetCloth");

        /// <summary>
        /// Set in Awake; until a component has woken, Begin returns without watching a started
        /// trip.
        /// </summary>
        public static AvalorArrivalWatch Instance { get; private set; }

        private static bool Dbg
        {
            get { return MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value; }
        }

        /// <summary>
        /// The single running watch, kept so Begin can stop it before starting the next one.
        /// </summary>
        private Coroutine _current;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// `started` carries whether the teleport call accepted the trip; when it is false nothing
        /// moved, the player is asked to step through again, and no watch starts.
        /// </summary>
        public static void Begin(Player player, Vector3 target, string trip, bool started)
        {
            if (player == null) { return; }
            if (!started)
            {
                // The reason is inferred from state: a player already teleporting means another
                // trip holds; otherwise the cooldown is assumed.
                string why = player.IsTeleporting()
                    ? "a teleport is already in progress"
                    : "the game's two-second teleport cooldown after a spawn or a previous trip has not elapsed";
                Jotunn.Logger.LogWarning("[Avalor][FAIL] " + trip + ": Player.TeleportTo refused the trip (" + why + "). " +
                                         "Nothing happened; the player can step through again.");
                player.Message(MessageHud.MessageType.Center, "The mists falter... step through again.");
                return;
            }
            if (Instance == null) { return; }
            // A new trip cancels the previous watch, so its timer, report schedule and forced flag
            // start again from zero.
            if (Instance._current != null) { Instance.StopCoroutine(Instance._current); }
            Instance._current = Instance.StartCoroutine(Instance.Watch(player, target, trip));
        }

        /// <summary>
        /// Each loop pass is one frame; the coroutine ends only when the player is gone or no
        /// longer teleporting.
        /// </summary>
        private System.Collections.IEnumerator Watch(Player player, Vector3 target, string trip)
        {
            float t = 0f;
            float nextReport = ReportAfter;
            bool forced = false;
            while (true)
            {
                // Unity's overloaded equality makes this also true for a Player object that has
                // been destroyed.
                if (player == null)
                {
                    // The local player went away while the trip was open.
                    Jotunn.Logger.LogWarning(string.Format(
                        "[Avalor][FAIL] {0}: the local player was destroyed {1:F1}s into the trip " +
                        "and never arrived. See the destroy line above for which kind of destroy it was.", trip, t));
                    yield break;
                }
                // Checked before time is added, so the arrival is logged on the first frame the
                // player no longer reports teleporting, including after a forced arrival.
                if (!player.IsTeleporting())
                {
                    if (Dbg)
                    {
                        Jotunn.Logger.LogInfo("[Avalor] " + trip + ": arrived after " + t.ToString("F1") + "s at " +
                                              player.transform.position.ToString("F0") + (forced ? " (forced)." : "."));
                    }
                    yield break;
                }

                // Scaled frame time, so all the thresholds above count game time rather than
                // wall-clock time.
                t += Time.deltaTime;
                if (t >= nextReport)
                {
                    Report(player, target, trip, t);
                    // Rescheduled from the actual t, so one long frame shifts later reports
                    // instead of firing several at once.
                    nextReport = t + ReportEvery;
                }
                // TryForceArrival returning false (zone not loaded, under 90s) leaves forced
                // false, so the attempt repeats on the next frame; any true return stops further
                // attempts.
                if (!forced && t >= ForceAfter && AvalorRegion.InSkyMaze(target))
                {
                    // True is returned both on a real force and after a logged give-up, so either
                    // way no further attempt is made.
                    forced = TryForceArrival(player, target, trip, t);
                }
                yield return null;
            }
        }

        // Everything that decides whether the vanilla loading screen can end, as far as the client can see it.
        private static void Report(Player player, Vector3 target, string trip, float t)
        {
            // Any exception becomes one logged error, so a broken report never ends the watch.
            try
            {
                // The zone holding the landing point; it also centres the sector search below.
                Vector2s zone = ZoneSystem.GetZone(target);
                bool zoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(target);
                bool areaLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsActiveAreaLoaded();
                bool areaReady = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target);
                Vector3 refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
                // -1 marks that no network instance exists, as distinct from zero peers.
                int peers = ZNet.instance != null ? ZNet.instance.GetPeers().Count : -1;

                // Objects in the sectors around the landing point that are not yet in the scene.
                int inSectors = 0, notInstantiated = 0, prefabless = 0;
                // Per-prefab-name count of objects that exist as ZDOs but have no scene instance
                // yet.
                var missing = new System.Collections.Generic.Dictionary<string, int>();
                if (ZDOMan.instance != null && ZNetScene.instance != null)
                {
                    var sectors = new System.Collections.Generic.List<ZDO>();
                    // Fills the list with the ZDOs of the sectors around the target's zone.
                    ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), sectors, null);
                    foreach (var zdo in sectors)
                    {
                        if (zdo == null) { continue; }
                        inSectors++;
                        int prefab = zdo.GetPrefab();
                        // A prefab hash of 0 is treated as unknown without a lookup.
                        GameObject prefabObj = prefab != 0 ? ZNetScene.instance.GetPrefab(prefab) : null;
                        // ZDOs whose prefab the scene cannot resolve are counted apart and never
                        // enter the missing list.
                        if (prefabObj == null) { prefabless++; continue; }
                        // Already instantiated, so the loading screen is not waiting on it.
                        if (ZNetScene.instance.FindInstance(zdo) != null) { continue; }
                        notInstantiated++;
                        int seen;
                        // TryGetValue leaves seen at 0 for a new name, so the first sighting
                        // stores 1.
                        missing.TryGetValue(prefabObj.name, out seen);
                        missing[prefabObj.name] = seen + 1;
                    }
                }
                var names = new System.Text.StringBuilder();
                int shown = 0;
                foreach (var kv in Sorted(missing))
                {
                    // Caps the list at eight names: when the ninth entry arrives shown is 8, so ",
                    // ..." is appended and the loop stops; with ten names, eight appear.
                    if (shown++ == 8) { names.Append(", ..."); break; }
                    if (names.Length > 0) { names.Append(", "); }
                    names.Append(kv.Key).Append(" x").Append(kv.Value);
                }

                // The closing clause picks one verdict: missing objects if any, otherwise a ready
                // area points elsewhere, otherwise the zone itself is the hold.
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] " + trip + ": still on the loading screen after " + t.ToString("F0") + "s. " +
                    "target=" + target.ToString("F0") + " zone=(" + zone.x + ", " + zone.y + ") " +
                    "zoneLoaded=" + zoneLoaded + " activeAreaLoaded=" + areaLoaded + " areaReady=" + areaReady + " " +
                    "pos=" + player.transform.position.ToString("F0") + " " +
                    "refPos=" + refPos.ToString("F0") + " connection=" + ZNet.GetConnectionStatus() + " peers=" + peers + " " +
                    "ZDOs-in-arrival-sectors=" + inSectors + " not-yet-instantiated=" + notInstantiated + " " +
                    "unknown-prefab=" + prefabless + " " +
                    "(last off-grid query: " + Avalor_OffGridSectors_Patch.LastKept + " kept of " +
                    Avalor_OffGridSectors_Patch.LastBucketSize + " in the bucket). " +
                    (notInstantiated > 0 ? "Waiting on: " + names.ToString()
                        : (areaReady ? "The area IS ready - the hold is something else (FindFloor, or an exception in Player.FixedUpdate: look for it above)."
                                     : "Nothing is missing around the target, so the hold is the zone itself (heightmap not built / active area not loaded).")));
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] " + trip + ": the arrival report itself threw: " + e);
            }
        }

        /// <summary>
        /// Copies the pairs into a list and sorts by count, largest first, so the most numerous
        /// missing prefabs are named; List.Sort is unstable, so equal counts have no set order.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> Sorted(System.Collections.Generic.Dictionary<string, int> d)
        {
            var l = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(d);
            l.Sort(delegate (System.Collections.Generic.KeyValuePair<string, int> a,
                             System.Collections.Generic.KeyValuePair<string, int> b)
            { return b.Value.CompareTo(a.Value); });
            return l;
        }

        // The last resort, only reachable after the report above has recorded why the trip was waiting. It ends
        // the teleport hold at the sky-maze landing point, on a temporary platform.
        private static bool TryForceArrival(Player player, Vector3 target, string trip, float t)
        {
            try
            {
                bool zoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(target);
                // Before 90s, an unloaded target zone returns false so Watch tries again next
                // frame.
                if (!zoneLoaded && t < ForceRegardlessAfter) { return false; }

                // Returning true here ends the attempts; the report lines already written are the
                // record of what held the screen.
                if (F_Teleporting == null || F_TeleportTimer == null)
                {
                    Jotunn.Logger.LogError("[Avalor][FAIL] " + trip + ": cannot end the stalled teleport - Player." +
                                           "m_teleporting / m_teleportTimer were not found by reflection (game update?). " +
                                           "The screen stays black; the report lines above say what it is waiting on.");
                    return true;
                }

                // Reports once more so the log shows what was still missing at the moment of
                // forcing.
                Report(player, target, trip, t);
                // The platform goes down before the player is placed at the target, so there is
                // ground there when the hold ends.
                AvalorSafePlatform.Drop(target, 8f, SlabLife);
                player.transform.position = target;
                // Clearing the timer and the teleporting flag is what ends the hold; Watch then
                // logs the arrival on the first frame IsTeleporting reports false.
                F_TeleportTimer.SetValue(player, 0f);
                F_Teleporting.SetValue(player, false);
                if (M_ResetCloth != null) { M_ResetCloth.Invoke(player, null); }
                player.Message(MessageHud.MessageType.Center, "The mists relent...");
                Jotunn.Logger.LogWarning("[Avalor][FAIL] " + trip + ": FORCED the arrival after " + t.ToString("F0") + "s " +
                    "onto a temporary platform (zoneLoaded=" + zoneLoaded + "). The loading screen would not have ended " +
                    "on its own; the line above lists what it was still waiting for. Stone streams in around the player " +
                    "from here; the platform lasts three minutes.");
                return true;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] " + trip + ": forcing the arrival threw: " + e);
                // True even on an exception, so a throwing force is not retried every frame.
                return true;
            }
        }
    }
}
