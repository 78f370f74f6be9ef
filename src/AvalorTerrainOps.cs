/*
 * Shapes the ground around a site by spawning registered terrain-op prefabs on a grid: first a
 * level pass over the inner disc, then a smoothing ring whose op heights ease from the centre
 * height toward heights sampled before any op ran. Before shaping, callers can collect the zones a
 * disc or capsule touches and wait in coroutines until each zone this machine can reach is loaded
 * with its terrain-compiler instance present. Afterwards they can wait for the ground at a point
 * to settle. A per-host ZDO integer records which pass version was written, so NeedsPass and
 * CommitPass let a caller skip repeat work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
  
  public static class AvalorTerrainOps
  {
   
    /// <summary>
    /// ZDO key that CommitPass writes and NeedsPass reads; a missing value reads as 0, meaning no
    /// pass has been written yet.
    /// </summary>
    private const string TerrainPassKey = "AvalorTerrainPass";
    /// <summary>
    /// Half the side of a zone square; the disc and capsule tests treat each zone as its GetZonePos
    /// centre plus or minus this on x and z.
    /// </summary>
    private const float ZoneHalf = 32f;
    /// <summary>
    /// Cached stable hash of the terrain-compiler prefab name. 0 means unresolved, so
    /// CompilerPrefabHash retries its lookup on every call until a name is found.
    /// </summary>
    private static int _compilerHash;
    /// <summary>
    /// Keeps the fallback warning in CompilerPrefabHash to one log per run.
    /// </summary>
    private static bool _compilerHashReported;

  
    /// <summary>
    /// Default maxDelta for AchievableHeight.
    /// </summary>
    public const float SmoothMaxDelta = 1f;

    internal const float PadSpacing = 6f;
    /// <summary>
    /// The ring pass and SampleNaturalHeights both use this spacing, so a grid index pair names the
    /// same world point in both and the GridKey lookup in Emit lines up.
    /// </summary>
    private const float RingSpacing = 12f;
    /// <summary>
    /// Besides being each op's level radius, GridPoints uses this to start the ring one op radius
    /// inside the pad edge, so ring and pad overlap.
    /// </summary>
    private const float OpLevelRadius = 7f;
    internal const float OpSmoothRadius = 11f;
    internal const float PadPaintRadius = 8f;

    /// <summary>
    /// Seconds Emit waits between ops, spreading instantiation over many frames.
    /// </summary>
    private const float EmitOpSpacing = 0.05f;
    /// <summary>
    /// MatchedGroundHeight ignores samples at or below this height and floors its result at this
    /// plus 1.2.
    /// </summary>
    private const float WaterLevel = 30f;

    /// <summary>
    /// Shared buffer for FindSectorObjects. ZoneReady clears it before each use, so it holds only
    /// the last zone queried.
    /// </summary>
    private static readonly List<ZDO> _sectorScratch = new List<ZDO>();

    /// <summary>
    /// Shapes that EmitOp can find by name; EmitOp's missing-prefab error points back to this
    /// table.
    /// </summary>
    internal static readonly AvalorTerrainOpPrefabs.Shape[] Shapes =
    {
      new AvalorTerrainOpPrefabs.Shape(false, 0f, 0f, PadPaintRadius, TerrainModifier.PaintType.Dirt),
      new AvalorTerrainOpPrefabs.Shape(false, 0f, 0f, 5f, TerrainModifier.PaintType.Dirt),
      new AvalorTerrainOpPrefabs.Shape(false, 0f, 0f, AvalorTerrainSculpt.CrownPaintRadius, TerrainModifier.PaintType.Paved),
      new AvalorTerrainOpPrefabs.Shape(true, OpLevelRadius, OpSmoothRadius, PadPaintRadius, TerrainModifier.PaintType.Dirt),
      new AvalorTerrainOpPrefabs.Shape(true, OpLevelRadius, OpSmoothRadius, 0f, TerrainModifier.PaintType.Dirt),
      new AvalorTerrainOpPrefabs.Shape(false, 0f, OpSmoothRadius, PadPaintRadius, TerrainModifier.PaintType.Dirt),
      new AvalorTerrainOpPrefabs.Shape(false, 0f, OpSmoothRadius, 0f, TerrainModifier.PaintType.Dirt),
      new AvalorTerrainOpPrefabs.Shape(false, 0f, AvalorPathLeveler.SmoothRadius, AvalorPathLeveler.PaintRadius, TerrainModifier.PaintType.Dirt),
    };

    /// <summary>
    /// Names already reported by EmitOp, so each missing prefab logs once however many ops request
    /// it.
    /// </summary>
    private static readonly HashSet<string> _reportedMissing = new HashSet<string>();

    /// <summary>
    /// A candidate op position: grid indices, which feed GridKey, the world point, and its planar
    /// distance from the centre.
    /// </summary>
    private struct GridPoint
    {
      public int Gx;
      public int Gz;
      public Vector3 At;
      public float D;
    }

    /// <summary>
    /// Returns false only for a null host. When there is no valid net view or ZDO, the stored
    /// version cannot be read, so the pass counts as needed. Otherwise it compares versions: stored
    /// 2 with passVersion 3 gives true.
    /// </summary>
    public static bool NeedsPass(GameObject host, int passVersion)
    {
      if (host == null) return false;
      ZNetView view = host.GetComponent<ZNetView>();
      if (view == null || !view.IsValid()) return true;
      ZDO zdo = view.GetZDO();
      if (zdo == null) return true;
      return zdo.GetInt(TerrainPassKey, 0) < passVersion;
    }

    /// <summary>
    /// Takes ownership of the ZDO when this machine is not the owner, then writes the version. It
    /// returns quietly when there is no ZDO, in which case NeedsPass keeps reporting the pass as
    /// needed.
    /// </summary>
    public static void CommitPass(GameObject host, int passVersion)
    {
      if (host == null) return;
      ZNetView view = host.GetComponent<ZNetView>();
      if (view == null || !view.IsValid()) return;
      ZDO zdo = view.GetZDO();
      if (zdo == null) return;
      if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
      zdo.Set(TerrainPassKey, passVersion);
    }

    /// <summary>
    /// Scans the bounding box of zones and keeps each one whose square comes within radius of the
    /// centre. The clamp finds the square's nearest point, which is the centre itself when the
    /// centre lies inside. Results are appended without duplicates, and the list is not cleared.
    /// </summary>
    public static void ZonesInDisc(Vector3 centre, float radius, List<Vector2s> into)
    {
      if (into == null) return;
      Vector2s lo = ZoneSystem.GetZone(new Vector3(centre.x - radius, 0f, centre.z - radius));
      Vector2s hi = ZoneSystem.GetZone(new Vector3(centre.x + radius, 0f, centre.z + radius));
      for (int zy = lo.y; zy <= hi.y; zy++)
        for (int zx = lo.x; zx <= hi.x; zx++)
        {
          Vector3 sc = ZoneSystem.GetZonePos(new Vector2s(zx, zy));
          float clampedX = Mathf.Clamp(centre.x, sc.x - ZoneHalf, sc.x + ZoneHalf);
          float clampedZ = Mathf.Clamp(centre.z, sc.z - ZoneHalf, sc.z + ZoneHalf);
          float dx = centre.x - clampedX;
          float dz = centre.z - clampedZ;
          if (dx * dx + dz * dz > radius * radius) continue;
          AddZone(into, zx, zy);
        }
    }

    /// <summary>
    /// Scans the segment's bounding box grown by halfWidth and keeps each zone whose square lies
    /// within halfWidth of the segment in the XZ plane.
    /// </summary>
    public static void ZonesInCapsule(Vector3 from, Vector3 to, float halfWidth, List<Vector2s> into)
    {
      if (into == null) return;
      float minX = Mathf.Min(from.x, to.x) - halfWidth;
      float maxX = Mathf.Max(from.x, to.x) + halfWidth;
      float minZ = Mathf.Min(from.z, to.z) - halfWidth;
      float maxZ = Mathf.Max(from.z, to.z) + halfWidth;
      Vector2s lo = ZoneSystem.GetZone(new Vector3(minX, 0f, minZ));
      Vector2s hi = ZoneSystem.GetZone(new Vector3(maxX, 0f, maxZ));
      for (int zy = lo.y; zy <= hi.y; zy++)
        for (int zx = lo.x; zx <= hi.x; zx++)
        {
          Vector3 sc = ZoneSystem.GetZonePos(new Vector2s(zx, zy));
          if (SegmentSquareDistance(from, to, sc) <= halfWidth) AddZone(into, zx, zy);
        }
    }

    /// <summary>
    /// Linear scan keeps the list free of duplicates across repeated calls.
    /// </summary>
    private static void AddZone(List<Vector2s> into, int zx, int zy)
    {
      Vector2s z = new Vector2s(zx, zy);
      for (int i = 0; i < into.Count; i++)
        if (into[i] == z) return;
      into.Add(z);
    }

    /// <summary>
    /// Returns 0 when the segment touches the square. Otherwise the closest approach runs either
    /// from an endpoint to the square or from a square corner to the segment, so the smallest of
    /// these six distances is the answer.
    /// </summary>
    private static float SegmentSquareDistance(Vector3 a, Vector3 b, Vector3 squareCentre)
    {
      float x0 = squareCentre.x - ZoneHalf, x1 = squareCentre.x + ZoneHalf;
      float z0 = squareCentre.z - ZoneHalf, z1 = squareCentre.z + ZoneHalf;
      if (SegmentCrossesBox(a, b, x0, x1, z0, z1)) return 0f;
      float best = Mathf.Min(
        PointSquareDistance(a, x0, x1, z0, z1),
        PointSquareDistance(b, x0, x1, z0, z1));
      if (best <= 0f) return 0f;
      
      best = Mathf.Min(best, PointSegmentDistance(new Vector3(x0, 0f, z0), a, b));
      best = Mathf.Min(best, PointSegmentDistance(new Vector3(x1, 0f, z0), a, b));
      best = Mathf.Min(best, PointSegmentDistance(new Vector3(x0, 0f, z1), a, b));
      best = Mathf.Min(best, PointSegmentDistance(new Vector3(x1, 0f, z1), a, b));
      return best;
    }

    /// <summary>
    /// Slab clipping over t in [0,1] on x and then z. The segment touches the box only if the two
    /// parameter intervals overlap; y is ignored.
    /// </summary>
    private static bool SegmentCrossesBox(Vector3 a, Vector3 b, float x0, float x1, float z0, float z1)
    {
      float t0 = 0f, t1 = 1f;
      if (!ClipSlab(a.x, b.x - a.x, x0, x1, ref t0, ref t1)) return false;
      if (!ClipSlab(a.z, b.z - a.z, z0, z1, ref t0, ref t1)) return false;
      return true;
    }

    /// <summary>
    /// A near-zero delta means the segment runs parallel to the slab, so it touches only if its
    /// origin lies between lo and hi. Otherwise the in-slab interval narrows tMin and tMax. For
    /// example, origin 0, delta 10, lo 5, hi 20 gives ta 0.5 and tb 2, so tMin becomes 0.5 and tMax
    /// stays 1.
    /// </summary>
    private static bool ClipSlab(float origin, float delta, float lo, float hi, ref float tMin, ref float tMax)
    {
      if (Mathf.Abs(delta) < 1e-6f) return origin >= lo && origin <= hi;
      float ta = (lo - origin) / delta;
      float tb = (hi - origin) / delta;
      if (ta > tb) { float swap = ta; ta = tb; tb = swap; }
      if (ta > tMin) tMin = ta;
      if (tb < tMax) tMax = tb;
      return tMin <= tMax;
    }

    /// <summary>
    /// XZ distance from a point to an axis-aligned square; it is 0 inside because both gaps clamp
    /// to 0.
    /// </summary>
    private static float PointSquareDistance(Vector3 p, float x0, float x1, float z0, float z1)
    {
      float dx = Mathf.Max(0f, Mathf.Max(x0 - p.x, p.x - x1));
      float dz = Mathf.Max(0f, Mathf.Max(z0 - p.z, p.z - z1));
      return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Projects p onto the segment with t clamped to [0,1]. A segment shorter than 0.01 is treated
    /// as the single point a.
    /// </summary>
    private static float PointSegmentDistance(Vector3 p, Vector3 a, Vector3 b)
    {
      float dx = b.x - a.x;
      float dz = b.z - a.z;
      float len2 = dx * dx + dz * dz;
      float t = len2 > 0.0001f ? Mathf.Clamp01(((p.x - a.x) * dx + (p.z - a.z) * dz) / len2) : 0f;
      float ex = p.x - (a.x + dx * t);
      float ez = p.z - (a.z + dz * t);
      return Mathf.Sqrt(ex * ex + ez * ez);
    }

    /// <summary>
    /// Zones this machine cannot load are skipped instead of blocking. An empty list counts as
    /// ready; null does not.
    /// </summary>
    public static bool ZonesReady(List<Vector2s> zones)
    {
      if (zones == null) return false;
      for (int i = 0; i < zones.Count; i++)
        if (!ZoneCannotLoadHere(zones[i]) && !ZoneReady(zones[i])) return false;
      return true;
    }

    /// <summary>
    /// A zone counts as unreachable when it lies beyond the near simulation distance from the
    /// reference position on either axis or, outside classic mode, fails ZonesWithinRadius. Without
    /// ZNet or ZoneSystem it returns false, so the zone is waited for.
    /// </summary>
    public static bool ZoneCannotLoadHere(Vector2s zone)
    {
      if (ZNet.instance == null || ZoneSystem.instance == null) return false;
      SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
      Vector2s centreZone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
      int range = sim.NearSimulationDistance;
      if (Mathf.Abs(zone.x - centreZone.x) > range || Mathf.Abs(zone.y - centreZone.y) > range) return true;
      return !sim.IsClassic && !ZoneSystem.instance.ZonesWithinRadius(centreZone, zone, range, false);
    }

    /// <summary>
    /// A zone is ready when it is loaded and each terrain-compiler ZDO in its sector has a live
    /// instance. A loaded zone with no compiler ZDO passes.
    /// </summary>
    private static bool ZoneReady(Vector2s zone)
    {
      if (ZoneSystem.instance == null || ZNetScene.instance == null || ZDOMan.instance == null) return false;
      if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
      int compilerHash = CompilerPrefabHash();
      _sectorScratch.Clear();
      ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false),
        _sectorScratch, null);
      for (int i = 0; i < _sectorScratch.Count; i++)
      {
        ZDO zdo = _sectorScratch[i];
        if (zdo == null || zdo.GetPrefab() != compilerHash) continue;
        if (!ZNetScene.instance.HaveInstance(zdo)) return false;
      }
      return true;
    }

    /// <summary>
    /// Reads the compiler prefab from the zone prefab's heightmap first, then from the first live
    /// heightmap. Only a found name is cached; the literal fallback hash is returned uncached, so
    /// the lookup runs again on the next call.
    /// </summary>
    private static int CompilerPrefabHash()
    {
      if (_compilerHash != 0) return _compilerHash;
      
      GameObject compiler = null;
      if (ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null)
      {
        Heightmap seed = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true);
        if (seed != null) compiler = seed.m_terrainCompilerPrefab;
      }
      if (compiler == null)
      {
        List<Heightmap> all = Heightmap.GetAllHeightmaps();
        if (all != null && all.Count > 0 && all[0] != null)
          compiler = all[0].m_terrainCompilerPrefab;
      }
      if (compiler != null)
      {
        _compilerHash = compiler.name.GetStableHashCode();
        return _compilerHash;
      }
      if (!_compilerHashReported)
      {
        _compilerHashReported = true;
        Jotunn.Logger.LogWarning(
          "[Avalor][FAIL] terrain: neither the zone prefab nor any live heightmap could name " +
          "the terrain-compiler prefab, so the zone-readiness check is falling back to the " +
          "literal \"_TerrainCompiler\". If a game update renamed it, the check passes every " +
          "zone and the clearing may be written through a compiler that is then replaced " +
          "(which Verify and the compiler-replaced patch still catch).");
      }
      return "_TerrainCompiler".GetStableHashCode();
    }

    /// <summary>
    /// Builds a fresh zone list on each call; WaitForGround calls it every 0.25 s.
    /// </summary>
    public static bool GroundReady(Vector3 centre, float radius)
    {
      var zones = new List<Vector2s>();
      ZonesInDisc(centre, radius, zones);
      return ZonesReady(zones);
    }

    /// <summary>
    /// Uses real time, so time scale does not stretch the deadline. A timeout logs and ends
    /// normally, so a caller that yields on this coroutine proceeds either way.
    /// </summary>
    public static IEnumerator WaitForGround(Vector3 centre, float radius, float timeout = 30f)
    {
      float deadline = Time.realtimeSinceStartup + timeout;
      while (!GroundReady(centre, radius))
      {
        if (Time.realtimeSinceStartup >= deadline)
        {
          Jotunn.Logger.LogWarning(
            string.Format("[Avalor][FAIL] terrain: waited {0:F0}s at {1:F0} and the ", timeout, centre) +
            string.Format("zones inside {0:F0}m never all streamed in. Shaping anyway - the ", radius) +
            "pad may be cropped at a zone border, which still beats an unshaped site.");
          yield break;
        }
        yield return new WaitForSeconds(0.25f);
      }
    }

    public static IEnumerator WaitForZones(List<Vector2s> zones, Vector3 at, float timeout = 30f)
    {
      // This count serves only the log message; ZonesReady already skips unreachable zones.
      int unreachable = 0;
      if (zones != null)
        for (int i = 0; i < zones.Count; i++)
          if (ZoneCannotLoadHere(zones[i])) unreachable++;
      if (unreachable > 0)
        Jotunn.Logger.LogInfo(
          string.Format("[Avalor] terrain: {0} of the {1} zone(s) this site touches lie ",
            unreachable, zones.Count) +
          string.Format("beyond what this machine loads at its simulation distance at {0:F0}, so they ", at) +
          "are not waited for and not written on this visit. The pass stays unclaimed, and the " +
          "clearing keeps watching those zones and writes the whole (idempotent) surface the " +
          "moment this machine can reach them - walking toward the gate is normally enough " +
          "(see AvalorTerrainFlattener.WatchForReach). A stream-out and stream-in of the site " +
          "itself does the same.");

      float deadline = Time.realtimeSinceStartup + timeout;
      while (!ZonesReady(zones))
      {
        if (Time.realtimeSinceStartup >= deadline)
        {
          // Recounted only for the warning, so it reports reachable zones still not ready at the
          // deadline.
          int reachableNotReady = 0;
          if (zones != null)
            for (int i = 0; i < zones.Count; i++)
              if (!ZoneCannotLoadHere(zones[i]) && !ZoneReady(zones[i])) reachableNotReady++;
          Jotunn.Logger.LogWarning(
            string.Format("[Avalor][FAIL] terrain: waited {0:F0}s at {1:F0} and {2} of ",
              timeout, at, reachableNotReady) +
            string.Format("the {0} zone(s) this site touches never ",
              zones != null ? zones.Count : 0) +
            "finished streaming in their terrain and their own terrain compiler - and these are " +
            "zones this machine DOES load at its simulation distance, so they should have. " +
            "Shaping what is here - the rest is written on a later visit.");
          yield break;
        }
        yield return new WaitForSeconds(0.25f);
      }
    }

    /// <summary>
    /// When naturalY is given and maxDelta is positive, the awaited height is the target clamped to
    /// within maxDelta of the natural height. With natural 40, target 43 and maxDelta 1, it waits
    /// for about 41. It succeeds once a ground sample lies within tolerance.
    /// </summary>
    public static IEnumerator WaitForSettledHeight(Vector3 at, float targetY, float tolerance = 0.3f, float timeout = 15f, float? naturalY = null, float maxDelta = 0f)
    {
      float awaitY = naturalY.HasValue && maxDelta > 0f ? AchievableHeight(naturalY.Value, targetY, maxDelta) : targetY;
      float deadline = Time.realtimeSinceStartup + timeout;
      while (true)
      {
        float y;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y) &&
            Mathf.Abs(y - awaitY) <= tolerance)
          yield break;
        if (Time.realtimeSinceStartup >= deadline)
        {
          Jotunn.Logger.LogWarning(
            string.Format("[Avalor][FAIL] terrain: waited {0:F0}s for the ground at {1:F0} to ", timeout, at) +
            string.Format("settle to {0:F1} (+/-{1:F1}m) and it never got there - likely ", awaitY, tolerance) +
            "still owned by another machine or waiting on ZDO replication. Continuing anyway - " +
            "whatever seats on this ground now may sit off it briefly.");
          yield break;
        }
        yield return new WaitForSeconds(0.25f);
      }
    }

    /// <summary>
    /// Moves from natural toward target by at most maxDelta: natural 50, target 48.5 and maxDelta 1
    /// give 49.
    /// </summary>
    private static float AchievableHeight(float naturalY, float targetY, float maxDelta = SmoothMaxDelta) =>
      naturalY + Mathf.Clamp(targetY - naturalY, -maxDelta, maxDelta);

    public static IEnumerator Apply(GameObject host, Vector3 centre, float levelRadius,
      float smoothRadius, float paintRadius, Vector3 keepOutCentre, float keepOutRadius)
    {
      if (ZNet.instance == null) yield break;
      // Widening the keep-out by the op smooth radius excludes any op centre whose smoothing could
      // reach inside keepOutRadius.
      float fenceRadius = keepOutRadius > 0f ? keepOutRadius + OpSmoothRadius : 0f;
      // A one-element array lets both Emit iterators add to one counter, since iterator methods
      // cannot take ref parameters.
      int[] opCount = new int[1];
      // Sampled before any op is spawned, so the ring grades toward untouched ground, using the
      // ring's spacing and fence so the keys match.
      Dictionary<long, float> naturalSnapshot = SampleNaturalHeights(centre, levelRadius,
        smoothRadius, RingSpacing, keepOutCentre, fenceRadius);

      // Yielding the nested iterator runs the whole level pass before the ring starts. An inner
      // radius of 0 keeps the centre point.
      yield return Emit(host, centre, 0f, levelRadius, PadSpacing, true, paintRadius,
        keepOutCentre, fenceRadius, opCount);

      // The ring pass smooths without levelling and grades each op's height using the snapshot.
      yield return Emit(host, centre, levelRadius, smoothRadius, RingSpacing, false, paintRadius,
        keepOutCentre, fenceRadius, opCount, true, naturalSnapshot);

      if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
      {
        Vector2s here = ZoneSystem.GetZone(centre);
        Jotunn.Logger.LogInfo(
          string.Format("[Avalor] terrain: {0} op(s) spanning {1} zone(s) ", opCount[0],
            ZonesCovered(centre, smoothRadius)) +
          string.Format("at {0:F0} (zone {1},{2}); level r={3} smooth r={4}.",
            centre, here.x, here.y, levelRadius, smoothRadius));
      }
    }

    /// <summary>
    /// Looks up the prefab registered for this shape's name. A missing prefab logs once and skips
    /// the op. The instantiated copy takes the prefab's exact name, which drops Unity's "(Clone)"
    /// suffix, and is activated explicitly.
    /// </summary>
    public static void EmitOp(Vector3 at, bool level, float levelRadius, float smoothRadius,
      float paintRadius, TerrainModifier.PaintType paintType = TerrainModifier.PaintType.Dirt)
    {
      string name = AvalorTerrainOpPrefabs.NameFor(level, levelRadius, smoothRadius, paintRadius, paintType);
      TerrainOp prefab = null;
      if (ObjectDB.instance == null || !ObjectDB.instance.TryGetTerrainOp(name, out prefab) || prefab == null)
      {
        if (_reportedMissing.Add(name))
          Jotunn.Logger.LogError(
            "[Avalor][FAIL] terrain: no registered terrain-op prefab '" + name + "' in ObjectDB - " +
            "every op of this shape is being skipped. Either the shape is missing from " +
            "AvalorTerrainOps.Shapes or AvalorTerrainOpPrefabs.Register did not run.");
        return;
      }
      GameObject applied = UnityEngine.Object.Instantiate(prefab.gameObject, at, Quaternion.identity);
      applied.name = prefab.gameObject.name;
      applied.SetActive(true);
    }

    /// <summary>
    /// Packs gx into the high 32 bits and gz into the low bits. The uint cast stops a negative gz
    /// from sign-extending over gx; gx 1 and gz -1 give 0x1FFFFFFFF.
    /// </summary>
    private static long GridKey(int gx, int gz) => ((long)gx << 32) ^ (uint)gz;

    /// <summary>
    /// Walks a square of ceil(outer/spacing) steps each way and keeps points within outerRadius.
    /// When an inner radius is set, points within innerRadius minus OpLevelRadius are dropped, as
    /// are points inside the fence. For example, outer 30 and spacing 12 give indices -3..3, and
    /// inner 20 drops points at 13 m or closer.
    /// </summary>
    private static IEnumerable<GridPoint> GridPoints(Vector3 centre, float innerRadius, float outerRadius, float spacing, Vector3 keepOutCentre, float fence)
    {
      int steps = Mathf.CeilToInt(outerRadius / spacing);
      for (int gx = -steps; gx <= steps; gx++)
      {
        for (int gz = -steps; gz <= steps; gz++)
        {
          Vector3 off = new Vector3(gx * spacing, 0f, gz * spacing);
          float d = off.magnitude;
          if (d > outerRadius) continue;
          if (innerRadius > 0f && d <= innerRadius - OpLevelRadius) continue;
          Vector3 at = centre + off;
          if (fence > 0f)
          {
            float fdx = at.x - keepOutCentre.x;
            float fdz = at.z - keepOutCentre.z;
            if (fdx * fdx + fdz * fdz < fence * fence) continue;
          }
          yield return new GridPoint { Gx = gx, Gz = gz, At = at, D = d };
        }
      }
    }

    /// <summary>
    /// A point whose ground height cannot be read gets no entry, so Emit leaves that op at the
    /// centre height.
    /// </summary>
    private static Dictionary<long, float> SampleNaturalHeights(Vector3 centre, float innerRadius, float outerRadius, float spacing, Vector3 keepOutCentre, float fence)
    {
      var samples = new Dictionary<long, float>();
      if (ZoneSystem.instance == null) return samples;
      foreach (GridPoint g in GridPoints(centre, innerRadius, outerRadius, spacing, keepOutCentre, fence))
      {
        float y;
        if (ZoneSystem.instance.GetGroundHeight(g.At, out y))
          samples[GridKey(g.Gx, g.Gz)] = y;
      }
      return samples;
    }

    /// <summary>
    /// Grid points carry y equal to centre.y because their offsets have zero y. Graded points
    /// instead ease from centre.y at innerRadius to the natural height at outerRadius along
    /// 1-(1-u)^3; for example, u 0.5 gives 0.875, so most of the blend happens early. Points inside
    /// innerRadius clamp to u 0 and stay at the centre height.
    /// </summary>
    private static IEnumerator Emit(GameObject host, Vector3 centre, float innerRadius,
      float outerRadius, float spacing, bool level, float paintRadius,
      Vector3 keepOutCentre, float fence, int[] opCount,
      bool gradeToNatural = false, Dictionary<long, float> naturalSnapshot = null)
    {
      foreach (GridPoint g in GridPoints(centre, innerRadius, outerRadius, spacing, keepOutCentre, fence))
      {
        Vector3 at = g.At;
        if (gradeToNatural && naturalSnapshot != null && naturalSnapshot.TryGetValue(GridKey(g.Gx, g.Gz), out float naturalY))
        {
          float u = Mathf.InverseLerp(innerRadius, outerRadius, g.D);
          float inverse = 1f - u;
          float smoothStep = 1f - inverse * inverse * inverse;
          at.y = Mathf.Lerp(centre.y, naturalY, smoothStep);
        }
        // Only ops within paintRadius paint, always at the fixed pad radius; the rest pass 0.
        EmitOp(at, level, OpLevelRadius, OpSmoothRadius,
          g.D <= paintRadius ? PadPaintRadius : 0f);
        opCount[0]++;
        yield return new WaitForSeconds(EmitOpSpacing);
      }
    }

    /// <summary>
    /// Takes a weighted mean of ground heights on rings from inner to outer in 4 m steps, with
    /// max(8, round(r)) samples per ring. Weights grow outward as r/outer, never below 0.25. For
    /// example, inner 8 and outer 16 give rings 8, 12 and 16 with weights 0.5, 0.75 and 1. Samples
    /// at or below water are skipped. With no samples it returns centre.y; any result is floored at
    /// 31.2.
    /// </summary>
    public static float MatchedGroundHeight(Vector3 centre, float innerRadius, float outerRadius)
    {
      if (ZoneSystem.instance == null) return centre.y;
      double sum = 0.0, wsum = 0.0;
      for (float r = innerRadius; r <= outerRadius + 0.01f; r += 4f)
      {
        int steps = Mathf.Max(8, Mathf.RoundToInt(r));
        float w = Mathf.Max(0.25f, r / Mathf.Max(outerRadius, 1f));
        for (int i = 0; i < steps; i++)
        {
          float bearing = i * (360f / steps);
          Vector3 p = centre + Quaternion.Euler(0f, bearing, 0f) * (Vector3.forward * r);
          float y;
          if (!ZoneSystem.instance.GetGroundHeight(p, out y)) continue;
          if (y <= WaterLevel) continue;
          sum += y * w;
          wsum += w;
        }
      }
      if (wsum <= 0.0) return centre.y;
      return Mathf.Max((float)(sum / wsum), WaterLevel + 1.2f);
    }

    private static int ZonesCovered(Vector3 centre, float radius)
    {
      // Estimates the zone count from the centre zone plus eight points at 45° steps on the
      // circle, packing keys the same way as GridKey; only the debug log uses it.
      var zones = new HashSet<long>();
      Vector2s here = ZoneSystem.GetZone(centre);
      zones.Add(((long)here.x << 32) ^ (uint)here.y);
      for (float bearing = 0f; bearing < 360f; bearing += 45f)
      {
        Vector3 p = centre + Quaternion.Euler(0f, bearing, 0f) * (Vector3.forward * radius);
        Vector2s z = ZoneSystem.GetZone(p);
        zones.Add(((long)z.x << 32) ^ (uint)z.y);
      }
      return zones.Count;
    }
  }
}
