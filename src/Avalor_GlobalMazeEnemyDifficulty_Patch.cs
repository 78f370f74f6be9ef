/*
 * Runs after each Character wakes and, for non-player creatures with a valid network object,
 * applies Avalor setup driven by flags on the creature's ZDO. Only the owner writes to the ZDO
 * (the health buff and the stealth-exempt flag), so those changes are stored once. Every peer then
 * reads the flags to rebuild local-only state: stealth registration, hunt queueing, sub-boss
 * mutations, and warden or revenant names and boss bars. An exception is logged and that creature
 * keeps vanilla behaviour.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace MistsofAvalor
{
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class Avalor_GlobalMazeEnemyDifficulty_Patch
    {
        /// <summary>
        /// Multiplies max health, so 100 becomes 120; health is then refilled to the new maximum.
        /// </summary>
        public const float AVALORIAN_HEALTH_BUFF = 1.2f;
        public const string HPBuffAppliedZDOKey = "Avalor_HPBuffed";

        public static void Postfix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer())
                {
                    return;
                }

                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                {
                    return;
                }

                ZDO zdo = nview.GetZDO();
                Vector3 position = __instance.transform.position;

                // The health buff is applied once per creature and remembered on its ZDO.
                if (position.x > 25000f && nview.IsOwner() && zdo.GetInt(HPBuffAppliedZDOKey, 0) == 0)
                {
                    // The flag is set before health changes, so a later Awake of the same creature
                    // sees 1 and does not stack the buff. The x > 25000 test is the same maze
                    // boundary used by the no-build and grave patches.
                    zdo.Set(HPBuffAppliedZDOKey, 1);
                    __instance.SetMaxHealth(__instance.GetMaxHealth() * AVALORIAN_HEALTH_BUFF);
                    __instance.SetHealth(__instance.GetMaxHealth());
                }

                // Tamed creatures never count as in-maze, so they get neither the exemption flag
                // nor an Avalorian name.
                bool inMaze = AvalorRegion.InSkyMaze(position) && !__instance.IsTamed();
                if (inMaze && nview.IsOwner() && zdo.GetInt("SoMStealthExempt", 0) != 1)
                {
                    zdo.Set("SoMStealthExempt", 1);
                }

                // The stored flag keeps a creature exempt even after it has left the sky maze, and
                // it also holds on peers that do not own it.
                bool stealthExempt = inMaze || zdo.GetInt("SoMStealthExempt", 0) == 1;
                if (stealthExempt)
                {
                    AvalorStealthCompat.Register(__instance);
                }

                bool isWarden = zdo.GetInt("AvalorWarden", 0) == 1;
                // Wardens are registered for stealth but are never queued with the hunt enforcer.
                if (stealthExempt && !isWarden)
                {
                    AvalorHuntEnforcer.Enqueue(__instance.gameObject);
                }

                int subBoss = zdo.GetInt("AvalorSubBoss", 0);
                if (subBoss > 0)
                {
                    DifficultyLevel difficulty = MistsofAvalorPlugin.DifficultyConfig != null
                        ? MistsofAvalorPlugin.DifficultyConfig.Value
                        : DifficultyLevel.Normal;
                    // The stored value is one above the level passed on, so 0 means no sub-boss
                    // and a stored 2 passes 1. A missing difficulty entry falls back to Normal.
                    AvalorMobModifier.ApplyLocalMutations(__instance.gameObject, subBoss - 1, difficulty);
                }

                // Warden is checked before revenant, and the plain Avalorian name goes only to
                // unflagged maze mobs that are not sub-bosses.
                if (isWarden)
                {
                    __instance.m_name = "$enemy_avalor_warden";
                    AvalorBossBar.Instance?.Track(__instance, "$enemy_avalor_warden", "The Avalorian Warden", AvalorMobDirector.WardenBarColour, true);
                    AvalorMobDirector.ApplyWardenLocal(__instance.gameObject, __instance);
                }
                else if (zdo.GetInt("AvalorRevenant", 0) == 1)
                {
                    __instance.m_name = "$enemy_avalor_revenant";
                    AvalorBossBar.Instance?.Track(__instance, "$enemy_avalor_revenant", "Avalorian Revenant", AvalorCryptEnvZone.AvalorGreen, false);
                    AvalorMobDirector.AttachShortswordDrop(__instance.gameObject);
                }
                else if (inMaze && subBoss == 0)
                {
                    AvalorianName.Apply(__instance);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Avalor] enemy-buff patch threw (skipped this spawn, no harm): " + ex.Message);
            }
        }
    }
}
