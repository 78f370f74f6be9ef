using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Takes the terrain sculpt back out.
    ///
    /// The terrain compiler keeps its own copy of what was written (modified height, level
    /// delta, smooth delta and the paint mask), so resetting those inside the given patches
    /// restores the surface as it was. Grass lives outside the heightmap and stays put unless
    /// it is reset, which is why that comes last.
    /// </summary>
    public static class AvalorTerrainRestore
    {
        /// <summary>
        /// A circle on the ground plane. Only Centre.x and Centre.z decide which vertices it
        /// covers.
        /// </summary>
        public struct Patch
        {
            public Vector3 Centre;
            public float Radius; // horizontal, metres

            public Patch(Vector3 centre, float radius)
            {
                Centre = centre;
                Radius = radius;
            }
        }

        /// <summary>
        /// Failed is set only when terrain access isn't ready. A zone that can't be written is
        /// simply left out of Zones. Unreachable counts patches that found no loaded heightmap;
        /// their grass is still reset.
        /// </summary>
        public struct Result
        {
            public int Zones;
            public int Vertices;
            public int Unreachable;
            public bool Failed;
        }

        /// <summary>
        /// Patches laid along a path, so a restore along where a carved walk went removes what
        /// it raised.
        /// </summary>
        public static void AddCorridor(List<Patch> into, Vector3 from, Vector3 to, float radius, float step)
        {
            if (into == null)
                return;
            var d = to - from;
            d.y = 0f;
            float len = d.magnitude;
            // A path of near-zero length yields one patch at its end.
            if (len < 0.01f)
            {
                into.Add(new Patch(to, radius));
                return;
            }
            d /= len;
            // The step is clamped to at least 1 m, so a zero or negative step can't loop forever.
            // Example: length 10, step 4 gives patches at 0, 4 and 8, then one at the end point.
            for (float t = 0f; t <= len; t += Mathf.Max(1f, step))
                into.Add(new Patch(from + d * t, radius));
            into.Add(new Patch(to, radius));
        }

        /// <summary>
        /// Restore the terrain under the given patches.
        /// </summary>
        public static Result Restore(List<Patch> patches)
        {
            var result = new Result();
            if (patches == null || patches.Count == 0)
                return result;

            if (!Ready())
            {
                result.Failed = true;
                return result;
            }

            // Each compiler's heightmap belongs to its own zone, and a patch can straddle two.
            var ordered = new List<Heightmap>();
            var probe = new List<Heightmap>();
            foreach (var p in patches)
            {
                probe.Clear();
                Heightmap.FindHeightmap(p.Centre, p.Radius, probe);
                if (probe.Count == 0)
                    result.Unreachable++;

                foreach (var hm in probe)
                {
                    if (hm != null && !ordered.Contains(hm))
                        ordered.Add(hm);
                }
            }

            foreach (var hm in ordered)
            {
                int touched = RestoreOne(hm, patches);
                if (touched > 0)
                {
                    result.Zones++;
                    result.Vertices += touched;
                }
            }

            if (ClutterSystem.instance != null)
            {
                foreach (var p in patches)
                    ClutterSystem.instance.ResetGrass(p.Centre, p.Radius);
            }

            return result;
        }

        private static int RestoreOne(Heightmap hm, List<Patch> patches)
        {
            TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (comp == null)
                return 0;

            var zn = comp.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
            {
                Jotunn.Logger.LogWarning(
                    $"[Avalor][FAIL] terrain restore: the terrain compiler at {hm.transform.position:F0} " +
                    "has no valid ZNetView, so its edits cannot be written back. That zone keeps its old shape.");
                return 0;
            }

            // Claimed before the arrays are written, so the save goes out under this machine's
            // ownership.
            if (!zn.IsOwner())
                zn.ClaimOwnership();

            int size = hm.m_width;
            // Example: width 64 gives 65 × 65 = 4225 vertices. This count is passed to TryArrays
            // with the compiler's arrays.
            int verts = (size + 1) * (size + 1);

            AvalorTerrainAccess.Arrays arrays;
            if (!AvalorTerrainAccess.TryArrays(comp, verts, "terrain restore", out arrays))
                return 0;
            var modified = arrays.ModifiedHeight;
            var level = arrays.LevelDelta;
            var smooth = arrays.SmoothDelta;
            var modPaint = arrays.HasPaint ? arrays.ModifiedPaint : null;
            var paintMask = arrays.HasPaint ? arrays.PaintMask : null;

            Vector3 o = hm.transform.position;
            float scale = hm.m_scale;
            // Vertex (0, 0) lies half × scale west and south of the heightmap's centre; with width
            // 64 and scale 1, that is 32 m.
            int half = size / 2;

            int touched = 0;
            for (int z = 0; z <= size; z++)
            {
                for (int x = 0; x <= size; x++)
                {
                    float wx = o.x + (x - half) * scale;
                    float wz = o.z + (z - half) * scale;
                    if (!InAnyPatch(wx, wz, patches))
                        continue;

                    int i = z * (size + 1) + x;
                    // A vertex with a height or a paint edit counts once towards touched. The return
                    // value and the save below depend on that count.
                    bool edited = false;
                    if (modified[i] || level[i] != 0f || smooth[i] != 0f)
                    {
                        modified[i] = false;
                        level[i] = 0f;
                        smooth[i] = 0f;
                        edited = true;
                    }

                    if (modPaint != null && paintMask != null && modPaint[i])
                    {
                        modPaint[i] = false;
                        paintMask[i] = new Color(0f, 0f, 0f, 0f);
                        edited = true;
                    }
                    if (edited) touched++;
                }
            }

            if (touched == 0)
                return 0;

            if (!AvalorTerrainAccess.TrySave(comp, "terrain restore"))
                return 0;
            // Poked only after a successful save, so the rebuild reads the restored values.
            hm.Poke(0, false);
            return touched;
        }

        // Horizontal distance only: a point's height does not matter.
        private static bool InAnyPatch(float wx, float wz, List<Patch> patches)
        {
            for (int i = 0; i < patches.Count; i++)
            {
                float dx = wx - patches[i].Centre.x;
                float dz = wz - patches[i].Centre.z;
                float r = patches[i].Radius;
                if (dx * dx + dz * dz <= r * r)
                    return true;
            }
            return false;
        }

        private static bool Ready()
        {
            return AvalorTerrainAccess.Ready();
        }
    }
}
