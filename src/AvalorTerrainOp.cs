/*
 * Builds one inactive TerrainOp prefab for each shape in AvalorTerrainOps.Shapes and adds them to
 * ObjectDB's terrain-op list and hash lookup, so terrain ops that name a prefab by hash can find
 * these. The prefabs are built once, under a hidden root that survives scene loads. Registration
 * runs in two Harmony postfixes, after ObjectDB.Awake and after ObjectDB.CopyOtherDB, and may run
 * many times. Each run adds a prefab to the list at most once but rewrites its hash entry every
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Registry of the terrain-op prefabs the Avalor pad pass names: one inactive prefab per shape
    /// in AvalorTerrainOps.Shapes, named after its radii, registered in ObjectDB.m_terrainOps and
    /// m_terrainOpsByHash so the game's prefab-hash terrain ops can resolve them.
    /// </summary>
    public static class AvalorTerrainOpPrefabs
    {
        /// <summary>
        /// Null until the first EnsureBuilt call, which uses it as a one-time guard.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Keyed by NameFor, so two shapes that give the same name share one prefab.
        /// </summary>
        private static readonly Dictionary<string, TerrainOp> _prefabs = new Dictionary<string, TerrainOp>();

        /// <summary>Prefab name for a shape, e.g. Avalor_TerrainOp_L28_S52_P36.</summary>
        public static string NameFor(bool level, float levelRadius, float smoothRadius, float paintRadius,
            TerrainModifier.PaintType paintType = TerrainModifier.PaintType.Dirt)
        {
            // Example: level true with radii 28, 52, 36 and Dirt paint gives
            // Avalor_TerrainOp_L28_S52_P36; level false with smooth 4.5 and paint 0 gives
            // Avalor_TerrainOp_S4_5.
            string name = "Avalor_TerrainOp";
            if (level)
            {
                name = name + "_L" + R(levelRadius);
            }
            name = name + "_S" + R(smoothRadius);
            if (paintRadius > 0f)
            {
                name = name + "_P" + R(paintRadius);
            }
            // The paint type's enum name is added only when the op paints and the type is not
            // Dirt, so Dirt names carry no suffix.
            if (paintRadius > 0f && paintType != TerrainModifier.PaintType.Dirt)
            {
                name = name + "_" + paintType.ToString();
            }
            return name;
        }

        private static string R(float v)
        {
            // Rounds to at most two decimals with invariant culture, so a comma-decimal locale
            // yields the same names, and swaps the dot for an underscore: 4.5 becomes "4_5", 28
            // stays "28".
            return v.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', '_');
        }

        private static void EnsureBuilt()
        {
            if (_root != null)
            {
                return;
            }
            _root = new GameObject("Avalor_TerrainOpPrefabs");
            // The root is made inactive before any child is added, so every prefab under it is
            // inactive in the hierarchy and its components never wake.
            _root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_root);
            foreach (Shape shape in AvalorTerrainOps.Shapes)
            {
                string name = NameFor(shape.Level, shape.LevelRadius, shape.SmoothRadius,
                    shape.PaintRadius, shape.PaintType);
                // A name already built means the shapes differ only beyond two decimals; the first
                // shape wins.
                if (_prefabs.ContainsKey(name))
                {
                    continue;
                }
                GameObject prefab = new GameObject(name);
                // Deactivated before the TerrainOp is added, so the component's Awake does not run
                // on the prefab itself.
                prefab.SetActive(false);
                prefab.transform.SetParent(_root.transform, false);
                TerrainOp op = prefab.AddComponent<TerrainOp>();
                // Smoothing and clearing paint are switched on only when their radius is above
                // zero.
                op.m_settings = new TerrainOp.Settings
                {
                    m_level = shape.Level,
                    m_levelRadius = shape.LevelRadius,
                    m_smooth = shape.SmoothRadius > 0f,
                    m_smoothRadius = shape.SmoothRadius,
                    m_square = false,
                    m_paintCleared = shape.PaintRadius > 0f,
                    m_paintRadius = shape.PaintRadius,
                    m_paintType = shape.PaintType,
                };
                _prefabs[name] = op;
            }
        }

        internal static void Register(ObjectDB db)
        {
            if (db == null)
            {
                return;
            }
            try
            {
                EnsureBuilt();
                // A database whose collections are still null gets empty ones, so the loop below
                // can always add to them.
                if (db.m_terrainOps == null)
                {
                    db.m_terrainOps = new List<TerrainOp>();
                }
                if (db.m_terrainOpsByHash == null)
                {
                    db.m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
                }
                int added = 0;
                List<string> names = new List<string>();
                foreach (KeyValuePair<string, TerrainOp> entry in _prefabs)
                {
                    // The Contains check keeps re-registration from duplicating list entries.
                    if (!db.m_terrainOps.Contains(entry.Value))
                    {
                        db.m_terrainOps.Add(entry.Value);
                        added++;
                    }
                    // The hash entry is overwritten every call, so repeated registration leaves
                    // one entry per prefab.
                    int hash = db.GetPrefabHash(entry.Value.gameObject);
                    db.m_terrainOpsByHash[hash] = entry.Value;
                    names.Add(string.Format("{0}={1}", entry.Key, hash));
                }
                Jotunn.Logger.LogInfo(
                    string.Format("[Avalor] terrain: {0} terrain-op prefab(s) registered in ObjectDB ", _prefabs.Count) +
                    string.Format("({0} new this pass): {1}", added, string.Join(", ", names)));
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the patched ObjectDB method still
                // completes.
                Jotunn.Logger.LogError(
                    "[Avalor][FAIL] terrain: could not register the terrain-op prefabs in ObjectDB - " +
                    "every clearing and path op this machine owns will be cancelled on 1.0. " + ex);
            }
        }

        /// <summary>One terrain-op shape: level radius (zero when not levelling), smooth radius,
        /// paint radius and paint type.</summary>
        public struct Shape
        {
            public bool Level;
            public float LevelRadius;
            public float SmoothRadius;
            public float PaintRadius;
            public TerrainModifier.PaintType PaintType;

            public Shape(bool level, float levelRadius, float smoothRadius, float paintRadius,
                TerrainModifier.PaintType paintType = TerrainModifier.PaintType.Dirt)
            {
                Level = level;
                // A non-levelling shape stores zero, so its name and settings never carry a stray
                // level radius.
                LevelRadius = level ? levelRadius : 0f;
                SmoothRadius = smoothRadius;
                PaintRadius = paintRadius;
                PaintType = paintType;
            }
        }
    }

    /// <summary>
    /// Registers the prefabs once ObjectDB has finished Awake.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class Avalor_TerrainOpRegistry_Awake_Patch
    {
        public static void Postfix(ObjectDB __instance)
        {
            AvalorTerrainOpPrefabs.Register(__instance);
        }
    }

    /// <summary>
    /// Registers again after CopyOtherDB, which the prior Contains check and hash overwrite make
    /// repeatable.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class Avalor_TerrainOpRegistry_Copy_Patch
    {
        public static void Postfix(ObjectDB __instance)
        {
            AvalorTerrainOpPrefabs.Register(__instance);
        }
    }
}
