using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Valheim files every object outside its sector grid into one shared bucket, so a query for a
    /// sector in the sky region hands back that whole bucket. This postfix trims the returned lists
    /// back to the ZDOs that actually lie within the asked-for near / distant ring around the queried
    /// sector.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "FindSectorObjects")]
    public static class Avalor_OffGridSectors_Patch
    {
        /// <summary>
        /// Near keeps near-ring ZDOs only. NearAndDistant also keeps Distant ZDOs inside the total
        /// ring. DistantOnly keeps Distant ZDOs in the total ring but outside the near ring, so no
        /// ZDO lands in both lists.
        /// </summary>
        private enum Mode { Near, NearAndDistant, DistantOnly }

        private static bool _announced;

        /// <summary>Size of the off-grid bucket as vanilla handed it over, last query (diagnostics).</summary>
        public static int LastBucketSize { get; private set; }
        /// <summary>How many of those survived the cap, last query (diagnostics).</summary>
        public static int LastKept { get; private set; }
        /// <summary>Off-grid queries inspected since the last world load (diagnostics).</summary>
        public static int Calls { get; private set; }

        /// <summary>
        /// True for sectors outside the grid (x or y outside [-256, 255]).
        /// </summary>
        public static bool IsOffGrid(Vector2s sector)
        {
            // The grid spans 512 sectors per axis, centred on zero. Sector (256, 0) is already off
            // grid, and so is (0, -257).
            return sector.x < -256 || sector.x > 255 ||
                   sector.y < -256 || sector.y > 255;
        }

        public static void Postfix(Vector2s sector, SimulationDistance simulationDistance,
            List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
        {
            try
            {
                if (!IsOffGrid(sector) || ZoneSystem.instance == null) return;

                // Counted before trimming so the diagnostics can compare the vanilla bucket size
                // with what was kept.
                int before = (sectorObjects?.Count ?? 0) + (distantSectorObjects?.Count ?? 0);

                // With no separate distant list, the near list is the only output, so it also
                // keeps Distant ZDOs that lie inside the total ring.
                Trim(sectorObjects, sector, simulationDistance,
                    distantSectorObjects == null ? Mode.NearAndDistant : Mode.Near);
                Trim(distantSectorObjects, sector, simulationDistance, Mode.DistantOnly);

                int after = (sectorObjects?.Count ?? 0) + (distantSectorObjects?.Count ?? 0);
                LastBucketSize = before; LastKept = after; Calls++;

                // _announced is never cleared here, so only the first off-grid query of the
                // process is logged.
                if (!_announced)
                {
                    _announced = true;
                    Jotunn.Logger.LogInfo(
                        $"[Avalor] off-grid sector query at zone ({sector.x}, {sector.y}): the game offered " +
                        $"{before} ZDO(s) from its single outside-the-world bucket; {after} lie within the " +
                        $"asked-for ring (near {simulationDistance.NearSimulationDistance}, total " +
                        $"{simulationDistance.TotalSimulationDistance}{(simulationDistance.IsClassic ? ", classic" : "")}) " +
                        $"and were kept. Valheim 1.0 files everything outside +/-16.4km together; the sky region is " +
                        $"filed by zone again from here on.");
                }
            }
            catch (Exception ex)
            {
                // Fail open: never let a throw escape into the game's own query.
                Jotunn.Logger.LogError(
                    $"[Avalor][FAIL] the off-grid sector trim threw and left this query as vanilla returned it (the whole outside-the-world bucket). {ex}");
            }
        }

        /// <summary>Keep only the ZDOs that lie within the asked-for ring around the queried sector.</summary>
        private static void Trim(List<ZDO> list, Vector2s centre, SimulationDistance sd, Mode mode)
        {
            if (list == null) return;

            // In-place compaction keeps the order, touches each entry once and trims the tail with
            // one RemoveRange. Null entries are dropped.
            int write = 0;
            for (int read = 0; read < list.Count; read++)
            {
                ZDO zdo = list[read];
                if (zdo != null && Keep(zdo, centre, sd, mode))
                    list[write++] = zdo;
            }
            if (write < list.Count) list.RemoveRange(write, list.Count - write);
        }

        private static bool Keep(ZDO zdo, Vector2s centre, SimulationDistance sd, Mode mode)
        {
            Vector2s z = zdo.GetSector();
            bool near = InNearRing(z, centre, sd);

            switch (mode)
            {
                case Mode.Near: return near;
                case Mode.NearAndDistant: return near || (zdo.Distant && InTotalRing(z, centre, sd));
                // The near ring is excluded here so a ZDO kept in the near list is not returned
                // again in the distant list.
                default: return zdo.Distant && !near && InTotalRing(z, centre, sd);
            }
        }

        private static bool InNearRing(Vector2s zone, Vector2s centre, SimulationDistance sd)
        {
            // The queried sector always counts, even when the near distance is zero.
            if (zone == centre) return true;
            // The cheap square test rejects far zones first. In classic mode that square is the
            // whole test.
            if (Chebyshev(zone, centre) > sd.NearSimulationDistance) return false;
            return sd.IsClassic || ZoneSystem.instance.ZonesWithinRadius(centre, zone, sd.NearSimulationDistance, false);
        }

        private static bool InTotalRing(Vector2s zone, Vector2s centre, SimulationDistance sd)
        {
            if (Chebyshev(zone, centre) > sd.TotalSimulationDistance) return false;
            return sd.IsClassic || ZoneSystem.instance.ZonesWithinRadius(centre, zone, sd.TotalSimulationDistance, true);
        }

        private static int Chebyshev(Vector2s a, Vector2s b)
        {
            // Example: (300, 10) against (302, 7) gives max(2, 3) = 3.
            return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));
        }
    }
}
