/*
 * Moves a player's tombstone from a maze death (x above 25000) to a plot beside the overworld
 * graveyard portal. The Awake postfix starts a coroutine on the tombstone that waits up to three
 * seconds for a valid ZDO, then sends that ZDO's id in a routed RPC. ServerRelocateGrave takes
 * such an id, returns unless this peer is the server, takes ownership and rewrites the ZDO's
 * position and spawn point. FindFreePlot picks the first free slot in a fixed layout, checked
 * against graves and decor found in the ZDO table. If any step fails, the grave stays where it is.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    [HarmonyPatch(typeof(TombStone), "Awake")]
    public static class Avalor_TombstoneToGraveyard_Patch
    {
        /// <summary>
        /// While Time.time is below this value, new tombstones are left alone; the default of 0
        /// never suppresses.
        /// </summary>
        public static float SuppressUntil;

        /// <summary>
        /// Height added above the ground or portal height for every chosen plot.
        /// </summary>
        private const float GraveLift = 0.95f;
        /// <summary>
        /// Four slots per side sit at the inner 7 m offset and four more at the outer 9 m offset,
        /// giving 2 sides × 8 slots = 16 plots.
        /// </summary>
        private const int GravePlotRows = 4;
        private const int GravePlotCount = 16;
        private const float GravePlotInnerLateral = 7f;
        private const float GravePlotOuterLateral = 9f;

        private static bool Dbg => MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value;

        public static void Postfix(TombStone __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                if (Time.time < SuppressUntil)
                {
                    return;
                }
                // Because the coroutine runs on the tombstone itself, destroying the grave also
                // stops the wait.
                __instance.StartCoroutine(RelocateWhenReady(__instance));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Avalor] tombstone-relocation start threw - grave LEFT where it died, fully recoverable (NO lost items): " + ex.Message);
            }
        }

        private static IEnumerator RelocateWhenReady(TombStone tombStone)
        {
            ZNetView nview = null;
            float waited = 0f;
            // Frame times add up until about three seconds pass; a grave whose ZDO is still not
            // valid after that is left in place.
            while (waited < 3f)
            {
                if (tombStone == null)
                {
                    yield break;
                }
                nview = tombStone.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO() != null)
                {
                    break;
                }
                waited += Time.deltaTime;
                yield return null;
            }

            if (tombStone == null || nview == null || !nview.IsValid() || nview.GetZDO() == null)
            {
                if (Dbg)
                {
                    Jotunn.Logger.LogWarning("[Avalor] grave relocation: ZDO never became valid - leaving grave where it died.");
                }
                yield break;
            }

            Vector3 deathPos = nview.GetZDO().GetPosition();
            if (deathPos.x <= 25000f)
            {
                if (Dbg)
                {
                    Jotunn.Logger.LogInfo(string.Format("[Avalor] grave relocation: death at {0:F0} is in the overworld (x<=25000) - left in place.", deathPos));
                }
                yield break;
            }

            if (ZRoutedRpc.instance == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave relocation: no routed RPC channel - grave LEFT in the maze (recoverable via avalor_tp_grave).");
                yield break;
            }

            // Only the id is sent; the handler reads the position again and repeats the x check
            // itself.
            ZRoutedRpc.instance.InvokeRoutedRPC("weldevex.mistsofavalor.RelocateGrave", nview.GetZDO().m_uid);
            if (Dbg)
            {
                Jotunn.Logger.LogInfo(string.Format("[Avalor] maze grave at {0:F0} - asked the server to relocate it to the graveyard.", deathPos));
            }
        }

        internal static void ServerRelocateGrave(long sender, ZDOID graveId)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }

                ZDO grave = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(graveId) : null;
                if (grave == null)
                {
                    return;
                }

                Vector3 mazePos = grave.GetPosition();
                if (mazePos.x <= 25000f)
                {
                    return;
                }

                // Taken over by the server's session before the move, so the position and spawn
                // point written below come from the owning peer.
                if (!grave.IsOwner())
                {
                    grave.SetOwner(ZDOMan.GetSessionID());
                }

                if (!TryGetGraveyard(out Vector3 portalPos))
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] grave relocation: graveyard portal NOT found in the server's ZDO table - grave LEFT in the maze (never risk losing it).");
                    return;
                }

                Vector3 plot = FindFreePlot(portalPos);
                grave.SetPosition(plot);
                // Stored as the spawn point too, so both positions kept on the ZDO name the
                // graveyard plot.
                grave.Set(ZDOVars.s_spawnPoint, plot);
                Jotunn.Logger.LogInfo(string.Format("[Avalor] grave relocated (server): maze {0:F0} -> graveyard {1:F0} (portal at {2:F0}, asked by {3}).", mazePos, plot, portalPos, sender));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Avalor] tombstone-relocation threw - grave LEFT where it died, fully recoverable (NO lost items): " + ex.Message);
            }
        }

        // Plots are laid out in two columns either side of the portal, behind it as seen from the start temple.
        private static Vector3 FindFreePlot(Vector3 center)
        {
            // Graves are gathered within 22 m and blockers within 26 m; the portal counts as a
            // blocker, so slots too close to it are rejected.
            List<Vector3> graves = CollectGravePlots(center, 22f);
            List<Vector3> blockers = CollectDecorBlockers(center, 26f);

            if (!SiteAxes(center, out Vector3 forward, out Vector3 perp))
            {
                // Without a StartTemple icon, or with the temple within 1 m of the portal, the
                // grave goes to a random point on an 11 m ring with no spacing check.
                float angle = UnityEngine.Random.Range(0f, 6.2831855f);
                Vector3 ring = center + new Vector3(Mathf.Cos(angle) * 11f, 0f, Mathf.Sin(angle) * 11f);
                ring.y = PlotHeight(center, ring);
                return ring;
            }

            for (int i = 0; i < GravePlotCount; i++)
            {
                // Even i is the positive-perp side. Example: i = 0 gives lateral +7 and back 8, i
                // = 1 gives −7 and 8, i = 8 gives +9 and 8, and i = 15 (slot 7) gives −9 and 8 + 3
                // × 3.5 = 18.5.
                bool rightSide = i % 2 == 0;
                int slot = i / 2;
                float lateral = (slot < GravePlotRows ? GravePlotInnerLateral : GravePlotOuterLateral) * (rightSide ? 1f : -1f);
                float back = 8f + slot % GravePlotRows * 3.5f;
                Vector3 candidate = center + perp * lateral - forward * back;
                // Needs 2.2 m from any grave and 3.2 m from any blocker, measured horizontally.
                if (Clear(candidate, graves, 2.2f) && Clear(candidate, blockers, 3.2f))
                {
                    candidate.y = PlotHeight(center, candidate);
                    return candidate;
                }
            }

            // Once all 16 slots are taken, the grave goes 12 m along forward and 6 m to a random
            // side, without a spacing check.
            Vector3 fallback = center + forward * 12f + perp * (UnityEngine.Random.value < 0.5f ? 6f : -6f);
            fallback.y = PlotHeight(center, fallback);
            return fallback;
        }

        /// <summary>
        /// Forward is the horizontal direction from StartTemple to the portal, and perp is
        /// perpendicular to it on the ground plane. On failure, the default axes stay set and false
        /// is returned.
        /// </summary>
        private static bool SiteAxes(Vector3 portal, out Vector3 forward, out Vector3 perp)
        {
            forward = Vector3.forward;
            perp = Vector3.right;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 templePos))
            {
                return false;
            }

            Vector3 away = portal - templePos;
            away.y = 0f;
            if (away.sqrMagnitude < 1f)
            {
                return false;
            }

            forward = away.normalized;
            perp = Vector3.Cross(forward, Vector3.up).normalized;
            return true;
        }

        /// <summary>
        /// Uses the ground height at the plot when ZoneSystem provides one; otherwise the portal's
        /// own height.
        /// </summary>
        private static float PlotHeight(Vector3 portal, Vector3 plot)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(plot, out float groundHeight))
            {
                return groundHeight + GraveLift;
            }
            return portal.y + GraveLift;
        }

        /// <summary>
        /// Only x and z count, so height differences never make a plot clear.
        /// </summary>
        private static bool Clear(Vector3 cand, List<Vector3> pts, float minDist)
        {
            float minDistSqr = minDist * minDist;
            foreach (Vector3 pt in pts)
            {
                float dx = cand.x - pt.x;
                float dz = cand.z - pt.z;
                if (dx * dx + dz * dz < minDistSqr)
                {
                    return false;
                }
            }
            return true;
        }

        private static List<Vector3> CollectGravePlots(Vector3 center, float radius)
        {
            return CollectByPrefab(center, radius, new[] { "Player_tombstone", "MountainGraveStone01" });
        }

        private static List<Vector3> CollectDecorBlockers(Vector3 center, float radius)
        {
            return CollectByPrefab(center, radius, new[] { "Avalor_OverworldPortal", "SwampTree1", "stone_wall_2x2" });
        }

        /// <summary>
        /// Walks the whole ZDO table on each call and matches prefabs by their stable name hash;
        /// anything in the maze region (x of 25000 or more) is skipped.
        /// </summary>
        private static List<Vector3> CollectByPrefab(Vector3 center, float radius, string[] names)
        {
            var result = new List<Vector3>();
            Dictionary<ZDOID, ZDO> zdos = AvalorMazeGenerator.GetZDODictionary();
            if (zdos == null)
            {
                return result;
            }

            var hashes = new HashSet<int>();
            foreach (string name in names)
            {
                hashes.Add(name.GetStableHashCode());
            }

            float radiusSqr = radius * radius;
            foreach (KeyValuePair<ZDOID, ZDO> kv in zdos)
            {
                ZDO zdo = kv.Value;
                if (zdo != null && hashes.Contains(zdo.GetPrefab()))
                {
                    Vector3 pos = zdo.GetPosition();
                    if (!(pos.x >= 25000f))
                    {
                        float dx = pos.x - center.x;
                        float dz = pos.z - center.z;
                        if (dx * dx + dz * dz <= radiusSqr)
                        {
                            result.Add(pos);
                        }
                    }
                }
            }
            return result;
        }

        private static bool TryGetGraveyard(out Vector3 pos)
        {
            return AvalorMazeGenerator.TryGetGraveyardPortal(out pos);
        }
    }
}
