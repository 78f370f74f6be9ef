using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Walk-into-the-portal travel trigger for the decrepit Avalor portal chamber.
    /// </summary>
    public class AvalorPortalWalkTrigger : MonoBehaviour
    {
        private const float ChargeTime = 1.1f;
        private const float ReArmDelay = 6f;

        private static float s_suppressUntil;
        private float _charge;
        private bool _fired;

        /// <summary>Stands the walk trigger down briefly - used right after a walk TELEPORT, so a player who
        /// lands on a portal is not instantly bounced.</summary>
        public static void Suppress()
        {
            // Static, so it stands down every walk trigger for 6 s, not just this one.
            s_suppressUntil = Time.time + 6f;
        }

        private void OnTriggerExit(Collider other)
        {
            // Leaving is the only reset before firing; the charge does not decay while the player
            // stays.
            if (IsLocalPlayer(other)) _charge = 0f;
        }

        // the charge fills while the local player stays in the trigger and resets when they leave; travel
        // fires once it is full, then the trigger re-arms after a delay.
        private void OnTriggerStay(Collider other)
        {
            // Checked before charging, so no charge builds up while suppressed or already fired.
            if (_fired || Time.time < s_suppressUntil) return;
            if (!IsLocalPlayer(other)) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            _charge += Time.deltaTime;

            // drive the rune flare locally
            AvalorPortalRuneVFX vfx = GetComponentInParent<AvalorPortalRuneVFX>();
            if (vfx != null) vfx.Charge = Mathf.Clamp01(_charge / ChargeTime);

            if (_charge < ChargeTime)
            {
                player.Message(MessageHud.MessageType.Center, "The mists reach for you...");
                return;
            }

            _fired = true;
            // Suppressed before travel, so the portal the player lands on does not fire at once.
            Suppress();
            if (vfx != null) vfx.Discharge();

            // a completed walk home from WITHIN the sky labyrinth is reported as a clear. Gated on InSkyMaze so
            // ordinary portal trips into Avalor don't count.
            if (AvalorRegion.InSkyMaze(transform.position) && ZRoutedRpc.instance != null)
            {
                try
                {
                    PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                    if (profile != null) ZRoutedRpc.instance.InvokeRoutedRPC(AvalorNet.StatsClearRPC, profile.GetPlayerID(), profile.GetName());
                }
                catch (System.Exception ex)
                {
                    // The step-home below still runs, but the clear is lost if this fails.
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] could not report a labyrinth clear to the stats ledger - the trip home is unaffected. Reason: " + ex.Message);
                }
            }
            AvalorPortalTrigger.Travel(player, transform.position);
            _charge = 0f;
            // Until ReArm runs, this trigger ignores the player even after suppression ends.
            Invoke(nameof(ReArm), ReArmDelay);
        }

        private void ReArm()
        {
            _fired = false;
        }

        private static bool IsLocalPlayer(Collider other)
        {
            if (other == null || Player.m_localPlayer == null) return false;
            Player p = other.GetComponentInParent<Player>();
            // Only the local player's collider counts, so remote players standing in the portal
            // never charge it.
            return p != null && p == Player.m_localPlayer;
        }
    }
}
