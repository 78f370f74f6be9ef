/*
 * Finds a spot for an overworld portal gate near this object's position and builds a dressed
 * clearing around it. It runs either on its own once the network is up, or at a hand-picked spot
 * through BuildAt. One coroutine, SpawnRoutine, drives everything: it waits for ZNet and
 * ZNetScene, works out with AvalorNet whether this peer may build, then picks a spot with
 * FindPortalPlacement. It then levels the ground through the decor prefab's AvalorTerrainFlattener
 * and places the gate, avenue, torches, trees, ruins, graves, bones and mist. Candidates are aimed
 * at the widest gap in the nearby stone ring and scored by ScoreSpot on height above water,
 * flatness, deviation from a matched height kept in _targetHeights, and permanent pieces along the
 * avenue line. Pieces seated through SpawnDecor are tagged with DecorKey so the later name-based
 * vegetation sweeps leave them alone.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// When not manual, transform.position is the centre that the search, the avenue and the stone
    /// fence are measured from, and transform.forward sets the fallback directions.
    /// </summary>
    public class AvalorPortalSpawner : MonoBehaviour
    {
        /// <summary>
        /// Set only by BuildAt. It skips the config check, the role handshake and the placement
        /// search, and makes the routine remove its own host object when done.
        /// </summary>
        private bool _manual;
        private Vector3 _manualPos;
        /// <summary>
        /// Facing used instead of the centre-to-gate direction when _avenue is false; BuildAt
        /// normalises it or falls back to world forward.
        /// </summary>
        private Vector3 _manualFront = Vector3.forward;
        /// <summary>
        /// When false, no avenue grading, paving, torches or corridor scrubbing happen, and the
        /// site axis follows _manualFront. Only BuildAt sets it.
        /// </summary>
        private bool _avenue = true;

        /// <summary>
        /// ZDO int key set to 1 on each piece SpawnDecor seats. Both clearing sweeps skip objects
        /// carrying it, so the site does not delete its own dressing.
        /// </summary>
        internal const string DecorKey = "AvalorDecor";
        internal const string DecorPrefab = "Avalor_PortalDecor";
        internal const string PathLevelerPrefab = "Avalor_PathLeveler";
        internal const string PortalPrefab = "Avalor_OverworldPortal";
        internal const string RuinWallPrefab = "Avalor_RuinWall";
        internal const string PavedRoadPrefab = "paved_road";
        internal const string CryptTorchPrefab = "Avalor_CryptTorch";

        /// <summary>
        /// Default radius around the centre inside which nothing is cleared; with an avenue it
        /// grows to ringRadius + 1.5.
        /// </summary>
        private const float StoneRingProtectRadius = 12f;
        private const float TerrainWaitTimeout = 60f;
        private const float TorchSink = 0.06f; // sink a fraction into the ground
        private const float TorchSpacing = 10f;
        private const float TorchStartFraction = 0.35f;
        private const float WaterLevel = 30f;
        private const float DryMargin = 1.2f;
        private const float FlatSampleR = 6f;
        private const float FlatThreshold = 2.5f;
        /// <summary>
        /// Radius of the third level-check ring in ScoreSpot, and also how far short of the gate
        /// the graded avenue stops.
        /// </summary>
        private const float LevelClampSampleR = 28f;
        private const float LevelClampMargin = 6f;
        private const int LevelClampSamples = 16;
        private const float RingClampSampleR = 40f;
        private const float RingClampWeight = 0.5f;
        private const float StoneMarginD = 12f;
        /// <summary>
        /// All four listed search distances in FindPortalPlacement (72, 78, 84, 90) already fall
        /// between these bounds, so the clamps leave them unchanged.
        /// </summary>
        private const float PortalMinDist = 68f;
        private const float PortalMaxDist = 96f;
        public const float AvenueMaxDist = 200f;
        /// <summary>
        /// FindPortalPlacement yields one frame after every this many scored candidates, spreading
        /// the ground and physics sampling over frames.
        /// </summary>
        private const int CandidatesPerFrame = 10;
        private const float MatchedInnerR = 6f;
        /// <summary>
        /// Added per distinct permanent piece on the avenue line; two such pieces add 400 to a
        /// candidate's score.
        /// </summary>
        private const float CorridorBlockPenalty = 200f;
        private const float CorridorSampleStep = 8f;
        private const float PathCorridorHalfWidth = 5.5f;

        // Memoizes the matched ground height per portal site for one placement pass.
        private readonly Dictionary<Vector3, float> _targetHeights = new Dictionary<Vector3, float>();

        /// <summary>
        /// Creates a throwaway host at origin, which becomes the avenue's start point, and attaches
        /// a spawner set up for a hand-placed gate. The object stays inactive while the fields are
        /// written, so the component cannot wake and start its routine before _manual and the
        /// positions are set.
        /// </summary>
        public static void BuildAt(Vector3 portalPos, Vector3 origin, Vector3 front, bool avenue)
        {
            GameObject go = new GameObject("AvalorManualSite");
            go.SetActive(false);
            go.transform.position = origin;
            AvalorPortalSpawner s = go.AddComponent<AvalorPortalSpawner>();
            s._manual = true;
            s._manualPos = portalPos;
            s._manualFront = front.sqrMagnitude > 0.001f ? front.normalized : Vector3.forward;
            s._avenue = avenue;
            go.SetActive(true);
        }

        /// <summary>
        /// The whole site is built by the one coroutine started here.
        /// </summary>
        private void Start() { StartCoroutine(SpawnRoutine()); }

        /// <summary>
        /// Runs once per spawner, in a fixed order: network ready, optional settle delay, net
        /// registration, existing-portal lookup, siting rights, placement, terrain pass, decor,
        /// then re-sweeps and refine passes that need the levelled ground.
        /// </summary>
        private IEnumerator SpawnRoutine()
        {
            // Polls once a second until both network singletons exist; the prefab lookups and ZDO
            // work below need them.
            while (ZNet.instance == null || ZNetScene.instance == null)
            {
                yield return new WaitForSeconds(1f);
            }

            if (!_manual)
            {
                // Automatic runs wait two more seconds; manual runs go straight on.
                yield return new WaitForSeconds(2f);
            }

            AvalorNet.EnsureRegistered();

            Vector3 existingPortalPos;
            ZDO existingPortalZdo;
            // Looked up before the config check because the removal branch, the client branch and
            // the build condition all depend on it.
            bool portalExists = AvalorNet.TryFindOverworldPortalNearTemple(out existingPortalPos, out existingPortalZdo);

            // With the auto-spawn setting off, an automatic run never builds. The server removes
            // any portal found, a non-server calls RequestPortalSite instead, and the routine
            // ends. Manual runs ignore the setting.
            if (!_manual && !MistsofAvalorPlugin.SpawnPortalAtStart.Value)
            {
                if (portalExists)
                {
                    if (AvalorNet.IsServerRole)
                    {
                        if (existingPortalZdo != null)
                        {
                            if (MistsofAvalorPlugin.DebugLogging.Value)
                            {
                                Jotunn.Logger.LogInfo("Avalor Labyrinth: Config set to false. Destroying existing Overworld Portal at spawn.");
                            }

                            // Takes ownership of the ZDO first so this peer can destroy it.
                            if (!existingPortalZdo.IsOwner())
                            {
                                existingPortalZdo.SetOwner(ZDOMan.GetSessionID());
                            }

                            ZDOMan.instance.DestroyZDO(existingPortalZdo);
                        }
                    }
                    else
                    {
                        AvalorNet.RequestPortalSite();
                    }
                }
                yield break;
            }

            GameObject portalPrefab = ZNetScene.instance.GetPrefab(PortalPrefab);
            // Without the gate prefab nothing can be sited. A manual run also reports this to the
            // console and removes its host.
            if (portalPrefab == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] " + PortalPrefab + " is not registered in ZNetScene, so no gate can be placed. Look for a CreateOverworldPortal error earlier in this log.");
                if (_manual)
                {
                    AvalorNet.Print("[Avalor][FAIL] the portal prefab is missing - see the log.");
                    Destroy(gameObject);
                }
                yield break;
            }

            Vector3 spawnPos = Vector3.zero;
            if (!_manual)
            {
                // Only a player host or a granted client builds automatically. A client gives up
                // if a portal exists; otherwise it asks for the grant and polls every 0.5 s for up
                // to 10 s (20 checks) before reading PortalSiteGranted. Any other role exits here.
                switch (AvalorNet.Role)
                {
                    case AvalorNet.NetRole.PlayerHost:
                        AvalorNet.ServerMarkPortalSiting();
                        break;
                    case AvalorNet.NetRole.Client:
                        {
                            if (portalExists)
                            {
                                yield break;
                            }

                            AvalorNet.RequestPortalSite();

                            float waitT = 0f;
                            while (waitT < 10f && !AvalorNet.PortalGrantAnswered)
                            {
                                yield return new WaitForSeconds(0.5f);
                                waitT += 0.5f;
                            }

                            if (!AvalorNet.PortalSiteGranted)
                            {
                                if (MistsofAvalorPlugin.DebugLogging.Value)
                                {
                                    Jotunn.Logger.LogInfo("[Avalor] portal siting not granted to this client (exists, claimed elsewhere, or no answer).");
                                }

                                yield break;
                            }

                            Jotunn.Logger.LogInfo("[Avalor] portal siting GRANTED to this client - building the temple site locally.");
                            break;
                        }
                    default:
                        yield break;
                }
            }

            // A host that already found a portal skips the build; manual runs always build.
            if (_manual || !portalExists)
            {
                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo(string.Format("Avalor Labyrinth: siting the Overworld Portal {0:F0}-{1:F0}m from StartTemple.",
                        PortalMinDist, PortalMaxDist));
                }

                Vector3 pathDir;
                // Set only on the fallback path, so the matched height below is held to the same
                // 30.5 minimum.
                bool raisedPad = false;
                if (_manual)
                {
                    // The admin placed it by hand and the avenue spans from the Start Temple, not from this gate.
                    spawnPos = _manualPos;
                    // With an avenue the gate faces along the centre-to-gate line; without one it
                    // uses the given front.
                    pathDir = _avenue ? FlatDir(transform.position, spawnPos) : _manualFront;
                }
                else
                {
                    PlacementResult found = new PlacementResult();
                    // Yielding the nested coroutine makes the search, which pauses every 10
                    // candidates, finish before found is read.
                    yield return FindPortalPlacement(transform.position, found);
                    if (found.Found)
                    {
                        spawnPos = found.Pos;
                        pathDir = found.Dir;
                    }
                    else
                    {
                        // Nothing suitable found - fall back to a raised pad behind the temple.
                        spawnPos = transform.position - transform.forward * 78f;
                        // Seats the fallback point on the current ground before the 30.5 floor is
                        // applied.
                        GroundAt(spawnPos, out spawnPos);
                        pathDir = FlatDir(transform.position, spawnPos);
                        // 30.5 is WaterLevel plus 0.5 m; the matched height below is held to it too.
                        if (spawnPos.y < 30.5f) { spawnPos.y = 30.5f; }
                        raisedPad = true;
                        Jotunn.Logger.LogWarning("[Avalor][FAIL] Portal placement search failed; used raised fallback pad.");
                    }
                }

                float natural = spawnPos.y;
                // The natural height is kept only for the log line below; the gate is seated at
                // the matched height (no lower than 30.5 on the fallback pad). found.Pos is the exact vector that was scored, so this
                // lookup hits the memo filled during the search instead of sampling again.
                spawnPos.y = TargetHeight(spawnPos);
                if (raisedPad && spawnPos.y < 30.5f) { spawnPos.y = 30.5f; }
                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo(string.Format("[Avalor] Portal placed at {0:F0} (natural {1:F1} -> matched ", spawnPos, natural) +
                        string.Format("{0:F1}, water {1}).", spawnPos.y, WaterLevel));
                }

                // dirToPortal and sidePerp form the site axis used by the avenue, the corridor
                // test and SitePoint. sidePerp is the horizontal perpendicular from the cross
                // product with up; for dirToPortal = (0,0,1) it is (-1,0,0).
                Vector3 dirToPortal = _avenue ? FlatDir(transform.position, spawnPos) : _manualFront;
                Vector3 sidePerp = Vector3.Cross(dirToPortal, Vector3.up).normalized;

                Vector3 dirToStart = transform.position - spawnPos;
                dirToStart.y = 0f;
                // Horizontal distance from the centre to the gate; every avenue loop bound is
                // derived from it.
                float portalDist = dirToStart.magnitude;
                float startD = 8f;    // first stepping stone
                float stoneFence = StoneRingProtectRadius;
                if (_avenue)
                {
                    float gapCenter;
                    float gapHalf;
                    float ringRadius;
                    // Only ringRadius is used here; the gap outputs matter to the placement
                    // search.
                    ComputeStoneGap(transform.position, out gapCenter, out gapHalf, out ringRadius);
                    // The avenue starts just outside the stone ring, and the clearance fence follows the ring.
                    startD = Mathf.Max(startD, ringRadius + 3f);
                    stoneFence = Mathf.Max(stoneFence, ringRadius + 1.5f);
                }
                // A gate 78 m out gives avenueEndD = 78 - 28 = 50.
                float avenueEndD = portalDist - LevelClampSampleR;

                GameObject groundDecor = ZNetScene.instance.GetPrefab(DecorPrefab);
                GameObject groundDecorInst = null;
                AvalorTerrainFlattener flattener = null;
                if (groundDecor == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] portal site: the prefab '" + DecorPrefab + "' is not in this build's ZNetScene, so the clearing gets no terrain pass at all - the gate, the graveyard and the road are about to be seated on natural ground. Look for a CreateClonedPrefab error earlier in this log.");
                }
                if (groundDecor != null)
                {
                    // Instantiated directly rather than through SpawnDecor. Its flattener is what
                    // shapes the clearing around spawnPos.
                    groundDecorInst = Instantiate(groundDecor, spawnPos, Quaternion.identity);
                    flattener = groundDecorInst != null ? groundDecorInst.GetComponent<AvalorTerrainFlattener>() : null;
                    if (flattener == null)
                    {
                        Jotunn.Logger.LogWarning("[Avalor][FAIL] portal site: '" + DecorPrefab + "' carries no AvalorTerrainFlattener, so nothing will shape this clearing and the wait below degrades to a fixed sleep. The site will be dressed on whatever ground the world generator drew.");
                    }
                    // WriteAvenue is given the strip from startD to avenueEndD along dirToPortal,
                    // starting at the centre.
                    if (_avenue)
                    {
                        AvalorTerrainFlattener.WriteAvenue(groundDecorInst, transform.position, dirToPortal, startD, avenueEndD);
                    }
                }

                // Wait until the terrain pass has finished, with a timeout for one that never resolves.
                yield return WaitForFlattener(flattener, TerrainWaitTimeout);

                // The gate faces opposite pathDir, so on automatic runs it looks back toward the
                // centre.
                Quaternion wRot = Quaternion.LookRotation(-pathDir);
                GameObject activePortal = Instantiate(portalPrefab, spawnPos, wRot);

                if (_manual)
                {
                    // Only hand-placed gates are passed to DesignateGate.
                    AvalorNet.DesignateGate(activePortal);
                }

                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo("Avalor Labyrinth: Spawning spooky geometric decor around Overworld Portal.");
                }

                // Clears a 24 m radius around the gate, but leaves everything within stoneFence of
                // the centre.
                ClearAreaVegetation(spawnPos, 24f, transform.position, stoneFence);
                int spooky = 0;

                if (_avenue)
                {
                    GameObject pathPrefab = ZNetScene.instance.GetPrefab(PavedRoadPrefab);
                    if (pathPrefab == null)
                    {
                        Jotunn.Logger.LogWarning("[Avalor][FAIL] portal site: the prefab '" + PavedRoadPrefab + "' is not in this build's ZNetScene, so the processional avenue gets no paving. The ground under it is still graded and the torches still line it.");
                    }
                    GameObject ghostTorch = ZNetScene.instance.GetPrefab(CryptTorchPrefab);
                    if (ghostTorch == null)
                    {
                        Jotunn.Logger.LogWarning("[Avalor][FAIL] portal site: the prefab '" + CryptTorchPrefab +
                            "' is not in this build's ZNetScene - look for a CreateCryptTorch error earlier" +
                            " in this log. Falling back to the vanilla piece_groundtorch_blue, which is a Piece with" +
                            " WearNTear: every torch on the avenue is then one hammer click from deletion and burns fuel.");
                        ghostTorch = ZNetScene.instance.GetPrefab("piece_groundtorch_blue");
                        if (ghostTorch == null)
                        {
                            Jotunn.Logger.LogWarning("[Avalor][FAIL] portal site: the vanilla fallback torch 'piece_groundtorch_blue' is not in this build's ZNetScene either, so the processional" +
                                " avenue is left UNLIT. The road, its grade and everything else about the site are unaffected.");
                        }
                    }
                    // Example: with startD 11 and avenueEndD 50, torchStartD = max(21, 11 + 39 *
                    // 0.35 = 24.65) = 24.65. For a 78 m gate, pairs then go at 24.65, 34.65 …
                    // 74.65, which is six pairs and 12 torches.
                    float torchStartD = Mathf.Max(startD + TorchSpacing, startD + (avenueEndD - startD) * TorchStartFraction);
                    // Torches face along sidePerp, across the avenue.
                    Quaternion torchFacing = Quaternion.LookRotation(sidePerp);

                    // Walks the avenue every 2 m up to 3 m short of the gate, paving each step on
                    // the sampled ground. The corridor is scrubbed only while more than 10 m from
                    // the gate, leaving the rest to ClearAreaVegetation.
                    for (float md = startD; md < portalDist - 3f; md += 2f)
                    {
                        Vector3 stepPos = transform.position + dirToPortal * md;
                        Vector3 g;
                        GroundAt(stepPos, out g);

                        if (md < portalDist - TorchSpacing)
                        {
                            // Processional path scrub from the StartTemple back to the portal gap.
                            ClearObstacles(g, PathCorridorHalfWidth, transform.position, stoneFence);
                        }

                        if (pathPrefab != null)
                        {
                            SpawnDecor(pathPrefab, g, Quaternion.LookRotation(dirToPortal));
                        }
                    }

                    // Refine runs here only if the terrain pass has completed, after the paving is
                    // in. It is run once more after the sweeps below.
                    if (flattener != null && flattener.PassComplete)
                    {
                        yield return flattener.Refine();
                    }

                    if (ghostTorch != null)
                    {
                        // One torch is placed 2.6 m to each side of the axis per step, so spooky
                        // grows by this pair count.
                        const int torchSide = 2;
                        float sideOffset = 2.6f;
                        for (float td = torchStartD; td < portalDist - 3f; td += TorchSpacing)
                        {
                            Vector3 stepPos = transform.position + dirToPortal * td;
                            // alwaysLit makes SpawnDecor add the AvalorAlwaysLit ZDO flag.
                            SpawnDecor(ghostTorch, TorchSeat(stepPos + sidePerp * sideOffset), torchFacing, true);
                            SpawnDecor(ghostTorch, TorchSeat(stepPos - sidePerp * sideOffset), torchFacing, true);
                            spooky += torchSide;
                        }
                    }
                }

                // Dark Swamp trees around the gate, kept outside the path corridor.
                GameObject deadTree = ZNetScene.instance.GetPrefab("SwampTree1");
                if (deadTree != null)
                {
                    const int labyrinthTrees = 13;
                    for (int i = 0; i < labyrinthTrees; i++)
                    {
                        Vector3 tp = Vector3.zero;
                        bool placed = false;
                        for (int k = 0; k < 8 && !placed; k++)
                        {
                            // Each tree aims at its own 1/13 share of the circle, about 27.7
                            // degrees apart, jittered by up to 14 degrees. Each retry turns a
                            // further 9 degrees, for up to 8 tries.
                            float hingeAngle = (i * (360f / labyrinthTrees) + Random.Range(-14f, 14f) + k * 9f) * Mathf.Deg2Rad;
                            float radius = Random.Range(16f, 22f);
                            Vector3 candidate = spawnPos + new Vector3(Mathf.Cos(hingeAngle) * radius, 0f, Mathf.Sin(hingeAngle) * radius);
                            // Trees stay out of the strip from the gate back toward the centre.
                            if (!InPathCorridor(candidate, spawnPos, dirToPortal, sidePerp))
                            {
                                tp = candidate;
                                placed = true;
                            }
                        }
                        // A tree whose eight candidates all land in the corridor is skipped, so
                        // fewer than 13 can appear.
                        if (!placed) continue;
                        GroundAt(tp, out tp);
                        tp.y -= 2.2f; // sink the root so it doesn't float in the air
                        SpawnDecor(deadTree, tp, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
                        spooky++;
                    }
                }

                GameObject ruinWall = ZNetScene.instance.GetPrefab(RuinWallPrefab);
                if (ruinWall == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] portal site: the prefab '" + RuinWallPrefab + "' is not in this build's ZNetScene, so the clearing gets no sunken ruin walls. AvalorAssetManager.CreateRuinWall did not register it - its own [Avalor][FAIL] line earlier in this log says which half failed. Everything else about the site is unaffected.");
                }
                if (ruinWall != null)
                {
                    // Each entry is (lateral, along) for SitePoint; a negative along lies beyond
                    // the gate, away from the centre.
                    Vector2[] ruinSites =
                    {
                        new Vector2(9f, -5f), new Vector2(-9f, -5f),
                        new Vector2(13f, 3f), new Vector2(-13f, 3f),
                        new Vector2(10f, 13f), new Vector2(-10f, 13f),
                    };
                    for (int i = 0; i < ruinSites.Length; i++)
                    {
                        Vector3 rp = SitePoint(spawnPos, dirToPortal, sidePerp, ruinSites[i].x, ruinSites[i].y);
                        // Sinks cycle through 0.45, 0.63 and 0.81 m, and yaw is 18, 27 or 36
                        // degrees signed by the wall's side. Pitch cycles 6, 2 and -2, and roll
                        // alternates between +5 and -5.
                        rp.y -= 0.45f + (i % 3) * 0.18f;
                        float sideLean = (ruinSites[i].x > 0f ? 1f : -1f) * (18f + (i % 3) * 9f);
                        SpawnDecor(ruinWall, rp, Quaternion.Euler(6f - (i % 3) * 4f, sideLean, (i % 2) == 0 ? 5f : -5f));
                        spooky++;
                    }
                }

                // Small graveyard on both flanks of the site.
                GameObject gravestone = ZNetScene.instance.GetPrefab("MountainGraveStone01");
                if (gravestone != null)
                {
                    const int gravesCount = 7;
                    for (int i = 0; i < gravesCount; i++)
                    {
                        // Stones alternate sides 12 m off the axis; along runs 6, 6, 10, 10, 14,
                        // 14, 18, so the side with even indices gets four graves and the other
                        // side three.
                        bool leftSide = i % 2 == 0;
                        float lateral = leftSide ? 12f : -12f;
                        float along = 6f + (i / 2) * 4f;
                        Vector3 gp = SitePoint(spawnPos, dirToPortal, sidePerp, lateral, along);
                        // Each stone faces back across the axis toward the other flank, pitched 7,
                        // 2 or -3 degrees and rolled 4 degrees by side.
                        Quaternion facing = Quaternion.LookRotation(leftSide ? -sidePerp : sidePerp);
                        SpawnDecor(gravestone, gp, facing * Quaternion.Euler(7f - (i % 3) * 5f, 0f, leftSide ? 4f : -4f));
                        spooky++;
                    }
                }

                // Gatherable bones, scattered close to the gate.
                string[] boneSpots = { "BoneFragments", "BoneFragments", "BoneFragments", "BoneFragments" };
                // Four single bone drops, each 5 to 10 m from the gate in a random direction and
                // seated on the ground; a missing prefab skips only that entry.
                foreach (string bp in boneSpots)
                {
                    GameObject boneItem = ZNetScene.instance.GetPrefab(bp);
                    if (boneItem == null) { continue; }
                    float ang = Random.Range(0f, Mathf.PI * 2f);
                    float dist = Random.Range(5f, 10f);
                    Vector3 ip = spawnPos + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                    GroundAt(ip, out ip);
                    SpawnDecor(boneItem, ip, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
                    spooky++;
                }

                // Eerie mist on the clearing's floor.
                GameObject mistVar = ZNetScene.instance.GetPrefab("Avalor_Mist") ?? ZNetScene.instance.GetPrefab("vfx_swamp_mist");
                // Mist falls back to the vanilla swamp mist when the custom prefab is missing. The
                // five puffs sit 0.5 to 3.5 m from the gate at the gate's height plus 0.1 m, not
                // at sampled ground.
                if (mistVar != null)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        float ang = Random.Range(0f, Mathf.PI * 2f);
                        float dist = Random.Range(0.5f, 3.5f);
                        Vector3 mp = spawnPos + new Vector3(Mathf.Cos(ang) * dist, 0.1f, Mathf.Sin(ang) * dist);
                        SpawnDecor(mistVar, mp, Quaternion.identity);
                        spooky++;
                    }
                }

                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo(string.Format("Avalor Labyrinth: portal area dressed with {0} spooky decor pieces.", spooky));
                }

                // Vegetation streams in after the site is built - clear the clearing again
                // for the first ~12 s.
                for (int pass = 0; pass < 4; pass++)
                {
                    // Four passes 3 s apart. Each pass re-clears the 24 m clearing and, with an
                    // avenue, re-scrubs the corridor every 4 m. That is half the density of the
                    // first walk, with the same 10 m stop short of the gate.
                    yield return new WaitForSeconds(3f);
                    ClearAreaVegetation(spawnPos, 24f, transform.position, stoneFence);
                    if (_avenue)
                    {
                        for (float md = startD; md < portalDist - TorchSpacing; md += 4f)
                        {
                            Vector3 stepPos = transform.position + dirToPortal * md;
                            Vector3 g;
                            GroundAt(stepPos, out g);
                            ClearObstacles(g, PathCorridorHalfWidth, transform.position, stoneFence);
                        }
                    }
                }

                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo("Avalor Labyrinth: portal clearing re-swept for streamed-in vegetation.");
                }

                // Second refine, after the sweeps, again only if the terrain pass completed.
                if (flattener != null && flattener.PassComplete)
                {
                    yield return flattener.Refine();
                }

                // An automatic client reaches here only after a grant, and reports that the site
                // is built.
                if (!_manual && AvalorNet.Role == AvalorNet.NetRole.Client)
                {
                    AvalorNet.NotifyPortalSited();
                }

                if (_manual)
                {
                    Jotunn.Logger.LogInfo(string.Format("[Avalor] avalor_spawn_portal: site finished at {0:F0} ", spawnPos) + "(avenue: " + (_avenue ? "yes" : "no") + ").");
                    AvalorNet.Print(string.Format("Avalor gate placed at {0:F0} - clearing levelled, graveyard dressed", spawnPos) +
                        (_avenue ? " and the processional path laid back to the stones." : " (no path - too far from the Start Temple)."));
                }
            }

            // Only manual hosts are removed; an automatic spawner stays on its object.
            if (_manual)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Instantiates the prefab. When it has a network view with a ZDO, it marks it persistent,
        /// tags it with DecorKey and records its seat height. Returns null only for a null prefab.
        /// </summary>
        private GameObject SpawnDecor(GameObject prefab, Vector3 pos, Quaternion rot, bool alwaysLit = false)
        {
            if (prefab == null) { return null; }
            GameObject go = Instantiate(prefab, pos, rot);
            ZNetView zn = go.GetComponent<ZNetView>();
            if (zn != null)
            {
                zn.m_persistent = true;
                if (zn.GetZDO() != null)
                {
                    zn.GetZDO().Set(DecorKey, 1);
                    // The ground it is seated on, so a later re-write after a terrain compiler
                    // swap moves it from this and not from the swapped-in ground.
                    GroundAt(pos, out Vector3 seat);
                    // The stored seat is freshly sampled ground, not pos.y, so a tree sunk 2.2 m
                    // or a torch sunk 0.06 m still records the surface height.
                    zn.GetZDO().Set(AvalorTerrainReseat.SeatGroundKey, seat.y);
                    if (alwaysLit) { zn.GetZDO().Set("AvalorAlwaysLit", 1); }
                }
            }
            return go;
        }

        /// <summary>
        /// Deletes, through its ZDO, each networked object in the sphere that passes four checks:
        /// not protected, not site decor, outside stoneFence of the stones point, and with a
        /// lower-cased prefab name matched by IsClearableVegetation.
        /// </summary>
        private void ClearAreaVegetation(Vector3 center, float radius, Vector3 stones, float stoneFence)
        {
            Collider[] hits = Physics.OverlapSphere(center, radius);
            foreach (Collider c in hits)
            {
                ZNetView view = c.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO() == null) { continue; }
                // Protection is checked before the name list, so a name containing 'runestone'
                // survives although it also contains 'stone'.
                if (IsProtected(view)) { continue; }
                if (view.GetZDO().GetInt(DecorKey, 0) == 1) { continue; }

                string ln = Utils.GetPrefabName(view.gameObject).ToLower();
                if (Vector3.Distance(view.transform.position, stones) < stoneFence) { continue; }
                if (!IsClearableVegetation(ln)) { continue; }

                Destroy(view.GetZDO());
            }
        }

        /// <summary>
        /// True for objects with a tombstone, container, player or item drop anywhere in their
        /// hierarchy, including inactive children. Also true for ZDOs with a nonzero creator and
        /// for protected names.
        /// </summary>
        private static bool IsProtected(ZNetView view)
        {
            if (view.GetComponentInChildren<TombStone>(true) != null) { return true; }
            if (view.GetComponentInChildren<Container>(true) != null) { return true; }
            if (view.GetComponentInChildren<Player>(true) != null) { return true; }
            if (view.GetComponentInChildren<ItemDrop>(true) != null) { return true; }
            if (view.GetZDO().GetLong(ZDOVars.s_creator, 0) != 0) { return true; } // built by a player
            return IsProtectedName(Utils.GetPrefabName(view.gameObject).ToLower());
        }

        /// <summary>
        /// Substring matches on a lower-cased name. Beehive is protected only as the exact name, so
        /// longer names containing it fall through to IsClearableVegetation, which lists 'beehive'.
        /// </summary>
        internal static bool IsProtectedName(string ln)
        {
            return ln.Contains("tombstone") || ln.Contains("bossstone") || ln.Contains("starttemple") ||
                ln.Contains("runestone") || ln.Contains("portal") || ln == "beehive";
        }

        /// <summary>
        /// Pure substring test with no word boundaries, so any name containing one of these
        /// fragments matches; callers rely on IsProtected running first.
        /// </summary>
        internal static bool IsClearableVegetation(string ln)
        {
            return ln.Contains("tree") || ln.Contains("beech") || ln.Contains("birch") ||
                ln.Contains("oak") || ln.Contains("fir") || ln.Contains("pine") ||
                ln.Contains("rock") || ln.Contains("bush") || ln.Contains("shrub") ||
                ln.Contains("stone") || ln.Contains("log") || ln.Contains("stump") ||
                ln.Contains("copper") || ln.Contains("tin") || ln.Contains("ore") ||
                ln.Contains("pickable") || ln.Contains("mushroom") || ln.Contains("beehive") ||
                ln.Contains("spawner") || ln.Contains("stubbe") || ln.Contains("vines") ||
                ln.Contains("cloudberry") || ln.Contains("raspberry") || ln.Contains("blueberry") ||
                ln.Contains("bramble");
        }

        /// <summary>
        /// Same filter as ClearAreaVegetation, applied to the 5.5 m corridor spheres along the
        /// avenue; the stone-fence check runs before the name is built.
        /// </summary>
        private void ClearObstacles(Vector3 pos, float radius, Vector3 stones, float stoneFence)
        {
            Collider[] hits = Physics.OverlapSphere(pos, radius);
            foreach (Collider c in hits)
            {
                ZNetView view = c.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO() == null) { continue; }
                if (IsProtected(view)) { continue; }
                if (view.GetZDO().GetInt(DecorKey, 0) == 1) { continue; }
                if (Vector3.Distance(view.transform.position, stones) < stoneFence) { continue; }

                string ln = Utils.GetPrefabName(view.gameObject).ToLower();
                if (!IsClearableVegetation(ln)) { continue; }

                Destroy(view.GetZDO());
            }
        }

        /// <summary>
        /// Without a flattener it just waits 1.5 s. Otherwise it polls Done every frame against a
        /// real-time deadline that ignores time scale. On timeout it logs and returns so the site
        /// is still built; after Done it waits one more frame.
        /// </summary>
        private static IEnumerator WaitForFlattener(AvalorTerrainFlattener f, float timeout)
        {
            if (f == null) { yield return new WaitForSeconds(1.5f); yield break; }
            float deadline = Time.realtimeSinceStartup + timeout;
            while (!f.Done)
            {
                if (Time.realtimeSinceStartup >= deadline)
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] the portal clearing's terrain pass did not finish within " + string.Format("{0:F0}s. Seating decor anyway - it may sit high or low against ", timeout) + "ground that is still settling.");
                    yield break;
                }
                yield return null;
            }
            yield return null;
        }

        /// <summary>
        /// Overloads Unity's Destroy by parameter type, so Destroy(gameObject) calls still reach
        /// UnityEngine.Object.Destroy. Does nothing when the ZDO or ZDOMan is missing.
        /// </summary>
        private static void Destroy(ZDO zdo)
        {
            if (zdo == null || ZDOMan.instance == null) { return; }
            if (!zdo.IsOwner()) { zdo.SetOwner(ZDOMan.GetSessionID()); }
            ZDOMan.instance.DestroyZDO(zdo);
        }

        // Ground height at the given point, sunk by a small amount for a torch.
        private Vector3 TorchSeat(Vector3 xz)
        {
            Vector3 g; GroundAt(xz, out g);
            xz.y = g.y - TorchSink;
            return xz;
        }

        /// <summary>
        /// Prefers ZoneSystem's height for the loaded terrain and falls back to the world
        /// generator's height. With neither available, the input y is kept; otherwise only x and z
        /// of the input are used.
        /// </summary>
        private void GroundAt(Vector3 xz, out Vector3 grounded)
        {
            grounded = xz;
            float gh;
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(new Vector3(xz.x, 0f, xz.z), out gh))
            {
                grounded.y = gh;
                return;
            }
            if (WorldGenerator.instance != null)
            {
                grounded.y = WorldGenerator.instance.GetHeight(xz.x, xz.z);
            }
        }

        /// <summary>
        /// Carries the search's answer out of the coroutine, since an iterator method cannot have
        /// out parameters.
        /// </summary>
        private class PlacementResult
        {
            public bool Found;
            public Vector3 Pos;
            public Vector3 Dir;
        }

        /// <summary>
        /// Two-stage search around center. First come 30 candidates (6 distances by 5 lateral
        /// offsets) inside the widest stone gap, returning at the first zero-penalty spot. If none
        /// is found, every 12 degrees of the full circle not within 12 degrees of a ring stone is
        /// tried at the same distances, keeping the lowest score. The memo is cleared first.
        /// </summary>
        private IEnumerator FindPortalPlacement(Vector3 center, PlacementResult result)
        {
            _targetHeights.Clear();

            float gapCenter, gapHalf, ringRadius;
            ComputeStoneGap(center, out gapCenter, out gapHalf, out ringRadius);
            // Almost the whole gap, but leave a 12 degree margin on each side.
            float cone = Mathf.Max(0f, gapHalf - Mathf.PI / 15f);

            float[] dists = { Mathf.Clamp(78f, PortalMinDist, PortalMaxDist),
                              Mathf.Clamp(84f, PortalMinDist, PortalMaxDist),
                              Mathf.Clamp(72f, PortalMinDist, PortalMaxDist),
                              Mathf.Clamp(90f, PortalMinDist, PortalMaxDist),
                              PortalMinDist, PortalMaxDist };

            float[] lat = { 0f, 0.5f, -0.5f, 1f, -1f };

            Vector3 best = Vector3.zero;
            float bestScore = float.MaxValue;
            int scored = 0;

            foreach (float rawD in dists)
            {
                float d = Mathf.Clamp(rawD, PortalMinDist, PortalMaxDist);
                foreach (float l in lat)
                {
                    // With gapHalf at 60 degrees the cone is 48, so offsets 0.5 and 1 put
                    // candidates 24 and 48 degrees off the gap centre.
                    float theta = gapCenter + l * cone;
                    Vector3 cand = center + new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * d;
                    GroundAt(cand, out cand);

                    float s = ScoreSpot(cand);
                    if (s < bestScore) { bestScore = s; best = cand; }
                    // Penalties are never negative, so this returns only for a spot with no
                    // penalty at all.
                    if (s <= 0f)
                    {
                        result.Found = true;
                        result.Pos = cand;
                        result.Dir = FlatDir(center, cand);
                        yield break;
                    }

                    if (++scored % CandidatesPerFrame == 0)
                    {
                        yield return null;
                    }
                }
            }

            // No perfect spot in the gap: try the full circle, skipping bearings that hit a stone.
            if (bestScore > 0f)
            {
                // Up to 30 bearings at 6 distances each, so at most 180 more candidates.
                for (int deg = 0; deg < 360; deg += 12)
                {
                    float theta = deg * Mathf.Deg2Rad;
                    if (BearingHitsStone(center, theta)) { continue; }
                    foreach (float rawD in dists)
                    {
                        float d = Mathf.Clamp(rawD, PortalMinDist, PortalMaxDist);
                        Vector3 cand = center + new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * d;
                        GroundAt(cand, out cand);
                        float s = ScoreSpot(cand);
                        if (s < bestScore) { bestScore = s; best = cand; }
                        if (++scored % CandidatesPerFrame == 0)
                        {
                            yield return null;
                        }
                    }
                }
            }

            // Found is false only if best never moved from its zero start.
            result.Found = best != Vector3.zero;
            result.Pos = best;
            result.Dir = FlatDir(center, best);
        }

        /// <summary>
        /// Cached by the exact vector, so only a bit-identical point hits the cache. MatchedInnerR
        /// and 52 are passed to AvalorTerrainOps.MatchedGroundHeight unchanged.
        /// </summary>
        private float TargetHeight(Vector3 pos)
        {
            float y;
            if (_targetHeights.TryGetValue(pos, out y)) { return y; }
            y = AvalorTerrainOps.MatchedGroundHeight(pos, MatchedInnerR, 52f);
            _targetHeights[pos] = y;
            return y;
        }

        /// <summary>
        /// Sum of penalties: lower is better and zero is ideal. Example: ground at 30.2 adds 1000 +
        /// 1.0*50 = 1050, and a Flatness spread of 3.5 adds 100 + 1*20 = 120. A worst deviation of
        /// 8 adds 300 + 2*25 = 350, and two corridor pieces add 400.
        /// </summary>
        private float ScoreSpot(Vector3 pos)
        {
            float penalty = 0f;

            float portalY = pos.y;
            // 31.2 equals WaterLevel plus DryMargin.
            if (portalY < 31.2f) { penalty += 1000f + (31.2f - portalY) * 50f; }

            float groundFlatness = Flatness(pos, FlatSampleR);
            if (groundFlatness > FlatThreshold) { penalty += 100f + (groundFlatness - FlatThreshold) * 20f; }

            float target = TargetHeight(pos);
            float deviation = Mathf.Abs(portalY - target);
            // Deviation is the worst gap between the matched height and the ground at the spot and
            // on rings of 14, 21 and 28 m. The 40 m ring counts at half weight, so being 10 m off
            // there counts as 5.
            deviation = Mathf.Max(deviation, WorstDeviation(pos, target, 14f, LevelClampSamples));
            deviation = Mathf.Max(deviation, WorstDeviation(pos, target, 21f, LevelClampSamples));
            deviation = Mathf.Max(deviation, WorstDeviation(pos, target, LevelClampSampleR, LevelClampSamples));
            deviation = Mathf.Max(deviation, WorstDeviation(pos, target, RingClampSampleR, LevelClampSamples) * RingClampWeight);
            if (deviation > LevelClampMargin) { penalty += 300f + (deviation - LevelClampMargin) * 25f; }

            penalty += CorridorObstructions(pos) * CorridorBlockPenalty;

            return penalty;
        }

        /// <summary>
        /// Largest absolute difference between targetY and the ground at evenly spaced points on
        /// the circle; 0 when samples is 0.
        /// </summary>
        private float WorstDeviation(Vector3 c, float targetY, float radius, int samples)
        {
            float worst = 0f;
            for (int i = 0; i < samples; i++)
            {
                float a = i * (Mathf.PI * 2f / samples);
                Vector3 sp = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                GroundAt(sp, out sp);
                worst = Mathf.Max(worst, Mathf.Abs(sp.y - targetY));
            }
            return worst;
        }

        // Counts permanent pieces along the avenue line - trees and pickables stay removable after placement.
        private int CorridorObstructions(Vector3 cand)
        {
            // Samples the straight line from the centre to the candidate every 8 m, skipping the
            // first 20 m and the last 6 m. A candidate 78 m out is checked at 20, 28 … 68, which
            // is seven spheres of 5.5 m. Each ZDO is counted once.
            Vector3 start = transform.position;
            Vector3 to = cand - start;
            to.y = 0f;
            float dist = to.magnitude;
            // Candidates within 1 m of the centre count as unobstructed, which also avoids
            // dividing by a near-zero length.
            if (dist < 1f) { return 0; }
            to /= dist;

            float nearSkip = 20f;
            float farSkip = dist - 6f;
            HashSet<ZDOID> seen = new HashSet<ZDOID>(); // one ZDO may carry several colliders
            int blocked = 0;
            for (float m = nearSkip; m < farSkip; m += CorridorSampleStep)
            {
                Vector3 p = start + to * m;
                Collider[] hits = Physics.OverlapSphere(p, PathCorridorHalfWidth);
                foreach (Collider c in hits)
                {
                    ZNetView zn = c != null ? c.GetComponentInParent<ZNetView>() : null;
                    if (zn == null || !zn.IsValid() || zn.GetZDO() == null) { continue; }
                    if (!IsPermanentObstruction(zn)) { continue; }
                    if (!seen.Add(zn.GetZDO().m_uid)) { continue; }
                    blocked++;
                }
            }
            return blocked;
        }

        /// <summary>
        /// Narrower than IsProtected: tombstones, containers and protected names count, while
        /// player-built pieces, players and item drops do not.
        /// </summary>
        private static bool IsPermanentObstruction(ZNetView view)
        {
            if (view.GetComponentInChildren<TombStone>(true) != null) { return true; }
            if (view.GetComponentInChildren<Container>(true) != null) { return true; }
            return IsProtectedName(Utils.GetPrefabName(view.gameObject).ToLower());
        }

        /// <summary>
        /// Height spread across the centre and the sampled circle points; ScoreSpot uses 8 points
        /// at 6 m and penalises spreads over 2.5.
        /// </summary>
        private float Flatness(Vector3 c, float radius, int samples = 8)
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < samples; i++)
            {
                float a = i * (Mathf.PI * 2f / samples);
                Vector3 s = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                GroundAt(s, out s);
                minY = Mathf.Min(minY, s.y);
                maxY = Mathf.Max(maxY, s.y);
            }
            minY = Mathf.Min(minY, c.y);
            maxY = Mathf.Max(maxY, c.y);
            return maxY - minY;
        }

        // A point lateral metres from the site axis and along metres from the portal toward the
        // temple, seated on the ground.
        private Vector3 SitePoint(Vector3 portal, Vector3 dirToPortal, Vector3 sidePerp, float lateral, float along)
        {
            Vector3 q = portal + sidePerp * lateral - dirToPortal * along;
            GroundAt(q, out q);
            return q;
        }

        /// <summary>
        /// True for points not beyond the gate along dirToPortal and within 5.5 m of the axis
        /// sideways; a point exactly level with the gate (dot 0) still counts.
        /// </summary>
        private static bool InPathCorridor(Vector3 p, Vector3 portal, Vector3 dirToPortal, Vector3 sidePerp)
        {
            Vector3 rel = p - portal;
            rel.y = 0f;
            if (Vector3.Dot(rel, dirToPortal) > 0f) { return false; }
            return Mathf.Abs(Vector3.Dot(rel, sidePerp)) < PathCorridorHalfWidth;
        }

        /// <summary>
        /// Horizontal unit direction; falls back to world forward when the points coincide in x and
        /// z, so callers never get a zero vector.
        /// </summary>
        private Vector3 FlatDir(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            d.y = 0f;
            return d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
        }

        /// <summary>
        /// Finds the widest angular gap between ring stones within 13 m. Bearings are sorted, and
        /// the last gap wraps around to the first plus 2 pi. Example: stones at -90, 0 and 90
        /// degrees leave gaps of 90, 90 and 180, so gapCenter is 180 degrees and gapHalf is 90.
        /// ringRadius starts at 8 and grows to the farthest stone.
        /// </summary>
        private void ComputeStoneGap(Vector3 center, out float gapCenter, out float gapHalf, out float ringRadius)
        {
            List<float> angles = new List<float>();
            ringRadius = 8f;
            foreach (Collider c in Physics.OverlapSphere(center, StoneMarginD + 1f))
            {
                ZNetView view = c.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }
                if (!IsRingStone(Utils.GetPrefabName(view.gameObject))) { continue; }
                Vector3 off = view.transform.position - center;
                off.y = 0f;
                if (off.sqrMagnitude < 4f) { continue; }
                angles.Add(Mathf.Atan2(off.z, off.x));
                ringRadius = Mathf.Max(ringRadius, off.magnitude);
            }

            // With fewer than two stones there is no gap to measure, so the search aims behind the
            // spawner's forward with a 25-degree half width.
            if (angles.Count < 2)
            {
                Vector3 f = -transform.forward; f.y = 0f;
                f = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
                gapCenter = Mathf.Atan2(f.z, f.x);
                gapHalf = 25f * Mathf.Deg2Rad;
                return;
            }

            angles.Sort();
            float largest = -1f, largestMid = 0f;
            for (int i = 0; i < angles.Count; i++)
            {
                float a = angles[i];
                float b = (i + 1 < angles.Count) ? angles[i + 1] : angles[0] + Mathf.PI * 2f;
                float delta = b - a;
                // Strict comparison keeps the first of several equal gaps.
                if (delta > largest)
                {
                    largest = delta;
                    largestMid = (a + b) * 0.5f;
                }
            }
            gapCenter = largestMid;
            gapHalf = largest * 0.5f;
        }

        /// <summary>
        /// Repeats the stone query of ComputeStoneGap for each bearing. Returns true when any ring
        /// stone lies within 12 degrees, using DeltaAngle so that -179 and 179 count as 2 apart.
        /// </summary>
        private bool BearingHitsStone(Vector3 center, float bearing)
        {
            float wantDeg = bearing * Mathf.Rad2Deg;
            Collider[] hits = Physics.OverlapSphere(center, StoneMarginD + 1f);
            foreach (Collider c in hits)
            {
                ZNetView view = c.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }
                if (!IsRingStone(Utils.GetPrefabName(view.gameObject))) { continue; }
                Vector3 off = view.transform.position - center;
                off.y = 0f;
                if (off.sqrMagnitude < 4f) { continue; }
                float angDeg = Mathf.Atan2(off.z, off.x) * Mathf.Rad2Deg;
                if (Mathf.Abs(Mathf.DeltaAngle(wantDeg, angDeg)) < 12f) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test; any prefab name containing one of these fragments
        /// counts as a ring stone.
        /// </summary>
        private bool IsRingStone(string prefabName)
        {
            string n = prefabName.ToLower();
            return n.Contains("runestone") || n.Contains("rock_3") ||
                n.Contains("bossstone") || n.Contains("stonepillar") || n.Contains("stone_pile");
        }
    }
}
