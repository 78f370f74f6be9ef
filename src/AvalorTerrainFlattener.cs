using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using MistsofAvalor;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Sculpts the terrain around a placed gate. One instance rides on each copy of the gate decor.
    /// It owns:
    /// - the level pad of the clearing and its graded rim,
    /// - the avenue leading to the gate, when the decor recorded one (see <see cref="WriteAvenue"/>),
    /// - re-seating the objects standing on the footprint onto the new ground.
    /// The pass is version-stamped on the decor's ZDO once the written surface verifies; a terrain
    /// compiler that replaces the write later triggers a re-sculpt, and zones that cannot load yet
    /// are finished by a watcher once they come within reach.
    /// </summary>
    public class AvalorTerrainFlattener : MonoBehaviour
    {
        /// <summary>
        /// Pass version. Bump when the sculpted geometry changes so existing sites are written again.
        /// </summary>
        private const int PassVersion = 10;

        /// <summary>
        /// ZDO keys of the recorded avenue: presence, the unit lengthwise axis, the span's two ends
        /// as distances along the axis, and the temple position.
        /// </summary>
        public const string AvenueKey = "AvalorAvenue";
        public const string AvenueDirKey = "AvalorAvenueDir";
        public const string AvenueStartKey = "AvalorAvenueS0";
        public const string AvenueEndKey = "AvalorAvenueS1";
        public const string AvenueTempleKey = "AvalorAvenueTemple";

        /// <summary>
        /// Poll interval of the watcher that finishes a site whose footprint was partly out of reach.
        /// </summary>
        private const float ReachPollSeconds = 2f;
        private bool _watchingForReach;

        /// <summary>
        /// Total attempts for the local site writer.
        /// </summary>
        private const int SculptAttempts = 3;

        /// <summary>
        /// Painted-state marker, stored on the ZDO with the pass version the paint was applied for,
        /// so a paint-only deficit can be repaired without repeating the whole pass.
        /// </summary>
        private const string PaintedKey = "AvalorTerrainPainted";

        /// <summary>The sculpt plan last committed for this site, held across rebuilds so later
        /// passes replay it instead of re-measuring a surface they themselves just changed. Null
        /// before the first sculpt landed.</summary>
        private AvalorTerrainSculpt.Surface _shape;

        /// <summary>The ground this site is standing on has been rewritten by a terrain compiler
        /// since the last sculpt wrote it. Latched by <see cref="OnCompilerReplaced"/>; the site is
        /// then re-sculpted.</summary>
        private bool _resculpt;

        /// <summary>True while a re-sculpt coroutine is running, so competing re-sculpt requests
        /// cannot stack.</summary>
        private bool _reshaping;
        private bool _templeMissingReported;

        // ----- Sculpt geometry -----
        /// <summary>
        /// Distance from the Start Temple below which the clearing is reported as overlapping the
        /// temple's protected ground.
        /// </summary>
        public const float MinTempleDistance = 55f;
        /// <summary>
        /// Radius of the level pad.
        /// </summary>
        public const float LevelRadius = 28f;
        /// <summary>
        /// Radius of the graded ring around the pad.
        /// </summary>
        public const float SmoothRadius = 52f;
        /// <summary>
        /// Paint radius used by the vanilla terrain-op fallback.
        /// </summary>
        public const float PaintRadius = 36f;
        /// <summary>
        /// Radius of the protected ground around the temple.
        /// </summary>
        public const float TempleProtectRadius = 16f;
        /// <summary>
        /// Width of the fade between full temple protection and the sculpted ground.
        /// </summary>
        public const float TempleFadeWidth = 11f;

        /// <summary>
        /// Writes the approach's geometry onto the decor's own ZDO: presence, the unit lengthwise
        /// axis, the two ends as distances along that axis, and the temple. Every value is read back
        /// by <see cref="BuildSite"/>.
        /// </summary>
        public static void WriteAvenue(GameObject decor, Vector3 temple, Vector3 dir, float startD, float endD)
        {
            if (decor == null) { return; }
            ZNetView zNetView = decor.GetComponent<ZNetView>();
            ZDO zdo = zNetView != null && zNetView.IsValid() ? zNetView.GetZDO() : null;
            if (zdo == null)
            {
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] terrain: the portal decor has no valid ZDO, so the avenue's " +
                    "geometry could not be recorded on it. The clearing will be shaped, but the " +
                    "processional path will be left at natural ground.");
                return;
            }
            // The axis is flattened before the check, so a near-vertical direction is rejected as
            // degenerate.
            dir.y = 0f;
            // A squared length under 0.0001 means a horizontal length under 0.01. The span must
            // also be strictly positive.
            if (dir.sqrMagnitude < 0.0001f || endD <= startD)
            {
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] terrain: refusing to record a degenerate avenue " + string.Format("(dir {0:F2}, {1:F0}m -> {2:F0}m). The clearing is shaped without it.", dir, startD, endD));
                return;
            }
            zdo.Set(AvenueKey, 1);
            // Stored normalised, so the reader receives a unit axis.
            zdo.Set(AvenueDirKey, dir.normalized);
            zdo.Set(AvenueStartKey, startD);
            zdo.Set(AvenueEndKey, endD);
            // The temple is always written with the avenue, so a site with an avenue always has a
            // temple to protect.
            zdo.Set(AvenueTempleKey, temple);
        }

        /// <summary>
        /// True once the terrain pass has been attempted on this site — whether it wrote
        /// successfully, fell back to the vanilla terrain-op grid, or found nothing to do.
        /// </summary>
        public bool Done { get; private set; }

        /// <summary>
        /// True once the pass is claimed for the current PassVersion — distinct from Done, which
        /// also goes true when the pass ran but could not be claimed.
        /// </summary>
        public bool PassComplete { get; private set; }

        private IEnumerator Start()
        {
            // Without a network instance there is no ZDO to read or claim, so the pass is marked
            // done but never complete.
            if (ZNet.instance == null)
            {
                Done = true;
                yield break;
            }

            // Let ZNetView initialise before the ZDO is read.
            yield return null;

            // A site whose pass is already claimed for this version is left alone.
            if (!AvalorTerrainOps.NeedsPass(gameObject, PassVersion))
            {
                PassComplete = true;
                Done = true;
                yield break;
            }

            AvalorTerrainSculpt.Site site = BuildSite();

            // Collect the footprint's zones and wait for them to load.
            List<Vector2s> zones = new List<Vector2s>();
            AvalorTerrainSculpt.CollectZones(site, zones);
            yield return AvalorTerrainOps.WaitForZones(zones, transform.position, 30f);

            bool partial = false;
            bool watchReach = false;
            bool complete;
            if (AvalorTerrainAccess.Ready())
            {
                AvalorTerrainSculpt.Result result = default(AvalorTerrainSculpt.Result);
                bool verified = false;
                bool verifiedNow = false;
                bool lateCompiler = false;
                int reseated = 0;
                for (int attempt = 1; attempt <= SculptAttempts; attempt++)
                {
                    // A compiler arriving during this attempt latches _resculpt again.
                    _resculpt = false;

                    // The objects on the footprint are collected on the ground before the sculpt
                    // rewrites it, and re-seated afterwards, every attempt.
                    List<AvalorTerrainReseat.Record> lifted = AvalorTerrainReseat.Collect(site, zones);

                    // _shape is null on the first pass, so the site is measured. After that the
                    // committed plan is replayed instead of re-measuring ground this component
                    // already changed.
                    result = AvalorTerrainSculpt.Sculpt(site, this, _shape);
                    // A successful write is the new site shape; later passes replay it.
                    if (!result.Failed && result.Shape != null && result.Shape.HasProfile)
                    {
                        _shape = result.Shape;
                    }

                    // Move the lifted objects onto the written surface; a moved modifier
                    // re-measures the site.
                    if (!result.Failed)
                    {
                        int movedModifiers;
                        reseated = AvalorTerrainReseat.Reseat(lifted, out movedModifiers);
                        if (movedModifiers > 0)
                        {
                            RefineNow(site);
                        }
                    }

                    // Let the terrain refresh, then verify the written surface.
                    yield return null;
                    yield return null;
                    verifiedNow = AvalorTerrainSculpt.Verify(result.Writes);
                    lateCompiler = _resculpt;
                    // A compiler latched after this attempt's write voids the verification even
                    // when the surface read back correctly.
                    verified = verifiedNow && !lateCompiler;
                    // The last attempt breaks without the one-second wait.
                    if (verified || attempt == SculptAttempts)
                    {
                        break;
                    }

                    // Not yet verified: wait, then write the terrain again.
                    yield return new WaitForSeconds(1f);
                }
                // The pass counts as complete only with no failure, no skipped and no unreachable
                // zone, and a verified surface. Any one missing leaves the pass unclaimed.
                complete = !result.Failed && result.Skipped == 0 &&
                           result.Unreachable == 0 && verified;
                // A verified write that could not reach every zone is partial: the pass stays
                // unclaimed and the watcher finishes it once those zones come within reach.
                partial = !complete && !result.Failed && result.Skipped == 0 && verified &&
                          result.Unreachable > 0;
                // The watcher is started for any unfailed write that left zones out of reach,
                // verified or not. Skipped zones alone never start it.
                watchReach = !complete && !result.Failed && result.Unreachable > 0;

                if (partial)
                {
                    Jotunn.Logger.LogInfo(
                        "[Avalor] terrain: the clearing at " + string.Format("{0:F0} is written as far ", transform.position) +
                        string.Format("as this machine can reach ({0} zone(s) done, {1} it cannot ", result.Zones, result.Unreachable) +
                        "load from where it stands right now). The pass is deliberately left unclaimed " +
                        "so the write - absolute, idempotent and a matter of milliseconds - can run " +
                        "again over the whole footprint. The watcher below finishes it the moment " +
                        "those zones come within reach, and a stream-out and stream-in of the site " +
                        "itself would do the same.");
                }
                else if (lateCompiler && !result.Failed && result.Skipped == 0)
                {
                    // A terrain compiler for one of our zones arrived after the write and replaced
                    // it. The claim is withheld and the re-sculpt queued below repairs the zones; it
                    // is not a fault, so it must not read as one.
                    Jotunn.Logger.LogInfo(
                        "[Avalor] terrain: a terrain compiler replaced ours in one of the zones just " +
                        string.Format("written for the clearing at {0:F0} ({1} zone(s) done", transform.position, result.Zones) +
                        (result.Unreachable > 0
                            ? string.Format(", {0} out of reach from here", result.Unreachable)
                            : "") +
                        "). The claim is deliberately withheld; the repair that starts now re-writes " +
                        "the site and claims it" +
                        (watchReach
                            ? ", and the watcher finishes the zones out of reach."
                            : "."));
                }
                else if (!complete)
                {
                    Jotunn.Logger.LogWarning(
                        "[Avalor][FAIL] terrain: the clearing at " + string.Format("{0:F0} was only ", transform.position) +
                        string.Format("partly written ({0} zone(s) done, {1} skipped, ", result.Zones, result.Skipped) +
                        string.Format("{0} unloadable at this simulation distance, ", result.Unreachable) +
                        (verified
                            ? "verified"
                            : verifiedNow
                                ? "verified, then a compiler replaced ours"
                                : "NOT verified") +
                        "). The pass is NOT being claimed, so the whole write runs again - " +
                        "identically, it is an absolute surface - the next time this site streams " +
                        "in" +
                        (watchReach
                            ? ", and the watcher below tries again as soon as the zones this machine " +
                              "cannot load right now come within reach."
                            : "."));
                }
                else if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo(
                        "[Avalor] terrain: sculpted " +
                        string.Format("{0} vertices across {1} zone(s) at ", result.Vertices, result.Zones) +
                        string.Format("{0:F0} (pad r={1}, ring r={2}",
                            transform.position, site.PadRadius, site.RingRadius) +
                        (site.HasAvenue ? string.Format(", avenue {0:F0}-{1:F0}m", site.SStart, site.SEnd) : "") +
                        string.Format("), {0} object(s) re-seated onto it.", reseated));
                }

                // A partial write is painted too, because the paint is gated separately by
                // NeedsPaint and the painted mark is only recorded with the claim.
                if ((complete || partial) && NeedsPaint())
                {
                    yield return AvalorTerrainSculpt.Paint(site);
                }
            }
            else
            {
                // The private-field access could not be proven, so the sculpt is refused outright
                // rather than faked. The pad still gets the vanilla terrain-op grid so a clearing
                // exists on this machine.
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] terrain: falling back to the vanilla terrain-op grid for the " +
                    "clearing at " + transform.position.ToString("F0") +
                    ". The pad will be flat but its rim will not be graded, and the avenue is not " +
                    "shaped at all.");
                // Without a temple the fallback gets a zero position and a zero protect radius.
                Vector3 temple = site.HasTemple ? site.Temple : Vector3.zero;
                float protect = site.HasTemple ? site.TempleProtect : 0f;
                yield return AvalorTerrainOps.Apply(gameObject, transform.position,
                    LevelRadius, SmoothRadius, PaintRadius, temple, protect);
                // The vanilla fallback counts as complete, so it is claimed below like a verified
                // sculpt unless a compiler latched meanwhile.
                complete = true;
            }

            // The claim is withheld if a compiler latched after verification, for example during
            // the paint. Otherwise the Reshape started below would repair a site already marked
            // finished.
            if (complete && !_resculpt)
            {
                AvalorTerrainOps.CommitPass(gameObject, PassVersion);
                MarkPainted();
                // PassComplete is re-read from the ZDO rather than set to true, so it reports
                // whether the claim actually landed.
                PassComplete = !AvalorTerrainOps.NeedsPass(gameObject, PassVersion);
            }

            // Give the terrain a moment to settle before the pass reports done.
            yield return AvalorTerrainOps.WaitForSettledHeight(
                transform.position, transform.position.y, tolerance: 0.3f, timeout: 5f);
            Done = true;

            // A compiler arrived while the pass was running: the pass is unclaimed, so the write
            // runs again in this same visit.
            if (_resculpt && !_reshaping && isActiveAndEnabled)
            {
                StartCoroutine(Reshape());
            }

            // The pass could not complete whole from here (some footprint zones cannot load on
            // this machine right now). Watch for those zones to become loadable and then finish
            // the write and claim the pass.
            if (watchReach && !_watchingForReach && isActiveAndEnabled)
            {
                StartCoroutine(WatchForReach(site, zones));
            }
        }

        /// <summary>
        /// Finishes a site that could not be completed whole (some footprint zones were out of
        /// reach) once those zones become loadable, then claims its pass version. Each poll
        /// re-checks the zones; when all are reachable it runs the sculpt, the re-seat, the paint
        /// and the claim. Ends when the site is claimed, this component goes away, or the write
        /// fails repeatedly with the whole footprint in reach.
        /// </summary>
        private IEnumerator WatchForReach(
            AvalorTerrainSculpt.Site site, List<Vector2s> zones)
        {
            _watchingForReach = true;
            Jotunn.Logger.LogInfo(
                "[Avalor] terrain: the clearing at " + string.Format("{0:F0} is waiting for ", transform.position) +
                string.Format("{0} zone(s) of its footprint to come within reach of this ", UnreachableCount(zones)) +
                "machine's simulation distance - walking toward the gate is normally enough. The " +
                "site is written the moment they are, and the pass is claimed then.");
            // blocked counts attempts made with the whole footprint loadable. Attempts that failed
            // only because zones went out of reach, or because a re-sculpt took over, are
            // subtracted again. The watcher therefore stands down after SculptAttempts (3) genuine
            // failures, which need not be consecutive.
            int blocked = 0;
            // The loop also ends when another writer, such as Reshape, claims the pass.
            while (isActiveAndEnabled && AvalorTerrainOps.NeedsPass(gameObject, PassVersion))
            {
                yield return new WaitForSeconds(ReachPollSeconds);
                // Polls are skipped while a re-sculpt is pending or running, so the watcher and
                // Reshape never write the site at the same time.
                if (!_resculpt && !_reshaping && AvalorTerrainAccess.Ready())
                {
                    // Both checks are required: no zone may be reported unloadable, and every zone
                    // must be loaded.
                    bool nowReady = UnreachableCount(zones) <= 0 && AvalorTerrainOps.ZonesReady(zones);
                    if (nowReady)
                    {
                        _resculpt = false;
                        blocked++;

                        // The objects the write will re-seat, captured before it on the ground it
                        // has not yet changed.
                        List<AvalorTerrainReseat.Record> watchLifted =
                            AvalorTerrainReseat.Collect(site, zones);
                        AvalorTerrainSculpt.Result result =
                            AvalorTerrainSculpt.Sculpt(site, this, _shape);
                        if (!result.Failed && result.Shape != null && result.Shape.HasProfile)
                        {
                            _shape = result.Shape;
                        }
                        int watchReseated = 0;
                        bool watchWhole = false;
                        if (!result.Failed)
                        {
                            int watchMovedModifiers;
                            watchReseated = AvalorTerrainReseat.Reseat(
                                watchLifted, out watchMovedModifiers);
                            if (watchMovedModifiers > 0)
                            {
                                RefineNow(site);
                            }
                            watchWhole = result.Skipped == 0 && result.Unreachable == 0;
                            yield return null;
                            yield return null;
                        }
                        // Success needs an unfailed, whole and verified write with no re-sculpt
                        // latched or running during it.
                        if (!(!result.Failed && watchWhole &&
                              AvalorTerrainSculpt.Verify(result.Writes)) ||
                            _resculpt || _reshaping)
                        {
                            // Zones out of reach again, or a re-sculpt took over: not counted as a
                            // failed write. Otherwise the write failed with the whole footprint in
                            // reach, and the watcher gives up after a bounded number of tries.
                            if (result.Unreachable > 0 || _resculpt || _reshaping)
                            {
                                blocked = blocked - 1;
                            }
                            else
                            {
                                // Only the first genuine failure is logged; later ones stay silent
                                // until the stand-down message.
                                if (blocked == 1)
                                {
                                    Jotunn.Logger.LogWarning(
                                        "[Avalor][FAIL] terrain: the clearing at " +
                                        string.Format("{0:F0} came ", transform.position) +
                                        "within reach but could still not be finished (" +
                                        string.Format("{0} zone(s) done, {1} skipped, ",
                                            result.Zones, result.Skipped) +
                                        (result.Failed
                                            ? "nothing written at all"
                                            : !watchWhole
                                                ? "written with skips"
                                                : "written but NOT verified - a compiler " +
                                                  "replaced ours") +
                                        "). The lines above name the zone. Retrying, then leaving it to " +
                                        "the next stream-in.");
                                }
                                if (blocked >= SculptAttempts)
                                {
                                    Jotunn.Logger.LogWarning(
                                        "[Avalor][FAIL] terrain: the clearing at " +
                                        string.Format("{0:F0} failed ", transform.position) +
                                        string.Format("{0} write(s) in a row with its whole footprint in reach, so the ", blocked) +
                                        "watcher is standing down rather than re-writing the site every " +
                                        string.Format("{0:F0}s. The pass is NOT claimed: the next time this ", ReachPollSeconds) +
                                        "site streams in, the whole (idempotent) write runs again from the start.");
                                    _watchingForReach = false;
                                    yield break;
                                }
                            }
                        }
                        else
                        {
                            if (NeedsPaint())
                            {
                                yield return AvalorTerrainSculpt.Paint(site);
                            }
                            // A compiler arrived during the paint, so the claim is left to Reshape
                            // and the attempt is not counted.
                            if (_resculpt || _reshaping)
                            {
                                blocked = blocked - 1;
                            }
                            else
                            {
                                // Fully reached this visit: the site is done. Claim its pass version.
                                AvalorTerrainOps.CommitPass(gameObject, PassVersion);
                                MarkPainted();
                                PassComplete = !AvalorTerrainOps.NeedsPass(gameObject, PassVersion);
                                Jotunn.Logger.LogInfo(
                                    "[Avalor] terrain: the clearing at " +
                                    string.Format("{0:F0} is finished - the ", transform.position) +
                                    string.Format("rest of its footprint came within reach and {0} vertex/vertices ", result.Vertices) +
                                    string.Format("were newly written across {0} zone(s) (the rest already held the ", result.Zones) +
                                    string.Format("surface), {0} object(s) re-seated. The pass is claimed.", watchReseated));
                                break;
                            }
                        }
                    }
                }
            }
            // Cleared on every exit path except the stand-down, which clears it itself, so a later
            // pass can start a new watcher.
            _watchingForReach = false;
        }

        /// <summary>Count of footprint zones this machine cannot load right now (see
        /// <see cref="AvalorTerrainOps.ZoneCannotLoadHere"/>).</summary>
        private static int UnreachableCount(List<Vector2s> zones)
        {
            int n = 0;
            // A null zone list counts as nothing unreachable.
            if (zones == null) { return n; }
            for (int i = 0; i < zones.Count; i++)
            {
                if (AvalorTerrainOps.ZoneCannotLoadHere(zones[i])) { n++; }
            }
            return n;
        }

        /// <summary>
        /// True while this site's surface paint has not been recorded for the current pass version.
        /// Version and paint are separate gates, so a paint-only deficit re-applies the paint alone.
        /// </summary>
        private bool NeedsPaint()
        {
            ZDO zdo = OwnZdo();
            // An unreadable ZDO reads as unpainted, so the paint is applied again.
            return zdo == null || zdo.GetInt(PaintedKey, 0) < PassVersion;
        }

        private void MarkPainted()
        {
            ZDO zdo = OwnZdo();
            // Without a ZDO nothing is recorded, and NeedsPaint keeps returning true.
            if (zdo == null) { return; }
            // Ownership is taken before the key is set.
            if (!zdo.IsOwner()) { zdo.SetOwner(ZDOMan.GetSessionID()); }
            zdo.Set(PaintedKey, PassVersion);
        }

        private ZDO OwnZdo()
        {
            ZNetView netView = GetComponent<ZNetView>();
            return netView != null && netView.IsValid() ? netView.GetZDO() : null;
        }

        /// <summary>Re-measure the clearing against the surface as it now stands and re-seat it —
        /// coroutine shell around <see cref="RefineNow"/>.</summary>
        public IEnumerator Refine()
        {
            // All of the work runs synchronously on the first MoveNext; the coroutine never yields
            // a frame.
            RefineNow(BuildSite());
            yield break;
        }

        /// <summary>Blocking body of Refine: re-sculpts the site against the terrain as it now
        /// stands, replaying the committed shape.</summary>
        private void RefineNow(AvalorTerrainSculpt.Site site)
        {
            if (!AvalorTerrainAccess.Ready())
            {
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] terrain: the clearing at " + transform.position.ToString("F0") +
                    " cannot be re-measured because TerrainComp's own arrays are unreadable on " +
                    "this build (see the earlier line naming the members). The paving tiles' terrain " +
                    "modifiers move the ground by up to a metre after they are laid, so the torches " +
                    "seated next are seated against the OLD surface and may stand a metre off the road.");
                return;
            }

            // The committed _shape is replayed, so the refine adjusts against the current ground
            // without replacing the plan.
            AvalorTerrainSculpt.Result result = AvalorTerrainSculpt.Refine(site, this, _shape);
            if (!result.Failed && MistsofAvalorPlugin.DebugLogging != null &&
                MistsofAvalorPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo(
                    "[Avalor] terrain: re-measured the clearing at " + transform.position.ToString("F0") +
                    " against " + string.Format("the ground as it now stands - {0} vertex/vertices moved across ", result.Vertices) +
                    string.Format("{0} zone(s).", result.Zones));
            }
        }

        /// <summary>
        /// A terrain compiler for one of this site's zones arrived after our write and replaced it,
        /// so the site is re-sculpted.
        /// </summary>
        internal void OnCompilerReplaced(Vector2s zone)
        {
            Jotunn.Logger.LogInfo(
                "[Avalor] terrain: a terrain compiler for zone " + zone.x + "," + zone.y +
                " arrived after the " + string.Format("clearing at {0:F0} was written and replaced ours - re-writing ", transform.position) + "the site.");
            // Latched unconditionally. While Start is still running it reads the flag after
            // verification and before claiming. A running Reshape sees it in its loop condition.
            _resculpt = true;
            // A site whose pass already finished with no re-sculpt in flight is handled now;
            // otherwise the running pass picks the flag up.
            if (Done && !_reshaping && isActiveAndEnabled)
            {
                StartCoroutine(Reshape());
            }
        }

        /// <summary>
        /// Bounded re-sculpt retry after a late terrain compiler: each round re-sculpts the site,
        /// re-seats the objects, paints where needed and verifies the written surface. It stops once
        /// a round settles without another compiler arriving, or after SculptAttempts rounds.
        /// </summary>
        private IEnumerator Reshape()
        {
            _reshaping = true;
            int attempt = 0;
            bool settled = false;
            // A round is repeated while a new compiler has latched or the last round did not
            // settle, bounded by SculptAttempts rounds in total.
            while ((_resculpt || !settled) && attempt < SculptAttempts)
            {
                attempt++;
                // Defer the re-sculpt to the next frame.
                yield return null;
                // Captured before clearing, so a round started by a request still paints.
                bool wasResculpt = _resculpt;
                _resculpt = false;
                // The site is rebuilt every round, so avenue keys and the temple icon are re-read.
                AvalorTerrainSculpt.Site site = BuildSite();
                List<Vector2s> zones = new List<Vector2s>();
                AvalorTerrainSculpt.CollectZones(site, zones);
                List<AvalorTerrainReseat.Record> lifted =
                    AvalorTerrainReseat.Collect(site, zones);

                // Writer first, then a single re-seat of the lifted set against the new grade.
                AvalorTerrainSculpt.Result result = AvalorTerrainSculpt.Sculpt(site, this, _shape);
                if (!result.Failed && result.Shape != null && result.Shape.HasProfile)
                {
                    _shape = result.Shape;
                }
                if (!result.Failed)
                {
                    int movedModifiers;
                    AvalorTerrainReseat.Reseat(lifted, out movedModifiers);
                    if (movedModifiers > 0)
                    {
                        RefineNow(site);
                    }
                }

                // Paint on the first round, after a re-sculpt request, or while the pass is
                // still unclaimed.
                if (attempt == 1 || wasResculpt || AvalorTerrainOps.NeedsPass(gameObject, PassVersion))
                {
                    yield return AvalorTerrainSculpt.Paint(site);
                }

                // Let the terrain refresh, then verify the written surface.
                yield return null;
                yield return null;
                bool verified = AvalorTerrainSculpt.Verify(result.Writes);
                settled = verified && !result.Failed && result.Skipped == 0 && result.Unreachable == 0 && !_resculpt;
                if (settled)
                {
                    // A site that is already claimed is not re-committed, and its painted mark is
                    // left as it stands.
                    if (AvalorTerrainOps.NeedsPass(gameObject, PassVersion))
                    {
                        AvalorTerrainOps.CommitPass(gameObject, PassVersion);
                        MarkPainted();
                    }
                    PassComplete = !AvalorTerrainOps.NeedsPass(gameObject, PassVersion);
                    Jotunn.Logger.LogInfo(
                        "[Avalor] terrain: the clearing at " +
                        string.Format("{0:F0} was re-written ", transform.position) +
                        "after a late terrain compiler " +
                        string.Format("({0} vertices across {1} ", result.Vertices, result.Zones) +
                        "zone(s)).");
                    break;
                }

                // A re-sculpt that found the site still out of reach is left to the watcher and is
                // not a fault.
                if (verified && !result.Failed && result.Skipped == 0 &&
                    result.Unreachable > 0 && _watchingForReach &&
                    AvalorTerrainOps.NeedsPass(gameObject, PassVersion))
                {
                    Jotunn.Logger.LogInfo(
                        "[Avalor] terrain: the clearing at " +
                        string.Format("{0:F0} was re-written ", transform.position) +
                        "after a late terrain compiler as far as this machine can reach (" +
                        string.Format("{0} ", result.Zones) +
                        string.Format("zone(s) done, {0} it cannot load from where it stands right ", result.Unreachable) +
                        "now). The pass is deliberately left unclaimed, and the watcher finishes the " +
                        "rest the moment those zones come within reach.");
                }
                else
                {
                    Jotunn.Logger.LogWarning(
                        "[Avalor][FAIL] terrain: re-writing the clearing at " +
                        string.Format("{0:F0} ", transform.position) +
                        "after a late terrain compiler did not settle (attempt " +
                        string.Format("{0} of {1}: ", attempt, SculptAttempts) +
                        string.Format("{0} zone(s) done, {1} ", result.Zones, result.Skipped) +
                        string.Format("skipped, {0} unloadable at this simulation distance, ", result.Unreachable) +
                        (verified ? "verified" : "NOT verified") + "). " +
                        "Part of the clearing may be standing on its natural hillside. A site whose " +
                        "pass was never claimed writes itself again on the next stream-in, and its " +
                        "residency watcher finishes any zone that was merely out of reach; a site " +
                        "whose pass was already claimed has neither of those left, and needs " +
                        "avalor_remove_all and a re-site, or a pass-version bump.");
                }
                // No wait follows the final round.
                if (attempt < SculptAttempts)
                {
                    yield return new WaitForSeconds(1f);
                }
            }
            // _reshaping is cleared last, reopening OnCompilerReplaced and the watcher's guard.
            _resculpt = false;
            _reshaping = false;
        }

        /// <summary>Builds the sculpt site for this instance: the clearing centred on the decor,
        /// the Start Temple's protected ground, and the avenue recorded on the decor's ZDO.</summary>
        private AvalorTerrainSculpt.Site BuildSite()
        {
            Vector3 temple = Vector3.zero;
            bool hasTemple = ZoneSystem.instance != null &&
                             ZoneSystem.instance.GetLocationIcon("StartTemple", out temple);
            if (!hasTemple && !_templeMissingReported)
            {
                // Once per instance lifetime.
                _templeMissingReported = true;
                Jotunn.Logger.LogWarning(
                    "[Avalor][FAIL] terrain: the Start Temple's location icon could not be read on " +
                    "this machine, so the clearing at " + transform.position.ToString("F0") +
                    " has NO protected ring around the sacrificial stones unless its own avenue " +
                    "keys carry one. Ground inside the temple may be cut or filled with the rest of " +
                    "the site, which is what leaves a stone floating.");
            }
            AvalorTerrainSculpt.Site site = new AvalorTerrainSculpt.Site
            {
                Centre = transform.position,
                PadRadius = LevelRadius,
                RingRadius = SmoothRadius,
                HasTemple = hasTemple,
                Temple = temple,
                TempleProtect = TempleProtectRadius,
                TempleFade = TempleFadeWidth,
            };
            ZNetView netView = GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            // The avenue is read only when the presence key is exactly 1.
            if (zdo != null && zdo.GetInt(AvenueKey, 0) == 1)
            {
                // Direction and lengths come back as the exact values the writer set.
                Vector3 dir = zdo.GetVec3(AvenueDirKey, Vector3.zero);
                dir.y = 0f;
                float s0 = zdo.GetFloat(AvenueStartKey, 0f);
                float s1 = zdo.GetFloat(AvenueEndKey, 0f);
                // The same degenerate-axis test as WriteAvenue, applied again to the values read
                // back.
                if (dir.sqrMagnitude < 0.0001f || s1 <= s0)
                {
                    Jotunn.Logger.LogWarning(
                        "[Avalor][FAIL] terrain: this site is flagged as having an avenue but its " +
                        string.Format("geometry is unusable (dir {0:F2}, {1:F0}m -> {2:F0}m). Shaping the ", dir, s0, s1) +
                        "clearing only - the path keeps its natural ground.");
                }
                else
                {
                    site.HasAvenue = true;
                    site.Dir = dir.normalized;
                    site.SStart = s0;
                    site.SEnd = s1;
                    // Use the temple recorded with the avenue, falling back to the icon's position.
                    site.Temple = zdo.GetVec3(AvenueTempleKey, site.Temple);
                    // Safe to force true, because WriteAvenue records the temple together with the
                    // avenue keys.
                    site.HasTemple = true;
                }
            }

            // A gate closer to the temple than the pad, fence and fade need is reported: the
            // temple's protected ground then cuts into the clearing.
            if (site.HasTemple)
            {
                float tdx = site.Centre.x - site.Temple.x;
                float tdz = site.Centre.z - site.Temple.z;
                float templeDistance = Mathf.Sqrt(tdx * tdx + tdz * tdz);
                // Worked number: MinTempleDistance 55 = pad 28 + temple fence 16 + fade 11. A gate
                // nearer than that lets the fade reach into the level pad.
                if (templeDistance < MinTempleDistance)
                {
                    Jotunn.Logger.LogWarning(
                        string.Format("[Avalor][FAIL] terrain: this gate stands {0:F0}m from the Start Temple, ",
                            templeDistance) +
                        string.Format("inside the {0:F0}m the flat pad needs (pad {1:F0}m ",
                            MinTempleDistance, LevelRadius) +
                        string.Format("+ temple fence {0:F0}m + fade {1:F0}m). The ",
                            TempleProtectRadius, TempleFadeWidth) +
                        "temple's protected ground cuts into the clearing, so the pad is NOT flat on that " +
                        "side and anything that assumes it is - relocated graves especially - will sit off " +
                        "the ground there.");
                }
            }
            return site;
        }
    }
}
