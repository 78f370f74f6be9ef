using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
#pragma warning disable CS0618

namespace MistsofAvalor
{
    public class AvalorSpawnPortalCommand : ConsoleCommand
    {
        public override string Name => "avalor_spawn_portal";
        public override string Help => "Places the Avalor gate where you are aiming, with its levelled clearing, graveyard and processional path, and makes it THE gate. Args: bare (gate only, no site), nopath (site without the avenue), replace (remove the existing gate first).";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => false;

        // How far across the ground the gate is sited: the longest aim, the closest placement
        // that counts as aimed, and the fallback distance when nothing usable was hit.
        private const float MaxAim   = 120f;
        private const float MinPlace = 4f;
        private const float DefaultDist = 8f;

        // The aimed ground, whatever it belongs to. This world has terrain, static and small
        // statics on different layers, so all of them are accepted.
        private static int RayMask
        {
            get
            {
                return LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
        }

        public override void Run(string[] args)
        {
            bool bare = HasArg(args, "bare");
            bool nopath = HasArg(args, "nopath");
            bool replace = HasArg(args, "replace");

            // A player is the origin of everything this does. A dedicated server console has none.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] avalor_spawn_portal: no local player on this machine, so there is nowhere to aim. Nothing was placed.");
                AvalorNet.Print("[Avalor][FAIL] avalor_spawn_portal needs a player - run it from a client standing where you want the gate, not from a dedicated server console.");
                return;
            }

            // The gate prefab has to be registered in ZNetScene, or there is nothing to place.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.GetPrefab("Avalor_OverworldPortal") == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] avalor_spawn_portal: Avalor_OverworldPortal is not registered in ZNetScene. Look for a CreateOverworldPortal error earlier in this log - with the gate prefab missing, no portal feature in the mod works.");
                AvalorNet.Print("[Avalor][FAIL] the Avalor gate prefab is missing on this machine - see the log. Nothing was placed.");
                return;
            }

            // Where the player is aiming, set down on the ground height at that point.
            Vector3 place = AimPoint(player);
            float ground;
            // When no ground height is found, the point keeps the height the raycast or the
            // fallback gave it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(place, out ground)) place.y = ground;

            // The site is levelled against the terrain under it, so that zone must be loaded here.
            if (!bare && (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(place)))
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] avalor_spawn_portal: the zone at {place:F0} is not loaded " +
                    "on this machine, so the site could not be built there.");
                AvalorNet.Print("[Avalor][FAIL] that spot's terrain is not loaded here - walk closer and aim again, or use 'avalor_spawn_portal bare' to drop the gate alone.");
                return;
            }

            // Where the site's own processional path should end: the temple. Used to refuse a
            // spot too close to it and to decide whether the path is laid.
            Vector3 toTemple = Vector3.zero;
            // toTemple stays zero when the temple is not found. Every use below is guarded by
            // haveTemple.
            bool haveTemple = ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out toTemple);

            // Horizontal distance from the temple; unknown counts as infinitely far.
            Vector3 fromTemple = place - toTemple;
            fromTemple.y = 0f;
            float templeDist = haveTemple ? fromTemple.magnitude : float.MaxValue;

            // The gate faces away from the player who is placing it.
            Vector3 outward = place - player.transform.position;
            outward.y = 0f;
            // If the aim point sits almost straight above or below the player, the horizontal
            // offset is near zero. The player's own facing is used then, so the rotation never
            // gets a zero vector.
            outward = outward.sqrMagnitude > 0.001f ? outward.normalized : player.transform.forward;

            // A site too close to the temple would run its flat pad into the temple's protected
            // ground. This is checked BEFORE anything is removed or placed, so a valid old gate
            // and its site survive a refusal.
            const float MIN_SEPARATION = 55f;
            const float CLEARING_RADIUS = 28f;
            // 'bare' skips this check, so a lone gate may stand closer than 55m to the temple.
            if (!bare && haveTemple && templeDist < MIN_SEPARATION)
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] avalor_spawn_portal: refused a site {templeDist:F0}m from the " +
                    $"Start Temple - under the {MIN_SEPARATION:F0}m the clearing's flat pad needs to clear the temple's protected " +
                    "ground. Nothing was placed and no existing gate was removed.");
                AvalorNet.Print($"[Avalor][FAIL] that spot is only {templeDist:F0}m from the Sacrificial Stones. The " +
                    $"clearing's flat pad reaches {CLEARING_RADIUS:F0}m and the temple's " +
                    $"ground is fenced off from every terrain edit, so the pad would run into that fence and come out with a slope through it - " +
                    $"graves and anything else that trusts the pad would sit off the ground. Stand at least {MIN_SEPARATION:F0}m " +
                    $"from the stones and aim again; the automatic site picks 68-96m. Your existing gate is untouched. " +
                    $"'avalor_spawn_portal bare' still drops the gate alone if that is what you want.");
                return;
            }

            // Old gates are removed only after every refusal above has passed, so a refused
            // placement never costs the world its existing gate.
            int removed = replace ? RemoveExistingGates(toTemple, haveTemple) : 0;

            if (bare)
            {
                // The prefab's forward axis is set to -outward, pointing back toward where the
                // placing player stood.
                GameObject bareGate = Object.Instantiate(scene.GetPrefab("Avalor_OverworldPortal"),
                    place, Quaternion.LookRotation(-outward));

                // Every gate is designated the same way, bare or sited.
                AvalorNet.DesignateGate(bareGate);

                Jotunn.Logger.LogInfo($"[Avalor] avalor_spawn_portal bare: gate placed at {place:F0}, no site built.");
                AvalorNet.Print($"Avalor gate placed at {place:F0} on bare ground{Removed(removed)}. No clearing, no " +
                    "graveyard, no path - maze graves relocating here will land on unprepared terrain. Run avalor_spawn_portal " +
                    "without 'bare' for the full site.");
                return;
            }

            // The path is only worth laying when it actually gets somewhere: keep it to spots
            // within a comfortable walk. 'nopath' forces it off regardless.
            const float PATH_MAX = 200f;
            bool path = !nopath && haveTemple && templeDist <= PATH_MAX;

            // Without a temple the end point is 60m back along the aim toward the player. In that
            // case 'path' is always false, so no avenue is laid toward that point.
            AvalorPortalSpawner.BuildAt(place, haveTemple ? toTemple : place - outward * 60f, outward, path);
            string how = path ? "with a processional path back to the sacrificial stones"
                : nopath     ? "without a path (you asked for nopath)"
                : !haveTemple ? "without a path (no Start Temple found)"
                : $"without a path ({templeDist:F0}m from the stones, further than the {PATH_MAX:F0}m an avenue is laid over)";
            Jotunn.Logger.LogInfo($"[Avalor] avalor_spawn_portal: siting a gate at {place:F0}, {how}. " +
                $"Temple {(haveTemple ? templeDist.ToString("F0") + "m away" : "not found")}.");
            AvalorNet.Print($"Siting the Avalor gate at {place:F0} {how}{Removed(removed)} - levelling the clearing " +
                "and dressing the graveyard now. This takes a few seconds and clears trees as they stream in; it reports again when it is done.");
        }

        /// <summary>
        /// Nothing is added to the message when no gate was removed.
        /// </summary>
        private static string Removed(int n) => n > 0 ? $" (removed {n} existing gate(s))" : "";

        // Where the player is pointing, resting on whatever that is. A hit closer than MinPlace,
        // or no hit at all, puts the point DefaultDist out along the player's aim instead.
        private static Vector3 AimPoint(Player p)
        {
            // Players without an eye transform aim from their body transform instead.
            Transform eye = p.m_eye != null ? p.m_eye : p.transform;
            RaycastHit hit;
            if (Physics.Raycast(eye.position, eye.forward, out hit, MaxAim, RayMask))
            {
                float dx = hit.point.x - p.transform.position.x;
                float dz = hit.point.z - p.transform.position.z;
                // The squared horizontal distance is compared with MinPlace squared (16), so there
                // is no square root. Height is ignored, so a hit 4m straight down still counts as
                // too close.
                if (dx * dx + dz * dz >= MinPlace * MinPlace) return hit.point;
            }

            // Nothing hit, or it landed on top of the player: put it where they are aiming.
            Vector3 flat = eye.forward;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 0.001f ? flat.normalized : p.transform.forward;
            return p.transform.position + flat * DefaultDist;
        }

        // Removes the gate ZDOs that would shadow a new one. A gate recorded as spawned is always
        // taken; any other gate only when the temple is unknown or it stands within 150m of it.
        private static int RemoveExistingGates(Vector3 temple, bool haveTemple)
        {
            Dictionary<ZDOID, ZDO> dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return 0;

            // GetStableHashCode, never String.GetHashCode: ZDO prefabs are ids from this scheme,
            // so a runtime hash never matches and nothing is found at all.
            int gateHash = "Avalor_OverworldPortal".GetStableHashCode();
            // Doomed gates are gathered first and destroyed afterwards. Destroying removes entries
            // from the dictionary being enumerated, which would break the loop.
            List<ZDO> doomed = new List<ZDO>();
            foreach (KeyValuePair<ZDOID, ZDO> kvp in dict)
            {
                ZDO z = kvp.Value;
                if (z == null || z.GetPrefab() != gateHash) continue;
                Vector3 pos = z.GetPosition();
                // Anything at x 25000 or beyond is skipped here, as in every scan in this file, so
                // only overworld gates are candidates.
                if (pos.x >= AvalorRegion.SkyRegionX) continue;

                bool ours = z.GetInt(AvalorNet.GateKey, 0) == 1;
                // An unflagged gate is kept when it stands more than 150m from a known temple. One
                // 200m out survives 'replace'; with no temple known, every unflagged overworld
                // gate is taken.
                if (!ours && haveTemple && Vector3.Distance(pos, temple) > 150f) continue;
                doomed.Add(z);
            }

            foreach (ZDO z in doomed) AvalorRemoveAllCommand.DestroyEverywhere(z);
            if (doomed.Count > 0)
                Jotunn.Logger.LogInfo($"[Avalor] avalor_spawn_portal replace: removed {doomed.Count} existing gate(s).");
            return doomed.Count;
        }

        internal static bool HasArg(string[] args, string want)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Only the argument is lowercased, so 'want' must be given in lowercase. Arguments
                // match whole words after trimming, in any case.
                if (a != null && a.Trim().ToLower() == want) return true;
            }
            return false;
        }
    }

    public class AvalorIlluminateCommand : ConsoleCommand
    {
        public override string Name => "avalor_illuminate";
        public override string Help => "Toggles debug full-bright lighting inside the maze (for layout inspection).";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            // The flag only flips on the machine that runs this command.
            AvalorCryptEnvZone.DebugBright = !AvalorCryptEnvZone.DebugBright;
            Jotunn.Logger.LogInfo($"Avalor debug lighting toggled: {(AvalorCryptEnvZone.DebugBright ? "BRIGHT" : "dark")}");

            AvalorNet.Print(AvalorCryptEnvZone.DebugBright
                ? "Avalor debug lighting: ON (maze forced full-bright for inspection)."
                : "Avalor debug lighting: OFF (crypt darkness restored).");
        }
    }

    public class AvalorTpCommand : ConsoleCommand
    {
        public override string Name => "avalor_tp";
        public override string Help => "Teleports the player directly to the Avalor labyrinth dimension.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer != null)
            {
                Jotunn.Logger.LogInfo("Teleporting player to Avalor via console.");
                AvalorPortal.TeleportToAvalor(Player.m_localPlayer);
                AvalorNet.Print("Entering the Mists of Avalor...");
            }
            else
            {
                AvalorNet.Print("No Player found. You must be in-game to use this command.");
            }
        }
    }

    public class AvalorRemoveAllCommand : ConsoleCommand
    {
        public override string Name => "avalor_remove_all";
        public override string Help => "Removes every Avalor structure (maze, gate, graveyard, avenue) AND puts the ground back the way the world generator drew it. Arg: keepterrain (leave the levelled clearing and graded path as they are).";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => false;

        // How far the site has to reach past the pad it was built from, so the clearing's sloping
        // rim, the leveller's shoulder and the avenue's swell get caught as well.
        private const float ClearingRestoreR = 64f;
        private const float LevelerRestoreR  = 18f;
        private const float AvenueRestoreR   = 12f;

        public override void Run(string[] args)
        {
            bool keepTerrain = AvalorSpawnPortalCommand.HasArg(args, "keepterrain");

            Jotunn.Logger.LogInfo("Avalor: Removing all mod assets from the world...");

            // The maze lives on the server, so a client asks the server to wipe it.
            if (AvalorNet.Role == AvalorNet.NetRole.Client)
            {
                if (AvalorNet.RequestMazeWipe())
                    AvalorNet.Print("Asked the server to wipe the labyrinth - watch the SERVER log for that half. Everyone inside is evacuated first. Clearing the overworld site here now...");
                else
                    AvalorNet.Print("[Avalor][FAIL] could not reach the server, so the LABYRINTH is unchanged. Clearing the overworld site here anyway...");
            }
            else if (AvalorResetManager.Instance != null)
            {
                AvalorResetManager.Instance.WipeSkyZoneAfterEvacuation("avalor_remove_all");
            }
            else
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] avalor_remove_all: no reset manager on this machine, so the LABYRINTH was not wiped. The overworld site is still being cleared.");
                AvalorNet.Print("[Avalor][FAIL] no labyrinth manager here - the maze was NOT wiped. Continuing with the overworld site.");
            }

            // === The overworld site: measured BEFORE it is destroyed, because the footprint IS the
            //     set of ZDOs that would be swept. ===
            Vector3 toTemple;
            // Returning here leaves the maze wipe already requested or done, while the overworld
            // site stays untouched.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetLocationIcon("StartTemple", out toTemple))
            {
                AvalorNet.Print("[Avalor][FAIL] could not locate the Start Temple, so the gate site was left alone. The maze itself WAS removed.");
                return;
            }

            // The footprint is read before the sweep because the clearing, levellers and gate are
            // among the ZDOs the sweep destroys. Collected afterwards, it would come back empty
            // and no ground would be restored.
            var restore = CollectFootprint(toTemple, out float reach);
            // The sweep reaches 45m past the farthest recorded site piece, with a floor of 100m
            // around the temple. A site reaching 90m sweeps 135m; one reaching 40m, or none found,
            // still sweeps 100m.
            float sweepRadius = Mathf.Max(100f, reach + 45f);

            int swept = SweepSite(toTemple, sweepRadius);

            if (MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo($"[Avalor] avalor_remove_all: cleared {swept} site object(s) within {sweepRadius:F0}m of the temple.");

            if (keepTerrain)
            {
                AvalorNet.Print($"Removed {swept} Avalor object(s). Terrain left as it is (keepterrain) - the " +
                    "levelled clearing and graded path are still cut into the ground.");
                return;
            }

            // Terrain that is not loaded on this machine cannot be restored from here. A dedicated
            // server only loads terrain near the origin, so the temple's zone is usually not there.
            if (!ZoneSystem.instance.IsZoneLoaded(toTemple))
            {
                AvalorNet.Print($"Removed {swept} Avalor object(s). [Avalor][FAIL] the Start Temple zone is not " +
                    "loaded on this machine (a dedicated server only loads terrain near the world origin), so the " +
                    "GROUND was not restored - the levelled clearing and graded path are still there. Run " +
                    "avalor_remove_all again from a client standing at the temple.");
                return;
            }

            // An empty list means no clearing, leveller or gate was found within the overworld
            // scan.
            if (restore.Count == 0)
            {
                AvalorNet.Print($"Removed {swept} Avalor object(s). No terrain to restore - nothing in this world " +
                    "recorded having shaped the ground here (an older save, or a site that was already cleared).");
                return;
            }

            AvalorTerrainRestore.Result tr = AvalorTerrainRestore.Restore(restore);
            string ground = tr.Failed
                ? "[Avalor][FAIL] the terrain could NOT be restored - see the log. The clearing is still levelled."
                : tr.Vertices > 0
                    ? $"Ground restored to natural across {tr.Zones} zone(s) ({tr.Vertices} heightmap points)."
                    : "The ground here was already natural - nothing to restore.";
            if (tr.Unreachable > 0)
                ground += $" {tr.Unreachable} part(s) of the site were in zones not loaded here and still hold their " +
                          "old shape - walk the length of the old avenue and run this again to finish them.";

            Jotunn.Logger.LogInfo($"[Avalor] avalor_remove_all: {swept} object(s) removed; terrain restore " +
                $"zones={tr.Zones} vertices={tr.Vertices} unreachable={tr.Unreachable} failed={tr.Failed}.");
            AvalorNet.Print($"All Avalor assets removed from the world ({swept} object(s)). {ground} " +
                "Trees and rocks the site cleared cannot be regrown, and any the clearing lifted or sank to meet its " +
                "own ground keep that height - use avalor_fix_stones to put back the temple's own boulders and altar.");
        }

        // The ground the site shaped: the clearing and its avenue, every path leveller, and -
        // when the clearing is missing - a footprint inferred from the gate. Also reports how far
        // from the temple the site reaches.
        private static List<AvalorTerrainRestore.Patch> CollectFootprint(Vector3 temple, out float reach)
        {
            var restore = new List<AvalorTerrainRestore.Patch>();
            reach = 0f;

            Dictionary<ZDOID, ZDO> dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return restore;

            int clearHash = "Avalor_PortalDecor".GetStableHashCode();
            int pathHash  = "Avalor_PathLeveler".GetStableHashCode();
            int gateHash  = "Avalor_OverworldPortal".GetStableHashCode();

            bool sawClear = false;
            bool sawGate = false;
            Vector3 gatePos = Vector3.zero;   // taken only when the clearing is missing, below

            foreach (KeyValuePair<ZDOID, ZDO> kvp in dict)
            {
                ZDO z = kvp.Value;
                if (z == null) continue;
                Vector3 pos = z.GetPosition();
                if (pos.x >= AvalorRegion.SkyRegionX) continue;     // already sent away: part of the maze, not the world
                int prefab = z.GetPrefab();

                if (prefab == clearHash)
                {
                    sawClear = true;
                    restore.Add(new AvalorTerrainRestore.Patch(pos, ClearingRestoreR));

                    if (z.GetInt("AvalorAvenue", 0) == 1)
                    {
                        Vector3 at = z.GetVec3("AvalorAvenueTemple", temple);
                        Vector3 dir = z.GetVec3("AvalorAvenueDir", Vector3.zero);
                        dir.y = 0f;
                        float s0 = z.GetFloat("AvalorAvenueS0", 0f);
                        // The avenue starts s0 metres out from the recorded temple point along the
                        // recorded direction. Temple (0,0,0), direction (1,0,0) and s0 20 give a
                        // start at (20,0,0). A zero direction or non-positive s0 falls back to the
                        // temple itself.
                        Vector3 avenueStart = dir.sqrMagnitude > 0.0001f && s0 > 0f ? at + dir.normalized * s0 : at;
                        if (dir.sqrMagnitude <= 0.0001f || s0 <= 0f)
                            Jotunn.Logger.LogInfo("[Avalor] avalor_remove_all: this site records an avenue but no usable start for it, so the road is restored all the way from the temple. " +
                                "Ground near the stones that something else shaped is handed back to the world generator with it.");

                        AvalorTerrainRestore.AddCorridor(restore, avenueStart, pos, AvenueRestoreR, 8f);
                    }
                }
                else if (prefab == pathHash)
                {
                    restore.Add(new AvalorTerrainRestore.Patch(pos, LevelerRestoreR));
                }
                else if (prefab == gateHash)
                {
                    // If several gates are found, the last one enumerated supplies the inferred
                    // footprint.
                    gatePos = pos;
                    sawGate = true;
                }
                else continue;

                reach = Mathf.Max(reach, Vector3.Distance(pos, temple));
            }

            // A site that lost its clearing host but kept its gate: restore a pad under the gate
            // and a corridor back to the temple rather than nothing at all.
            if (!sawClear && sawGate)
            {
                restore.Add(new AvalorTerrainRestore.Patch(gatePos, ClearingRestoreR));
                // The inferred corridor uses the leveller radius of 18m rather than the avenue's
                // 12m, and it runs from the temple itself because no avenue start is recorded.
                AvalorTerrainRestore.AddCorridor(restore, temple, gatePos, LevelerRestoreR, 8f);
                reach = Mathf.Max(reach, Vector3.Distance(gatePos, temple));
                Jotunn.Logger.LogInfo("[Avalor] avalor_remove_all: no clearing host found - restoring the footprint inferred from the gate position and the line back to the temple.");
            }

            return restore;
        }

        // Everything within the site footprint that is one of OUR pieces: decor (new saves), every
        // Avalor_* prefab (saves from before the flag), and the site's family of world-built
        // pieces. Captured before any destruction - destroying mutates the list being enumerated.
        private static int SweepSite(Vector3 centre, float radius)
        {
            Dictionary<ZDOID, ZDO> dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return 0;

            float r2 = radius * radius;
            var doomed = new List<ZDO>();
            foreach (KeyValuePair<ZDOID, ZDO> kvp in dict)
            {
                ZDO z = kvp.Value;
                if (z == null) continue;
                Vector3 pos = z.GetPosition();
                if (pos.x >= AvalorRegion.SkyRegionX) continue;

                float dx = pos.x - centre.x, dz = pos.z - centre.z;
                if (dx * dx + dz * dz > r2) continue;
                if (!IsSitePiece(z)) continue;

                doomed.Add(z);
            }

            foreach (ZDO z in doomed) DestroyEverywhere(z);
            return doomed.Count;
        }

        private static bool IsSitePiece(ZDO z)
        {
            // Player-built pieces carry a creator; nothing of ours does.
            if (z.GetLong(ZDOVars.s_creator, 0L) != 0L) return false;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            if (prefab == null) return false;

            string name = prefab.name.ToLower();

            // Never graves, the temple's own stones, or dropped items - a grave can legitimately
            // sit inside a site's footprint.
            if (name.Contains("tombstone") || name.Contains("bossstone") || name.Contains("starttemple") || name.Contains("runestone"))
                return false;
            if (prefab.GetComponent<ItemDrop>() != null)
                return false;

            // A loaded instance that holds a tombstone or a container is never swept.
            GameObject standing = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z.m_uid) : null;
            // This check only sees instances loaded on this machine. An unloaded ZDO falls through
            // to the flag and name rules.
            if (standing != null && (standing.GetComponentInChildren<TombStone>(true) != null ||
                                     standing.GetComponentInChildren<Container>(true) != null))
                return false;

            if (z.GetInt("AvalorDecor", 0) == 1) return true;                    // any version of ours
            if (name.StartsWith("avalor_")) return true;                          // ours, pre-flag saves too

            // The site's family of pieces that the site builds around the gate.
            return name.Contains("paved_road") || name.Contains("stone_floor") || name.Contains("stone_wall")
                || name.Contains("vfx_swamp_mist") || name.Contains("groundtorch")
                || name == "sign" || name.Contains("swamptree") || name.Contains("mountaingravestone")
                || name.Contains("statueevil") || name.Contains("giant_skull") || name.Contains("bonefragments");
        }

        // The canonical destroy path:
        // 1. Claim ownership of any loaded instance so Valheim's Update() does not fight the removal.
        // 2. ZNetScene.Destroy destroys the GameObject AND removes the ZDO in-process.
        // 3. Otherwise take ownership of the ZDO and destroy it through ZDOMan.
        internal static void DestroyEverywhere(ZDO z)
        {
            // A null ZDO, or no ZDOMan, makes this a no-op.
            if (z == null || ZDOMan.instance == null) return;

            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z.m_uid) : null;
            // A loaded, valid instance is destroyed through ZNetScene and the method returns. Only
            // ZDOs with no usable instance reach the ZDOMan path.
            if (go != null)
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                    return;
                }
            }

            // Ownership is taken before DestroyZDO whenever another peer holds it.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }
    }

    public class AvalorGenerateAllCommand : ConsoleCommand
    {
        public override string Name => "avalor_generate_all";
        public override string Help => "Rebuilds BOTH the Avalor Overworld Portal and the labyrinth itself (run this after avalor_remove_all).";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            // Ask the server to forge the labyrinth if it is missing, before the gate is rebuilt.
            if (ZRoutedRpc.instance != null)
            {
                // The maze is requested before the temple lookup, so it is asked for even when the
                // gate is refused below.
                ZRoutedRpc.instance.InvokeRoutedRPC(AvalorNet.EnsureMazeRPC);
                Jotunn.Logger.LogInfo("[Avalor] avalor_generate_all: asked the server to forge the labyrinth if it is missing.");
            }
            else
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] avalor_generate_all: no routed RPC channel - the LABYRINTH was NOT rebuilt (the gate below still is). Do not teleport or fly into the sky region until it exists: there is no floor there.");
                AvalorNet.Print("[Avalor][FAIL] could not ask the server to rebuild the labyrinth - do NOT fly or teleport into the maze region, there is no floor.");
            }

            Vector3 spawnPoint = Vector3.zero;
            bool haveTemple = ZoneSystem.instance != null &&
                ZoneSystem.instance.GetLocationIcon("StartTemple", out spawnPoint);

            if (haveTemple)
            {
                // Refuse rather than forge anything if the temple's zone is not loaded: the siting
                // needs real terrain under it. A dedicated server rarely has this zone present.
                if (!ZoneSystem.instance.IsZoneLoaded(spawnPoint))
                {
                    AvalorNet.Print("[Avalor][FAIL] the Start Temple zone is not loaded on this machine (a " +
                        "dedicated server only loads terrain near the world origin). Run avalor_generate_all " +
                        "from a client standing near the temple - the siting needs real physics under it.");
                    return;
                }

                Jotunn.Logger.LogInfo("Avalor Labyrinth: Forcing portal generation...");

                // Give our spawner entirely fresh, detached roots independent of the original temple's parents
                GameObject wrapper = new GameObject("AvalorTempSpawner");
                wrapper.transform.position = spawnPoint;
                wrapper.transform.rotation = Quaternion.identity;

                // Adopt the loaded StartTemple's world rotation rather than identity, so the
                // spawner's layout lines up with the temple as the world placed it.
                foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (o.name.StartsWith("StartTemple") && o.scene.isLoaded)
                    {
                        wrapper.transform.rotation = o.transform.rotation;
                        break;
                    }
                }

                wrapper.AddComponent<AvalorPortalSpawner>();

                AvalorNet.Print("Avalor gate generation initiated, and the labyrinth requested from the server. Give the maze a few seconds to forge before entering it.");
            }
            else
            {
                AvalorNet.Print("Failed to locate StartTemple - the overworld GATE was not rebuilt. The labyrinth was still requested from the server; enter it through a portal, not by flying.");
            }
        }
    }

    public class AvalorTpGraveCommand : ConsoleCommand
    {
        public override string Name => "avalor_tp_grave";
        public override string Help => "Teleports you onto your nearest tombstone (in the maze or overworld) so you can loot it in place. The surest way to recover a grave.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { AvalorNet.Print("You must be in-game."); return; }
            Dictionary<ZDOID, ZDO> dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) { AvalorNet.Print("Could not read the world object table."); return; }

            int gravehash = "Player_tombstone".GetStableHashCode();
            Vector3 here = p.transform.position;
            // When no grave is found, best stays at zero and is never used, because n == 0 stops
            // both paths before a teleport.
            Vector3 best = Vector3.zero; float bestD = float.MaxValue;
            int n = 0;
            foreach (KeyValuePair<ZDOID, ZDO> kvp in dict)
            {
                ZDO z = kvp.Value;
                if (z == null) continue;
                if (z.GetPrefab() != gravehash) continue;
                n++;
                Vector3 pos = z.GetPosition();
                // The distance is squared 3D distance, so height counts too. A grave far above or
                // below can lose to one farther across the ground.
                float d = (pos - here).sqrMagnitude;
                if (d < bestD) { bestD = d; best = pos; }
            }

            // A client asks the server for the nearest grave and keeps its own find as the
            // fallback if no answer comes.
            if (AvalorNet.Role == AvalorNet.NetRole.Client && AvalorMazeGenerator.Instance != null)
            {
                AvalorNet.Print(n == 0
                    ? "No grave in local view - asking the server for your nearest tombstone..."
                    : "Checking with the server for your nearest tombstone...");
                AvalorNet.SendQuery(AvalorNet.QueryNearestGrave);
                AvalorMazeGenerator.Instance.StartCoroutine(TpWhenAnswered(p, best, n));
                return;
            }

            if (n == 0) { AvalorNet.Print("No tombstones exist in this world."); return; }
            TeleportToGrave(p, best, n);
        }

        private static System.Collections.IEnumerator TpWhenAnswered(Player p, Vector3 localBest, int localCount)
        {
            float t = 0f;
            // The server has up to 5 seconds of frame time to answer, checked once per frame.
            while (t < 5f)
            {
                // The query id 2 here has to match the one sent by SendQuery above.
                if (AvalorNet.TryGetFreshAnswer(AvalorNet.QueryNearestGrave, 6f, out bool found, out Vector3 fromServer))
                {
                    if (found)
                    {
                        // Passing -1 as the count marks the position as server-located, which
                        // changes the note printed.
                        if (p != null) TeleportToGrave(p, fromServer, -1);
                    }
                    else if (localCount > 0)
                    {
                        AvalorNet.Print($"The server reports no tombstones exist - your game still lists one at " +
                            $"{localBest:F0}, which is out of date. Ask an admin to run avalor_recover_graves if a grave is genuinely missing.");
                    }
                    else AvalorNet.Print("The server reports no tombstones exist in this world.");
                    yield break;
                }
                t += Time.deltaTime; yield return null;
            }

            // The player is checked again because the player may have left during the wait.
            if (localCount > 0 && p != null)
            {
                AvalorNet.Print("No answer from the server - falling back to what your own game last saw. " +
                    "If the grave is not there, ask an admin to run avalor_recover_graves.");
                TeleportToGrave(p, localBest, localCount);
                yield break;
            }
            AvalorNet.Print("No answer from the server about your grave - try again.");
        }

        // Arrive ON the tombstone so E opens it directly. A safe platform is dropped under the
        // grave BEFORE the move, so an elevated grave still has a floor beneath the player.
        private static void TeleportToGrave(Player p, Vector3 best, int count)
        {
            // Avalor_TombstoneToGraveyard_Patch is held off for 30 seconds from now, covering the
            // arrival and the looting.
            Avalor_TombstoneToGraveyard_Patch.SuppressUntil = Time.time + 30f;

            // The platform goes down before the move, so the player lands on a floor even when the
            // grave is elevated.
            AvalorSafePlatform.Drop(best, 8f, 12f);
            // The player arrives 1.5m above the grave's recorded position.
            p.TeleportTo(best + new Vector3(0f, 1.5f, 0f), p.transform.rotation, true);

            string note = count >= 0 ? $" ({count} grave(s) in the world.)" : " (located by the server.)";
            Jotunn.Logger.LogInfo($"[Avalor] avalor_tp_grave: teleported player to tombstone at {best:F0}.");
            AvalorNet.Print($"Teleporting onto your grave at {best:F0}. Press [E] Take All.{note}");
        }
    }

    public class AvalorRecoverGravesCommand : ConsoleCommand
    {
        public override string Name => "avalor_recover_graves";
        public override string Help => "Finds player graves that have fallen out of the labyrinth or been stranded at the gate and re-seats them at the overworld graveyard. Only ever touches graves in the sky realm or on the graveyard itself - graves out in the world are left alone. Runs automatically on world load; this forces it now.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            if (AvalorNet.Role == AvalorNet.NetRole.Client)
            {
                // Route to the host: their local dictionary doesn't hold the maze.
                if (AvalorNet.RequestGraveRecovery())
                    AvalorNet.Print("Asked the server to recover lost graves - watch the SERVER log for the result (it lists every grave it found and what it did). Then use avalor_tp_grave.");
                else
                    AvalorNet.Print("Could not reach the server to request a grave recovery.");
            }
            else
            {
                // Forced: the operator is asking for a report now.
                int moved = AvalorGraveGuard.Sweep("avalor_recover_graves", true);
                AvalorNet.Print(moved > 0
                    ? $"Recovered {moved} lost grave(s) to the overworld graveyard. Use avalor_tp_grave to reach yours."
                    : "No lost graves found - every grave in the labyrinth and at the graveyard is reachable. (Graves elsewhere in the world are not checked and are never moved. See the log for the full list.)");
            }
        }
    }

    public class AvalorGatherGravesCommand : ConsoleCommand
    {
        public override string Name => "avalor_gather_graves";
        public override string Help => "Moves EVERY player grave in the labyrinth or stranded at the gate to the overworld graveyard, reachable or not - for when a grave cannot be reached where it lies. Graves out in the world are left alone, and no grave's items are touched.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            if (AvalorNet.Role == AvalorNet.NetRole.Client)
            {
                // Route to the host: only it owns the grave ZDOs and holds the whole maze.
                if (AvalorNet.RequestGraveGather())
                    AvalorNet.Print("Asked the server to gather every Avalor grave to the graveyard - watch the SERVER log for the result (it lists every grave it moved). Then use avalor_tp_grave.");
                else
                    AvalorNet.Print("Could not reach the server to request a grave gather.");
            }
            else
            {
                int moved = AvalorGraveGuard.GatherAll("avalor_gather_graves");
                // GatherAll also returns 0 when it refused (no graveyard portal, no object table);
                // the log names which.
                AvalorNet.Print(moved > 0
                    ? $"Gathered {moved} grave(s) to the overworld graveyard. Use avalor_tp_grave to reach yours."
                    : "No grave was moved - every Avalor grave is already at the graveyard, or there is nowhere to move them to. (Graves elsewhere in the world are never moved. See the log for the full list.)");
            }
        }
    }
}
