using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Consts;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MistsofAvalor
{
    /// <summary>
    /// Runs after every TombStone.Awake on whichever machine creates the grave object. It only
    /// starts a coroutine and sends a request; the actual move always happens on the server.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), "Awake")]
    public static class Avalor_TombstoneToGraveyard_Patch
    {
        // Graves that appear before this time are left where they fell.
        public static float SuppressUntil = 0f;
        private static bool Dbg { get { return MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value; } }

        // GRAVE PLOT LAYOUT: mound rows step out 3.5m at a time from ~8m behind the portal,
        // alternating between the two sides of the site axis.
        private const int GravePlotRows = 4, GravePlotCount = 16;
        private const float GravePlotInnerLateral = 7f;   // lateral offset for the first four ranks
        private const float GravePlotOuterLateral = 9f;   // lateral offset for the later ranks

        public static void Postfix(TombStone __instance)
        {
            try
            {
                if (__instance == null) return;
                // Compares against Time.time, so SuppressUntil must be set on that clock. The
                // default of 0 never suppresses anything.
                if (Time.time < SuppressUntil)
                {
                    return;
                }
                // Re-position only once the ZDO is ready, and only when the grave fell in the maze.
                __instance.StartCoroutine(RelocateWhenReady(__instance));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] tombstone-relocation start threw - grave LEFT where it died, fully recoverable (NO lost items): " + e.Message);
            }
        }

        /// <summary>
        /// Client side: waits for the grave's network object, then sends the server a relocation
        /// request carrying the ZDO id. On timeout, an overworld death or a missing RPC channel,
        /// the grave is left where it fell.
        /// </summary>
        private static System.Collections.IEnumerator RelocateWhenReady(TombStone ts)
        {
            ZNetView znv = null;
            // t sums scaled frame time, so the 3s window is game time and stretches when the game
            // runs slowed.
            float t = 0f;
            // Wait up to 3s for the ZDO to become valid.
            while (t < 3f)
            {
                if (ts == null)
                {
                    yield break;
                }
                znv = ts.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid() && znv.GetZDO() != null)
                {
                    break;
                }
                t += Time.deltaTime;
                yield return null;
            }
            // Checked again after the loop because the loop also ends on timeout, with znv
            // possibly still invalid.
            if (ts == null || znv == null || !znv.IsValid() || znv.GetZDO() == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave relocation: ZDO never became valid - leaving grave where it died.");
                yield break;
            }

            // The maze lies beyond x = 25000. Anything at or below it, such as x = 24999, counts
            // as overworld.
            Vector3 cur = znv.GetZDO().GetPosition();
            // Overworld deaths stay where they fell.
            if (cur.x <= AvalorRegion.SkyRegionX)
            {
                if (Dbg) Jotunn.Logger.LogInfo($"[Avalor] grave relocation: death at {cur:F0} is in the overworld (x<=25000) - left in place.");
                yield break;
            }

            // Only the server re-seats the grave ZDO, so ask it to.
            if (ZRoutedRpc.instance == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave relocation: no routed RPC channel - grave LEFT in the maze (recoverable via avalor_tp_grave).");
                yield break;
            }
            // Only the ZDO id is sent; the server looks the grave up in its own ZDO table.
            ZRoutedRpc.instance.InvokeRoutedRPC(AvalorNet.RelocateGraveRPC, znv.GetZDO().m_uid);
            if (Dbg) Jotunn.Logger.LogInfo($"[Avalor] maze grave at {cur:F0} - asked the server to relocate it to the graveyard.");
        }

        /// <summary>
        /// SERVER side of the grave move: waits for the grave ZDO to be present, then re-seats it.
        /// </summary>
        internal static void ServerRelocateGrave(long sender, ZDOID graveId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                // Only the server may move the grave; elsewhere the request is ignored.
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] grave relocation: RelocateGrave arrived on a machine that is not the server (asked by {sender}) - ignoring. The grave stays where it died and is recoverable with avalor_tp_grave.");
                return;
            }
            // With the plugin instance the server polls, since the request can arrive before the
            // grave's ZDO has synced. Without it there is one immediate lookup, which may find
            // nothing.
            if (MistsofAvalorPlugin.Instance != null)
            {
                MistsofAvalorPlugin.Instance.StartCoroutine(RelocateGraveWhenPresent(sender, graveId));
                return;
            }
            DoRelocateGrave(sender, graveId, ZDOMan.instance != null ? ZDOMan.instance.GetZDO(graveId) : null);
        }

        /// <summary>Waits for the grave ZDO to reach the server's table, then re-seats it.</summary>
        private static System.Collections.IEnumerator RelocateGraveWhenPresent(long sender, ZDOID graveId)
        {
            // Real time, so the 15s limit ignores time scale. Polling every 0.5s gives at most 30
            // lookups.
            float deadline = Time.realtimeSinceStartup + 15f;
            ZDO zdo = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(graveId) : null;
                if (zdo != null) break;
                yield return new WaitForSeconds(0.5f);
            }
            if (zdo == null)
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] grave relocation: the grave ZDO {graveId} never reached the server's table within 15s (asked by {sender}). It was probably looted or destroyed first; if not, the grave is still in the maze and avalor_tp_grave will take the player straight to it.");
                yield break;
            }
            DoRelocateGrave(sender, graveId, zdo);
        }

        /// <summary>Re-seats the grave ZDO at the graveyard, then watches it for a while.</summary>
        private static void DoRelocateGrave(long sender, ZDOID graveId, ZDO zdo)
        {
            try
            {
                if (zdo == null)
                {
                    Jotunn.Logger.LogWarning($"[Avalor][FAIL] grave relocation: no ZDO for {graveId} (asked by {sender}) - grave left where it died, recoverable via avalor_tp_grave.");
                    return;
                }
                Vector3 cur = zdo.GetPosition();
                // Checked again on the server, so a repeated request for a grave already moved out
                // of the maze does nothing.
                if (cur.x <= AvalorRegion.SkyRegionX)
                {
                    if (Dbg) Jotunn.Logger.LogInfo($"[Avalor] grave relocation: {graveId} is already in the overworld at {cur:F0} - nothing to do (asked by {sender}).");
                    return;
                }
                Vector3 graveyard;
                if (!TryGetGraveyard(out graveyard))
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] grave relocation: graveyard portal NOT found in the server's ZDO table - grave LEFT in the maze (never risk losing it).");
                    return;
                }
                Vector3 target;
                // Reseat reports the plot it actually used in target. The watcher below guards
                // that plot, not the portal.
                if (!AvalorGraveGuard.Reseat(zdo, graveyard, out target))
                {
                    Jotunn.Logger.LogWarning($"[Avalor][FAIL] grave relocation: could not re-seat {graveId} - it is STILL IN THE MAZE with every item intact. avalor_tp_grave reaches it, and the grave sweep will retry within a minute.");
                    return;
                }
                Jotunn.Logger.LogInfo($"[Avalor] grave relocated (server): maze {cur:F0} -> graveyard {target:F0} (portal at {graveyard:F0}, asked by {sender}).");
                // Watch this grave for a while and re-seat it if it is moved back.
                if (MistsofAvalorPlugin.Instance != null)
                    MistsofAvalorPlugin.Instance.StartCoroutine(HoldGraveAt(graveId, graveyard, target));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] tombstone-relocation threw - grave LEFT where it died, fully recoverable (NO lost items): " + e.Message);
            }
        }

        /// <summary>
        /// Server-side watch: for 6s of real time, checked every 0.5s (up to 12 checks), it
        /// re-seats the grave whenever it sits more than 3m from its plot.
        /// </summary>
        private static System.Collections.IEnumerator HoldGraveAt(ZDOID graveId, Vector3 graveyard, Vector3 target)
        {
            float deadline = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSeconds(0.5f);
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(graveId) : null;
                if (zdo == null) yield break;                       // looted / destroyed - nothing to guard
                Vector3 at = zdo.GetPosition();
                // Moved more than 3m from its plot: re-seat it.
                if ((at - target).sqrMagnitude > 9f)
                {
                    Jotunn.Logger.LogWarning($"[Avalor][FAIL] grave {graveId} drifted back to {at:F0} after being moved to {target:F0} - the owning machine overwrote the move. Re-asserting.");
                    // target changes only on a successful re-seat, so after a failure the previous
                    // plot is still watched.
                    if (AvalorGraveGuard.Reseat(zdo, graveyard, out Vector3 again)) target = again;
                }
            }
        }

        /// <summary>
        /// Without site axes it returns a random point 11m from the portal. Otherwise it walks 16
        /// fixed plots and returns the first clear one. If all are taken it falls back to 12m ahead
        /// and 6m to a random side, unchecked for overlap.
        /// </summary>
        private static Vector3 FindFreePlot(Vector3 center)
        {
            // Graves keep clear of other graves and of decor near the portal.
            List<Vector3> occupied = CollectGravePlots(center, 22f);
            List<Vector3> decor = CollectDecorBlockers(center, 26f);
            Vector3 forward, perp;
            bool oriented = SiteAxes(center, out forward, out perp);
            if (!oriented)
            {
                float wa = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 w = center + new Vector3(Mathf.Cos(wa) * 11f, 0f, Mathf.Sin(wa) * 11f);
                w.y = PlotHeight(center, w);
                return w;
            }
            for (int i = 0; i < GravePlotCount; i++)
            {
                bool positiveSide = (i % 2 == 0);
                int rank = i / 2;
                // Even i goes to +perp, odd i to -perp. Ranks 0-3 use 7m and ranks 4-7 use 9m at
                // the same four depths. Example: i = 5 gives rank 2, lateral -7m, depth 8 + 2*3.5
                // = 15m; i = 13 gives rank 6, lateral -9m, depth 15m.
                float lat = (rank < GravePlotRows ? GravePlotInnerLateral : GravePlotOuterLateral) * (positiveSide ? 1f : -1f);
                float fwd = 8f + (rank % GravePlotRows) * 3.5f;
                // Subtracting forward puts plots on the temple side of the portal.
                Vector3 cand = center + perp * lat - forward * fwd;
                // Spacing is horizontal only: 2.2m from any grave, 3.2m from decor.
                if (!Clear(cand, occupied, 2.2f)) continue;
                if (!Clear(cand, decor, 3.2f)) continue;
                cand.y = PlotHeight(center, cand);
                return cand;
            }
            Vector3 f = center + forward * 12f + perp * (UnityEngine.Random.value < 0.5f ? 6f : -6f);
            f.y = PlotHeight(center, f);
            return f;
        }

        /// <summary>
        /// Axes of the graveyard site in world space: forward points away from the start temple,
        /// perp is forward x up.
        /// </summary>
        private static bool SiteAxes(Vector3 portal, out Vector3 forward, out Vector3 perp)
        {
            forward = Vector3.forward; perp = Vector3.right;
            // Returns false with the default axes when there is no zone system or temple icon, or
            // when the portal is within 1m horizontally of the temple.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 temple)) return false;
            Vector3 visit = portal - temple;
            visit.y = 0f;
            if (visit.sqrMagnitude < 1f) return false;
            // fwd = away from the temple, perp = fwd x up.
            forward = visit.normalized;
            // The cross product is horizontal because forward has y = 0.
            perp = Vector3.Cross(forward, Vector3.up).normalized;
            return true;
        }

        private static float PlotHeight(Vector3 portal, Vector3 plot)
        {
            // Pad ground height where known, else the portal's height, plus the grave lift.
            float lift = AvalorGraveGuard.GraveLift();
            if (AvalorGraveGuard.TryPadGroundHeight(portal, plot, out float pad)) return pad + lift;
            return portal.y + lift;
        }

        internal static Vector3 PlotFor(Vector3 graveyard) => FindFreePlot(graveyard);

        private static bool Clear(Vector3 cand, List<Vector3> pts, float minDist)
        {
            // Squared distances avoid a square root; 2.2m becomes 4.84.
            float m2 = minDist * minDist;
            foreach (Vector3 o in pts)
            {
                float dx = cand.x - o.x, dz = cand.z - o.z;
                if (dx * dx + dz * dz < m2) return false;
            }
            return true;
        }

        private static List<Vector3> CollectGravePlots(Vector3 center, float radius)
        {
            return CollectByPrefab(center, radius,
                "Player_tombstone", "MountainGraveStone01");
        }

        private static List<Vector3> CollectDecorBlockers(Vector3 center, float radius)
        {
            // Prefabs that would visibly block a grave plot, keyed by prefab hash.
            return CollectByPrefab(center, radius,
                "Avalor_OverworldPortal", "SwampTree1", "Avalor_RuinWall");
        }

        // Shared scanner: gathers the world positions of every overworld ZDO of the given prefabs
        // within a horizontal radius of centre.
        private static List<Vector3> CollectByPrefab(Vector3 center, float radius, params string[] names)
        {
            var pts = new List<Vector3>();
            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return pts;
            var hashes = new HashSet<int>();
            // ZDOs store their prefab as this stable hash, so names are hashed the same way.
            foreach (string nm in names) hashes.Add(nm.GetStableHashCode());
            float r2 = radius * radius;
            foreach (var kv in dict)
            {
                ZDO z = kv.Value;
                if (z == null || !hashes.Contains(z.GetPrefab())) continue;
                Vector3 p = z.GetPosition();
                // Maze objects are excluded, so only the overworld site counts.
                if (p.x >= AvalorRegion.SkyRegionX) continue;
                float dx = p.x - center.x, dz = p.z - center.z;
                if (dx * dx + dz * dz > r2) continue;
                pts.Add(p);
            }
            return pts;
        }

        private static bool TryGetGraveyard(out Vector3 pos) => AvalorMazeGenerator.TryGetGraveyardPortal(out pos);
    }

    // === No-build zone: prevent placing pieces in the maze or on top of the graveyard portal ===
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class Avalor_NoBuildZone_Patch
    {
        private const float PortalGuardRadius = 28f;
        /// <summary>
        /// Vector3.zero stands for "no portal found yet". A later failed scan keeps the last found
        /// position.
        /// </summary>
        private static Vector3 s_graveyard = Vector3.zero;
        /// <summary>
        /// Starting at -999 makes the first call always scan.
        /// </summary>
        private static float s_lastScan = -999f;

        /// <summary>
        /// Returning false makes Harmony skip PlacePiece, so nothing is placed. If this throws, the
        /// placement goes ahead.
        /// </summary>
        public static bool Prefix(Player __instance, Vector3 pos)
        {
            try
            {
                if (IsProtected(pos))
                {
                    if (__instance != null)
                        __instance.Message(MessageHud.MessageType.Center, "The mists reject your works here.");
                    return false; // do not place
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] no-build patch threw (allowing this placement): " + e.Message);
            }
            return true;
        }

        // Protected: anywhere in the maze, and within PortalGuardRadius of the overworld portal,
        // whose position is rescanned at most every 30s.
        private static bool IsProtected(Vector3 pos)
        {
            if (pos.x > AvalorRegion.SkyRegionX) return true;
            if (Time.time - s_lastScan > 30f)
            {
                s_lastScan = Time.time;
                if (TryFindOverworldPortal(out Vector3 g)) s_graveyard = g;
            }
            // Distance is 3D, so height difference counts toward the 28m radius.
            return s_graveyard != Vector3.zero && Vector3.Distance(pos, s_graveyard) < PortalGuardRadius;
        }

        private static bool TryFindOverworldPortal(out Vector3 pos)
        {
            pos = Vector3.zero;
            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return false;
            int overworldPortalHash = "Avalor_OverworldPortal".GetStableHashCode();
            foreach (var kv in dict)
            {
                ZDO z = kv.Value;
                if (z == null || z.GetPrefab() != overworldPortalHash) continue;
                Vector3 p = z.GetPosition();
                // The first overworld portal in dictionary order wins. With several, which one is
                // returned is not fixed.
                if (p.x < AvalorRegion.SkyRegionX) { pos = p; return true; }
            }
            return false;
        }
    }
}
