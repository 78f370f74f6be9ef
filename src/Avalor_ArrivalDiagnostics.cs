/*
 * Two Harmony prefixes that explain an unexpected destroy of the local player. The RPC_DestroyZDO
 * prefix reads each incoming packet's ids, records the time, sender and id when one is the local
 * player's ZDO, and rewinds the packet. The Player.OnDestroy prefix ignores shutdown and pending
 * respawn, otherwise logs position, reference position and both zones together with Verdict, which
 * names the network when such a packet arrived within 5 seconds and a local cull otherwise. Each
 * catches its own exceptions so the game's handling goes on.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MistsofAvalor
{
    // Logs when the local player object is destroyed with no death pending and no logout in progress, with
    // where the player stands, where the reference position is, and whether a peer's DestroyZDO packet named
    // this player's own ZDO shortly before.
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    public static class Avalor_LocalPlayerDestroyed_Patch
    {
        private static bool Dbg
        {
            get { return MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value; }
        }

        public static void Prefix(Player __instance)
        {
            try
            {
                // Only the local player matters; destroys of other players' objects return at
                // once.
                if (__instance == null || Player.m_localPlayer != __instance) { return; }

                // Ordinary lifecycle, stated rather than guessed so an unexpected destroy stands out.
                Game g = Game.instance;
                bool shuttingDown = g != null && g.IsShuttingDown();
                bool respawning = g != null && g.WaitingForRespawn();
                // Shutdown and a pending respawn are the expected reasons and are logged only with
                // debug logging.
                if (shuttingDown || respawning)
                {
                    if (Dbg)
                    {
                        Jotunn.Logger.LogInfo("[Avalor] local player destroyed: " +
                            (shuttingDown ? "logout / shutdown" : "death, respawn pending") + " (normal).");
                    }
                    return;
                }

                Vector3 pos = __instance.transform.position;
                Vector3 refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
                Vector2s z = ZoneSystem.GetZone(pos);
                Vector2s rz = ZoneSystem.GetZone(refPos);
                Jotunn.Logger.LogWarning("[Avalor][FAIL] THE LOCAL PLAYER OBJECT IS BEING DESTROYED with no death " +
                    "pending and no logout in progress. That leaves a black screen with nothing behind it and no " +
                    "way back but quitting. " +
                    "teleporting=" + __instance.IsTeleporting() + " pos=" + pos.ToString("F0") + " zone=(" + z.x + ", " + z.y + ") " +
                    "refPos=" + refPos.ToString("F0") + " refZone=(" + rz.x + ", " + rz.y + ") " +
                    "inSkyMaze=" + AvalorRegion.InSkyMaze(pos) + " " +
                    "connection=" + ZNet.GetConnectionStatus() + ". " +
                    Avalor_PeerDestroyedLocalPlayer_Patch.Verdict());
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] the local-player-destroyed diagnostic threw (the destroy itself is unaffected): " + e.Message);
            }
        }
    }

    // Reads each incoming DestroyZDO packet and remembers when one names this player's own ZDO, so the
    // destroy above can be told apart as coming over the network or from a local cull. The packet is only
    // read; its position is restored before the game handles it.
    [HarmonyPatch(typeof(ZDOMan), "RPC_DestroyZDO")]
    public static class Avalor_PeerDestroyedLocalPlayer_Patch
    {
        /// <summary>
        /// Seconds during which a recorded packet still explains a destroy.
        /// </summary>
        private const float Memory = 5f;

        /// <summary>
        /// -1 means no matching packet has been seen; times use real time, unaffected by time
        /// scale.
        /// </summary>
        private static float _at = -1f;
        private static long _sender;
        private static ZDOID _id;

        public static void Prefix(long sender, ZPackage pkg)
        {
            if (pkg == null) { return; }
            Player me = Player.m_localPlayer;
            if (me == null) { return; }

            // The read position is saved so the finally block can rewind the package and the
            // game's handler reads it from the same point.
            int start = pkg.GetPos();
            try
            {
                ZDOID mine = me.GetZDOID();
                // Without a ZDO the local player cannot be named in any packet.
                if (mine == ZDOID.None) { return; }
                // Read as a count followed by that many ids; the loop stops at the first match.
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    if (id != mine) { continue; }
                    _at = Time.realtimeSinceStartup;
                    _sender = sender;
                    _id = id;
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] a DestroyZDO packet from peer " + sender + " names THIS " +
                        "player's own ZDO " + id + ". The local player object is about to be destroyed by the network, " +
                        "not by a death or a logout. pos=" + me.transform.position.ToString("F0") +
                        " inSkyMaze=" + AvalorRegion.InSkyMaze(me.transform.position) +
                        " teleporting=" + me.IsTeleporting() + ". A server that cannot create a ZDO's prefab destroys " +
                        "the ZDO (ZNetScene.CreateObjectsSorted) - look for 'Destroyed invalid prefab ZDO' in the server log.");
                    break;
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] the DestroyZDO diagnostic threw (the packet is handed on untouched): " + e.Message);
            }
            finally
            {
                pkg.SetPos(start);
            }
        }

        public static string Verdict()
        {
            // Example: a packet recorded at 100.0 and a destroy at 103.2 give 3.2 <= 5, a network
            // verdict reading 3.2s ago; at 106.0 the verdict is local.
            if (_at < 0f || Time.realtimeSinceStartup - _at > Memory)
            {
                return "No DestroyZDO packet named this player's ZDO in the last " + Memory.ToString("F0") + "s, so the " +
                       "destroy was LOCAL: ZNetScene culled the object because its ZDO was not among the sectors " +
                       "around the reference position (compare zone and refZone above).";
            }
            return "A DestroyZDO packet from peer " + _sender + " named this player's ZDO " + _id + " " +
                   (Time.realtimeSinceStartup - _at).ToString("F1") + "s ago - the destroy came over the NETWORK.";
        }
    }
}
