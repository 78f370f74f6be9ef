using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Keeps the things that were planted in the clearing standing on the ground once it's gone.
    ///
    /// The terrain sculpt cuts or fills the ground under a site. Everything standing in the
    /// cleared disc that should follow the ground is measured before the sculpt runs and
    /// re-seated onto the new surface afterwards, by how much the ground under it moved, with
    /// its TerrainModifiers poked so the heightmaps pick up its own flatten stamp at the new
    /// height. Tagged decor and ownerless scenery (trees, rocks, plants) are re-seated; the
    /// site's own portal pieces, terrain compilers, zone controllers and anything a player
    /// built stay where they are.
    /// </summary>
    internal static class AvalorTerrainReseat
    {
        /// <summary>
        /// Stored on each re-seated ZDO, so it travels with the object: the ground height it was
        /// last seated on. Later runs measure their delta from this value rather than from whatever
        /// the ground reads at the time.
        /// </summary>
        internal const string SeatGroundKey = "AvalorSeatGround";

        // Below this the "move" is measurement noise, not the terrain moving.
        private const float MoveEpsilon = 0.02f;

        /// <summary>
        /// These are compared by stable name hash against the ZDO's prefab hash. They are checked
        /// before the decor tag, so a tagged portal piece still stays put.
        /// </summary>
        private static readonly string[] NeverReseat =
        {
            "Avalor_PortalDecor",
            "Avalor_OverworldPortal",
            "Avalor_PathLeveler",
            "_TerrainCompiler",
            "_ZoneCtrl"
        };

        private static HashSet<int> _neverReseatHashes;
        private static HashSet<int> _vegetationHashes;
        /// <summary>
        /// Keyed by prefab hash. Nothing in this class ever clears it, so a verdict lasts as long
        /// as the process does.
        /// </summary>
        private static readonly Dictionary<int, bool> _prefabVerdict = new Dictionary<int, bool>();

        private static HashSet<int> NeverReseatHashes()
        {
            if (_neverReseatHashes == null)
            {
                var hs = new HashSet<int>();
                for (int i = 0; i < NeverReseat.Length; i++)
                    hs.Add(NeverReseat[i].GetStableHashCode());
                _neverReseatHashes = hs;
            }
            return _neverReseatHashes;
        }

        internal class Record
        {
            public ZDO Zdo;

            /// <summary>
            /// The ground height the object was last seated on. Seeded with the height measured
            /// before the sculpt unless the ZDO already carries a seat height of its own.
            /// </summary>
            public float OldGround;
        }

        /// <summary>
        /// Measure everything that should be re-seated inside the site's rim. Call before the
        /// new ground is written. Returns nothing if there is no world to measure or nothing
        /// standing there.
        /// </summary>
        internal static List<Record> Collect(AvalorTerrainSculpt.Site site, List<Vector2s> zones)
        {
            var records = new List<Record>();
            if (zones == null)
                return records;

            if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] terrain reseat: no ZDOMan/ZNetScene/ZoneSystem on this machine, so nothing standing in " +
                    "the clearing could be measured. The ground still moves - anything the ring cuts or fills under will be " +
                    "left floating or buried.");
                return records;
            }

            var surface = new AvalorTerrainSculpt.Surface(site);
            var sim = new SimulationDistance(0, 0, false);
            // Keeps each ZDO to a single record even when several entries of zones return it.
            var seen = new HashSet<ZDOID>();
            var found = new List<ZDO>();

            foreach (var zone in zones)
            {
                found.Clear();
                ZDOMan.instance.FindSectorObjects(zone, sim, found, null);
                foreach (var z in found)
                {
                    if (z == null || !z.IsValid() || !seen.Add(z.m_uid))
                        continue;

                    Vector3 pos = z.GetPosition();
                    // The cheap position test runs before any prefab lookups.
                    if (!surface.Influences(pos.x, pos.z))
                        continue;
                    if (!ShouldReseat(z))
                        continue;
                    // Measured at its own position, as it will be again after the sculpt.
                    if (!ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                        continue;

                    records.Add(new Record
                    {
                        Zdo = z,
                        OldGround = z.GetFloat(SeatGroundKey, ground)
                    });
                }
            }

            return records;
        }

        /// <summary>
        /// Seat the recorded objects on the current ground. Call after the compile settles.
        /// Returns how many were moved.
        /// </summary>
        internal static int Reseat(List<Record> records, out int movedModifiers)
        {
            movedModifiers = 0;
            if (records == null || records.Count == 0)
                return 0;

            if (ZoneSystem.instance == null || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] terrain reseat: the world went away between measuring the " +
                    $"clearing and re-seating it, so {records.Count} object(s) were left where " +
                    "they stood on ground that has moved.");
                return 0;
            }

            int moved = 0;
            int unplaceable = 0;

            foreach (var r in records)
            {
                ZDO z = r.Zdo;
                if (z == null || !z.IsValid())
                    continue;

                Vector3 pos = z.GetPosition();
                if (!ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                {
                    unplaceable++;
                    continue;
                }

                // Read from the ZDO again rather than only from the record. A second Reseat over
                // the same records then finds the height stored below and moves nothing. Example:
                // seat 31.40, ground now 28.90, delta -2.50. An object at y 32.00 goes to 29.50
                // and keeps its 0.60 above the ground.
                float old = z.GetFloat(SeatGroundKey, r.OldGround);
                float delta = ground - old;
                if (Mathf.Abs(delta) < MoveEpsilon)
                    continue;

                // Only the owner's writes stick. A claim that did not take leaves the object where
                // it is, and it is counted as unplaceable.
                if (!z.IsOwner())
                    z.SetOwner(ZDOMan.GetSessionID());
                if (!z.IsOwner())
                {
                    unplaceable++;
                    continue;
                }

                z.SetPosition(pos + Vector3.up * delta);
                // Written only after the move, so the stored seat always matches the position it
                // was given.
                z.Set(SeatGroundKey, ground);

                // The loaded instance's transform does not follow the ZDO on its own.
                GameObject go = ZNetScene.instance.FindInstance(z.m_uid);
                // Only a loaded instance gets its modifiers poked. An object that isn't loaded
                // adds nothing to movedModifiers.
                if (go != null)
                {
                    go.transform.position += Vector3.up * delta;
                    movedModifiers += PokeMovedModifiers(go);
                }

                moved++;
            }

            if (unplaceable > 0)
            {
                Jotunn.Logger.LogWarning(
                    $"[Avalor][FAIL] terrain reseat: {unplaceable} of {records.Count} object(s) in the " +
                    "clearing could not be claimed or had no ground under them, so they were left where " +
                    "they stood. Expect a tree on a stalk of air or a stone sunk to its shoulders at the " +
                    "clearing's rim.");
            }

            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo(
                    $"[Avalor] terrain: {records.Count} object(s) in the clearing measured against the new ground.");
            }

            return moved;
        }

        /// <summary>
        /// Pokes every heightmap that overlaps one of the object's enabled level or smooth
        /// TerrainModifiers, so the ground picks up the stamp at its new height. Returns how
        /// many modifiers were found.
        /// </summary>
        private static int PokeMovedModifiers(GameObject go)
        {
            // Inactive children are included, so a disabled child's modifier is still found; the
            // enabled check below then skips it.
            TerrainModifier[] mods = go.GetComponentsInChildren<TerrainModifier>(true);
            int restamped = 0;
            for (int i = 0; i < mods.Length; i++)
            {
                TerrainModifier m = mods[i];
                // Only level and smooth stamps follow the modifier's height, so other kinds are
                // skipped. Each one is counted once, however many heightmaps it overlaps.
                if (m == null || !m.enabled || (!m.m_level && !m.m_smooth))
                    continue;
                restamped++;
                foreach (var hm in Heightmap.GetAllHeightmaps())
                {
                    if (hm.TerrainVSModifier(m))
                        hm.Poke(2, false);
                }
            }
            return restamped;
        }

        private static bool ShouldReseat(ZDO z)
        {
            int prefab = z.GetPrefab();
            // A prefab the scene cannot resolve is never moved.
            if (ZNetScene.instance.GetPrefab(prefab) == null)
                return false;

            if (NeverReseatHashes().Contains(prefab))
                return false;

            // Decor the sculpt placed is re-seated whatever it is.
            if (z.GetInt("AvalorDecor", 0) == 1)
                return true;

            // Never someone's creation.
            if (z.GetLong(ZDOVars.s_creator, 0L) != 0L)
                return false;

            return PrefabIsGroundDressing(prefab);
        }

        /// <summary>
        /// A prefab is ground dressing when nothing owns it: not an item, not a character,
        /// not a container, not a tombstone; it has to be scenery, carry no "log" in its name,
        /// not be a protected name, and be clearable vegetation.
        /// </summary>
        private static bool JudgePrefab(GameObject prefab)
        {
            // Any of these anywhere in the prefab, inactive children included, rules it out.
            if (prefab.GetComponentInChildren<ItemDrop>(true) != null ||
                prefab.GetComponentInChildren<Character>(true) != null ||
                prefab.GetComponentInChildren<Container>(true) != null ||
                prefab.GetComponentInChildren<TombStone>(true) != null)
            {
                return false;
            }

            if (!IsScenery(prefab))
                return false;

            // The lowered name is what both name lists below are asked about. Any name containing
            // "log" is refused before either list is consulted.
            string name = Utils.GetPrefabName(prefab.name).ToLowerInvariant();
            if (name.Contains("log"))
                return false;

            if (AvalorPortalSpawner.IsProtectedName(name))
                return false;

            return AvalorPortalSpawner.IsClearableVegetation(name);
        }

        private static bool PrefabIsGroundDressing(int prefabHash)
        {
            bool cached;
            if (_prefabVerdict.TryGetValue(prefabHash, out cached))
                return cached;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (prefab == null)
                return false;

            bool dressing = JudgePrefab(prefab);

            // A false answer is only cached once the vegetation catalogue has been read, so one
            // taken before worldgen filled it is asked again.
            if (dressing || _vegetationHashes != null)
                _prefabVerdict[prefabHash] = dressing;

            return dressing;
        }

        private static bool IsScenery(GameObject prefab)
        {
            if (prefab.GetComponentInChildren<TreeBase>(true) != null ||
                prefab.GetComponentInChildren<Destructible>(true) != null ||
                prefab.GetComponentInChildren<MineRock>(true) != null ||
                prefab.GetComponentInChildren<MineRock5>(true) != null ||
                prefab.GetComponentInChildren<Pickable>(true) != null ||
                prefab.GetComponentInChildren<SpawnArea>(true) != null)
            {
                return true;
            }

            // Hashes the raw prefab.name, the same form the catalogue entries are hashed in below.
            return WorldGenPlants(prefab.name.GetStableHashCode());
        }

        /// <summary>
        /// Whether the game's own worldgen vegetation catalogue lists a prefab of this name.
        /// Cached once the catalogue reads non-empty.
        /// </summary>
        private static bool WorldGenPlants(int prefabHash)
        {
            if (_vegetationHashes == null)
            {
                // Returns false without caching anything, so a call made before the zone system
                // exists is asked again later.
                if (ZoneSystem.instance == null || ZoneSystem.instance.m_vegetation == null)
                    return false;

                var planted = new HashSet<int>();
                foreach (var entry in ZoneSystem.instance.m_vegetation)
                {
                    if (entry != null && entry.m_prefab != null)
                        planted.Add(entry.m_prefab.name.GetStableHashCode());
                }

                // Not cached while the catalogue reads empty - an answer taken before worldgen
                // has filled it could never be replaced.
                if (planted.Count == 0)
                    return false;

                _vegetationHashes = planted;
            }
            return _vegetationHashes.Contains(prefabHash);
        }
    }
}
