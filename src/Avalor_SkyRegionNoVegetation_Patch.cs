/*
 * Harmony prefix on ZoneSystem.PlaceVegetation: returning false skips the game's vegetation
 * placement for zones whose center lies east of the sky-region boundary, the same strict test as
 * InSkyMaze.
 */
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace MistsofAvalor
{
    /// <summary>
    /// Keeps the game from placing vegetation in zones of the sky region.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    public static class Avalor_SkyRegionNoVegetation_Patch
    {
        private static int _skipped;

        public static bool Prefix(Vector3 zoneCenterPos)
        {
            if (zoneCenterPos.x <= AvalorRegion.SkyRegionX) return true;

            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                // Counts only while debug logging is on, and logs on skip 1, 26, 51 and so on.
                if (++_skipped % 25 == 1)
                {
                    Logger.LogInfo($"[Avalor] skipped Ashlands vegetation for {_skipped} sky-region zone(s).");
                }
            }
            return false;
        }
    }
}
