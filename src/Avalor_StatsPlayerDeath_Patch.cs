/*
 * Harmony postfix on Player.OnDeath: when the dying player stands inside the sky maze region, it
 * names the last attacker and sends the profile's player id, name and that killer through the
 * routed stats death RPC.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Reports the local player's death inside the labyrinth to the server's
    /// stats ledger, with the name of whatever landed the last hit.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class Avalor_StatsPlayerDeath_Patch
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || !AvalorRegion.InSkyMaze(__instance.transform.position))
                {
                    return;
                }
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }
                string killer = "";
                try
                {
                    // m_lastHit is read by reflection. If there is no hit, no attacker, or the
                    // read fails, killer stays empty, and RecordMazeDeath counts an empty killer
                    // under its fallback label.
                    Character attacker = (AccessTools.Field(typeof(Character), "m_lastHit")?.GetValue(__instance) as HitData)?.GetAttacker();
                    if (attacker != null)
                    {
                        // The name is localized when possible, so the killer is stored as readable
                        // text.
                        killer = Localization.instance != null
                            ? Localization.instance.Localize(attacker.m_name)
                            : attacker.m_name;
                    }
                }
                catch
                {
                }
                // Without a game profile there is no id to attribute the death to, so nothing is
                // sent.
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (profile == null)
                {
                    return;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    AvalorNet.StatsDeathRPC,
                    profile.GetPlayerID(),
                    profile.GetName(),
                    killer);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] could not report a labyrinth death to the "
                    + "stats ledger - the death itself is unaffected. Reason: " + ex.Message);
            }
        }
    }
}
