/*
 * Server-side recovery of player tombstones stored in Avalor ground, meaning the sky maze or
 * within 28m horizontally of the graveyard portal. CollectOurGraves picks tombstone ZDOs from the
 * world table, IsLost judges one unreachable when it is in the sky maze, below y=-50 or more than
 * 2m under the ground, and Reseat moves a grave's ZDO and any live object onto a plot beside the
 * portal. Sweep moves only lost graves; GatherAll moves every Avalor grave not already on the pad.
 * A driver component starts SweepForever once the server's network and ZDO manager exist, sweeping
 * after 20s and then every 60s, and resets the shared flags through MarkStopped when they go away.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    // Finds player graves whose stored position is lost in the sky labyrinth, below the world or buried under
    // the terrain, and moves them to the overworld graveyard portal. Graves elsewhere in the world are counted
    // and left alone. Runs on the server only.
    internal static class AvalorGraveGuard
    {
        /// <summary>
        /// A grave more than 2m below the ground counts as buried: with ground at 30, y=27.9 is
        /// lost and y=28.5 is not.
        /// </summary>
        private const float BuriedMargin = 2f;
        /// <summary>
        /// Any grave below y=-50 is lost, wherever it lies horizontally.
        /// </summary>
        private const float VoidFloor = -50f;
        private const float SweepPeriod = 60f;
        /// <summary>
        /// Horizontal radius of the graveyard pad around the portal, used for Avalor membership,
        /// the pad height fallback and GatherAll's already-there test.
        /// </summary>
        private const float PadRadius = 28f;
        private static bool Dbg
        {
            get { return MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value; }
        }

        internal static float GraveLift()
        {
            return 0.45f;
        }

        // World ground height: a loaded zone's heightmap first, then the world generator's height.
        internal static bool TryGroundHeight(Vector3 p, out float height)
        {
            // A loaded heightmap wins; otherwise the world generator's height is used. False only
            // when neither system exists, with height left at 0.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out height)) { return true; }
            if (WorldGenerator.instance != null)
            {
                height = WorldGenerator.instance.GetHeight(p.x, p.z);
                return true;
            }
            height = 0f;
            return false;
        }

        // Height for a position near the graveyard pad: inside its footprint the pad's own height is used
        // wherever the heightmap has not loaded yet.
        internal static bool TryPadGroundHeight(Vector3 gate, Vector3 p, out float height)
        {
            // A loaded heightmap still wins on the pad; the portal's height only fills in before
            // it loads. Example: portal at (100, 40, 100), point at x=110, z=120 gives dx=10,
            // dz=20, 500 <= 784, so height 40.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out height)) { return true; }
            float dx = p.x - gate.x;
            float dz = p.z - gate.z;
            if (dx * dx + dz * dz <= PadRadius * PadRadius) { height = gate.y; return true; }
            return TryGroundHeight(p, out height);
        }

        private static bool InAvalorGround(Vector3 pos, Vector3 gate, bool haveGate)
        {
            // The sky maze counts whether or not a portal exists.
            if (AvalorRegion.InSkyMaze(pos)) { return true; }
            if (!haveGate) { return false; }
            float dx = pos.x - gate.x;
            float dz = pos.z - gate.z;
            // Squared distances avoid a square root; only x and z are compared, so height does not
            // matter.
            return dx * dx + dz * dz <= PadRadius * PadRadius;
        }

        // Tombstone ZDOs whose stored position is in Avalor ground, matched by prefab hash.
        // `elsewhere` counts the graves in the rest of the world, which are left alone.
        // Returns null only when the world's object table is unreachable.
        private static List<ZDO> CollectOurGraves(Vector3 gate, bool haveGate, out int elsewhere)
        {
            // Assigned first so the out value is defined even when the method returns null.
            elsewhere = 0;
            Dictionary<ZDOID, ZDO> objects = AvalorMazeGenerator.GetZDODictionary();
            if (objects == null) { return null; }
            // Tombstones are found by comparing each ZDO's prefab with the stable hash of the
            // tombstone prefab name.
            int tombHash = "Player_tombstone".GetStableHashCode();
            List<ZDO> ours = new List<ZDO>();
            foreach (KeyValuePair<ZDOID, ZDO> kv in objects)
            {
                ZDO zdo = kv.Value;
                if (zdo == null || zdo.GetPrefab() != tombHash) { continue; }
                // Graves neither in the sky maze nor on the pad only raise the elsewhere count and
                // are never checked or moved.
                if (InAvalorGround(zdo.GetPosition(), gate, haveGate)) { ours.Add(zdo); }
                else { elsewhere++; }
            }
            return ours;
        }

        // Whether a stored position is unreachable, and why.
        private static bool IsLost(Vector3 pos, Vector3 gate, bool haveGate, out string why)
        {
            // Checked in order sky maze, below the world, buried; the first match supplies the
            // reason.
            if (AvalorRegion.InSkyMaze(pos))
            {
                why = "in the sky realm (in, under or falling past the labyrinth)";
                return true;
            }
            if (pos.y < VoidFloor)
            {
                why = string.Format("below the world at y={0:F0}", pos.y);
                return true;
            }
            float g;
            // With a portal, the pad-aware height is used; if no height can be found the grave is
            // not judged buried.
            if ((haveGate ? TryPadGroundHeight(gate, pos, out g) : TryGroundHeight(pos, out g)) && pos.y < g - BuriedMargin)
            {
                why = string.Format("buried {0:F1}m under the terrain", g - pos.y);
                return true;
            }
            why = null;
            return false;
        }

        // One sweep. Returns the number of graves it actually recovered.
        internal static int Sweep(string reason, bool verbose = false)
        {
            // Refuses off the server and returns 0 with a warning that names the alternative
            // command.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave sweep (" + reason + "): not the server - refusing. " +
                                         "Run it on the host, or use avalor_tp_grave to reach a grave directly.");
                return 0;
            }

            // Without a graveyard portal there is no safe position: a lost grave is reported and nothing is moved.
            Vector3 gate;
            // gate is only meaningful when haveGate is true.
            bool haveGate = AvalorMazeGenerator.TryGetGraveyardPortal(out gate);

            int elsewhere;
            List<ZDO> ours = CollectOurGraves(gate, haveGate, out elsewhere);
            if (ours == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave sweep (" + reason + "): the world object table is not " +
                                         "readable - no graves were checked. Nothing was changed.");
                return 0;
            }

            // Without a portal, ours holds only sky-maze graves, so each counts as stranded; plain
            // ground height is used because there is no pad.
            if (!haveGate)
            {
                int stranded = 0;
                foreach (ZDO zdo in ours)
                {
                    string whynot;
                    if (IsLost(zdo.GetPosition(), Vector3.zero, false, out whynot)) { stranded++; }
                }
                if (stranded > 0)
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] grave sweep (" + reason + "): " + stranded + " grave(s) are lost " +
                                             "in the labyrinth and there is NO graveyard portal to move them to. Nothing was touched and no " +
                                             "items were lost - build/visit the overworld gate, then run avalor_recover_graves.");
                    // Arms the flag so the first later sweep that finds a portal announces it.
                    s_warnedNoGraveyard = true;
                }
                else if (verbose || !s_warnedNoGraveyard)
                {
                    // Stated once and on verbose sweeps, then silent until the portal appears.
                    s_warnedNoGraveyard = true;
                    Jotunn.Logger.LogInfo("[Avalor] grave sweep (" + reason + "): no graveyard portal yet (a fresh world " +
                        "builds it when the first player reaches spawn). Nothing is stranded in " +
                        "the labyrinth - nothing to do (" + elsewhere + " grave(s) elsewhere in the " +
                        "world are not Avalor's and were not examined). Silent until this changes.");
                }
                return 0;
            }
            // Announced once, on the first sweep that finds a portal after a no-portal message.
            if (s_warnedNoGraveyard)
            {
                s_warnedNoGraveyard = false;
                Jotunn.Logger.LogInfo("[Avalor] grave sweep (" + reason + "): graveyard portal found at " +
                                      gate.ToString("F0") + " - lost graves can be recovered again.");
            }

            int recovered = 0;
            int reachable = 0;
            foreach (ZDO zdo in ours)
            {
                Vector3 now = zdo.GetPosition();
                string why;
                // Reachable graves, including those sitting on the pad, are left where they are.
                if (!IsLost(now, gate, true, out why))
                {
                    reachable++;
                    if (verbose) { Jotunn.Logger.LogInfo("[Avalor] grave " + zdo.m_uid + " at " + now.ToString("F0") + " - reachable, left alone."); }
                    continue;
                }
                Jotunn.Logger.LogWarning("[Avalor][FAIL] LOST GRAVE " + zdo.m_uid + " at " + now.ToString("F0") + " - " + why +
                                         ". Recovering it to the overworld graveyard. Its items were never deleted.");
                Vector3 target;
                // A failed re-seat leaves the grave lost in place, so the next periodic sweep
                // tries it again.
                if (Reseat(zdo, gate, out target)) { recovered++; Jotunn.Logger.LogInfo("[Avalor] grave " + zdo.m_uid + " recovered: " + now.ToString("F0") + " -> " + target.ToString("F0") + "."); }
                else { Jotunn.Logger.LogWarning("[Avalor][FAIL] grave " + zdo.m_uid + " at " + now.ToString("F0") + " could NOT be re-seated - it is still where it was and avalor_tp_grave will reach it."); }
            }
            // Quiet periodic sweeps with nothing recovered log only when debug logging is on.
            if (recovered > 0 || verbose)
            {
                Jotunn.Logger.LogInfo("[Avalor] grave sweep (" + reason + "): " + ours.Count + " grave(s) in the labyrinth " +
                                      "or on the graveyard pad, " + reachable + " reachable, " + recovered + " recovered. " +
                                      elsewhere + " grave(s) elsewhere in the world were left alone.");
            }
            else if (Dbg)
            {
                Jotunn.Logger.LogInfo("[Avalor] grave sweep (" + reason + "): " + ours.Count + " grave(s) in Avalor ground, " +
                                      "all reachable; " + elsewhere + " elsewhere left alone.");
            }
            // Counts only graves that Reseat actually moved.
            return recovered;
        }

        // Move every Avalor grave, including the reachable ones, to the overworld graveyard portal. Graves in
        // the rest of the world are counted, not moved. Nothing is deleted.
        internal static int GatherAll(string reason)
        {
            // Unlike Sweep, there is no report-only path: without a portal nothing is examined.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave gather (" + reason + "): not the server - refusing. " +
                                         "Run it on the host.");
                return 0;
            }
            Vector3 gate;
            if (!AvalorMazeGenerator.TryGetGraveyardPortal(out gate))
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave gather (" + reason + "): there is NO graveyard portal " +
                                         "to move graves to. Nothing was touched and no items were lost - build/visit the " +
                                         "overworld gate, then run avalor_gather_graves again.");
                return 0;
            }
            int elsewhere;
            List<ZDO> ours = CollectOurGraves(gate, true, out elsewhere);
            if (ours == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave gather (" + reason + "): the world object table is not " +
                                         "readable - no graves were checked. Nothing was changed.");
                return 0;
            }
            int moved = 0;
            int already = 0;
            foreach (ZDO zdo in ours)
            {
                Vector3 now = zdo.GetPosition();
                // Inside PadRadius horizontally of the portal counts as already at the graveyard,
                // whatever its height.
                if ((now.x - gate.x) * (now.x - gate.x) + (now.z - gate.z) * (now.z - gate.z) <= PadRadius * PadRadius)
                {
                    already++;
                    Jotunn.Logger.LogInfo("[Avalor] grave " + zdo.m_uid + " at " + now.ToString("F0") + " is already at the graveyard - left alone.");
                    continue;
                }
                Vector3 target;
                if (Reseat(zdo, gate, out target))
                {
                    moved++;
                    Jotunn.Logger.LogInfo("[Avalor] grave " + zdo.m_uid + " gathered: " + now.ToString("F0") + " -> " + target.ToString("F0") +
                                          ". Its items were never touched.");
                }
                else { Jotunn.Logger.LogWarning("[Avalor][FAIL] grave " + zdo.m_uid + " at " + now.ToString("F0") + " could NOT be moved - it is " +
                                                "still where it was and avalor_tp_grave will reach it."); }
            }
            Jotunn.Logger.LogInfo("[Avalor] grave gather (" + reason + "): " + ours.Count + " grave(s) in the labyrinth or " +
                                  "on the graveyard pad, " + moved + " moved to the graveyard, " + already + " already " +
                                  "there. " + elsewhere + " grave(s) elsewhere in the world are not Avalor's and were left " +
                                  "where they are.");
            return moved;
        }

        // Put a grave ZDO on the graveyard pad: owner first, then the position, then the live instance if any.
        // Returns the landing point it was given.
        internal static bool Reseat(ZDO zdo, Vector3 graveyard, out Vector3 target)
        {
            target = Vector3.zero;
            if (zdo == null || ZDOMan.instance == null) { return false; }
            try
            {
                // Ownership is taken before the writes below, so the changes are made as the
                // grave's owner.
                if (!zdo.IsOwner()) { zdo.SetOwner(ZDOMan.GetSessionID()); }
                // The landing plot comes from the graveyard patch's PlotFor for this portal.
                target = Avalor_TombstoneToGraveyard_Patch.PlotFor(graveyard);
                zdo.SetPosition(target);
                // The stored spawn point is set to the same landing point as the position.
                zdo.Set(ZDOVars.s_spawnPoint, target);
                if (ZNetScene.instance != null)
                {
                    GameObject live = ZNetScene.instance.FindInstance(zdo.m_uid);
                    if (live != null)
                    {
                        // If the grave is instantiated, its object is moved too and its
                        // rigidbody's motion zeroed, so it arrives at rest.
                        live.transform.position = target;
                        Rigidbody rb = live.GetComponent<Rigidbody>();
                        if (rb != null)
                        {
                            rb.position = target;
                            rb.linearVelocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                        }
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] grave re-seat threw - the grave is UNCHANGED and still holds every item; " +
                                       "avalor_tp_grave will reach it: " + e.Message);
                // Returns false with the grave untouched in place; callers log it as not moved.
                return false;
            }
        }

        /// <summary>
        /// Seconds to wait before the first sweep once SweepForever starts.
        /// </summary>
        private const float StartupGrace = 20f;

        /// <summary>
        /// Set after a no-portal message; cleared when a portal is found or the guard stops.
        /// </summary>
        private static bool s_warnedNoGraveyard;

        /// <summary>
        /// Also clears the notice flag, so the next session states the no-portal case again.
        /// </summary>
        internal static void MarkStopped() { s_running = false; s_warnedNoGraveyard = false; }
        private static bool s_running;

        /// <summary>
        /// Never ends on its own; the driver stops it with StopAllCoroutines.
        /// </summary>
        internal static IEnumerator SweepForever()
        {
            // Let the world load finish before the first sweep.
            yield return new WaitForSeconds(StartupGrace);
            Sweep("world load", true);
            while (true)
            {
                yield return new WaitForSeconds(SweepPeriod);
                Sweep("periodic", false);
            }
        }
        /// <summary>
        /// Reflects the MarkRunning and MarkStopped calls, not the coroutine's own state.
        /// </summary>
        internal static bool Running { get { return s_running; } }
        internal static void MarkRunning() { s_running = true; }
    }

    // Starts the periodic grave sweep on the server once the network and ZDO manager are up, and stops it
    // when they go away.
    internal class AvalorGraveGuardDriver : MonoBehaviour
    {
        /// <summary>
        /// Whether the sweep coroutine has been started for the current network session.
        /// </summary>
        private bool m_started;

        private void Update()
        {
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                // When the network or ZDO manager disappears, the sweep stops and the flags reset
                // so a later session starts afresh.
                if (m_started) { m_started = false; AvalorGraveGuard.MarkStopped(); StopAllCoroutines(); }
                return;
            }
            if (m_started) { return; }
            // Clients never start the sweep; the check repeats every frame until this is the
            // server.
            if (!ZNet.instance.IsServer()) { return; }
            m_started = true;
            AvalorGraveGuard.MarkRunning();
            StartCoroutine(AvalorGraveGuard.SweepForever());
        }
    }
}
