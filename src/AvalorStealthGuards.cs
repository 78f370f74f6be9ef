/*
 * Harmony patches on creature perception that keep creatures for which AvalorStealthCompat.IsOurs
 * holds aware of players, even when other patches act on the same methods. Each prefix runs first
 * and before the two listed Harmony IDs, and hands the creature to PinNow. The postfixes run last
 * and after those IDs, and only ever change a false result to true. Every patch returns at once
 * when AnyTracked is false.
 */
using HarmonyLib;
using UnityEngine;

namespace MistsofAvalor
{
    internal static class AvalorStealthGuards
    {
        /// <summary>
        /// Harmony IDs are matched as exact strings, so both casings are listed for ordering.
        /// </summary>
        private const string SoM = "weldevex.shadowsofmidgard";
        private const string SoMAlt = "weldevex.ShadowsOfMidgard";

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsAlerted))]
        internal static class Avalor_IsAlerted
        {
            [HarmonyPrefix] [HarmonyPriority(Priority.First)]
            [HarmonyBefore(SoM, SoMAlt)]
            internal static void Prefix(BaseAI __instance)
            {
                if (!AvalorStealthCompat.AnyTracked || __instance == null) return;
                AvalorStealthCompat.PinNow(__instance.GetComponent<Character>());
            }

            [HarmonyPostfix] [HarmonyPriority(Priority.Last)]
            [HarmonyAfter(SoM, SoMAlt)]
            internal static void Postfix(BaseAI __instance, ref bool __result)
            {
                // A true result from the game or another patch is left untouched; only false
                // results can be overridden.
                if (__result || !AvalorStealthCompat.AnyTracked
                    || __instance == null) return;
                // While SuppressAlertForce is set, a false alert state stands even for creatures
                // that would otherwise be forced.
                if (AvalorStealthCompat.SuppressAlertForce) return;
                if (AvalorStealthCompat.IsOurs(__instance.GetComponent<Character>()))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget),
            new System.Type[] { typeof(Character) })]
        internal static class Avalor_CanSenseTarget
        {
            [HarmonyPrefix] [HarmonyPriority(Priority.First)]
            [HarmonyBefore(SoM, SoMAlt)]
            internal static void Prefix(BaseAI __instance)
            {
                if (!AvalorStealthCompat.AnyTracked || __instance == null) return;
                AvalorStealthCompat.PinNow(__instance.GetComponent<Character>());
            }

            [HarmonyPostfix] [HarmonyPriority(Priority.Last)]
            [HarmonyAfter(SoM, SoMAlt)]
            internal static void Postfix(BaseAI __instance, Character target,
                ref bool __result)
            {
                if (__result || !AvalorStealthCompat.AnyTracked
                    || __instance == null) return;
                // The override applies only when the target is a player.
                if (target == null || !target.IsPlayer()) return;
                if (!AvalorStealthCompat.IsOurs(__instance.GetComponent<Character>()))
                    return;
                // Squared distance is compared with squared view range to skip a square root. For
                // example, a range of 30 gives 900, and a player 25 units away gives 625, which is
                // within range, so the result becomes true. No line-of-sight test is made here.
                float range = __instance.m_viewRange;
                if ((target.transform.position - __instance.transform.position)
                        .sqrMagnitude <= range * range)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        internal static class Avalor_StartAttack
        {
            [HarmonyPrefix] [HarmonyPriority(Priority.First)]
            [HarmonyBefore(SoM, SoMAlt)]
            internal static void Prefix(Humanoid __instance)
            {
                if (!AvalorStealthCompat.AnyTracked) return;
                AvalorStealthCompat.PinNow(__instance);
            }
        }

        /// <summary>
        /// Prefix only: the creature is pinned before its target update runs, and the result is not
        /// changed.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        internal static class Avalor_UpdateTarget
        {
            [HarmonyPrefix] [HarmonyPriority(Priority.First)]
            [HarmonyBefore(SoM, SoMAlt)]
            internal static void Prefix(MonsterAI __instance)
            {
                if (!AvalorStealthCompat.AnyTracked || __instance == null) return;
                AvalorStealthCompat.PinNow(__instance.GetComponent<Character>());
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class Avalor_UpdateAI
        {
            [HarmonyPrefix] [HarmonyPriority(Priority.First)]
            [HarmonyBefore(SoM, SoMAlt)]
            internal static void Prefix(MonsterAI __instance)
            {
                if (!AvalorStealthCompat.AnyTracked || __instance == null) return;
                AvalorStealthCompat.PinNow(__instance.GetComponent<Character>());
            }
        }
    }
}
