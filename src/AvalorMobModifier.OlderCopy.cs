using UnityEngine;

namespace MistsofAvalor
{
    public static class AvalorMobModifier
    {
        public const string SubBossZDOKey = "AvalorSubBoss";
        /// <summary>
        /// Any forceLevel of 0 or below falls back to the difficulty level.
        /// </summary>
        public static void MutateIntoSubBoss(GameObject mob, DifficultyLevel diff, int forceLevel = 0)
        {
            Character c = mob.GetComponent<Character>();
            if (c == null) return;

            // forceLevel lifts the MUTATED mob to a fixed level, for the rare named mob
            c.SetLevel(forceLevel > 0 ? forceLevel : (diff == DifficultyLevel.Hardcore ? 3 : 2));

            c.SetMaxHealth(c.GetMaxHealth() * 1.2f);

            // The stored value is variant + 1 (1 to 5), so a stored 0 means the mob is not a
            // sub-boss.
            int variant = Random.Range(0, 5);
            // Record the variant so every client paints the same special on its own copy - the spawner cannot
            // always reach the object it instantiated (see the field comment on AvalorMobDirector).
            ZNetView mobZnv = mob.GetComponent<ZNetView>();
            if (mobZnv != null && mobZnv.IsValid() && mobZnv.GetZDO() != null)
                mobZnv.GetZDO().Set(SubBossZDOKey, variant + 1);
            // 0 = GOLIATH   - tougher still: health 2.5x on top of the base 1.2x.
            if (variant == 0) c.SetMaxHealth(c.GetMaxHealth() * 2.5f);

            // Example: a Goliath on Hardcore has 1.2 * 2.5 * 2.5 = 7.5 times base health.
            if (diff == DifficultyLevel.Normal) c.SetMaxHealth(c.GetMaxHealth() * 1.5f);
            else if (diff == DifficultyLevel.Hardcore) c.SetMaxHealth(c.GetMaxHealth() * 2.5f);

            // Refills to the final maximum so the mob starts at full health.
            c.SetHealth(c.GetMaxHealth());

            ApplyLocalMutations(mob, variant, diff);
        }

        /// <summary>
        /// The cosmetic and behavioural part of the sub-boss mutation, split out so it can be applied on a machine
        /// that did NOT do the spawning.  Every mutation is derived from the deterministic <paramref name="variant"/>
        /// the spawner recorded under SubBossZDOKey; health and level replicate on their own (level and max-health
        /// are ZDO-synced), so only these purely-client-side changes need abstracting.
        /// </summary>
        public static void ApplyLocalMutations(GameObject mob, int variant, DifficultyLevel diff)
        {
            Character c = mob.GetComponent<Character>();
            if (c == null) return;

            float scaleMult = 1.0f;
            string prefix = null;

            // variant must be 0 to 4; any other value leaves scale 1 and adds no name prefix.
            if (variant == 0)
            {
                // GOLIATH - a larger body that cannot be staggered.
                scaleMult = 1.2f;
                c.m_staggerDamageFactor = 0f;
                prefix = "Goliath ";
            }
            else if (variant == 1)
            {
                scaleMult = 1.1f;
                c.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
                prefix = "Venomous ";
            }
            else if (variant == 2)
            {
                scaleMult = 1.1f;
                c.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
                prefix = "Glacial ";
            }
            else if (variant == 3)
            {
                scaleMult = 1.05f;
                c.m_damageModifiers.m_blunt = HitData.DamageModifier.Resistant;
                c.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
                c.m_damageModifiers.m_pierce = HitData.DamageModifier.Resistant;
                prefix = "Vampiric ";
            }
            else if (variant == 4)
            {
                scaleMult = 1.1f;
                c.m_damageModifiers.m_lightning = HitData.DamageModifier.Immune;
                c.m_runSpeed *= 1.3f;
                c.m_speed *= 1.3f;
                prefix = "Lightning ";
            }

            // Multiplies the current scale, so applying it twice to one object enlarges the mob
            // again.
            mob.transform.localScale *= scaleMult;

            AvalorianName.Apply(c);

            // Name the mutated mob by its variant. Applied here, beside the mutation itself, so a copy mirrored onto
            // a machine that did not do the spawning is named too; a name that already carries the prefix keeps it once.
            if (prefix != null && !c.m_name.StartsWith(prefix, System.StringComparison.Ordinal))
                c.m_name = prefix + c.m_name;

            // put the mob in the undead faction and the Avalor undead group
            c.m_faction = Character.Faction.Undead;
            c.m_group = "Avalor_Undead";

            if (diff == DifficultyLevel.Normal)
            {
                c.m_speed *= 1.15f;
                c.m_walkSpeed *= 1.15f;
                c.m_runSpeed *= 1.15f;
            }
            else if (diff == DifficultyLevel.Hardcore)
            {
                c.m_speed *= 1.35f;
                c.m_walkSpeed *= 1.35f;
                c.m_runSpeed *= 1.35f;
            }

            // Only one behaviour component is added, however often the mutation is applied.
            if (mob.GetComponent<AvalorMobBehavior>() == null)
                mob.AddComponent<AvalorMobBehavior>();

            CharacterDrop cd = mob.GetComponent<CharacterDrop>();
            if (cd == null)
                cd = mob.gameObject.AddComponent<CharacterDrop>();

            // 18% chance to drop the key
            GameObject keyPrefab = ZNetScene.instance?.GetPrefab("Avalor_Key");
            if (keyPrefab != null)
            {
                CharacterDrop.Drop keyDrop = new CharacterDrop.Drop
                {
                    m_prefab = keyPrefab,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_chance = 0.18f,
                    m_levelMultiplier = false,
                    m_dontScale = true
                };
                // m_drops is not created here, unlike the other drop helpers, and a repeat call
                // adds the key a second time.
                cd.m_drops.Add(keyDrop);
            }
        }
    }
}
