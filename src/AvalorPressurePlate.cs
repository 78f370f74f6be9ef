/*
 * Makes a floor trap for the local player. When the local player enters the trigger, the plate
 * deals damage equal to a difficulty-based share of their current health, as poison or plain
 * damage. It then sends the spike RPC to all clients and rearms after a five-second coroutine.
 */
using System.Collections;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// A floor plate that hurts the local player by a share of their current health, scaled by the
    /// difficulty setting, fires the spike animation and then rearms after five seconds.
    /// </summary>
    public class AvalorPressurePlate : MonoBehaviour
    {
        public GameObject SpikePrefab;
        public bool IsPoison;
        private bool triggered = false;
        private const float PoisonSurvivalFloor = 6f;

        private void OnTriggerEnter(Collider other)
        {
            if (triggered) return;
            
            Player p = other.GetComponent<Player>();
            if (p != null)
            {
                // Each client handles only its own player, so one step applies damage once.
                if (p != Player.m_localPlayer) return;

                // Set before damage is dealt, so further entries are ignored until ResetCooldown
                // clears it.
                triggered = true;

                HitData hit = new HitData();
                hit.m_point = p.transform.position;

                float currentHealth = p.GetHealth();
                // 0.4 is used when no difficulty setting exists, or for a level other than Normal
                // or Hardcore.
                float damageFraction = 0.4f;
                if (MistsofAvalorPlugin.DifficultyConfig != null)
                {
                    if (MistsofAvalorPlugin.DifficultyConfig.Value == DifficultyLevel.Normal) damageFraction = 0.6f;
                    else if (MistsofAvalorPlugin.DifficultyConfig.Value == DifficultyLevel.Hardcore) damageFraction = 0.85f;
                }

                // Example: 100 current health on Normal gives 60 damage; on Hardcore, 85.
                float dmg = currentHealth * damageFraction;

                if (IsPoison)
                {
                    // Poison always leaves the player at least PoisonSurvivalFloor health.
                    dmg = Mathf.Max(0f, Mathf.Min(dmg, currentHealth - PoisonSurvivalFloor));
                    // Example: 10 health on Hardcore gives 8.5, capped to 10 − 6 = 4; with 5
                    // health the cap is negative, so the Max makes it 0.
                    hit.m_damage.m_poison = dmg;
                    var poisonPrefab = ZNetScene.instance?.GetPrefab("vfx_Blob_hit");
                    if (poisonPrefab != null)
                    {
                        UnityEngine.Object.Instantiate(poisonPrefab, p.transform.position, Quaternion.identity);
                    }
                }
                else
                {
                    hit.m_damage.m_damage = dmg;
                }
                
                p.Damage(hit);

                // Trigger animation on the spike prefab
                if (SpikePrefab != null)
                {
                    ZNetView znv = SpikePrefab.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        // Sent to everybody, so each client runs the spike animation on its own
                        // copy.
                        znv.InvokeRPC(ZNetView.Everybody, "TriggerSpikeAnim");
                    }
                }

                StartCoroutine(ResetCooldown());
            }
        }

        private IEnumerator ResetCooldown()
        {
            yield return new WaitForSeconds(5f);
            triggered = false;
        }
    }
}
