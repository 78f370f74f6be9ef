using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Turns Avalor-spawned mobs into sub-boss variants and keeps their loot tables down to the
    /// Avalor key alone.
    /// </summary>
    public static class AvalorMobModifier
    {
        /// <summary>
        /// Holds the sub-boss variant plus one (1-5), so a stored value is never zero, even for the
        /// Giant variant 0.
        /// </summary>
        public const string SubBossZDOKey = "AvalorSubBoss";

        /// Avalorian Key drop chances per kill class - server config, with fallbacks when the config is absent.
        /// Regular mobs default to 5%, Sub-Bosses to 24%, bosses to 100%.
        public static float AvalorianKeyChance
        {
            get { return Chance(MistsofAvalorPlugin.KeyChanceRegular, 0.05f); }
        }

        public static float SubBossKeyChance
        {
            get { return Chance(MistsofAvalorPlugin.KeyChanceSubBoss, 0.24f); }
        }

        public static float BossKeyChance
        {
            get { return Chance(MistsofAvalorPlugin.KeyChanceBoss, 1.00f); }
        }

        /// <summary>
        /// A null entry means the config is not bound. The value is not clamped, so a configured
        /// chance outside 0-1 passes straight through.
        /// </summary>
        private static float Chance(ConfigEntry<float> entry, float fallback)
        {
            return entry == null ? fallback : entry.Value;
        }

        /// <summary>The drop chance for an Avalor-spawned mob class: boss, sub-boss, or ordinary labyrinth mob.</summary>
        public static float KeyChanceFor(bool boss, bool subBoss)
        {
            // Boss takes precedence when both flags are set.
            if (boss) return BossKeyChance;
            if (subBoss) return SubBossKeyChance;
            return AvalorianKeyChance;
        }

        public static bool AntiFarmOn
        {
            // With no config entry, anti-farm counts as on.
            get { return MistsofAvalorPlugin.AntiFarm == null || MistsofAvalorPlugin.AntiFarm.Value; }
        }

        /// <summary>
        /// Strips the prefab's OWN loot table off a dungeon mob so the only thing it can possibly drop is the Avalor
        /// key. Tamed mobs keep theirs.
        /// </summary>
        public static void StripInheritedDrops(Character c)
        {
            // Call this before EnsureKeyDrop. It clears every entry, including a key entry added
            // earlier.
            if (c == null || c.IsTamed()) return;
            var drop = c.GetComponent<CharacterDrop>();
            if (drop == null || drop.m_drops == null || drop.m_drops.Count == 0) return;
            drop.m_drops.Clear();
        }

        // Adds the Avalor key to the mob's drop table at the given chance, or raises an existing key entry to it.
        // The drop is rolled by the engine when the mob dies.
        public static void EnsureKeyDrop(GameObject mob, float chance)
        {
            if (mob == null) return;

            // Without a registered key prefab nothing is added, and the mob keeps whatever table
            // it has.
            GameObject key = ZNetScene.instance?.GetPrefab("Avalor_Key");
            if (key == null) return;

            CharacterDrop drop = mob.GetComponent<CharacterDrop>();
            if (drop == null) drop = mob.AddComponent<CharacterDrop>();
            if (drop.m_drops == null) drop.m_drops = new List<CharacterDrop.Drop>();

            // Entries are matched by prefab reference, and only the first match is updated. The
            // chance only ever rises: an existing 0.5 stays 0.5 when 0.24 is requested.
            foreach (CharacterDrop.Drop existing in drop.m_drops)
            {
                if (existing != null && existing.m_prefab == key)
                {
                    if (existing.m_chance < chance) existing.m_chance = chance;
                    existing.m_amountMin = 1;
                    existing.m_amountMax = 1;
                    // Exactly one key, whatever the mob's level.
                    existing.m_levelMultiplier = false;
                    existing.m_dontScale = true;
                    return;
                }
            }

            drop.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = key,
                m_amountMin = 1,
                m_amountMax = 1,
                m_chance = chance,
                m_levelMultiplier = false,
                m_dontScale = true
            });
        }

        /// <summary>
        /// forceLevel above zero overrides the difficulty level (Hardcore 3, otherwise 2). The
        /// health multipliers compound because each one reads the current max. From 100: Giant on
        /// Hardcore gives 100 × 1.2 × 2.5 × 2.5 = 750, and a non-Giant on Normal gives 180. Other
        /// difficulties get only the 1.2.
        /// </summary>
        public static void MutateIntoSubBoss(GameObject mob, DifficultyLevel diff, int forceLevel = 0)
        {
            Character character = mob.GetComponent<Character>();
            if (character == null) return;

            character.SetLevel(forceLevel > 0 ? forceLevel : (diff == DifficultyLevel.Hardcore ? 3 : 2));
            // Base health increase
            character.SetMaxHealth(character.GetMaxHealth() * 1.2f);

            // 0=Giant/Alpha (Big), 1=Venom (Poison), 2=Frost (Frost), 3=Vampire (Physical), 4=Spark (Lightning)
            int variant = UnityEngine.Random.Range(0, 5);
            // The variant reaches the ZDO only when the net view is valid. The local mutations
            // below run either way.
            ZNetView nview = mob.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO() != null)
            {
                nview.GetZDO().Set(SubBossZDOKey, variant + 1);
            }

            if (variant == 0) character.SetMaxHealth(character.GetMaxHealth() * 2.5f);

            // Hardcore/Very Hard extra health setup
            if (diff == DifficultyLevel.Normal) character.SetMaxHealth(character.GetMaxHealth() * 1.5f);
            else if (diff == DifficultyLevel.Hardcore) character.SetMaxHealth(character.GetMaxHealth() * 2.5f);

            // Healing comes after every multiplier. Otherwise the mob would start below its final
            // maximum.
            character.SetHealth(character.GetMaxHealth()); // Heal to new max

            ApplyLocalMutations(mob, variant, diff);
        }

        /// <summary>
        /// Edits fields on this instance only and takes the variant as an argument instead of
        /// rolling one. Each call multiplies scale and speeds again; only the name prefix is
        /// guarded against repeats.
        /// </summary>
        public static void ApplyLocalMutations(GameObject mob, int variant, DifficultyLevel diff)
        {
            Character character = mob.GetComponent<Character>();
            if (character == null) return;

            float scaleFactor = 1f;
            string prefix = null;

            // A variant outside 0-4 gets scale 1 and no prefix, but faction, difficulty speed and
            // key drop still apply.
            switch (variant)
            {
                case 0: // Giant/Alpha (Big)
                    scaleFactor = 1.2f;
                    character.m_staggerDamageFactor = 0f; // Boss unstaggerable
                    prefix = "Goliath ";
                    break;
                case 1: // Venomous (Poison immune)
                    scaleFactor = 1.1f;
                    character.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
                    prefix = "Venomous ";
                    break;
                case 2: // Glacial (Frost immune)
                    scaleFactor = 1.1f;
                    character.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
                    prefix = "Glacial ";
                    break;
                case 3: // Vampiric (Resist all phys)
                    scaleFactor = 1.05f;
                    character.m_damageModifiers.m_blunt = HitData.DamageModifier.Resistant;
                    character.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
                    character.m_damageModifiers.m_pierce = HitData.DamageModifier.Resistant;
                    prefix = "Vampiric ";
                    break;
                case 4: // Spark (Lightning immune + Speed 1.3)
                    scaleFactor = 1.1f;
                    character.m_damageModifiers.m_lightning = HitData.DamageModifier.Immune;
                    // This stacks with the difficulty multiplier below, so a Hardcore Spark runs
                    // at 1.3 × 1.35 ≈ 1.76 times its base speed.
                    character.m_runSpeed *= 1.3f;
                    character.m_speed *= 1.3f;
                    prefix = "Lightning ";
                    break;
            }

            mob.transform.localScale *= scaleFactor;
            AvalorianName.Apply(character);
            // AvalorianName.Apply runs first so the prefix goes in front of its result. The
            // StartsWith check keeps a second call from doubling the prefix.
            if (prefix != null && !character.m_name.StartsWith(prefix, StringComparison.Ordinal)) character.m_name = prefix + character.m_name;

            character.m_faction = Character.Faction.Undead; // Group Avalor_Undead
            character.m_group = "Avalor_Undead";

            // Apply Speed multipliers based on difficulty
            if (diff == DifficultyLevel.Normal) { character.m_speed *= 1.15f; character.m_walkSpeed *= 1.15f; character.m_runSpeed *= 1.15f; }
            else if (diff == DifficultyLevel.Hardcore) { character.m_speed *= 1.35f; character.m_walkSpeed *= 1.35f; character.m_runSpeed *= 1.35f; }

            // Added only once. Its Start runs after this method returns, so it captures the speeds
            // already multiplied above.
            if (mob.GetComponent<AvalorMobBehavior>() == null) mob.AddComponent<AvalorMobBehavior>();

            // Always the sub-boss chance here. A higher chance already on the table is kept,
            // because EnsureKeyDrop never lowers one.
            EnsureKeyDrop(mob, SubBossKeyChance);
        }
    }

    /// <summary>
    /// Once a second, sets the run speed to the captured run speed while alerted. Otherwise it uses
    /// the captured m_speed, so an unalerted mob runs no faster than its base speed.
    /// </summary>
    public class AvalorMobBehavior : MonoBehaviour
    {
        private BaseAI ai;
        private Character character;
        private float originalRunSpeed, originalWalkSpeed;
        private float updateTimer;
        private void Start()
        {
            ai = GetComponent<BaseAI>();
            character = GetComponent<Character>();
            if (character != null) { originalRunSpeed = character.m_runSpeed; originalWalkSpeed = character.m_speed; }
        }
        private void Update()
        {
            updateTimer += Time.deltaTime;
            // The timer resets to zero, so any time past one second is discarded.
            if (updateTimer < 1f) return; updateTimer = 0f;
            if (ai != null && character != null)
            {
                if (ai.IsAlerted()) character.m_runSpeed = originalRunSpeed;
                else character.m_runSpeed = originalWalkSpeed;
            }
        }
    }

    /// <summary>
    /// The Dungeon Warden's leash. When the owning client sees the Warden farther from its post than the leash,
    /// it breaks off the chase (clears the target, sets it de-alerted) on every poll until the Warden is back
    /// within half the leash. MonsterAI's target members are accessed through cached reflection members.
    /// </summary>
    internal class AvalorWardenLeash : MonoBehaviour
    {
        private const float PollSeconds = 0.25f;
        // a break-off LATCHES until the Warden is back within this fraction of the leash, so it does not
        // reacquire the player the moment it crosses back inside.
        private const float ReEngageFraction = 0.5f;

        private MonsterAI _ai;
        private ZNetView _nview;
        private Vector3 _post;
        private bool _havePost;
        private bool _returning;
        private float _timer;
        private int _postAttempts;
        /// <summary>
        /// 20 polls × 0.25 s ≈ 5 s.
        /// </summary>
        private const int PostAttemptsBeforeFallback = 20;   // ~5s of patience, then anchor at the boss

        // ONE latch for the whole process, deliberately: only the first break-off is logged unless debug logging is on.
        private static bool _loggedBreakOff;
        private static bool _warnedMissingMembers;

        internal static void Attach(GameObject go, Character c)
        {
            if (go == null || c == null) return;
            if (go.GetComponent<MonsterAI>() == null) return;
            // At most one leash per object.
            if (go.GetComponent<AvalorWardenLeash>() != null) return;
            go.AddComponent<AvalorWardenLeash>();
        }

        /// <summary>True while a Warden has broken off and is not yet back within the re-engage distance.</summary>
        internal static bool IsTethered(GameObject go)
        {
            if (go == null) return false;
            AvalorWardenLeash leash = go.GetComponent<AvalorWardenLeash>();
            return leash != null && leash._returning;
        }

        private void Start()
        {
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            // A random first delay spreads the polls of several Wardens across frames.
            _timer = UnityEngine.Random.Range(0f, PollSeconds);
            if ((F_TargetCreature == null || F_UpdateTargetTimer == null || M_SetAlerted == null) && !_warnedMissingMembers)
            {
                _warnedMissingMembers = true;
                Jotunn.Logger.LogWarning("[Avalor][FAIL] the Warden's tether could not find MonsterAI's target fields - this Valheim build has renamed them. The boss keeps the engine's own leash (m_maxChaseDistance), which is looser: it will follow a player who stays in sight further from the exit than it should. Everything else about the Warden is unaffected.");
            }
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = PollSeconds;

            if (_ai == null || _nview == null || !_nview.IsValid()) return;
            if (!_nview.IsOwner()) return;   // only the owning client drives this Warden's AI

            if (!_havePost) ResolvePost();
            if (!_havePost) return;

            // Floored at 1 m. With a 40 m leash it breaks off beyond 40 m and re-engages within 20
            // m.
            float leash = Mathf.Max(1f, AvalorMobDirector.WardenLeash);
            float distance = Vector3.Distance(transform.position, _post);
            if (!_returning)
            {
                if (distance <= leash) return;
                _returning = true;
                ReportBreakOff(distance, leash);
            }
            else if (distance <= leash * ReEngageFraction)
            {
                // back home: release the latch so normal behaviour resumes
                _returning = false;
                return;
            }
            // Runs on every poll while returning, including the poll that set the latch, so the
            // engine cannot reacquire the target in between.
            BreakOff();
        }

        /// <summary>
        /// The post is read from the creature's own ZDO spawn point. If the record still lacks it after
        /// repeated polls, the leash is anchored where the Warden stands.
        /// </summary>
        private void ResolvePost()
        {
            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;

            if (zdo.GetVec3(ZDOVars.s_spawnPoint, out Vector3 post))
            {
                _post = post;
                _havePost = true;
                return;
            }

            // Pre-increment: the fallback fires on the twentieth poll that finds no spawn point.
            if (++_postAttempts < PostAttemptsBeforeFallback) return;

            _post = transform.position;
            _havePost = true;
            Jotunn.Logger.LogWarning("[Avalor][FAIL] the Warden's post was never recorded in its own ZDO, so "
                + $"its leash is being anchored where it stands now ({_post:F0}) instead. If "
                + "it was already chasing a player when this happened, it will guard that spot rather than the exit until the labyrinth is reset.");
        }

        private void BreakOff()
        {
            // clear the target fields, re-arm the target timer and drop the alerted state.
            // Every access is a cached reflection MEMBER.
            try
            {
                F_TargetCreature?.SetValue(_ai, null);
                F_TargetStatic?.SetValue(_ai, null);
                // Gives a 5 s delay before the AI looks for a new target.
                F_UpdateTargetTimer?.SetValue(_ai, 5f);
                M_SetAlerted?.Invoke(_ai, new object[] { false });
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] the Warden's tether could not break off a chase: {e.Message}. The boss keeps the engine's own leash.");
                enabled = false;   // stop retrying every poll if the members are gone
            }
        }

        private void ReportBreakOff(float distance, float leash)
        {
            string line = $"[Avalor] the Warden broke off {distance:F0}m from its post (leash {leash:F0}m) and "
                + "is returning to the exit.";
            if (!_loggedBreakOff)
            {
                _loggedBreakOff = true;
                Jotunn.Logger.LogInfo(line);
            }
            else if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo(line);
            }
        }

        // cached reflection MEMBERS - AccessTools.Field is a string scan, and Update runs every poll
        private static readonly System.Reflection.FieldInfo F_TargetCreature = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly System.Reflection.FieldInfo F_TargetStatic = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly System.Reflection.FieldInfo F_UpdateTargetTimer = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer");
        private static readonly System.Reflection.MethodInfo M_SetAlerted = HarmonyLib.AccessTools.Method(typeof(MonsterAI), "SetAlerted", new Type[] { typeof(bool) });
    }
}
