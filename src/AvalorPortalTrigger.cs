using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Turns a portal into an Avalor travel gateway: hovering shows a yellow name, and pressing the use key
    /// steps the player through to Avalor or back out. Used by both the ruin's decrepit portal and the labyrinth
    /// exit portal. The walk-into path is <see cref="AvalorPortalWalkTrigger"/>.
    /// </summary>
    public class AvalorPortalTrigger : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>The shared travel action, so walking into the gateway and pressing the key both work.</summary>
        public static void Travel(Player player, Vector3 gatePos)
        {
            if (player == null) return;

            // The direction depends on where the gate stands: inside the sky labyrinth it leads
            // home, and anywhere else it leads in.
            if (AvalorRegion.InSkyMaze(gatePos))
            {
                player.Message(MessageHud.MessageType.Center, "Returning to the Waking World...");
                Vector3 spawnPos;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out spawnPos))
                {
                    // Lifted 1.5 m above the start temple marker. Without a temple it falls back
                    // to a fixed point 50 m up at the origin.
                    spawnPos = spawnPos + new Vector3(0, 1.5f, 0);
                }
                else
                {
                    spawnPos = new Vector3(0, 50, 0);
                }
                // Suppressed so a landing on a portal does not bounce the player straight back.
                AvalorPortalWalkTrigger.Suppress();
                bool placed = player.TeleportTo(spawnPos, player.transform.rotation, false);
                AvalorArrivalWatch.Begin(player, spawnPos, "return to the Waking World", placed);
            }
            else
            {
                AvalorPortalWalkTrigger.Suppress();
                AvalorPortal.TeleportToAvalor(player);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold and alt uses are refused, so a held use key does not trigger travel again.
            if (hold || alt) return false;
            Player player = user as Player;
            if (player == null) return false;
            Travel(player, transform.position);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText()
        {
            if (AvalorRegion.InSkyMaze(transform.position))
            {
                return Localization.instance.Localize("Step through to return to the Waking World\n[<color=yellow><b>$KEY_Use</b></color>] Return now");
            }
            return Localization.instance.Localize("Step through to enter the Mists of Avalor\n[<color=yellow><b>$KEY_Use</b></color>] Enter now");
        }

        public string GetHoverName() { return "Decrepit Avalor Portal"; }

        public float GetHoverOffset() { return 0f; }
    }
}
