using System;
using HarmonyLib;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Notices a new terrain compiler arriving for a zone whose compiler this mod wrote (a zone's own
    /// compiler that was still queued behind the object budget, or one another machine created), and
    /// has the clearing that wrote the old one re-written onto the new one.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "Awake")]
    public static class Avalor_TerrainCompilerReplaced_Patch
    {
        /// <summary>
        /// Before the new compiler's Awake has filed it, the zone's lookup still returns the
        /// compiler that was there before, which is handed to the postfix.
        /// </summary>
        public static void Prefix(TerrainComp __instance, out TerrainComp __state)
        {
            __state = null;
            try
            {
                if (__instance == null) return;
                TerrainComp before = TerrainComp.FindTerrainCompiler(__instance.transform.position);
                if (before != __instance) __state = before;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"[Avalor][FAIL] terrain-compiler watch threw while a compiler woke (skipped, no harm): {e.Message}");
            }
        }

        public static void Postfix(TerrainComp __instance, TerrainComp __state)
        {
            try
            {
                // Unity's null test also skips an old compiler destroyed meanwhile: its zone
                // unloaded, and the clearing is written again when it loads.
                if (__instance == null || __state == null) return;
                if (!AvalorTerrainSculpt.IsOurs(__state)) return;
                Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
                AvalorTerrainSculpt.CompilerReplaced(__state, zone);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"[Avalor][FAIL] terrain-compiler watch threw (the clearing in that zone may stay on its old surface until it is written again): {e.Message}");
            }
        }
    }
}
