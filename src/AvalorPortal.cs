using System.Collections;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Composed, interactable decrepit Avalor portal with yellow hover text and text prompt.
    /// </summary>
    public class AvalorPortal : MonoBehaviour
    {
        /// <summary>
        /// If the ground lookup fails, the given height is kept.
        /// </summary>
        public static void SpawnPortal(Vector3 position)
        {
            GameObject portalPrefab = ZNetScene.instance?.GetPrefab("portal_stone");
            if (portalPrefab != null)
            {
                // Snap to ground to guarantee no floating
                float groundY = position.y;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out groundY))
                {
                    position.y = groundY;
                }

                GameObject stone = UnityEngine.Object.Instantiate(portalPrefab, position, Quaternion.identity);
                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo("Spawned Avalor Portal at " + position);
                }

                // Add custom trigger interaction
                stone.AddComponent<AvalorPortalTrigger>();
            }
        }

        public static void TeleportToAvalor(Player player)
        {
            if (AvalorMazeGenerator.Instance != null)
            {
                // Runs on the generator's MonoBehaviour, because this static method has no
                // instance to host a coroutine.
                AvalorMazeGenerator.Instance.StartCoroutine(TeleportRoutine(player));
            }
            else
            {
                // Generator absent: a raw centre teleport, with the arrival watched.
                Vector3 fallback = AvalorMazeGenerator.MazeCenter;
                bool placed = player.TeleportTo(fallback, player.transform.rotation, true);
                AvalorArrivalWatch.Begin(player, fallback, "labyrinth (no generator - raw centre)", placed);
            }
        }

        private static IEnumerator TeleportRoutine(Player player)
        {
            // A client asks the server to build the maze and then waits a fixed time with no
            // confirmation. That is why footing is placed before the teleport.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                player.Message(MessageHud.MessageType.Center, "Entering the Mists of Avalor...");
                ZRoutedRpc.instance?.InvokeRoutedRPC(AvalorNet.EnsureMazeRPC);
                yield return new WaitForSeconds(1.5f); // wait for maze to replicate locally
                // compute the spawn cell locally
                Vector3 target = AvalorMazeGenerator.ComputeStartLocation();
                // Drop a footing FIRST so the guest has something to land on before the maze replicates.
                AvalorSafePlatform.Drop(target, 8f, 30f);
                bool placed = player.TeleportTo(target, player.transform.rotation, true);
                AvalorArrivalWatch.Begin(player, target, "labyrinth entrance (guest)", placed);
                yield break;
            }

            // Host path: generate a missing maze, or recover the spawned objects of an existing
            // one.
            if (!AvalorMazeGenerator.MazeExistsInWorld())
            {
                player.Message(MessageHud.MessageType.Center, "The mists gather...\nThe labyrinth is being forged. Hold fast.");
                AvalorMazeGenerator.Instance.StartCoroutine(AvalorMazeGenerator.Instance.GenerateMaze());
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "Entering the Mists of Avalor...");
                AvalorMazeGenerator.Instance.RecoverSpawnedZDOs();
            }

            // wait for maze generation to complete if it is running
            yield return new WaitUntil(() => !AvalorMazeGenerator.Instance.IsGenerating);

            // Vector3.zero is treated as "start not recorded".
            Vector3 start = AvalorMazeGenerator.StartLocation != Vector3.zero ? AvalorMazeGenerator.StartLocation : AvalorMazeGenerator.ComputeStartLocation();
            // footing at the drop
            AvalorSafePlatform.Drop(start, 8f, 12f);
            bool started = player.TeleportTo(start, player.transform.rotation, true);
            AvalorArrivalWatch.Begin(player, start, "labyrinth entrance", started);
        }
    }
}
