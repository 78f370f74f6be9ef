using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace MistsofAvalor
{
    /// <summary>
    /// Reflection access to what the game keeps private about terrain: a terrain compiler's own
    /// edit arrays and its save, and a heightmap's stored world-generation heights. The members are
    /// looked up once. The sculpt and the restore write through the compiler's own arrays, so they
    /// refuse to run when those cannot be reached rather than fake the write.
    /// </summary>
    internal static class AvalorTerrainAccess
    {
        /// <summary>
        /// A compiler's own arrays, one entry per heightmap vertex, not copies: a write here is a
        /// write to the terrain once it is saved and the heightmap poked. The paint arrays are null
        /// when this build's compiler does not have them or they do not fit.
        /// </summary>
        internal struct Arrays
        {
            internal bool[] ModifiedHeight;
            internal float[] LevelDelta;
            internal float[] SmoothDelta;
            internal bool HasPaint;
            internal bool[] ModifiedPaint;
            internal Color[] PaintMask;
        }

        private static readonly FieldInfo F_ModifiedHeight = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo F_LevelDelta = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo F_SmoothDelta = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo F_ModifiedPaint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo F_PaintMask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly MethodInfo M_Save = AccessTools.Method(typeof(TerrainComp), "Save");
        private static readonly FieldInfo F_BuildData = AccessTools.Field(typeof(Heightmap), "m_buildData");
        // Found on the build data's declared type, so it resolves with the rest, before any
        // heightmap has been built.
        private static readonly FieldInfo F_BaseHeights =
            F_BuildData != null ? AccessTools.Field(F_BuildData.FieldType, "m_baseHeights") : null;

        private static bool _reported;
        private static bool _baseHeightsMismatchReported;

        /// <summary>
        /// True when the height arrays and the save resolved with the types this code writes. Those
        /// are what the sculpt and the restore cannot do without. Paint and the stored world-gen
        /// heights are optional: without them the paint is left alone and the ground is measured
        /// from the live surface. The first call names every member that did not resolve.
        /// </summary>
        internal static bool Ready()
        {
            bool ready = Is(F_ModifiedHeight, typeof(bool[])) && Is(F_LevelDelta, typeof(float[])) &&
                         Is(F_SmoothDelta, typeof(float[])) && M_Save != null;
            if (!_reported)
            {
                _reported = true;
                List<string> missing = new List<string>();
                if (!Is(F_ModifiedHeight, typeof(bool[]))) missing.Add("TerrainComp.m_modifiedHeight (bool[])");
                if (!Is(F_LevelDelta, typeof(float[]))) missing.Add("TerrainComp.m_levelDelta (float[])");
                if (!Is(F_SmoothDelta, typeof(float[]))) missing.Add("TerrainComp.m_smoothDelta (float[])");
                if (M_Save == null) missing.Add("TerrainComp.Save()");
                List<string> optional = new List<string>();
                if (!Is(F_ModifiedPaint, typeof(bool[]))) optional.Add("TerrainComp.m_modifiedPaint (bool[])");
                if (!Is(F_PaintMask, typeof(Color[]))) optional.Add("TerrainComp.m_paintMask (Color[])");
                if (F_BuildData == null) optional.Add("Heightmap.m_buildData");
                else if (!Is(F_BaseHeights, typeof(List<float>))) optional.Add("Heightmap.m_buildData.m_baseHeights (List<float>)");
                if (missing.Count > 0)
                {
                    Logger.LogError("[Avalor][FAIL] terrain access: this build of the game has no " + string.Join(", ", missing) +
                                    ". The gate clearing cannot be sculpted or restored vertex by vertex; it falls back to " +
                                    "vanilla terrain ops, and removing it leaves the ground as it is.");
                }
                if (optional.Count > 0)
                {
                    Logger.LogWarning("[Avalor][FAIL] terrain access: " + string.Join(", ", optional) + " could not be " +
                                      "found. The sculpt still runs, but " +
                                      "without them a restore leaves the paint and the road's line is read from the world generator.");
                }
            }
            return ready;
        }

        /// <summary>
        /// The compiler's own arrays, each checked to hold exactly <paramref name="expected"/>
        /// vertices. A compiler whose arrays are missing or sized for another heightmap is refused
        /// with a warning naming <paramref name="context"/>, and nothing is written to it.
        /// </summary>
        internal static bool TryArrays(TerrainComp comp, int expected, string context, out Arrays arrays)
        {
            arrays = default(Arrays);
            if (comp == null || !Ready()) return false;
            try
            {
                arrays.ModifiedHeight = F_ModifiedHeight.GetValue(comp) as bool[];
                arrays.LevelDelta = F_LevelDelta.GetValue(comp) as float[];
                arrays.SmoothDelta = F_SmoothDelta.GetValue(comp) as float[];
                if (!Fits(arrays.ModifiedHeight, expected) || !Fits(arrays.LevelDelta, expected) ||
                    !Fits(arrays.SmoothDelta, expected))
                {
                    Logger.LogWarning("[Avalor][FAIL] " + context + ": the terrain compiler at " +
                                      comp.transform.position.ToString("F0") + " holds " + Describe(arrays.ModifiedHeight) + "/" +
                                      Describe(arrays.LevelDelta) + "/" + Describe(arrays.SmoothDelta) + " height entries where its " +
                                      "heightmap has " + expected + " vertices, so it was not written. That zone keeps its old shape.");
                    arrays = default(Arrays);
                    return false;
                }

                // Paint is taken only when both arrays are there and fit; otherwise it is left out.
                bool[] modifiedPaint = Is(F_ModifiedPaint, typeof(bool[])) ? F_ModifiedPaint.GetValue(comp) as bool[] : null;
                Color[] paintMask = Is(F_PaintMask, typeof(Color[])) ? F_PaintMask.GetValue(comp) as Color[] : null;
                if (Fits(modifiedPaint, expected) && Fits(paintMask, expected))
                {
                    arrays.HasPaint = true;
                    arrays.ModifiedPaint = modifiedPaint;
                    arrays.PaintMask = paintMask;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("[Avalor][FAIL] " + context + ": reading the terrain compiler's arrays threw (" + e.Message +
                                  "), so that zone was not written and keeps its old shape.");
                arrays = default(Arrays);
                return false;
            }
        }

        /// <summary>
        /// Runs the compiler's own save, which puts its arrays into its ZDO for every machine.
        /// </summary>
        internal static bool TrySave(TerrainComp comp, string context)
        {
            if (comp == null || !Ready()) return false;
            try
            {
                M_Save.Invoke(comp, null);
                return true;
            }
            catch (Exception e)
            {
                Exception inner = e.InnerException ?? e;
                Logger.LogWarning("[Avalor][FAIL] " + context + ": the terrain compiler at " + comp.transform.position.ToString("F0") +
                                  " could not be saved (" + inner.Message + "). The edit shows on this machine only until " +
                                  "the zone reloads.");
                return false;
            }
        }

        /// <summary>
        /// The heightmap's stored world-generation heights, one per vertex, relative to the
        /// heightmap's own height (add transform.position.y for world height). False when the
        /// member is missing, the heightmap has not been built, or the list does not fit its
        /// vertices.
        /// </summary>
        internal static bool TryBaseHeights(Heightmap hm, out List<float> heights)
        {
            heights = null;
            if (hm == null || F_BuildData == null || !Is(F_BaseHeights, typeof(List<float>))) return false;
            try
            {
                object data = F_BuildData.GetValue(hm);
                if (data == null) return false;
                List<float> list = F_BaseHeights.GetValue(data) as List<float>;
                int verts = (hm.m_width + 1) * (hm.m_width + 1);
                if (list == null) return false;
                if (list.Count != verts)
                {
                    if (!_baseHeightsMismatchReported)
                    {
                        _baseHeightsMismatchReported = true;
                        Logger.LogWarning("[Avalor][FAIL] terrain access: a heightmap's stored world-gen heights hold " +
                                          list.Count + " entries for " + verts + " vertices, so they are not used; the " +
                                          "ground is measured from the live surface instead.");
                    }
                    return false;
                }
                heights = list;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The stored world-generation height, in world units, at the heightmap vertex nearest the
        /// point. Free of every terrain edit, so it reads the ground as the world made it.
        /// </summary>
        internal static bool TryBaseHeightAt(Vector3 p, out float height)
        {
            height = 0f;
            Heightmap hm = Heightmap.FindHeightmap(p);
            List<float> heights;
            if (hm == null || !TryBaseHeights(hm, out heights)) return false;
            // Vertex (0, 0) lies half the width west and south of the heightmap's centre.
            Vector3 o = hm.transform.position;
            float scale = hm.m_scale;
            int half = hm.m_width / 2;
            int vx = Mathf.Clamp(Mathf.RoundToInt((p.x - o.x) / scale) + half, 0, hm.m_width);
            int vy = Mathf.Clamp(Mathf.RoundToInt((p.z - o.z) / scale) + half, 0, hm.m_width);
            height = heights[vy * (hm.m_width + 1) + vx] + o.y;
            return true;
        }

        private static bool Is(FieldInfo f, Type type)
        {
            return f != null && f.FieldType == type;
        }

        private static bool Fits(Array a, int expected)
        {
            return a != null && a.Length == expected;
        }

        private static string Describe(Array a)
        {
            return a == null ? "no" : a.Length.ToString();
        }
    }
}
