using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Switches a mob between its walk and run speed: it only runs once it is alerted.
    /// </summary>
    public class AvalorMobBehavior : MonoBehaviour
    {
        private BaseAI ai;
        private Character character;
        private float originalRunSpeed;
        private float originalWalkSpeed;

        private float updateTimer = 0f;

        void Start()
        {
            ai = GetComponent<BaseAI>();
            character = GetComponent<Character>();

            if (character != null)
            {
                originalRunSpeed = character.m_runSpeed;
                // Caches m_speed, not m_walkSpeed; it is read once in Start, after any mutation
                // applied at spawn.
                originalWalkSpeed = character.m_speed;
            }
        }

        void Update()
        {
            updateTimer += Time.deltaTime;
            if (updateTimer < 1f)
                return;

            updateTimer = 0f;

            if (ai != null && character != null)
            {
                // While unaware, the run speed is capped at the cached base speed, so an unalerted
                // mob cannot sprint.
                if (!ai.IsAlerted())
                {
                    // Walk speed while idle/unaware
                    character.m_runSpeed = originalWalkSpeed;
                }
                else
                {
                    // Run speed while aggroed
                    character.m_runSpeed = originalRunSpeed;
                }
            }
        }
    }
}
