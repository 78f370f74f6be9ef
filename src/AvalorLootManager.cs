/*
 * Fills a game container with random loot drawn from item pools that grow with chest tier and
 * depth into the maze. PopulateChest asks BuildPool for a name list in which repeated names act as
 * weights; each band in it comes either from a built-in array or from a config string that Band
 * checks against the game's prefabs. It then draws distinct names and passes each amount to
 * AddItemSafe, which splits it into stacks that fit the item's max stack size. The difficulty
 * multiplier scales every coin and item amount, and the tier helpers call PopulateChest with fixed
 * depths and the shared generator.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MistsofAvalor
{
    public static class AvalorLootManager
    {
        /// <summary>
        /// Both bounds are inclusive; the max is passed to Random.Next plus one because that
        /// method's upper bound is exclusive.
        /// </summary>
        private const int CoinsPerRollMin = 40;
        private const int CoinsPerRollMax = 220;

        /// <summary>
        /// Always in the pool at any tier or depth; a drawn "Coins" takes the coin branch in
        /// PopulateChest instead of Quantity.
        /// </summary>
        private static readonly string[] PoolCommon =
        {
            "Coins", "Amber", "AmberPearl", "Iron", "Silver", "Crystal", "SurtlingCore", "LinenThread", "Ruby"
        };

        /// <summary>
        /// Added once from tier 2 or past depth 0.25, and a second time past depth 0.55, which
        /// doubles these names' draw odds. SurtlingCore is also in the common band, so it appears
        /// twice when this band is in.
        /// </summary>
        private static readonly string[] PoolMid =
        {
            "BlackMetal", "Eitr", "YggdrasilWood", "ScaleHide", "Carapace", "Mandible", "Wisp", "Softtissue",
            "BlackCore", "MoltenCore", "BlackMarble", "Bilebag", "SurtlingCore"
        };

        /// <summary>
        /// Names here get the 8 to 24 base amount in Quantity; the check is by exact name, so names
        /// from configured bands count too.
        /// </summary>
        private static readonly HashSet<string> BulkMaterials = new HashSet<string>
        {
            "SurtlingCore", "Iron", "Silver", "BlackMetal", "Grausten", "BlackMarble", "YggdrasilWood", "LinenThread",
            "Sulfur", "Flametal", "FlametalOre", "Carapace", "ScaleHide", "AskHide"
        };

        /// <summary>
        /// Added from tier 3 or past depth 0.6, and a second time past depth 0.8.
        /// </summary>
        private static readonly string[] PoolDeep =
        {
            "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "Flametal", "FlametalOre", "AskHide", "Grausten", "Sulfur",
            "ProustitePowder", "CelestialFeather", "VoltureEgg", "BonemawSerpentScale", "MorgenHeart", "Jade"
        };

        /// <summary>
        /// Used whenever the caller passes no generator; every tier helper passes null, so all of
        /// their chests draw from this one sequence.
        /// </summary>
        private static readonly System.Random SharedRandom = new System.Random();

        /// <summary>
        /// The number of rolls is 2 + tier + round(depth × 3) + LootEntryBonus, at least 1; for tier 2
        /// at depth 0.5 that is 2 + 2 + 2 = 6 rolls. Depth is clamped to 0..1.
        /// </summary>
        public static void PopulateChest(Container container, DifficultyLevel diff, int tier, float depth01, System.Random rnd)
        {
            // A missing inventory returns before any roll, so the generator is not advanced.
            if (container == null || container.GetInventory() == null)
            {
                return;
            }
            if (rnd == null)
            {
                // One shared generator: a new one per chest is seeded from the clock and repeats within a tick.
                rnd = SharedRandom;
            }

            depth01 = Mathf.Clamp01(depth01);
            int multiplier = GetMultiplier(diff);
            // A negative LootEntryBonus can lower the count, but never below one; a missing entry
            // counts as zero.
            int rolls = Mathf.Max(1, 2 + tier + Mathf.RoundToInt(depth01 * 3f) + (MistsofAvalorPlugin.LootEntryBonus?.Value ?? 0));
            List<string> pool = BuildPool(tier, depth01);
            // A configured band with no valid names comes back empty, so with only the common band
            // unlocked the chest can stay empty, recall rune included.
            if (pool.Count == 0)
            {
                return;
            }

            // Each item appears at most once per chest; a roll gives up after 8 repeats.
            var picked = new HashSet<string>();
            for (int roll = 0; roll < rolls; roll++)
            {
                string item = null;
                // Doubled or shared names raise the odds of a collision, and once every distinct
                // name is taken, each later roll spends all 8 attempts and adds nothing.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    string candidate = pool[rnd.Next(pool.Count)];
                    if (picked.Add(candidate))
                    {
                        item = candidate;
                        break;
                    }
                }

                if (item == null)
                {
                    continue;
                }

                if (item == "Coins")
                {
                    // Coins come in at 40 to 220 per roll, times the difficulty multiplier, then
                    // scaled 1 to 3 by depth and by LootCoinScale (0 adds none). 100 coins on Normal at
                    // depth 0.5 gives 100 × 2 × 2 = 400.
                    int coins = rnd.Next(CoinsPerRollMin, CoinsPerRollMax + 1) * multiplier;
                    coins = Mathf.RoundToInt(coins * Mathf.Lerp(1f, 3f, depth01) * (MistsofAvalorPlugin.LootCoinScale?.Value ?? 1f));
                    AddItemSafe(container, "Coins", coins);
                }
                else
                {
                    // Bulk status is looked up by name, so for example Iron starts from 8 to 24
                    // while Amber starts from 1 to 5.
                    AddItemSafe(container, item, Quantity(rnd, multiplier, depth01, BulkMaterials.Contains(item)));
                }
            }

            // Tier 3 and above always get one recall rune; lower tiers get one only when the 10
            // percent draw below succeeds. If the rune prefab is missing, AddItemSafe adds
            // nothing.
            if (tier >= 3)
            {
                AddItemSafe(container, "Avalor_RecallRune", 1);
                return;
            }
            if (rnd.NextDouble() < 0.1)
            {
                AddItemSafe(container, "Avalor_RecallRune", 1);
            }
        }

        /// <summary>
        /// Tier 1 at depth 0.15 gets only the common band; tier 2 at 0.5 adds mid once; tier 3 at
        /// 0.85 adds mid twice and deep twice. The list is new on each call, so AddRange never
        /// alters the shared arrays.
        /// </summary>
        private static List<string> BuildPool(int tier, float depth01)
        {
            var pool = new List<string>(Band(MistsofAvalorPlugin.LootPoolCommon, PoolCommon));
            if (tier >= 2 || depth01 > 0.25f)
            {
                string[] mid = Band(MistsofAvalorPlugin.LootPoolMid, PoolMid);
                pool.AddRange(mid);
                if (depth01 > 0.55f)
                {
                    pool.AddRange(mid);
                }
            }
            if (tier >= 3 || depth01 > 0.6f)
            {
                string[] deep = Band(MistsofAvalorPlugin.LootPoolDeep, PoolDeep);
                pool.AddRange(deep);
                if (depth01 > 0.8f)
                {
                    pool.AddRange(deep);
                }
            }
            return pool;
        }

        /// <summary>
        /// Keys join the config key and the name, so each bad name is logged once per band for the
        /// life of the process; the set is never cleared.
        /// </summary>
        private static readonly HashSet<string> UnknownLogged = new HashSet<string>();

        /// <summary>
        /// A configured band (comma-separated prefab names) replaces the built-in one when not empty. A name
        /// the game does not have is skipped and named in the log, once per name.
        /// </summary>
        private static string[] Band(ConfigEntry<string> entry, string[] builtIn)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Value)) return builtIn;
            var names = new List<string>();
            foreach (string raw in entry.Value.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                // Before ZNetScene exists every configured name fails this check and is logged, so
                // a later real miss of that same name is not logged again.
                if (ZNetScene.instance?.GetPrefab(name) != null) names.Add(name);
                else if (UnknownLogged.Add(entry.Definition.Key + "/" + name))
                    Jotunn.Logger.LogWarning($"[Avalor] {entry.Definition.Key}: no prefab named '{name}' in this game - skipped.");
            }
            // Config text is split and checked again on every chest.
            return names.ToArray();
        }

        private static int Quantity(System.Random rnd, int multi, float depth01, bool bulk)
        {
            // Bulk items give 8 to 24 before scaling; others give 1 to 2 one time in five,
            // otherwise 3 to 5. The amount is then multiplied by difficulty and by 1 to 2 for
            // depth, then by LootQuantityScale, with a floor of 1.
            int baseAmount = bulk
                ? rnd.Next(8, 25)
                : (rnd.NextDouble() < 0.2 ? rnd.Next(1, 3) : rnd.Next(3, 6));
            // Example: a bulk roll of 16 on Normal at depth 0.5 gives 16 × 2 × 1.5 = 48. A
            // LootQuantityScale of 0 or below still leaves 1.
            float amount = baseAmount * multi * Mathf.Lerp(1f, 2f, depth01) * (MistsofAvalorPlugin.LootQuantityScale?.Value ?? 1f);
            return Mathf.Max(1, Mathf.RoundToInt(amount));
        }

        /// <summary>
        /// Depth 0.15 rounds to 0 extra rolls, so 2 + 1 = 3 rolls plus the bonus, drawn from the
        /// common band only.
        /// </summary>
        public static void PopulateTier1Chest(Container container, DifficultyLevel diff)
        {
            PopulateChest(container, diff, 1, 0.15f, null);
        }

        public static void PopulateTier2Chest(Container container, DifficultyLevel diff)
        {
            PopulateChest(container, diff, 2, 0.5f, null);
        }

        /// <summary>
        /// Depth 0.85 adds round(2.55) = 3, so 2 + 3 + 3 = 8 rolls, from common, mid twice and deep
        /// twice, plus the guaranteed rune.
        /// </summary>
        public static void PopulateTier3Chest(Container container, DifficultyLevel diff)
        {
            PopulateChest(container, diff, 3, 0.85f, null);
        }

        /// <summary>
        /// The result only reports that the container and prefab exist; it does not report how much
        /// of the amount fit.
        /// </summary>
        public static bool AddGuaranteed(Container container, string prefabName, int amount = 1)
        {
            if (container == null || container.GetInventory() == null)
            {
                return false;
            }
            if (ZNetScene.instance?.GetPrefab(prefabName) == null)
            {
                return false;
            }
            AddItemSafe(container, prefabName, amount);
            return true;
        }

        /// <summary>
        /// Hardcore gives 3, Normal gives 2, and any other level, Easy included, gives 1.
        /// </summary>
        private static int GetMultiplier(DifficultyLevel diff)
        {
            switch (diff)
            {
                case DifficultyLevel.Hardcore:
                    return 3;
                case DifficultyLevel.Normal:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Each stack is a fresh Clone of the prefab's item data. Example: 48 of an item with a max
        /// stack of 30 goes in as 30 and then 18. Amounts of zero or less, unknown prefabs and
        /// prefabs without an ItemDrop add nothing.
        /// </summary>
        private static void AddItemSafe(Container container, string prefabName, int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return;
            }

            // The floor of 1 keeps a zero or negative max stack from making a stack of size 0,
            // which would never reduce remaining and would loop forever.
            int maxStack = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            int remaining = amount;
            while (remaining > 0)
            {
                ItemDrop.ItemData stack = itemDrop.m_itemData.Clone();
                stack.m_stack = Mathf.Min(remaining, maxStack);
                if (!container.GetInventory().AddItem(stack))
                {
                    // Stopping at the first refusal means a full inventory drops the rest without
                    // notice instead of looping.
                    break;
                }
                remaining -= stack.m_stack;
            }
        }
    }
}
