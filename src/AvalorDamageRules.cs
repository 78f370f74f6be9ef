using HarmonyLib;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Shared checks and settings for the damage the maze's own enemies deal to players.
    /// </summary>
    internal static class AvalorDamageRules
    {
        /// <summary>The struck Character is a player, the attacker is a hostile non-player, and the attacker stands in the maze.</summary>
        internal static bool LabyrinthHitOnPlayer(Character victim, HitData hit, out Character attacker)
        {
            attacker = null;
            if (victim == null || !victim.IsPlayer()) return false;
            if (hit == null || !hit.HaveAttacker()) return false;
            attacker = hit.GetAttacker();
            // Tamed creatures never count. Only the attacker's position is tested, so a player
            // outside the maze struck by a maze enemy is still covered.
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return false;
            return AvalorRegion.InSkyMaze(attacker.transform.position);
        }

        /// <summary>The tuneable scale (1 = vanilla, lower = gentler), resolved when the hit lands.</summary>
        internal static float Scale => MistsofAvalorPlugin.EnemyDamageScale == null ? 1f
            : MistsofAvalorPlugin.EnemyDamageScale.Value;

        /// <summary>The one-shot cap as a fraction of max health (1 = off, 0.2 = no single hit over a fifth), resolved when the hit lands.</summary>
        internal static float CapFraction => MistsofAvalorPlugin.MaxHitFraction == null ? 1f
            : MistsofAvalorPlugin.MaxHitFraction.Value;
    }

    /// <summary>
    /// Scales the damage hostiles inside the labyrinth deal a player by the enemy damage scale. Runs
    /// only on the owner of the struck player's ZNetView, before the hit is applied.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Avalor_MazeEnemyDamageScale_Patch
    {
        public static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                float scale = AvalorDamageRules.Scale;
                // Only a scale of 1 counts as off. With scale 0.5, an 80-damage swing becomes 40;
                // with 2, 160.
                if (scale == 1f) return; // scale off → leave the swing untouched
                ZNetView v = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                // Only the owner of the struck player's ZNetView scales the hit, so it is scaled
                // once rather than on every peer that receives the RPC.
                if (v == null || !v.IsValid() || !v.IsOwner()) return;
                Character attacker;
                if (!AvalorDamageRules.LabyrinthHitOnPlayer(__instance, hit, out attacker)) return;
                // ApplyModifier multiplies every damage type in the hit.
                hit.ApplyModifier(scale);
            }
            catch (System.Exception e)
            {
                // Any exception is swallowed, so a failure never blocks the hit itself.
                Jotunn.Logger.LogError($"[Avalor][FAIL] the maze damage scale threw (this hit lands unscaled): {e.Message}");
            }
        }
    }

    /// <summary>
    /// The labyrinth's one-shot protection: caps a single hit from a hostile inside the labyrinth to
    /// a fraction of the player's max health (0.20 = never more than a fifth), so a hit can sting
    /// but cannot down you outright.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class Avalor_MazeMaxHitCap_Patch
    {
        public static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                float fraction = AvalorDamageRules.CapFraction;
                if (fraction >= 0.999f) return; // cap off → leave damage untouched
                Character attacker;
                if (!AvalorDamageRules.LabyrinthHitOnPlayer(__instance, hit, out attacker)) return;

                // With max health 150 and fraction 0.2, the cap is 30. A 90-damage hit gets the
                // modifier 30/90 = 1/3.
                float maxHit = __instance.GetMaxHealth() * fraction;
                float incoming = hit.GetTotalDamage();
                // Hits already under the cap, and zero-damage hits, are left alone. This also
                // keeps the division below off zero.
                if (incoming <= maxHit || incoming <= 0f) return;

                hit.ApplyModifier(maxHit / incoming);
                if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo($"[Avalor] capped a {incoming:F0} hit from '{attacker.m_name}' down to " +
                        $"{maxHit:F0} ({fraction:P0} of {__instance.GetMaxHealth():F0} max health).");
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError($"[Avalor][FAIL] the maze one-shot cap threw (this hit lands uncapped): {e.Message}");
            }
        }
    }

}
