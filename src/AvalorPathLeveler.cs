/*
 * Runs one terrain pass per object and version. Start quits early without a network or when
 * NeedsPass says this version is done, then waits for ground to load. If ClearingNearby finds
 * portal decor within 79m horizontally, it only records the pass. Otherwise it emits one smoothing
 * op with dirt paint, records the pass, and waits for the height to settle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Smooths the terrain around a path point once per pass version, unless a portal clearing nearby
    /// already shapes that ground itself.
    /// </summary>
    public class AvalorPathLeveler : MonoBehaviour
    {
        public const float LevelRadius = 4f;
        public const float SmoothRadius = 16f;
        public const float PaintRadius = 5f;
        /// <summary>
        /// This is the version handed to both NeedsPass and CommitPass for this object.
        /// </summary>
        private const int PassVersion = 5;

        private IEnumerator Start()
        {
            if (ZNet.instance == null) yield break;
            if (!AvalorTerrainOps.NeedsPass(gameObject, PassVersion)) yield break;

            yield return AvalorTerrainOps.WaitForGround(transform.position, SmoothRadius, 30f);

            if (ClearingNearby())
            {
                Jotunn.Logger.LogInfo($"[Avalor] terrain: the path leveller at {transform.position:F0} stood down - it "
                    + "belongs to a clearing whose road is part of the surface the site writes for itself now, and this leveller's 1m smoothing would only ripple it. Its pass is marked spent.");
                // The pass is committed even when standing down, just as after a real smoothing.
                AvalorTerrainOps.CommitPass(gameObject, PassVersion);
                yield break;
            }

            float groundY = transform.position.y;
            // groundY keeps the object's own height unless ZoneSystem exists to overwrite it
            // through the out argument.
            if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(transform.position, out groundY);

            AvalorTerrainOps.EmitOp(transform.position, false, 0f, SmoothRadius, PaintRadius, TerrainModifier.PaintType.Dirt);
            // The commit comes before the settle wait, so the pass is recorded however that wait
            // ends.
            AvalorTerrainOps.CommitPass(gameObject, PassVersion);

            yield return AvalorTerrainOps.WaitForSettledHeight(transform.position, transform.position.y, 0.3f, 15f, groundY, AvalorTerrainOps.SmoothMaxDelta);
        }

        private bool ClearingNearby()
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return false;

            // The distance test is squared and horizontal only. Decor at dx=60, dz=50 gives 6100,
            // which is within 79² = 6241, so it counts whatever its height.
            float radius = 79f;
            int decorHash = "Avalor_PortalDecor".GetStableHashCode();
            List<ZDO> objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(transform.position), new SimulationDistance(2, 0, false), objects, null);

            foreach (ZDO zdo in objects)
            {
                if (zdo == null || zdo.GetPrefab() != decorHash) continue;
                Vector3 pos = zdo.GetPosition();
                float dx = pos.x - transform.position.x;
                float dz = pos.z - transform.position.z;
                if (dx * dx + dz * dz <= radius * radius) return true;
            }
            return false;
        }
    }
}
