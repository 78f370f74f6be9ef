using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using Jotunn.Managers;

namespace MistsofAvalor
{
    public class AvalorFixStonesCommand : ConsoleCommand
    {
        public override string Name => "avalor_fix_stones";
        public override string Help => "Restores a missing sacrificial altar and/or its flanking boulders at the Start Temple.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 tempPos))
            {
                // Same discipline as the remove/generate commands: on a dedicated server
                // the temple zone is unloaded, so probing here would see "no altar" and
                // plant a SECOND altar once the temple streams its own in.
                if (!ZoneSystem.instance.IsZoneLoaded(tempPos))
                {
                    AvalorNet.Print("[Avalor][FAIL] the Start Temple zone is not loaded on this machine (a dedicated server only loads terrain near the world origin) - running blind here would duplicate the altar. Run avalor_fix_stones from a client standing near the temple.");
                    return;
                }
                Jotunn.Logger.LogInfo("Avalor Labyrinth: Repairing missing sacrificial stones...");

                bool bossStoneFound = false;
                // The 30-unit probe must match the radius of the boulder pass below, or an altar
                // seen by one pass could be missed by the other.
                foreach (Collider c in Physics.OverlapSphere(tempPos, 30f))
                {
                    ZNetView nv = c.GetComponentInParent<ZNetView>();
                    if (nv != null && Utils.GetPrefabName(nv.gameObject).ToLower().Contains("bossstone"))
                    {
                        bossStoneFound = true;
                        break;
                    }
                }

                bool restoredAltar = false;
                if (!bossStoneFound)
                {
                    GameObject bossStonePrefab = ZNetScene.instance.GetPrefab("BossStone_Eikthyr");
                    if (bossStonePrefab != null)
                    {
                        // Copy the temple's rotation.
                        Quaternion stonesRot = Quaternion.identity;
                        foreach (GameObject obj in Resources.FindObjectsOfTypeAll<GameObject>())
                        {
                            if (obj.name.StartsWith("StartTemple") && obj.scene.isLoaded)
                            {
                                stonesRot = obj.transform.rotation;
                                break;
                            }
                        }

                        // Set the altar on the ground.
                        Vector3 altarPos = tempPos;
                        // If no ground height is found, the altar keeps the temple icon's own
                        // height.
                        if (ZoneSystem.instance.GetGroundHeight(altarPos, out float temple_surface))
                            altarPos.y = temple_surface;
                        UnityEngine.Object.Instantiate(bossStonePrefab, altarPos, stonesRot);
                        restoredAltar = true;
                        Jotunn.Logger.LogInfo("avalor_fix_stones: Restored missing BossStone_Eikthyr altar at StartTemple.");
                    }
                    else
                        Jotunn.Logger.LogWarning("avalor_fix_stones: BossStone_Eikthyr prefab not found - cannot restore missing altar.");
                }

                // Plant a flanking boulder behind each altar that lacks one.
                GameObject rockPrefab = ZNetScene.instance.GetPrefab("Rock_3");
                int restoredCount = 0;
                if (rockPrefab != null)
                {
                    // This scan runs after the altar may have been planted above, so a freshly
                    // restored altar is found here and gets its boulder in the same run.
                    foreach (Collider c in Physics.OverlapSphere(tempPos, 30f))
                    {
                        ZNetView nv = c.GetComponentInParent<ZNetView>();
                        if (nv == null || !Utils.GetPrefabName(nv.gameObject).ToLower().Contains("bossstone"))
                            continue;

                        Transform stoneTr = nv.gameObject.transform;
                        // The boulder sits 1.5 units behind the altar, against its facing: an
                        // altar at (10,0,10) facing +Z gets its rock at (10,0,8.5).
                        Vector3 rockPos = stoneTr.position - stoneTr.forward * 1.5f;

                        bool alreadyHasRock = false;
                        // A Rock_3 anywhere within 2 units of that spot counts as present, so
                        // rerunning the command adds no second boulder behind the same altar.
                        foreach (Collider rc in Physics.OverlapSphere(rockPos, 2f))
                        {
                            ZNetView rnv = rc.GetComponentInParent<ZNetView>();
                            // This compares the exact prefab name, unlike the lowercased substring
                            // tests elsewhere, so only a plain Rock_3 satisfies the check.
                            if (rnv != null && Utils.GetPrefabName(rnv.gameObject) == "Rock_3")
                            {
                                alreadyHasRock = true;
                                break;
                            }
                        }

                        if (!alreadyHasRock)
                        {
                            GameObject r = UnityEngine.Object.Instantiate(rockPrefab, rockPos, stoneTr.rotation);
                            r.transform.localScale = new Vector3(1.5f, 2.5f, 1.5f);
                            restoredCount++;
                        }
                    }
                }

                string altarMsg = restoredAltar ? "Sacrificial altar restored. " : "";
                AvalorNet.Print($"{altarMsg}Successfully restored {restoredCount} flanking boulders!");
            }
            else
            {
                AvalorNet.Print("Failed to locate StartTemple!");
            }
        }
    }

    /// <summary>
    /// Player cutaway view of the maze: hide floors and ceilings so walls and decor
    /// are visible while flying over the labyrinth. Client-local only,
    /// it just toggles renderers you already receive. Never touches colliders, so it
    /// can't trap anyone. Reapplied every second while on, so tiles built later are caught.
    /// </summary>
    public static class AvalorInspect
    {
        private const string CombinedSuffix = "_Combined";

        public static bool CutawayActive { get; private set; }
        public static bool HideWallsToo { get; private set; }

        public static void SetCutaway(bool on, bool hideWalls)
        {
            CutawayActive = on;
            HideWallsToo = hideWalls;
            Apply();
        }

        /// <summary>Walks every renderer and enables/disables floors+ceilings to match.</summary>
        public static int Apply()
        {
            int changed = 0;
            foreach (MeshRenderer mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (mr == null) continue;
                GameObject go = mr.gameObject;
                // Only renderers whose names end in "_Combined" are touched, and of those only
                // ones inside the sky maze, so the overworld is never hidden.
                if (!go.name.EndsWith(CombinedSuffix)) continue; // our chunk pieces only
                if (!AvalorRegion.InSkyMaze(go.transform.position)) continue; // never the overworld

                bool isWall = go.name.Contains("Wall");
                // A non-wall piece is hidden whenever the cutaway is on; a wall only when walls
                // are hidden as well. With the cutaway off, every matched renderer is enabled
                // again.
                bool hidden = CutawayActive && (isWall ? HideWallsToo : true);
                // Only renderers whose state actually changes are written and counted, so the
                // return value is the number toggled by this pass.
                if (mr.enabled != !hidden) { mr.enabled = !hidden; changed++; }
            }
            return changed;
        }
    }

    /// <summary>Reapplies the cutaway periodically while on, so tiles built later are caught.</summary>
    public class AvalorInspectDriver : MonoBehaviour
    {
        private float _timer;

        private void Update()
        {
            if (!AvalorInspect.CutawayActive) return;
            // When the local player is gone the cutaway is switched off and the maze shown again,
            // so it does not stay active into a later session.
            if (Player.m_localPlayer == null) { AvalorInspect.SetCutaway(false, false); return; }
            _timer += Time.deltaTime;
            // The timer resets to zero rather than subtracting, so passes run roughly once a
            // second at most and no missed passes are made up.
            if (_timer < 1f) return;
            _timer = 0f;
            AvalorInspect.Apply();
        }
    }

    public class AvalorOpenCommand : ConsoleCommand
    {
        public override string Name => "avalor_open";
        public override string Help => "Cutaway view of the maze for inspection. 'avalor_open' hides floors+ceilings and leaves the wall lattice (a floor plan from above - use with fly). 'avalor_open walls' hides the walls too. 'avalor_open off' restores. Local to you only.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            // Arguments are lowercased, so "OFF" and "Walls" work; anything unrecognised acts like
            // no argument.
            string mode = args != null && args.Length > 0 ? args[0].ToLower() : "";

            if (mode == "off")
            {
                AvalorInspect.SetCutaway(false, false);
                AvalorNet.Print("Avalor cutaway OFF - maze restored.");
                return;
            }

            // "all" is accepted as a synonym for "walls".
            bool walls = mode == "walls" || mode == "all";
            // Plain "avalor_open" toggles; "walls" always turns it on.
            bool on = walls || !AvalorInspect.CutawayActive;

            AvalorInspect.SetCutaway(on, walls);

            if (!on) AvalorNet.Print("Avalor cutaway OFF - maze restored.");
            else AvalorNet.Print(walls
                ? "Avalor cutaway ON (walls hidden too) - only props, chests and portals remain. Use 'fly'."
                : "Avalor cutaway ON - floors and ceilings hidden, wall lattice remains. Use 'fly'. 'avalor_open walls' to strip the walls, 'avalor_open off' to restore.");
        }
    }

    /// <summary>
    /// Teleports the caller to the maze's escape portal, next to the prize chest. Looks it
    /// up by searching the game's world database for the portal prefabs inside the labyrinth
    /// region, so it needs no stored coordinates. A client that sees no portal locally asks
    /// the server.
    /// </summary>
    public class AvalorTpEndCommand : ConsoleCommand
    {
        public override string Name => "avalor_tp_end";
        public override string Help => "Teleports you to the labyrinth's escape portal (the deepest point of the maze), next to the prize chest.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { AvalorNet.Print("You must be in-game."); return; }

            Dictionary<ZDOID, ZDO> dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) { AvalorNet.Print("Could not read the world object table."); return; }

            // The exit portal prefab, plus the other portal prefab as a fallback.
            int exitHash = StringExtensionMethods.GetStableHashCode("Avalor_ExitPortal");
            int startHash = StringExtensionMethods.GetStableHashCode("Avalor_OverworldPortal");

            Vector3 best = Vector3.zero;
            bool found = false;

            foreach (var entry in dict)
            {
                ZDO zdo = entry.Value;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                // The overworld portal prefab is accepted as well, but the region check below
                // still requires the position to lie inside the maze.
                if (prefab != exitHash && prefab != startHash) continue;

                Vector3 pos = zdo.GetPosition();
                // Must actually be inside the labyrinth region.
                if (!AvalorRegion.InSkyMaze(pos)) continue;

                best = pos;
                found = true;
                // The exit portal ends the search; an overworld portal is only kept until an exit turns up.
                if (prefab == exitHash) break;
            }

            if (!found)
            {
                // A client's world database has no portals unless they are standing in
                // the maze, so ask the server.
                if (AvalorNet.Role == AvalorNet.NetRole.Client && AvalorMazeGenerator.Instance != null)
                {
                    AvalorNet.Print("Exit not in local view - asking the server where it is...");
                    // Query 1 is the exit query; the coroutine below reads the answer under the
                    // same id.
                    AvalorNet.SendQuery(AvalorNet.QueryExit);
                    AvalorMazeGenerator.Instance.StartCoroutine(TpWhenAnswered(player));
                    return;
                }
                AvalorNet.Print("No maze exit portal found - has the labyrinth been generated? Try avalor_reset.");
                return;
            }

            TeleportToExit(player, best);
        }

        /// <summary>Waits for the server's answer to our exit query and teleports when it lands.</summary>
        private static System.Collections.IEnumerator TpWhenAnswered(Player p)
        {
            float waited = 0f;
            const float wait = 5f;
            while (waited < wait)
            {
                if (AvalorNet.TryGetFreshAnswer(AvalorNet.QueryExit, 6f, out bool found, out Vector3 fromServer))
                {
                    if (!found)
                        AvalorNet.Print("The server reports no maze exit exists - has the labyrinth been generated?");
                    else if (p != null)
                        TeleportToExit(p, fromServer);
                    yield break;
                }
                waited += Time.deltaTime;
                yield return null;
            }
            AvalorNet.Print("No answer from the server about the maze exit - try again.");
        }

        private static void TeleportToExit(Player player, Vector3 best)
        {
            // Put a platform under the landing spot.
            AvalorSafePlatform.Drop(best, 10f, 12f);

            // The teleport effect is shown only when the player starts outside the maze.
            bool blinksVisible = !AvalorRegion.InSkyMaze(player.transform.position);
            // The landing point is 1.5 up and 6 back along -Z from the portal: a portal at
            // (100,500,200) lands the player at (100,501.5,194).
            player.TeleportTo(best + new Vector3(0f, 1.5f, -6f), player.transform.rotation, blinksVisible);

            AvalorNet.Print($"Teleporting to the maze exit at {best:F0}. The blackmetal prize chest is beside it.");
            Jotunn.Logger.LogInfo($"[Avalor] avalor_tp_end: teleported player to maze exit {best:F0}.");
        }
    }
}
