using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The sky region has no terrain, so vegetation placement is skipped for zones there.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    public static class Avalor_SkyRegionNoVegetation_Patch
    {
        /// <summary>
        /// Throttle counter for the log below.
        /// </summary>
        private static int _skipped;

        /// <summary>
        /// Returning false skips vanilla PlaceVegetation entirely. Returning true lets it run.
        /// </summary>
        public static bool Prefix(Vector3 zoneCenterPos)
        {
            // Anything further out in x is the sky region, where there is no terrain to grow anything on.
            if (zoneCenterPos.x <= AvalorRegion.SkyRegionX) return true;
            // _skipped only advances while debug logging is on. The line prints at skips 1, 26,
            // 51, and so on.
            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value &&
                (_skipped++ % 25) == 0)
                Jotunn.Logger.LogInfo($"[Avalor] skipped Ashlands vegetation for {_skipped} " +
                    "sky-region zone(s).");
            return false;
        }
    }

    /// <summary>
    /// Suppresses the biome-discovered card while the player is inside the sky maze.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AddKnownBiome")]
    public static class Avalor_NoAshlandsDiscovery_Patch
    {
        /// <summary>
        /// Returning false drops the whole AddKnownBiome call, so inside the maze the biome is not
        /// recorded as known either.
        /// </summary>
        public static bool Prefix(Player __instance)
        {
            if (__instance == null || !AvalorRegion.InSkyMaze(__instance.transform.position))
                return true;
            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo("[Avalor] suppressed the biome-discovered card inside the sky " +
                    "maze (the labyrinth is not the Ashlands, whatever the heightmap underneath says).");
            return false;
        }
    }

    /// <summary>
    /// Inside the sky maze, Player.UpdateBiome is replaced by a quiet equivalent that reads the biome
    /// sector directly, which keeps vanilla's once-a-second 'GetBiome error' line out of the log.
    /// On any failure the vanilla method runs instead.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateBiome")]
    public static class Avalor_SkyBiomeQuiet_Patch
    {
        /// <summary>
        /// Looked up once. A renamed field leaves null here, which the Prefix checks before use.
        /// </summary>
        private static readonly FieldInfo F_Timer = AccessTools.Field(typeof(Player), "m_biomeTimer");
        private static readonly FieldInfo F_Biome = AccessTools.Field(typeof(Player), "m_currentBiome");
        private static readonly FieldInfo F_BiomeData = AccessTools.Field(typeof(Player), "m_currentBiomeData");

        /// <summary>
        /// Shared by both failure paths, so only the first failure of either kind is logged.
        /// </summary>
        private static bool _complained;

        public static bool Prefix(Player __instance, float dt)
        {
            try
            {
                if (__instance == null || !AvalorRegion.InSkyMaze(__instance.transform.position)) return true;
                if (F_Timer == null || F_Biome == null || F_BiomeData == null)
                {
                    // Not silent: a missing field here brings the log flood back.
                    if (!_complained)
                    {
                        _complained = true;
                        Jotunn.Logger.LogWarning("[Avalor][FAIL] the quiet-biome patch could not find " +
                            "Player.m_biomeTimer / m_currentBiome / m_currentBiomeData by reflection - " +
                            "vanilla's once-a-second 'GetBiome error' line is back in the log. Nothing " +
                            "else is affected.");
                    }
                    return true;
                }
                // During the intro the timer does not advance and the biome is not refreshed.
                if (__instance.InIntro()) return false;

                // Accumulate, and once past 1s refresh the biome and reset the timer.
                float bTimer = (float)F_Timer.GetValue(__instance) + dt;
                if (bTimer > 1f)
                {
                    bTimer = 0f;
                    if (WorldGenerator.instance != null)
                    {
                        BiomeSector bNow = WorldGenerator.instance.GetBiomeSector(__instance.transform.position, false);
                        // Reference comparison: the fields are written only when a different
                        // sector object comes back.
                        if (bNow != null && F_BiomeData.GetValue(__instance) != bNow)
                        {
                            // The BiomeType's biome is used when present, otherwise the sector's
                            // own Biome.
                            F_Biome.SetValue(__instance, bNow.BiomeType != null ? bNow.BiomeType.Biome : bNow.Biome);
                            F_BiomeData.SetValue(__instance, bNow);
                        }
                    }
                }
                // Written back on every call, including 0 after a refresh.
                F_Timer.SetValue(__instance, bTimer);
                return false;
            }
            catch (Exception ex)
            {
                // Once, then quiet: a persistent throw here would otherwise cost a log line per second per
                // client, which is exactly the flood this patch exists to remove.
                if (!_complained)
                {
                    _complained = true;
                    Jotunn.Logger.LogError("[Avalor][FAIL] the quiet-biome patch threw and has stepped " +
                        $"aside for this session; vanilla's 'GetBiome error' line is back. {ex}");
                }
                return true;
            }
        }
    }
}
