using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Long-distance teleport gate to the Mists of Avalor. Travel is triggered
    /// either by the gate's Interactable or by standing in its walk trigger.
    /// </summary>
    public class AvalorPortal : MonoBehaviour
    {
        /// <summary>Spawn a portal at the given world position using portal_stone.</summary>
        public static void SpawnPortal(Vector3 position)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab("portal_stone");
            if (prefab != null)
            {
                // Snap to terrain height.
                float ground = position.y;
                // GetGroundHeight writes its out value even on failure, so the original height is
                // kept only by not assigning when it returns false.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out ground))
                {
                    position.y = ground;
                }

                GameObject portal = Object.Instantiate(prefab, position, Quaternion.identity);
                if (MistsofAvalorPlugin.DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo($"Spawned Avalor Portal at {position}");
                }
                // Added after instantiation so each spawned gate gets the Use and hover handling;
                // the prefab itself is left unchanged.
                portal.AddComponent<AvalorPortalTrigger>();
            }
        }

        /// <summary>
        /// Travel to the Mists of Avalor.
        ///
        /// Clients ask the server to ensure the maze exists and then land at the
        /// computed start location. The server builds the maze if it does not
        /// exist yet, waits for generation to finish, and lands the player at the
        /// maze's start location.
        /// </summary>
        public static void TeleportToAvalor(Player player)
        {
            if (AvalorMazeGenerator.Instance != null)
            {
                AvalorMazeGenerator.Instance.StartCoroutine(TeleportRoutine(player));
            }
            else
            {
                // With no generator instance there is nothing to run a coroutine on or build a
                // maze with, so the player is sent straight to the fixed maze center.
                player.TeleportTo(AvalorMazeGenerator.MazeCenter, player.transform.rotation, true);
            }
        }

        private static System.Collections.IEnumerator TeleportRoutine(Player player)
        {
            // Only a connected client takes this path; with no ZNet instance the code runs as the
            // server. The client cannot see generation state, so it waits a fixed 1.5 s instead of
            // polling and computes the start itself.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                player.Message(MessageHud.MessageType.Center, "Entering the Mists of Avalor...");

                // Ask the server to make sure the maze is built.
                ZRoutedRpc.instance?.InvokeRoutedRPC("weldevex.mistsofavalor.EnsureMaze");
                // Give the server a moment to react.
                yield return new WaitForSeconds(1.5f);

                // Land at the computed start location.
                Vector3 start = AvalorMazeGenerator.ComputeStartLocation();
                // The client drops a platform with a larger third argument (30 vs 12 on the server
                // path) because it may arrive before the maze pieces have replicated.
                AvalorSafePlatform.Drop(start, 8f, 30f);
                player.TeleportTo(start, player.transform.rotation, true);
                yield break;
            }

            // Generation is started only when the maze is absent; starting it again while one
            // exists would build a second copy.
            if (!AvalorMazeGenerator.MazeExistsInWorld())
            {
                player.Message(MessageHud.MessageType.Center,
                    "The mists gather...\nThe labyrinth is being forged. Hold fast.");
                AvalorMazeGenerator.Instance.StartCoroutine(AvalorMazeGenerator.Instance.GenerateMaze(null));
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "Entering the Mists of Avalor...");
                // Recover ZDO ownership of spawned objects before landing.
                AvalorMazeGenerator.Instance.RecoverSpawnedZDOs();
            }

            // Both branches converge here: on the server a fresh build and a recovery of an
            // existing maze are each awaited until IsGenerating clears, so landing never happens
            // mid-generation.
            yield return new WaitUntil(() => !AvalorMazeGenerator.Instance.IsGenerating);

            // Prefer the published start location, otherwise compute it.
            Vector3 landing = AvalorMazeGenerator.StartLocation != Vector3.zero
                ? AvalorMazeGenerator.StartLocation
                : AvalorMazeGenerator.ComputeStartLocation();

            AvalorSafePlatform.Drop(landing, 8f, 12f);
            player.TeleportTo(landing, player.transform.rotation, true);
        }
    }

    /// <summary>
    /// Invisible trigger volume inside the gate portal. While the local player is
    /// standing in it, charge builds for ~1 second; when charge is complete, the
    /// player travels through the portal and portals are suppressed for a few
    /// seconds so the traveller does not bounce back.
    /// </summary>
    public class AvalorPortalWalkTrigger : MonoBehaviour
    {
        /// <summary>Seconds of standing in the portal required before it fires.</summary>
        private const float ChargeTime = 1.1f;
        /// <summary>Seconds after the portal fires before it can fire again.</summary>
        private const float ReArmDelay = 6f;

        /// <summary>
        /// Static so every gate shares one cooldown: arriving next to the destination gate must not
        /// fire it on the first frame.
        /// </summary>
        private static float s_suppressUntil;

        private float _charge;
        private bool _fired;

        /// <summary>
        /// Suppress walk-through portals for <see cref="ReArmDelay"/> seconds so the
        /// traveller does not immediately bounce back through a gate.
        /// </summary>
        public static void Suppress() => s_suppressUntil = Time.time + ReArmDelay;

        private void OnTriggerExit(Collider other)
        {
            if (IsLocalPlayer(other))
            {
                _charge = 0f;
            }
        }

        private void OnTriggerStay(Collider other)
        {
            // _fired blocks this gate until ReArm runs; s_suppressUntil blocks all gates. Both are
            // checked before the player test so a suppressed gate does no work.
            if (_fired || Time.time < s_suppressUntil)
            {
                return;
            }
            if (!IsLocalPlayer(other))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Charge only builds while the local player stays inside; OnTriggerExit resets it, so
            // stepping out and back in restarts the full 1.1 s.
            _charge += Time.deltaTime;

            var rune = GetComponentInParent<AvalorPortalRuneVFX>();
            if (rune != null)
            {
                // Normalised to 0..1 for the rune, e.g. 0.55 s of charge gives 0.5.
                rune.Charge = Mathf.Clamp01(_charge / ChargeTime);
            }

            if (_charge < ChargeTime)
            {
                player.Message(MessageHud.MessageType.Center, "The mists reach for you...");
                return;
            }

            // Set and suppressed before Travel, so later OnTriggerStay calls in the same or next
            // frames cannot start a second teleport.
            _fired = true;
            Suppress();
            if (rune != null)
            {
                rune.Discharge();
            }
            AvalorPortalTrigger.Travel(player, transform.position);
            _charge = 0f;
            // Re-arms after the same 6 s as the global suppression, so this gate and all others
            // come back together.
            Invoke(nameof(ReArm), ReArmDelay);
        }

        private void ReArm() => _fired = false;

        private static bool IsLocalPlayer(Collider other)
        {
            if (other == null || Player.m_localPlayer == null)
            {
                return false;
            }
            var player = other.GetComponentInParent<Player>();
            return player != null && player == Player.m_localPlayer;
        }
    }

    /// <summary>
    /// Subtle pulsing glow for the gate's point light. Purely cosmetic.
    /// </summary>
    public class AvalorPortalGlow : MonoBehaviour
    {
        private Light _light;
        private float _base;

        private void Awake()
        {
            _light = GetComponent<Light>();
            if (_light != null)
            {
                // Captured once so the pulse scales the authored intensity instead of compounding
                // on its own output.
                _base = _light.intensity;
            }
        }

        private void Update()
        {
            if (_light == null)
            {
                return;
            }
            float t = Time.time;
            // Two sines at unrelated rates avoid an obvious repeat; the factor stays between 0.56
            // and 1.08 of the original intensity.
            float pulse = 0.82f + 0.18f * Mathf.Sin(t * 1.6f) + 0.08f * Mathf.Sin(t * 0.53f);
            _light.intensity = _base * pulse;
        }
    }

    /// <summary>
    /// Interactable component on a spawned Avalor Portal.
    /// Pressing Use triggers travel: from inside the maze it returns the player
    /// to the Waking World, otherwise it teleports the player into the Mists of
    /// Avalor.
    /// </summary>
    public class AvalorPortalTrigger : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Core teleport sequence. Called by both <see cref="Interact"/> and
        /// <see cref="AvalorPortalWalkTrigger"/>.
        /// </summary>
        public static void Travel(Player player, Vector3 gatePos)
        {
            if (player == null)
            {
                return;
            }

            // Direction is decided by where the gate stands, not where the player is: a gate
            // inside the maze always leads out.
            if (AvalorRegion.InSkyMaze(gatePos))
            {
                player.Message(MessageHud.MessageType.Center, "Returning to the Waking World...");
                Vector3 target;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 p))
                {
                    // Raised 1.5 m so the player lands above the start temple marker rather than
                    // inside the ground.
                    target = p + new Vector3(0f, 1.5f, 0f);
                }
                else
                {
                    // Fallback when the start temple location is unknown; 50 m up leaves room to
                    // fall onto terrain near the origin.
                    target = new Vector3(0f, 50f, 0f);
                }
                // Suppression happens before teleporting on both paths so the gate at the arrival
                // point cannot send the player straight back.
                AvalorPortalWalkTrigger.Suppress();
                player.TeleportTo(target, player.transform.rotation, false);
            }
            else
            {
                AvalorPortalWalkTrigger.Suppress();
                AvalorPortal.TeleportToAvalor(player);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain Use press travels; hold and alternate use are refused.
            if (hold || alt)
            {
                return false;
            }

            Player player = user as Player;
            if (player == null)
            {
                return false;
            }

            Travel(player, transform.position);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // This portal does not accept item-on-use.
            return false;
        }
        // Hoverable Interface implementation
        public string GetHoverText()
        {
            if (AvalorRegion.InSkyMaze(transform.position))
            {
                return Localization.instance.Localize("Step through to return to the Waking World\n[<color=yellow><b>$KEY_Use</b></color>] Return now");
            }
            return Localization.instance.Localize("Step through to enter the Mists of Avalor\n[<color=yellow><b>$KEY_Use</b></color>] Enter now");
        }
        public string GetHoverName()
        {
            return "Decrepit Avalor Portal";
        }
    }
}
