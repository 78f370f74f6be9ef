/*
 * Flattens and blends the ground around a point by creating child GameObjects that each carry a
 * TerrainModifier, laid out on square grids. A dense levelling pad covers the inner disc and a
 * sparser smooth-only ring continues out to the smoothing radius, and both passes can skip points
 * near a keep-out centre. Only the server creates ops. A separate height sampler averages real
 * ground height in an annulus, and debug logging counts the zones the work spans.
 */
using UnityEngine;

namespace MistsofAvalor
{
    public static class AvalorTerrainOps
    {
        /// <summary>
        /// Pad points 6 apart are at most about 4.24 from a grid point, less than OpLevelRadius 7,
        /// so the levelling discs overlap without gaps.
        /// </summary>
        private const float PadSpacing = 6f;
        private const float RingSpacing = 12f;
        private const float OpLevelRadius = 7f;
        private const float OpSmoothRadius = 11f;
        private const float WaterLevel = 30f;

        public static void Apply(GameObject host, Vector3 centre,
            float levelRadius, float smoothRadius, float paintRadius)
        {
            // A keep-out radius of 0 makes the fence 0, which turns the keep-out test off.
            Apply(host, centre, levelRadius, smoothRadius, paintRadius, Vector3.zero, 0f);
        }

        public static void Apply(GameObject host, Vector3 centre,
            float levelRadius, float smoothRadius, float paintRadius,
            Vector3 keepOutCentre, float keepOutRadius)
        {
            // Clients return here and create no ops.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The fence is widened by the smoothing radius so an op's smoothing stays outside the
            // keep-out circle; keep-out radius 5 gives a fence of 16.
            float fence = keepOutRadius > 0f ? keepOutRadius + OpSmoothRadius : 0f;
            int ops = 0;
            ops += Emit(host, centre, 0f, levelRadius, PadSpacing, true, paintRadius,
                keepOutCentre, fence);
            // Ring ops start at levelRadius and only smooth, with no levelling.
            ops += Emit(host, centre, levelRadius, smoothRadius, RingSpacing, false,
                paintRadius, keepOutCentre, fence);
            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Vector2i z = ZoneSystem.GetZone(centre);
                Jotunn.Logger.LogInfo($"[Avalor] terrain: {ops} op(s) spanning {ZonesCovered(centre, smoothRadius)} zone(s) "
                    + $"at {centre:F0} (zone {z.x},{z.y}); level r={levelRadius} smooth r={smoothRadius}.");
            }
        }

        // Emits the ops for one annulus, skipping any that fall inside the keep-out fence.
        private static int Emit(GameObject host, Vector3 centre, float innerRadius, float outerRadius,
            float spacing, bool level, float paintRadius, Vector3 keepOutCentre, float fence)
        {
            // Grid half-width in steps; outer 20 with spacing 6 gives n=4, so points run from -24
            // to 24 and corners beyond 20 are dropped.
            int n = Mathf.CeilToInt(outerRadius / spacing);
            int ops = 0;
            for (int ix = -n; ix <= n; ix++)
            {
                for (int iz = -n; iz <= n; iz++)
                {
                    Vector3 off = new Vector3(ix * spacing, 0f, iz * spacing);
                    float d = off.magnitude;
                    if (d > outerRadius) continue;
                    // The ring keeps points up to OpLevelRadius inside the pad edge so it overlaps
                    // the pad; with innerRadius 20, points at d at most 13 are skipped.
                    if (innerRadius > 0f && d <= innerRadius - OpLevelRadius) continue;
                    Vector3 p = centre + off;
                    if (fence > 0f)
                    {
                        float ddx = p.x - keepOutCentre.x;
                        float ddz = p.z - keepOutCentre.z;
                        // The keep-out test uses squared distance in the XZ plane and ignores
                        // height.
                        if (ddx * ddx + ddz * ddz < fence * fence) continue;
                    }
                    var go = new GameObject("AvalorTerrainOp");
                    go.transform.SetParent(host.transform, false);
                    // Parented without keeping the world pose, then placed at the world position.
                    go.transform.position = p;
                    var tm = go.AddComponent<TerrainModifier>();
                    tm.m_level = level;
                    tm.m_levelRadius = level ? OpLevelRadius : 0f;
                    tm.m_smooth = true;
                    tm.m_smoothRadius = OpSmoothRadius;
                    tm.m_square = false;
                    // Only ops within paintRadius of the centre paint cleared ground, each with a
                    // fixed radius of 8.
                    tm.m_paintCleared = d <= paintRadius;
                    tm.m_paintRadius = d <= paintRadius ? 8f : 0f;
                    ops++;
                }
            }
            return ops;
        }

        // Mean ground height across [innerRadius, outerRadius], radially weighted toward
        // outerRadius: a horizon disk should meet the landscape it sits on. Coastal samples
        // (ground at or below sea level) are skipped, and the result is kept just above
        // sea level.
        public static float MatchedGroundHeight(Vector3 centre, float innerRadius, float outerRadius)
        {
            if (ZoneSystem.instance == null) return centre.y;
            double height = 0.0;
            double weight = 0.0;
            // Rings are 4 apart, and the 0.01 slack keeps the outer ring despite float drift.
            for (float r = innerRadius; r <= outerRadius + 0.01f; r += 4f)
            {
                // About one sample per unit of radius, at least 8; r=20 gives 20 samples.
                int count = Mathf.Max(8, Mathf.RoundToInt(r));
                // With outer 40, r=8 gives 0.2, raised to 0.25, and r=40 gives 1.
                float w = Mathf.Max(0.25f, r / Mathf.Max(outerRadius, 1f));
                for (int i = 0; i < count; i++)
                {
                    float angle = 360f / count * i;
                    Vector3 p = centre + Quaternion.Euler(0f, angle, 0f) * (Vector3.forward * r);
                    // Points whose ground height cannot be read are skipped.
                    if (!ZoneSystem.instance.GetGroundHeight(p, out float g)) continue;
                    if (g <= WaterLevel) continue;
                    height += g * w;
                    weight += w;
                }
            }
            // With no usable samples, the centre's own height is kept.
            if (weight <= 0.0) return centre.y;
            // Floors the result at 31.2.
            return Mathf.Max((float)(height / weight), WaterLevel + 1.2f);
        }

        // Zones the horizon disk spans, counted analytically -- no terrain is loaded.
        private static int ZonesCovered(Vector3 centre, float radius)
        {
            var zones = new System.Collections.Generic.HashSet<long>();
            // Zones are counted from eight rim points 45 degrees apart plus the centre.
            for (float a = 0f; a < 360f; a += 45f)
            {
                Vector2i z = ZoneSystem.GetZone(centre + Quaternion.Euler(0f, a, 0f) * (Vector3.forward * radius));
                // The y value is cast to uint so a negative y does not sign-extend into x's high
                // 32 bits.
                zones.Add((((long)z.x) << 32) ^ (uint)z.y);
            }
            Vector2i c = ZoneSystem.GetZone(centre);
            zones.Add((((long)c.x) << 32) ^ (uint)c.y);
            return zones.Count;
        }
    }
}
