/*
 * Stops piece placement anywhere in the maze region (x above 25000) and within 28 metres of the
 * overworld Avalor portal, showing a centre-screen message instead. The prefix returns false to
 * skip the game's PlacePiece, and any exception falls through to allowing the placement. The
 * portal position is cached in static fields and refreshed by a timed scan of the ZDO table.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    [HarmonyPatch(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool) })]
    public static class Avalor_NoBuildZone_Patch
    {
        private const float PortalGuardRadius = 28f;

        // Vector3.zero means no portal has been found yet, which turns off the radius check.
        private static Vector3 s_graveyard = Vector3.zero;
        // Starting at -999 makes the very first placement trigger a scan.
        private static float s_lastScan = -999f;

        public static bool Prefix(Player __instance, Vector3 pos)
        {
            try
            {
                if (IsProtected(pos))
                {
                    if (__instance != null)
                    {
                        __instance.Message(MessageHud.MessageType.Center, "The mists reject your works here.");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Avalor] no-build patch threw (allowing this placement): " + ex.Message);
            }
            return true;
        }

        private static bool IsProtected(Vector3 pos)
        {
            if (pos.x > 25000f)
            {
                return true;
            }

            // The overworld portal position is re-scanned at most every 30 seconds.
            if (Time.time - s_lastScan > 30f)
            {
                s_lastScan = Time.time;
                // A failed scan keeps the previous position, so a portal once found stays guarded
                // even if a later scan misses it.
                if (TryFindOverworldPortal(out Vector3 portalPos))
                {
                    s_graveyard = portalPos;
                }
            }

            if (s_graveyard != Vector3.zero && Vector3.Distance(pos, s_graveyard) < PortalGuardRadius)
            {
                return true;
            }
            return false;
        }

        private static bool TryFindOverworldPortal(out Vector3 pos)
        {
            pos = Vector3.zero;
            Dictionary<ZDOID, ZDO> zdos = AvalorMazeGenerator.GetZDODictionary();
            if (zdos == null)
            {
                return false;
            }

            // Compared against each ZDO's prefab hash; only the first overworld match in
            // dictionary order is used.
            int portalHash = "Avalor_OverworldPortal".GetStableHashCode();
            foreach (KeyValuePair<ZDOID, ZDO> kv in zdos)
            {
                ZDO zdo = kv.Value;
                if (zdo != null && zdo.GetPrefab() == portalHash && zdo.GetPosition().x < 25000f)
                {
                    pos = zdo.GetPosition();
                    return true;
                }
            }
            return false;
        }
    }
}
