/*
 * Shapes the terrain around a site into a flat pad at the centre's height that blends out to a
 * ring and, optionally, an avenue whose height follows a smoothed ground profile from the temple
 * and ramps up to the pad. Sculpt and Refine both collect the zones the site touches, run
 * PrepareZone on every zone (flagging heightmap vertices and obtaining an owned terrain compiler),
 * then run WriteZone on each prepared zone to write level deltas and save. A Surface object holds
 * the blend geometry and road profile and can be handed back to a later Refine. A static registry
 * of written compilers per owner, reset when the network session changes, serves IsOurs and
 * CompilerReplaced. Paint is a coroutine laying paint-only ops that re-claims compiler ownership
 * after each yield.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace MistsofAvalor
{
    internal static class AvalorTerrainSculpt
    {
        /// <summary>
        /// Geometry of one site. Centre.y is the height the pad is levelled to and the height the
        /// road ramps into at SEnd; the temple fields only count when HasTemple is set, the avenue
        /// fields only when HasAvenue is set.
        /// </summary>
        internal struct Site
        {
            internal Vector3 Centre;
            internal float PadRadius;
            internal float RingRadius;

            internal bool HasTemple;
            internal Vector3 Temple;
            /// <summary>
            /// Inside TempleProtect of the temple the fence weight is zero; it rises smoothly to
            /// one over the next TempleFade metres.
            /// </summary>
            internal float TempleProtect;
            internal float TempleFade;

            internal bool HasAvenue;
            /// <summary>
            /// Road distance and sideways offset are computed from Dir's x and z only, with no
            /// normalising, so those components are expected to form a unit horizontal vector.
            /// </summary>
            internal Vector3 Dir;
            /// <summary>
            /// SStart and SEnd are distances along Dir measured from Temple, not from Centre.
            /// </summary>
            internal float SStart;
            internal float SEnd;
        }

        /// <summary>
        /// Tally of one pass. Zones counts zones either written or found to need nothing; Skipped
        /// counts zones that should have been written but were not; Unreachable counts zones this
        /// machine cannot load; Clamped counts vertices beyond LevelMaxDelta.
        /// </summary>
        internal struct Result
        {
            internal int Zones;
            /// <summary>
            /// Counts only vertices changed in zones whose save succeeded; erase-only changes are
            /// not included.
            /// </summary>
            internal int Vertices;
            internal int Skipped;
            internal int Unreachable;
            internal int Clamped;
            internal bool Failed;

            /// <summary>
            /// Every prepared zone, including ones that later fail to save; Verify takes this list.
            /// </summary>
            internal List<ZoneWrite> Writes;

            /// <summary>
            /// The surface used, so a later Refine can reuse its road profile instead of rebuilding
            /// it.
            /// </summary>
            internal Surface Shape;
        }

        /// <summary>
        /// State for one zone carried from PrepareZone to WriteZone and later to Verify.
        /// </summary>
        internal class ZoneWrite
        {
            internal Vector2s Zone;
            internal Vector3 ZonePos;
            internal TerrainComp Comp;
            /// <summary>
            /// True when no compiler existed at the zone before this pass; only used to word
            /// Verify's warning.
            /// </summary>
            internal bool CreatedByUs;
            internal Heightmap Hm;
            internal AvalorTerrainAccess.Arrays Arrays;
            /// <summary>
            /// Set when the erase step changed any array, which forces a save even if WriteZone
            /// changes nothing.
            /// </summary>
            internal bool Dirty;

            /// <summary>
            /// One entry per heightmap vertex, row-major, holding VertexOutside, VertexErase or
            /// VertexShaped.
            /// </summary>
            internal byte[] Flags;
        }

        /// <summary>
        /// Adds an 11m margin past the ring, e.g. ring 40 gives 51. Vertices inside this radius
        /// count as inside the site even where the pad weight is zero, so Sculpt erases their
        /// smoothing there.
        /// </summary>
        internal static float InfluenceRadius(Site site)
        {
            return site.RingRadius + 11f;
        }

        /// <summary>
        /// Appends to the list without clearing it: zones in the influence disc and, for an avenue,
        /// zones in a capsule of AvenueHalfWidth along the road from SStart to SEnd.
        /// </summary>
        internal static void CollectZones(Site site, List<Vector2s> into)
        {
            if (into == null)
            {
                return;
            }
            AvalorTerrainOps.ZonesInDisc(site.Centre, InfluenceRadius(site), into);
            if (site.HasAvenue)
            {
                AvalorTerrainOps.ZonesInCapsule(site.Temple + site.Dir * site.SStart,
                                                site.Temple + site.Dir * site.SEnd,
                                                AvenueHalfWidth, into);
            }
        }

        /// <summary>
        /// Full road weight within 3.5m of the centreline, smoothly falling to zero at
        /// AvenueHalfWidth.
        /// </summary>
        internal const float RoadHalfWidth = 3.5f;

        internal const float AvenueHalfWidth = 9f;

        /// <summary>
        /// Radius of each paved op laid along the road's crown by Paint.
        /// </summary>
        internal const float CrownPaintRadius = 3f;
        private const float CrownPaintStep = 2f;
        private const float AvenuePaintStep = 4f;
        /// <summary>
        /// The avenue's weight rises from zero at SStart to full over this many metres along the
        /// road.
        /// </summary>
        private const float AvenueRampIn = 12f;
        /// <summary>
        /// The ramp into the pad is PadRampLen long unless the avenue is short: a 20m avenue gives
        /// 0.75 × 20 = 15m.
        /// </summary>
        private const float PadRampLen = 30f;
        private const float PadRampFraction = 0.75f;
        /// <summary>
        /// The road profile is sampled every ProfileStep from ProfileWindow before SStart to
        /// ProfileWindow after SEnd, then box-averaged over ProfileWindow samples each side.
        /// </summary>
        private const float ProfileWindow = 8f;
        private const float ProfileStep = 1f;
        /// <summary>
        /// Largest level change written per vertex, in metres, in either direction.
        /// </summary>
        private const float LevelMaxDelta = 8f;
        /// <summary>
        /// A needed change smaller than this is written as no change at all, with the vertex marked
        /// unmodified.
        /// </summary>
        private const float FlatEpsilon = 0.001f;
        internal const float MaxInfluenceRadius = 63f;

        /// <summary>
        /// Values stored in ZoneWrite.Flags.
        /// </summary>
        internal const byte VertexOutside = 0;
        internal const byte VertexErase = 1;
        internal const byte VertexShaped = 2;

        /// <summary>
        /// Paint yields one frame after every this many emitted ops.
        /// </summary>
        private const int PaintOpsPerYield = 10;

        /// <summary>
        /// Fails early without a ZoneSystem or terrain access. Every zone is prepared (and its
        /// compiler claimed and erased) before any zone's heights are written. Grass is reset over
        /// the influence disc once writing is done.
        /// </summary>
        internal static Result Sculpt(Site site, AvalorTerrainFlattener owner, Surface shape = null)
        {
            Result r = new Result();
            r.Writes = new List<ZoneWrite>();
            if (ZoneSystem.instance == null)
            {
                Logger.LogError("[Avalor][FAIL] terrain sculpt: no ZoneSystem, so no zone can be resolved. The clearing is not shaped.");
                r.Failed = true;
                return r;
            }
            if (!AvalorTerrainAccess.Ready())
            {
                r.Failed = true;
                return r;
            }

            // Reusing a passed-in surface keeps its existing profile, so the road line is not
            // re-measured.
            Surface s = shape ?? new Surface(site);
            r.Shape = s;

            List<Vector2s> zones = new List<Vector2s>();
            CollectZones(site, zones);

            // BuildProfile returns the world-generator count and reports the live-surface and
            // pad-height fallbacks through its out parameters.
            if (!s.HasProfile)
            {
                int live;
                int pad;
                int worldGen = s.BuildProfile(out live, out pad);
                if (worldGen > 0)
                {
                    Logger.LogInfo("[Avalor] terrain sculpt: " + worldGen + " of the avenue's centreline samples " +
                                   "had no stored world-gen height on this machine and were taken from the world generator itself " +
                                   "instead. That is the same function those heights are built from, so the road's line is unchanged.");
                }
                if (live > 0)
                {
                    Logger.LogWarning("[Avalor][FAIL] terrain sculpt: " + live + " of the avenue's centreline " +
                        "samples could be read neither from world-gen heights nor from the world generator, so they were" +
                        " taken from the LIVE surface - which carries this site's own paving tiles. The road's grade over" +
                        " those stretches may drift toward the road already there each time the site is written.");
                }
                if (pad > 0)
                {
                    Logger.LogWarning("[Avalor][FAIL] terrain sculpt: " + pad + " of the avenue's centreline " +
                        "samples could be read from neither the stored world-gen heights, the world generator, nor the live surface," +
                        " and were taken as the pad's own height. The road's line over those stretches is flat at the gate's " +
                        string.Format("height ({0:F1}) rather than following the ground.", site.Centre.y));
                }
            }

            foreach (Vector2s zone in zones)
            {
                ZoneWrite w = PrepareZone(zone, s, erase: true, r: ref r);
                if (w != null)
                {
                    r.Writes.Add(w);
                }
            }

            // At this point Zones only holds zones PrepareZone found needing no write, so a site
            // whose zones all need nothing still succeeds, while one whose zones were all skipped
            // or unreachable fails.
            if (r.Writes.Count == 0)
            {
                if (r.Zones == 0)
                {
                    r.Failed = true;
                }
                return r;
            }

            foreach (ZoneWrite w in r.Writes)
            {
                if (WriteZone(w, s, owner, ref r))
                {
                    r.Zones++;
                }
            }
            // A pass where every save failed is marked failed even though zones were prepared.
            if (r.Zones == 0)
            {
                r.Failed = true;
            }

            ReportClamped(r.Clamped);

            if (ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(site.Centre, InfluenceRadius(site));
            }
            return r;
        }

        /// <summary>
        /// Re-applies a surface built by an earlier Sculpt against the ground as it is now. With
        /// erase off, erase-only vertices are left alone and zones without shaped vertices are not
        /// opened at all.
        /// </summary>
        internal static Result Refine(Site site, AvalorTerrainFlattener owner, Surface shape)
        {
            Result r = new Result();
            r.Writes = new List<ZoneWrite>();
            if (ZoneSystem.instance == null || !AvalorTerrainAccess.Ready())
            {
                r.Failed = true;
                return r;
            }
            // An avenue site needs the profile; without it the road blend in TryHeightAt would be
            // skipped and the road would keep the pad-only blend.
            if (shape == null || (site.HasAvenue && !shape.HasProfile))
            {
                Logger.LogWarning("[Avalor][FAIL] terrain sculpt: asked to re-measure the clearing at " + string.Format("{0:F0} against the ground as it is now, but this machine never ", site.Centre) +
                    "wrote that surface this session" + (shape != null ? " with the avenue's own grade in it" : "") +
                    ", so the shape it should hold is not known. Skipping - the paving tiles' own terrain modifiers may leave the road up to a metre off the ground until the site is written again.");
                r.Failed = true;
                return r;
            }
            r.Shape = shape;

            List<Vector2s> zones = new List<Vector2s>();
            CollectZones(site, zones);
            foreach (Vector2s zone in zones)
            {
                ZoneWrite w = PrepareZone(zone, shape, erase: false, r: ref r);
                if (w != null)
                {
                    r.Writes.Add(w);
                }
            }
            foreach (ZoneWrite w in r.Writes)
            {
                if (WriteZone(w, shape, owner, ref r))
                {
                    r.Zones++;
                }
            }
            if (r.Zones == 0)
            {
                r.Failed = true;
            }

            ReportClamped(r.Clamped);

            // Grass is reset only when a vertex actually changed, unlike Sculpt which always
            // resets it.
            if (r.Vertices > 0 && ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(site.Centre, InfluenceRadius(site));
            }
            return r;
        }

        /// <summary>
        /// Logs one warning with the clamped vertex count; stays silent when the count is zero or
        /// less.
        /// </summary>
        private static void ReportClamped(int clamped)
        {
            if (clamped <= 0)
            {
                return;
            }
            Logger.LogWarning("[Avalor][FAIL] terrain sculpt: " + clamped + " vertex/vertices needed more than " +
                               string.Format("{0:F0}m of cut or fill and were clamped by vanilla's own level ", LevelMaxDelta) +
                               "limit (TerrainComp.ApplyToHeightmap). Those spots keep some of their natural relief - " +
                               "the site search's LevelClampMargin is what steers new sites away from ground this steep.");
        }

        /// <summary>
        /// Returns null and bumps exactly one counter when the zone cannot be written: Unreachable
        /// when the zone cannot load here, Skipped for other failures, Zones when nothing in it
        /// needs writing.
        /// </summary>
        private static ZoneWrite PrepareZone(Vector2s zone, Surface surface, bool erase, ref Result r)
        {
            Vector3 zonePos = ZoneSystem.GetZonePos(zone);
            bool cannotLoad = AvalorTerrainOps.ZoneCannotLoadHere(zone);
            if (!ZoneSystem.instance.IsZoneLoaded(zone))
            {
                if (cannotLoad)
                {
                    r.Unreachable++;
                    return null;
                }
                Logger.LogWarning("[Avalor][FAIL] terrain sculpt: zone " + zone.x + "," + zone.y + " is one this machine " +
                                   "loads at its own simulation distance but is not loaded, so its share of the clearing was not " +
                                   "written. The pass stays unclaimed and retries on the next visit.");
                r.Skipped++;
                return null;
            }
            Heightmap hm = Heightmap.FindHeightmap(zonePos);
            if (hm == null)
            {
                if (cannotLoad)
                {
                    r.Unreachable++;
                    return null;
                }
                Logger.LogWarning("[Avalor][FAIL] terrain sculpt: zone " + zone.x + "," + zone.y + " reports as loaded " +
                                   "but has no heightmap, so its share of the clearing was not written.");
                r.Skipped++;
                return null;
            }

            // The heightmap has m_width + 1 vertices per side, centred on its transform: with
            // m_width 64 and scale 1, vertex 0 sits 32m west of hmPos and vertex 64 sits 32m east.
            int size = hm.m_width + 1;
            Vector3 hmPos = hm.transform.position;
            float scale = hm.m_scale;
            int half = hm.m_width / 2;

            byte[] flags = new byte[size * size];
            bool shaped = false;
            bool any = false;
            // Flags every vertex against the surface and records whether any is inside and whether
            // any needs shaping.
            for (int vy = 0; vy < size; vy++)
            {
                for (int vx = 0; vx < size; vx++)
                {
                    float wx = hmPos.x + (vx - half) * scale;
                    float wz = hmPos.z + (vy - half) * scale;
                    bool s;
                    if (!surface.Influences(wx, wz, out s))
                    {
                        continue;
                    }
                    flags[vy * size + vx] = s ? VertexShaped : VertexErase;
                    any = true;
                    if (s)
                    {
                        shaped = true;
                    }
                }
            }

            // Read before GetAndCreateTerrainCompiler runs below, so it reflects whether a
            // compiler existed beforehand.
            bool createdByUs = TerrainComp.FindTerrainCompiler(zonePos) == null;
            TerrainComp comp;
            // Only zones with shaped vertices get a compiler created; otherwise an existing
            // compiler is opened only for erasing, and a zone with no compiler or no inside vertex
            // is counted done with nothing written.
            if (shaped)
            {
                comp = hm.GetAndCreateTerrainCompiler();
            }
            else
            {
                comp = erase ? TerrainComp.FindTerrainCompiler(zonePos) : null;
                if (comp == null || !any)
                {
                    r.Zones++;
                    return null;
                }
            }
            ZNetView view = comp != null ? comp.GetComponent<ZNetView>() : null;
            if (comp == null || view == null || !view.IsValid())
            {
                Logger.LogWarning("[Avalor][FAIL] terrain sculpt: zone " + zone.x + "," + zone.y + " has no usable " +
                                   "terrain compiler (no ZNetView), so its share of the clearing was not written.");
                r.Skipped++;
                return null;
            }
            // Ownership is claimed before the arrays are edited and saved below.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            AvalorTerrainAccess.Arrays arrays;
            // The arrays are requested with the expected vertex count size × size.
            if (!AvalorTerrainAccess.TryArrays(comp, size * size, "terrain sculpt", out arrays))
            {
                r.Skipped++;
                return null;
            }

            ZoneWrite w = new ZoneWrite();
            w.Zone = zone;
            w.ZonePos = zonePos;
            w.Comp = comp;
            w.CreatedByUs = createdByUs;
            w.Hm = hm;
            w.Arrays = arrays;
            w.Flags = flags;

            // Erase vertices only lose their smoothing delta. Shaped vertices lose both level and
            // smoothing deltas; their ModifiedHeight is left for WriteZone to set.
            if (erase)
            {
                for (int i = 0; i < flags.Length; i++)
                {
                    if (flags[i] == VertexOutside)
                    {
                        continue;
                    }
                    if (flags[i] == VertexErase)
                    {
                        if (arrays.SmoothDelta[i] != 0f)
                        {
                            arrays.SmoothDelta[i] = 0f;
                            w.Dirty = true;
                        }
                        continue;
                    }
                    if (arrays.ModifiedHeight[i] || arrays.LevelDelta[i] != 0f || arrays.SmoothDelta[i] != 0f)
                    {
                        arrays.LevelDelta[i] = 0f;
                        arrays.SmoothDelta[i] = 0f;
                        w.Dirty = true;
                    }
                }
            }

            // WriteZone recovers each vertex's unmodified height by subtracting the current deltas
            // from GetHeight, which depends on the heightmap reflecting the arrays as they now
            // stand.
            if (w.Dirty || hm.m_doLateUpdate != 0)
            {
                hm.Poke(0, false);
            }
            return w;
        }

        /// <summary>
        /// Writes a level delta for each shaped vertex so it reaches the surface's wanted height.
        /// Example: datum 100, wanted 110.5 gives need 10.5, clamped to 8, so the vertex ends at
        /// 108 and Clamped rises by one. Returns false only when the save fails.
        /// </summary>
        private static bool WriteZone(ZoneWrite w, Surface surface, AvalorTerrainFlattener owner, ref Result r)
        {
            Heightmap hm = w.Hm;
            AvalorTerrainAccess.Arrays arrays = w.Arrays;
            Vector3 hmPos = hm.transform.position;
            float scale = hm.m_scale;
            int half = hm.m_width / 2;
            int size = hm.m_width + 1;
            int changed = 0;
            // Base heights are optional; without them the natural height used for the clamp count
            // falls back to the datum.
            List<float> natural;
            if (!AvalorTerrainAccess.TryBaseHeights(hm, out natural))
            {
                natural = null;
            }

            for (int vy = 0; vy < size; vy++)
            {
                for (int vx = 0; vx < size; vx++)
                {
                    int i = vy * size + vx;
                    if (w.Flags[i] != VertexShaped)
                    {
                        continue;
                    }
                    float wx = hmPos.x + (vx - half) * scale;
                    float wz = hmPos.z + (vy - half) * scale;
                    // Height with this pass's own level and smoothing deltas removed, so repeated
                    // passes measure from the same ground.
                    float datum = hm.GetHeight(vx, vy) + hmPos.y - arrays.LevelDelta[i] - arrays.SmoothDelta[i];
                    float wanted;
                    if (!surface.TryHeightAt(wx, wz, datum, out wanted))
                    {
                        continue;
                    }
                    float need = wanted - datum;
                    float naturalWorld = natural != null ? natural[i] + hmPos.y : datum;
                    // A vertex also counts as clamped when its wanted height lies more than
                    // LevelMaxDelta from the natural ground, even if the need itself fits.
                    if (Mathf.Abs(wanted - naturalWorld) > LevelMaxDelta || Mathf.Abs(need) > LevelMaxDelta)
                    {
                        r.Clamped++;
                    }
                    if (Mathf.Abs(need) > LevelMaxDelta)
                    {
                        need = Mathf.Clamp(need, -LevelMaxDelta, LevelMaxDelta);
                    }
                    // E.g. a need of 0.0005 is written as level 0 with ModifiedHeight false.
                    bool flat = Mathf.Abs(need) < FlatEpsilon;
                    float wantLevel = flat ? 0f : need;
                    bool wantModified = !flat;
                    // Arrays are only written when they differ, so changed counts real edits.
                    if (arrays.LevelDelta[i] != wantLevel || arrays.SmoothDelta[i] != 0f ||
                        arrays.ModifiedHeight[i] != wantModified)
                    {
                        arrays.LevelDelta[i] = wantLevel;
                        arrays.SmoothDelta[i] = 0f;
                        arrays.ModifiedHeight[i] = wantModified;
                        changed++;
                    }
                }
            }

            // Nothing erased and nothing changed: no save, but the compiler is still registered
            // and the zone counts as written.
            if (!w.Dirty && changed == 0)
            {
                Remember(w.Comp, owner);
                return true;
            }
            // A failed save leaves the zone uncounted and adds to Skipped.
            if (!AvalorTerrainAccess.TrySave(w.Comp, "terrain sculpt"))
            {
                r.Skipped++;
                return false;
            }
            hm.Poke(0, false);
            r.Vertices += changed;
            Remember(w.Comp, owner);
            return true;
        }

        /// <summary>
        /// One compiler written on behalf of one owner.
        /// </summary>
        private class Registration
        {
            public TerrainComp Comp;
            public AvalorTerrainFlattener Owner;
        }

        /// <summary>
        /// Lasts across passes within one network session; entries whose compiler or owner compares
        /// equal to null are pruned whenever the list is scanned.
        /// </summary>
        private static readonly List<Registration> _written = new List<Registration>();
        /// <summary>
        /// Session the list belongs to; when ZDOMan is missing, Remember reuses this value so the
        /// list is kept.
        /// </summary>
        private static long _sessionId;

        /// <summary>
        /// Registers the (compiler, owner) pair once per session. A new session ID clears the list
        /// first. The same compiler may be registered for several owners.
        /// </summary>
        private static void Remember(TerrainComp comp, AvalorTerrainFlattener owner)
        {
            if (comp == null || owner == null)
            {
                return;
            }
            long session = ZDOMan.instance != null ? ZDOMan.GetSessionID() : _sessionId;
            if (session != _sessionId)
            {
                _written.Clear();
                _sessionId = session;
            }
            for (int i = _written.Count - 1; i >= 0; i--)
            {
                Registration r = _written[i];
                if (r.Comp == null || r.Owner == null)
                {
                    _written.RemoveAt(i);
                    continue;
                }
                if (r.Comp == comp && r.Owner == owner)
                {
                    return;
                }
            }
            Registration added = new Registration();
            added.Comp = comp;
            added.Owner = owner;
            _written.Add(added);
        }

        /// <summary>
        /// True when any live registration holds this compiler, whichever owner wrote it. The
        /// session is not checked here.
        /// </summary>
        internal static bool IsOurs(TerrainComp comp)
        {
            if (comp == null)
            {
                return false;
            }
            for (int i = _written.Count - 1; i >= 0; i--)
            {
                Registration r = _written[i];
                if (r.Comp == null || r.Owner == null)
                {
                    _written.RemoveAt(i);
                    continue;
                }
                if (r.Comp == comp)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops every registration for the replaced compiler and notifies each of its owners with
        /// the zone. Iterating from the end keeps indices valid after RemoveAt.
        /// </summary>
        internal static void CompilerReplaced(TerrainComp replaced, Vector2s zone)
        {
            if (replaced == null)
            {
                return;
            }
            for (int i = _written.Count - 1; i >= 0; i--)
            {
                Registration r = _written[i];
                if (r.Comp == null || r.Owner == null)
                {
                    _written.RemoveAt(i);
                    continue;
                }
                if (r.Comp != replaced)
                {
                    continue;
                }
                _written.RemoveAt(i);
                r.Owner.OnCompilerReplaced(zone);
            }
        }

        /// <summary>
        /// An empty or null list counts as verified. Each zone's current compiler must be the very
        /// object written and have a valid view; every failing zone is logged rather than stopping
        /// at the first.
        /// </summary>
        internal static bool Verify(List<ZoneWrite> writes)
        {
            if (writes == null || writes.Count == 0)
            {
                return true;
            }
            bool ok = true;
            foreach (ZoneWrite w in writes)
            {
                TerrainComp now = TerrainComp.FindTerrainCompiler(w.ZonePos);
                ZNetView nowView = now != null ? now.GetComponent<ZNetView>() : null;
                if (now != w.Comp || now == null || nowView == null || !nowView.IsValid())
                {
                    ok = false;
                    Logger.LogWarning("[Avalor][FAIL] terrain sculpt: a second terrain compiler replaced ours in " +
                                       string.Format("zone {0},{1}", w.Zone.x, w.Zone.y) +
                                       (w.CreatedByUs ? " (this pass had to create one, so the zone's own was still queued " +
                                                        "behind the object budget)" : "") +
                                       ". That zone is back on its old surface. The pass stays unclaimed and the write is retried.");
                }
            }
            return ok;
        }

        /// <summary>
        /// Lays paint only over the finished surface: a 6m dirt grid within 36m of the centre, dirt
        /// every 4m along the avenue, then paved ops every 2m along the crown. Ops whose disc
        /// reaches the temple fence are skipped.
        /// </summary>
        internal static IEnumerator Paint(Site site)
        {
            int emitted = 0;
            List<Vector2s> zones = new List<Vector2s>();
            CollectZones(site, zones);
            // Claimed before the first op and again after every yield, since ownership may move
            // while the coroutine is suspended.
            ClaimCompilers(zones);

            float paintTo = 36f;
            // steps = ceil(36/6) = 6, so gx and gz run from -6 to 6; points farther than 36m from
            // the centre are dropped.
            int steps = Mathf.CeilToInt(paintTo / 6f);
            for (int gx = -steps; gx <= steps; gx++)
            {
                for (int gz = -steps; gz <= steps; gz++)
                {
                    Vector3 at = site.Centre + new Vector3(gx * 6f, 0f, gz * 6f);
                    Vector3 d = at - site.Centre;
                    if (d.sqrMagnitude > paintTo * paintTo)
                    {
                        continue;
                    }
                    if (InsideTempleFence(site, at, AvalorTerrainOps.PadPaintRadius))
                    {
                        continue;
                    }
                    EmitPaint(at, AvalorTerrainOps.PadPaintRadius, TerrainModifier.PaintType.Dirt);
                    if (++emitted % PaintOpsPerYield == 0)
                    {
                        yield return null;
                        ClaimCompilers(zones);
                    }
                }
            }

            if (site.HasAvenue)
            {
                for (float s = site.SStart; s <= site.SEnd; s += AvenuePaintStep)
                {
                    Vector3 at = site.Temple + site.Dir * s;
                    if (InsideTempleFence(site, at, 5f))
                    {
                        continue;
                    }
                    EmitPaint(at, 5f, TerrainModifier.PaintType.Dirt);
                    if (++emitted % PaintOpsPerYield == 0)
                    {
                        yield return null;
                        ClaimCompilers(zones);
                    }
                }
                // Paving stops 3m short of the centre's horizontal distance from the temple: a
                // centre 40m away ends paving at s = 37.
                float gateX = site.Centre.x - site.Temple.x;
                float gateZ = site.Centre.z - site.Temple.z;
                float toGate = Mathf.Sqrt(gateX * gateX + gateZ * gateZ) - 3f;
                for (float s = site.SStart; s <= toGate; s += CrownPaintStep)
                {
                    Vector3 at = site.Temple + site.Dir * s;
                    if (InsideTempleFence(site, at, CrownPaintRadius))
                    {
                        continue;
                    }
                    EmitPaint(at, CrownPaintRadius, TerrainModifier.PaintType.Paved);
                    if (++emitted % PaintOpsPerYield == 0)
                    {
                        yield return null;
                        ClaimCompilers(zones);
                    }
                }
            }

            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Logger.LogInfo("[Avalor] terrain: " + emitted + " paint-only op(s) laid over the finished surface at " +
                               string.Format("{0:F0}.", site.Centre));
            }
        }

        /// <summary>
        /// Claims each existing compiler in the zones when a valid view is held by another peer;
        /// zones without a compiler are skipped.
        /// </summary>
        private static void ClaimCompilers(List<Vector2s> zones)
        {
            if (zones == null || ZoneSystem.instance == null)
            {
                return;
            }
            for (int i = 0; i < zones.Count; i++)
            {
                Vector3 zonePos = ZoneSystem.GetZonePos(zones[i]);
                TerrainComp comp = TerrainComp.FindTerrainCompiler(zonePos);
                ZNetView view = comp != null ? comp.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || view.IsOwner())
                {
                    continue;
                }
                view.ClaimOwnership();
            }
        }

        /// <summary>
        /// Snaps the op to the ground height when ZoneSystem reports one, otherwise keeps the given
        /// y.
        /// </summary>
        private static void EmitPaint(Vector3 at, float radius, TerrainModifier.PaintType paintType = TerrainModifier.PaintType.Dirt)
        {
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out ground))
            {
                at.y = ground;
            }
            AvalorTerrainOps.EmitOp(at, false, 0f, 0f, radius, paintType);
        }

        /// <summary>
        /// True when the op's disc overlaps the protected circle: with TempleProtect 10 and radius
        /// 3, any centre closer than 13m. Always false without a temple.
        /// </summary>
        private static bool InsideTempleFence(Site site, Vector3 at, float opRadius)
        {
            if (!site.HasTemple)
            {
                return false;
            }
            float dx = at.x - site.Temple.x;
            float dz = at.z - site.Temple.z;
            float reach = site.TempleProtect + opRadius;
            return dx * dx + dz * dz < reach * reach;
        }

        /// <summary>
        /// Blends pad, avenue and temple fence into a wanted height per point, with the road
        /// following a profile sampled once by BuildProfile.
        /// </summary>
        internal class Surface
        {
            private readonly Site _s;
            private readonly float _rampLen;

            private float[] _profile;
            private float _profileS0;

            internal bool HasProfile { get; private set; }

            internal Surface(Site site)
            {
                _s = site;
                // Floored at 0.01 so RoadHeight never divides by zero when SEnd equals SStart.
                _rampLen = Mathf.Max(0.01f, Mathf.Min(PadRampLen, (site.SEnd - site.SStart) * PadRampFraction));
            }

            private struct Weights
            {
                public float Fence;
                public float Pad;
                public float Av;
                public float S;
                public bool Inside;
            }

            /// <summary>
            /// Returns early with Inside false wherever the fence weight is zero, so vertices near
            /// the temple stay VertexOutside and are never touched. Pad is not multiplied by Fence
            /// here; TryHeightAt does that. Example road weight: across 6.25 gives (6.25 − 3.5)/5.5
            /// = 0.5, smoothed to 0.5.
            /// </summary>
            private Weights WeightsAt(float wx, float wz)
            {
                Weights w = new Weights();
                w.Fence = 1f;
                if (_s.HasTemple)
                {
                    float dx = wx - _s.Temple.x;
                    float dz = wz - _s.Temple.z;
                    float r = Mathf.Sqrt(dx * dx + dz * dz);
                    w.Fence = Smooth01((r - _s.TempleProtect) / Mathf.Max(0.01f, _s.TempleFade));
                }
                if (w.Fence <= 0f)
                {
                    return w;
                }

                float ddx = wx - _s.Centre.x;
                float ddz = wz - _s.Centre.z;
                float dist = Mathf.Sqrt(ddx * ddx + ddz * ddz);
                if (dist <= _s.PadRadius)
                {
                    w.Pad = 1f;
                }
                else if (dist >= _s.RingRadius)
                {
                    w.Pad = 0f;
                }
                else
                {
                    w.Pad = 1f - Smooth01((dist - _s.PadRadius) / Mathf.Max(0.01f, _s.RingRadius - _s.PadRadius));
                }
                // Points inside the influence radius count as inside even where Pad is zero, which
                // is what lets Sculpt erase them.
                bool pad = dist <= InfluenceRadius(_s);

                bool av = false;
                if (_s.HasAvenue)
                {
                    float vx = wx - _s.Temple.x;
                    float vz = wz - _s.Temple.z;
                    // S is the distance along Dir from the temple; across is the perpendicular
                    // distance from the centreline.
                    w.S = vx * _s.Dir.x + vz * _s.Dir.z;
                    float across = Mathf.Abs(vx * -_s.Dir.z + vz * _s.Dir.x);
                    if (w.S > _s.SStart && w.S <= _s.SEnd && across < AvenueHalfWidth)
                    {
                        av = true;
                        float t = across <= RoadHalfWidth
                            ? 1f
                            : 1f - Smooth01((across - RoadHalfWidth) / (AvenueHalfWidth - RoadHalfWidth));
                        float ramp = Smooth01((w.S - _s.SStart) / AvenueRampIn);
                        w.Av = t * ramp * w.Fence;
                    }
                }

                w.Inside = pad || av;
                return w;
            }

            /// <summary>
            /// Reports whether the point is inside the site and, through shaped, whether it carries
            /// any pad or road weight.
            /// </summary>
            internal bool Influences(float wx, float wz, out bool shaped)
            {
                Weights w = WeightsAt(wx, wz);
                shaped = w.Inside && (w.Pad > 0f || w.Av > 0f);
                return w.Inside;
            }

            /// <summary>
            /// Same inside test without the shaped result.
            /// </summary>
            internal bool Influences(float wx, float wz)
            {
                return WeightsAt(wx, wz).Inside;
            }

            /// <summary>
            /// Blends toward the pad, then toward the road. Example: datum 100, Centre.y 110, Pad
            /// 0.5, Fence 1 gives 105; with Av 1 and road height 108 the result is 108. Returns
            /// false with height left at datum where no weight applies.
            /// </summary>
            internal bool TryHeightAt(float wx, float wz, float datum, out float height)
            {
                height = datum;
                Weights w = WeightsAt(wx, wz);
                if (!w.Inside || (w.Pad <= 0f && w.Av <= 0f))
                {
                    return false;
                }
                float h = datum + (_s.Centre.y - datum) * (w.Pad * w.Fence);
                // The road term is skipped when no profile exists, leaving only the pad blend.
                if (w.Av > 0f && _profile != null)
                {
                    h += (RoadHeight(w.S) - h) * w.Av;
                }
                height = h;
                return true;
            }

            /// <summary>
            /// Samples ground heights along the road, preferring stored base heights, then the
            /// world generator, then the live surface, then the pad height. Example: SStart 10,
            /// SEnd 50 gives n = ceil(56) + 1 = 57 samples from s = 2 to 58. Returns the
            /// world-generator count; the other fallbacks come back through out parameters.
            /// </summary>
            internal int BuildProfile(out int liveFallbacks, out int padFallbacks)
            {
                liveFallbacks = 0;
                padFallbacks = 0;
                // No avenue means no road line to sample; the surface is marked ready anyway.
                if (!_s.HasAvenue)
                {
                    HasProfile = true;
                    return 0;
                }
                _profileS0 = _s.SStart - ProfileWindow;
                int n = Mathf.CeilToInt((_s.SEnd + ProfileWindow - _profileS0) / ProfileStep) + 1;
                // HasProfile stays false on this path, so a later Refine of an avenue site refuses
                // this surface.
                if (n < 2)
                {
                    Logger.LogWarning("[Avalor][FAIL] terrain sculpt: the road-profile sampling window collapsed to " +
                        n + " sample(s) for an avenue of " + string.Format("{0:F1}m ({1:F0}m -> ", _s.SEnd - _s.SStart, _s.SStart) +
                        string.Format("{0:F0}m). This cannot happen for any road the decor's own ZDO guards ", _s.SEnd) +
                        "accept - it means ProfileWindow/ProfileStep were retuned. The clearing is shaped without a road line, " +
                        "the road keeps its natural ground, and every later re-measure of this site is refused because the " +
                        "surface carries no profile.");
                    return 0;
                }
                int worldGen = 0;
                float[] raw = new float[n];
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = _s.Temple + _s.Dir * (_profileS0 + i * ProfileStep);
                    float baked;
                    if (AvalorTerrainAccess.TryBaseHeightAt(p, out baked))
                    {
                        raw[i] = baked;
                        continue;
                    }
                    if (WorldGenerator.instance != null)
                    {
                        raw[i] = WorldGenerator.instance.GetHeight(p.x, p.z);
                        worldGen++;
                        continue;
                    }
                    float anywhere;
                    if (Heightmap.GetHeight(p, out anywhere))
                    {
                        raw[i] = anywhere;
                        liveFallbacks++;
                    }
                    else
                    {
                        raw[i] = _s.Centre.y;
                        padFallbacks++;
                    }
                }
                // Box filter over 2 × 8 + 1 = 17 samples, with fewer near the ends where the
                // window runs past the array; count is never zero because j = i is always in
                // range.
                int half = Mathf.RoundToInt(ProfileWindow);
                _profile = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float sum = 0f;
                    int count = 0;
                    for (int j = i - half; j <= i + half; j++)
                    {
                        if (j >= 0 && j < n)
                        {
                            sum += raw[j];
                            count++;
                        }
                    }
                    _profile[i] = count > 0 ? sum / count : raw[i];
                }
                HasProfile = true;
                return worldGen;
            }

            /// <summary>
            /// Profile height blended to Centre.y over the last _rampLen metres before SEnd.
            /// Example: rampLen 30, SEnd 50, s = 35 gives u = 0.5 and g = 0.5, halfway between
            /// ground and pad.
            /// </summary>
            private float RoadHeight(float s)
            {
                float e = ProfileAt(s);
                float g = Smooth01((s - (_s.SEnd - _rampLen)) / _rampLen);
                return e + (_s.Centre.y - e) * g;
            }

            /// <summary>
            /// Linear interpolation between the two nearest samples; distances past either end
            /// return that end's value.
            /// </summary>
            private float ProfileAt(float s)
            {
                float u = (s - _profileS0) / ProfileStep;
                int i = Mathf.Clamp(Mathf.FloorToInt(u), 0, _profile.Length - 1);
                int k = Mathf.Min(i + 1, _profile.Length - 1);
                return Mathf.Lerp(_profile[i], _profile[k], Mathf.Clamp01(u - i));
            }
        }

        /// <summary>
        /// Smoothstep 3u² − 2u³ after clamping to 0..1: 0.25 gives 0.15625, 0.5 gives 0.5.
        /// </summary>
        private static float Smooth01(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }
    }
}
