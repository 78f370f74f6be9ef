using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace MistsofAvalor
{
    public class AvalorResetManager : MonoBehaviour
    {
        public static AvalorResetManager Instance { get; private set; }

        // 24 = once a day. Admin-only, synchronized from the server.
        public static ConfigEntry<float> ResetTimerHours;

        private float lastGeneratedTime;
        private float checkTimer;

        private void Awake()
        {
            Instance = this;
            // Bound on the plugin's config; IsAdminOnly makes the server's value the one that
            // counts.
            ResetTimerHours = MistsofAvalorPlugin.Instance.Config.Bind(
                "General", "MazeResetIntervalHours", 24f,
                new ConfigDescription("How often (in real hours) the maze regenerates automatically.",
                    new AcceptableValueRange<float>(0.5f, 720f),   // 0.5 = floor. 30-day ceiling.
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        public void MarkGenerated()
        {
            this.lastGeneratedTime = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            // Server-authority only: regenerating destroys the labyrinth's ZDOs for every
            // connected client, so only the authority may decide when that happens.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            checkTimer += Time.deltaTime;
            // The elapsed-time check runs about once a minute, not on every frame.
            if (checkTimer < 60f) return;
            checkTimer = 0f;

            // Zero means MarkGenerated has never run, so no reset is due before the first
            // generation.
            if (lastGeneratedTime == 0f) return;
            if (ResetTimerHours.Value <= 0f) return;

            // Real seconds converted to hours; for example, 86400 s since the last generation
            // gives 24 h, which triggers a reset at the default setting.
            float elapsedHours = (Time.realtimeSinceStartup - lastGeneratedTime) / 3600f;
            if (elapsedHours >= ResetTimerHours.Value)
            {
                // When players are inside, lastGeneratedTime stays unchanged, so the reset is
                // tried again each minute until the maze is empty.
                TryResetMaze();
            }
        }

        private void TryResetMaze()
        {
            // The timed reset waits while anyone is inside.
            if (!AvalorNet.AnyPlayersInMaze(400f))
            {
                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Logger.LogInfo("Avalor Reset Timer reached. No players inside. Regenerating maze.");
                }

                WipeSkyZone(AvalorMazeGenerator.MazeCenter, 2000f);
                AvalorMazeGenerator.Instance?.StartCoroutine(AvalorMazeGenerator.Instance.GenerateMaze(null));
            }
            else
            {
                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Logger.LogInfo("Avalor Reset Timer reached, but players are inside. Waiting...");
                }
            }
        }

        public void ForceResetMaze(bool remote = false)
        {
            Vector3 actualMazeCenter = AvalorMazeGenerator.MazeCenter;

            // Use a much larger radius for the local player check since the maze is deep.
            if (Player.m_localPlayer != null && !remote && Vector3.Distance(Player.m_localPlayer.transform.position, actualMazeCenter) > 2000f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You must be inside Avalor to run avalor_reset!");
                Logger.LogWarning("avalor_reset failed: Player is too far away. The maze zone is not loaded.");
                return;
            }

            // Evacuate anyone still inside BEFORE wiping: the wipe destroys the zone's ZDOs on
            // every client, so a player standing in the maze would lose the ground under him.
            if (AvalorNet.AnyPlayersInMaze(400f) && ZRoutedRpc.instance != null)
            {
                Logger.LogInfo("[Avalor] maze reset with players inside - broadcasting evacuation first.");
                // Sent to everybody; each machine's RPC_Evacuate moves only its own player, and
                // only if that player is inside the maze.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, AvalorNet.EvacuateRPC);
                StartCoroutine(WipeAfterEvacuation(remote));
                return;
            }

            DoForceReset(remote);
        }

        private System.Collections.IEnumerator WipeAfterEvacuation(bool remote)
        {
            // Give each client time to teleport out, then wait up to ten seconds in total for
            // the maze to empty.
            yield return new WaitForSeconds(3.5f);
            // Counts the 3.5 s already waited, so there are at most seven one-second polls; the
            // wipe then goes ahead even if someone is still inside.
            for (float waited = 3.5f;
                 waited < 10f && AvalorNet.AnyPlayersInMaze(400f);
                 waited += 1f)
            {
                yield return new WaitForSeconds(1f);
            }
            DoForceReset(remote);
        }

        private void DoForceReset(bool remote)
        {
            if (MistsofAvalorPlugin.DebugLogging.Value)
            {
                 Logger.LogInfo("Forcing Maze Reset! Wiping zone safely...");
            }

            WipeSkyZone(AvalorMazeGenerator.MazeCenter, 2000f);

            if (AvalorMazeGenerator.Instance != null)
            {
                // Stopped before starting the new generation so that it cannot overlap an earlier
                // one still running.
                AvalorMazeGenerator.Instance.StopAllCoroutines();

                AvalorMazeGenerator.Instance.StartCoroutine(AvalorMazeGenerator.Instance.GenerateMaze(() =>
                {
                    if (Player.m_localPlayer != null && !remote)
                    {
                        // The slab is dropped before the teleport so the player arrives on
                        // something solid; it is 10 by 10 and lasts 10 seconds.
                        AvalorSafePlatform.Drop(AvalorMazeGenerator.StartLocation, 10f, 10f);
                        Player.m_localPlayer.TeleportTo(AvalorMazeGenerator.StartLocation, Player.m_localPlayer.transform.rotation, true);
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Maze reset! Teleported to start.");
                    }
                    else if (Player.m_localPlayer != null && remote)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Maze reset remotely! You have not been teleported.");
                    }
                }));
            }
        }

        /// <summary>
        /// Removes every ZDO in the sky region (optionally within `radius` of `center`) except
        /// player bodies and tombstones, then destroys any loaded network objects but players and graves
        /// left in the same area. `radius = 0` means "the whole region".
        /// </summary>
        public void WipeSkyZone(Vector3 center, float radius)
        {
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;

            // Stop in-flight spawn waves - otherwise leftover coroutines refill what we just cleared.
            AvalorMazeGenerator.Instance?.StopAllCoroutines();
            AvalorMazeGenerator.Instance?.spawnedZDOs.Clear();
            AvalorMobDirector.Instance?.OnMazeWiped();
            AvalorHuntEnforcer.Forget();

            // Player bodies and their tombstones are never the maze's to destroy.
            int playerHash = "Player".GetStableHashCode();
            int tombstoneHash = "Player_tombstone".GetStableHashCode();

            // A radius of zero or less turns off the distance filter.
            bool scoped = radius > 0f;

            var dict = AvalorMazeGenerator.GetZDODictionary();
            // ZDOs are collected first and destroyed afterwards, so the dictionary is never
            // changed while it is being enumerated.
            var victims = new List<ZDO>();

            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    ZDO z = kv.Value;
                    if (z == null) continue;

                    Vector3 p = z.GetPosition();
                    if (!AvalorRegion.InSkyMaze(p)) continue;
                    if (scoped && Vector3.Distance(p, center) > radius) continue;

                    int prefab = z.GetPrefab();
                    if (prefab == playerHash || prefab == tombstoneHash) continue;

                    victims.Add(z);
                }
            }

            long sessionUid = ZDOMan.GetSessionID();

            foreach (ZDO zdo in victims)
            {
                // A loaded object is destroyed through its view, after claiming ownership, so that
                // the scene and the ZDO go away together; an unloaded ZDO is destroyed directly.
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view != null)
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    if (!zdo.IsOwner()) zdo.SetOwner(sessionUid);
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }

            // Loaded network objects in the sky region that the dictionary pass did not reach.
            int loosened = 0;
            foreach (var view in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Player objects and tombstones are skipped here as well, as in the dictionary pass.
                if (view == null || view.GetComponent<Player>() != null || view.GetComponent<TombStone>() != null) continue;

                Vector3 p = view.transform.position;
                if (!AvalorRegion.InSkyMaze(p)) continue;
                if (scoped && Vector3.Distance(p, center) > radius) continue;

                ZNetScene.instance.Destroy(view.gameObject);
                loosened++;
            }

            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Logger.LogInfo($"[Avalor] WipeSkyZone cleared {victims.Count} ZDO(s) + {loosened} loaded straggler(s) in the sky region.");
            }
        }
    }
}
