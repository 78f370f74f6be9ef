// Loot, keys, vaults and traps - chest rolls by tier, depth and the Loot settings, key drops and
// AntiFarm, the vault gate and its key, the spike and poison pressure plates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MistsofAvalor.Tests
{
    public class LootTests
    {
        /// <summary>
        /// Spawn point for throwaway chests, spikes and the out-of-maze creature; its negative x
        /// keeps everything spawned here out of the x &gt; 25000 filters used to find maze objects.
        /// </summary>
        private static readonly Vector3 Away = new Vector3(-3000f, 900f, -3000f);

        // The living local player, standing on open ground far from the maze and its creatures.
        private static Player Me()
        {
            TestWorld.Boot();
            // Waits up to 60 simulated seconds for a local player that is alive and not
            // mid-teleport, because an earlier test may have killed or moved it; the test fails if
            // none turns up in time.
            Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 60f));
            Player me = Player.m_localPlayer;
            // Sets the player one unit above the terrain height at (-1500, -1500), so it stands on
            // open ground instead of falling or sitting inside the terrain.
            me.transform.position = new Vector3(-1500f, WorldGenerator.instance.GetHeight(-1500f, -1500f) + 1f, -1500f);
            // Half a second of frames lets the move settle before the caller uses the player.
            Engine.Run(0.5f);
            return me;
        }

        /// <summary>
        /// Instantiates the registered prefab by name; the caller owns the instance and must
        /// destroy it.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>
        /// Adds up stack sizes per prefab name, so stacks of 3 and 2 Iron read as Iron = 5; the
        /// tests compare these maps, not raw item lists.
        /// </summary>
        private static Dictionary<string, int> Items(Inventory inv) => inv.GetAllItems()
            .GroupBy(i => i.GetPrefabName()).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        // One chest filled by the loot manager with a fixed seed, the recall rune left out.
        private static Dictionary<string, int> Roll(int tier, float depth, DifficultyLevel diff = DifficultyLevel.Easy, int seed = 7)
        {
            GameObject chest = Spawn("Avalor_Chest", Away);
            try
            {
                // A new Random with a fixed seed makes the roll repeatable. The same tier, depth,
                // difficulty and seed give the same items, so the scaling tests can compare two
                // rolls item by item.
                AvalorLootManager.PopulateChest(chest.GetComponent<Container>(), diff, tier, depth, new System.Random(seed));
                var items = Items(chest.GetComponent<Container>().GetInventory());
                // The recall rune is dropped from the result, so the expected sets and counts
                // cover only items rolled from the pools.
                items.Remove("Avalor_RecallRune");
                return items;
            }
            finally { ZNetScene.instance.Destroy(chest); }
        }

        // Sets Loot settings for the length of a test and puts them back after.
        private sealed class Loot : IDisposable
        {
            /// <summary>
            /// Boots the world first because these settings are plugin config values that need the
            /// plugin loaded before they can be set.
            /// </summary>
            public Loot(float qty = 1f, int bonus = 0, float coins = 1f, string common = "", string mid = "", string deep = "")
            {
                TestWorld.Boot();
                Set(qty, bonus, coins, common, mid, deep);
            }
            private static void Set(float qty, int bonus, float coins, string common, string mid, string deep)
            {
                MistsofAvalorPlugin.LootQuantityScale.Value = qty;
                MistsofAvalorPlugin.LootEntryBonus.Value = bonus;
                MistsofAvalorPlugin.LootCoinScale.Value = coins;
                MistsofAvalorPlugin.LootPoolCommon.Value = common;
                MistsofAvalorPlugin.LootPoolMid.Value = mid;
                MistsofAvalorPlugin.LootPoolDeep.Value = deep;
            }
            /// <summary>
            /// Writes back fixed values of 1, 0, 1 and empty pools, not the values read at
            /// construction.
            /// </summary>
            public void Dispose() => Set(1f, 0, 1f, "", "", "");
        }

        // The chests of the maze, generated first if there are none.
        private static List<Container> MazeChests()
        {
            // Only containers past x = 25000 whose names start with one of the two chest prefab
            // names count; the StartsWith match also catches instance names that carry a suffix.
            List<Container> Chests() => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => c.transform.position.x > 25000f
                && (c.name.StartsWith("Avalor_Chest") || c.name.StartsWith("Avalor_VaultChest"))).ToList();
            // With no chests found, the maze is reset and the generator is awaited for up to 200
            // seconds; one more frame runs before the search is repeated.
            if (Chests().Count == 0)
            {
                GameHost.RunLine("avalor_remote_reset");
                Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 200f));
                Engine.Step();
            }
            return Chests();
        }

        [Fact]
        public void MazeChestsHoldTheirRollAndVaultsTheRecallRune()
        {
            Me();
            // Default Loot settings, so changes left by a previous test cannot empty or skew the
            // chests.
            using var _ = new Loot();
            var chests = MazeChests();
            Assert.NotEmpty(chests);
            Assert.All(chests, c => Assert.NotEmpty(c.GetInventory().GetAllItems()));
            // Each vault chest must hold exactly one recall rune; GetValueOrDefault gives 0 when
            // there is none, which fails the check.
            Assert.All(chests.Where(c => c.name.StartsWith("Avalor_VaultChest")),
                c => Assert.Equal(1, Items(c.GetInventory()).GetValueOrDefault("Avalor_RecallRune")));
        }

        [Fact]
        public void WithoutTheKitBundleAVaultChestKeepsThePlainChestShown()
        {
            Me();
            var vaults = MazeChests().Where(c => c.name.StartsWith("Avalor_VaultChest")).ToList();
            Assert.NotEmpty(vaults);
            // Under each vault chest, inactive children included, at least one mesh renderer must
            // be enabled.
            Assert.All(vaults, c => Assert.Contains(c.GetComponentsInChildren<MeshRenderer>(true), r => r.enabled));
        }

        /// <summary>
        /// Iron is the common pool, Wisp the mid pool and Jade the deep pool. Tier 1 at depth 0
        /// opens only common. Tier 2 or depth 0.3 adds mid, and tier 3 or depth 0.7 adds deep, so
        /// enough depth opens a band just as a higher tier does.
        /// </summary>
        [Theory]
        [InlineData(1, 0f, "Iron")]
        [InlineData(2, 0f, "Iron,Wisp")]
        [InlineData(1, 0.3f, "Iron,Wisp")]
        [InlineData(3, 0f, "Iron,Wisp,Jade")]
        [InlineData(1, 0.7f, "Iron,Wisp,Jade")]
        public void TierAndDepthOpenTheConfiguredBands(int tier, float depth, string expected)
        {
            // Wisp is written with spaces around it, so the roll must trim pool entries before it
            // looks up prefabs.
            using var _ = new Loot(common: "Iron", mid: " Wisp ", deep: "Jade");
            // Both sides are sorted, so only the set of item names matters; counts aren't checked
            // here.
            Assert.Equal(expected.Split(',').OrderBy(s => s), Roll(tier, depth).Keys.OrderBy(s => s));
        }

        [Fact]
        public void StacksScaleWithDifficultyAndLootQuantityScaleButCoinsOnlyWithLootCoinScale()
        {
            Dictionary<string, int> plain, hard, scaled, tiny;
            // Same seed on Easy and on Hardcore: every stack, coins included, is expected to be
            // three times larger on Hardcore.
            using (new Loot(common: "Iron,Amber,Coins")) { plain = Roll(1, 0f); hard = Roll(1, 0f, DifficultyLevel.Hardcore); }
            // LootQuantityScale 2 doubles the stacks other than coins, and LootCoinScale 3 triples
            // the coins alone.
            using (new Loot(qty: 2f, coins: 3f, common: "Iron,Amber,Coins")) scaled = Roll(1, 0f);
            // At quantity scale 0.05 the other stacks are expected to stay at 1 rather than drop
            // to zero, and coin scale 0 leaves no coins in the chest at all.
            using (new Loot(qty: 0.05f, coins: 0f, common: "Iron,Amber,Coins")) tiny = Roll(1, 0f);
            // All three configured items appear in the plain roll, so the loop checks each of
            // them.
            Assert.Equal(3, plain.Count);
            foreach (var kv in plain)
            {
                Assert.Equal(kv.Value * 3, hard[kv.Key]);
                Assert.Equal(kv.Value * (kv.Key == "Coins" ? 3 : 2), scaled[kv.Key]);
            }
            Assert.False(tiny.ContainsKey("Coins"));
            // Only Iron and Amber remain, each with a stack of 1.
            Assert.Equal(new[] { 1, 1 }, tiny.Values);
        }

        [Fact]
        public void LootEntryBonusAddsEntriesAndNeverLeavesFewerThanOne()
        {
            Dictionary<string, int> plain, more, fewest;
            using (new Loot()) plain = Roll(1, 0f);
            using (new Loot(bonus: 3)) more = Roll(1, 0f);
            using (new Loot(bonus: -6)) fewest = Roll(1, 0f);
            // Every item of the plain roll is still there with bonus 3, so the bonus only adds
            // names to the roll.
            Assert.Subset(more.Keys.ToHashSet(), plain.Keys.ToHashSet());
            Assert.True(more.Count > plain.Count);
            // A bonus of -6 still leaves exactly one item name in the chest.
            Assert.Single(fewest);
        }

        [Fact]
        public void AnUnknownPoolNameIsSkippedAndNamedInTheLog()
        {
            // A random suffix makes a name that matches no prefab and that no earlier log line can
            // already contain.
            string bad = "NoSuchThing" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Dictionary<string, int> items = null;
            string log;
            // The assertion below searches the printed text captured while the roll ran.
            using (new Loot(common: "Iron," + bad)) log = TestWorld.Printed(() => items = Roll(1, 0f));
            // The unknown name is skipped and Iron still rolls on its own.
            Assert.Equal(new[] { "Iron" }, items.Keys);
            Assert.Contains($"LootPoolCommon: no prefab named '{bad}'", log);
        }

        // A creature spawned in (or out of) the sky region and killed: what lies where it fell.
        [Theory]
        [InlineData(true, true, 1, false)]
        [InlineData(true, false, 1, true)]
        [InlineData(false, true, 0, true)]
        public void AMazeCreatureDropsOneKeyAndAntiFarmStripsTheRest(bool inMaze, bool antiFarm, int keys, bool ownDrops)
        {
            Me();
            bool oldFarm = MistsofAvalorPlugin.AntiFarm.Value;
            float oldChance = MistsofAvalorPlugin.KeyChanceRegular.Value;
            MistsofAvalorPlugin.AntiFarm.Value = antiFarm;
            // KeyChanceRegular 1 makes the key roll always hit, so only the region and AntiFarm
            // decide how many keys drop.
            MistsofAvalorPlugin.KeyChanceRegular.Value = 1f;
            try
            {
                // In the maze case x = 26000 lies in the sky region, and a random z offset of up
                // to 500 puts each run at a different spot. Outside the maze the creature spawns
                // 40 units from Away.
                Vector3 at = inMaze ? new Vector3(26000f, 900f, 26000f + UnityEngine.Random.Range(0f, 500f)) : Away + new Vector3(0f, 0f, 40f);
                Character mob = Spawn("Skeleton", at).GetComponent<Character>();
                var kill = new HitData();
                // Damage of a million kills the skeleton in one hit, so its drops are on the
                // ground right away.
                kill.m_damage.m_damage = 1e6f;
                mob.Damage(kill);
                // Only drops within 2 units of the spawn point count as drops from this kill.
                var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => Vector3.Distance(d.transform.position, at) < 2f).ToList();
                // In the maze one key drops whether AntiFarm is on or off, and outside none drops.
                // BoneFragments, the skeleton's own drop, are missing only in the maze with
                // AntiFarm on.
                Assert.Equal(keys, drops.Count(d => d.name.StartsWith("Avalor_Key")));
                Assert.All(drops.Where(d => d.name.StartsWith("Avalor_Key")), d => Assert.Equal(1, d.m_itemData.m_stack));
                Assert.Equal(ownDrops, drops.Any(d => d.name.StartsWith("BoneFragments")));
                // Removes the drops so later kills at nearby spots don't count them.
                drops.ForEach(d => ZNetScene.instance.Destroy(d.gameObject));
            }
            finally
            {
                // Puts back both settings even when an assertion above failed.
                MistsofAvalorPlugin.AntiFarm.Value = oldFarm;
                MistsofAvalorPlugin.KeyChanceRegular.Value = oldChance;
            }
        }

        [Fact]
        public void TheVaultGateTakesOneKeyAndIsGone()
        {
            Player me = Me();
            Inventory inv = me.GetInventory();
            // Clears every crypt key first (RemoveItem goes by display name), so the first
            // interaction sees an inventory with none.
            inv.RemoveItem("Avalor Crypt Key", 999);
            GameObject gate = Spawn("Avalor_Gate", me.transform.position + new Vector3(0f, 0f, 3f));
            AvalorGate lockGate = gate.GetComponentInChildren<AvalorGate>();

            // With no key the gate refuses and prints what it requires.
            Assert.Contains("Requires Avalor Crypt Key!", TestWorld.Printed(() => Assert.False(lockGate.Interact(me, false, false))));
            inv.AddItem(ZNetScene.instance.GetPrefab("Avalor_Key"), 2);
            // A held interaction is refused even with two keys in the inventory, and the gate is
            // still there after the next frame.
            Assert.False(lockGate.Interact(me, true, false));
            Engine.Step();
            // The Unity null comparison treats a destroyed object as null, so this checks that the
            // gate still exists.
            Assert.True(gate != null);
            // A plain interaction with keys succeeds and prints the unlock message; one frame
            // later the gate object is gone.
            Assert.Contains("Crypt Gate unlocked.", TestWorld.Printed(() => Assert.True(lockGate.Interact(me, false, false))));
            Engine.Step();
            Assert.True(gate == null);
            // Only one key was used: 2 − 1 = 1.
            Assert.Equal(1, Items(inv)["Avalor_Key"]);
            inv.RemoveItem("Avalor Crypt Key", 999);
        }

        [Fact]
        public void ASpikeFiredAgainWhileItIsUpStillSettlesWhereItStood()
        {
            Me();
            GameObject spike = Spawn("Avalor_SpikeTrap", Away);
            try
            {
                ZNetView view = spike.GetComponent<ZNetView>();
                // Sends the spike animation RPC to everybody, then sends it again one second later
                // while the spike is still up.
                view.InvokeRPC(ZNetView.Everybody, "TriggerSpikeAnim");
                Engine.Run(1f);
                view.InvokeRPC(ZNetView.Everybody, "TriggerSpikeAnim");
                // Four more seconds let the second cycle end; the spike must be back at its spawn
                // height to two decimal places.
                Engine.Run(4f);
                Assert.Equal(Away.y, spike.transform.position.y, 2);
            }
            finally { ZNetScene.instance.Destroy(spike); }
        }

        // The plate takes 0.6 of the current health on Normal; poison never leaves fewer than 6.
        [Theory]
        [InlineData("Avalor_SpikeTrap", 20f, 8f)]
        [InlineData("Avalor_PoisonTrap", 20f, 8f)]
        [InlineData("Avalor_PoisonTrap", 10f, 6f)]
        public void APlateHurtsTheLocalPlayerOnceAndRearms(string trap, float health, float left)
        {
            Player me = Me();
            var diff = MistsofAvalorPlugin.DifficultyConfig.Value;
            // Normal difficulty fixes the share of health the cases expect; the old setting is
            // restored in finally.
            MistsofAvalorPlugin.DifficultyConfig.Value = DifficultyLevel.Normal;
            Vector3 start = me.transform.position;
            // The plate sits 8 units along x from the start and 2.5 below it, so walking to x + 8
            // steps onto it.
            GameObject plate = Spawn(trap, start + new Vector3(8f, -2.5f, 0f));
            try
            {
                // Worked cases: 20 health loses 0.6 × 20 = 12 and leaves 8. Poison from 10 would
                // leave 4, so the floor of 6 applies instead.
                me.SetHealth(health);
                GameHost.RunLine($"walk {start.x + 8f} {start.y} {start.z}");
                Assert.Equal(left, me.GetHealth(), 2);
                // m_lastHit is a private field of Character, read by reflection to see what kind
                // of damage the plate dealt.
                var hit = (HitData)typeof(Character).GetField("m_lastHit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(me);
                Assert.Equal(trap == "Avalor_PoisonTrap", hit.m_damage.m_poison > 0f);
                // A triggered spike plate sits 0.5 below the start, which is 2 above where it was
                // spawned.
                if (trap == "Avalor_SpikeTrap") Assert.Equal(start.y - 0.5f, plate.transform.position.y, 2);

                // Off and on again inside five seconds: nothing; after the re-arm it bites again.
                GameHost.RunLine($"walk {start.x} {start.y} {start.z}");
                GameHost.RunLine($"walk {start.x + 8f} {start.y} {start.z}");
                // Stepping back on within five seconds does nothing: health is unchanged.
                Assert.Equal(left, me.GetHealth(), 2);
                // By now the plate is back at its spawn height of start − 2.5.
                Assert.Equal(start.y - 2.5f, plate.transform.position.y, 2);
                GameHost.RunLine($"walk {start.x} {start.y} {start.z}");
                // After five seconds the plate re-arms. Health must drop below what was left,
                // except when it already sits at the poison floor of 6.
                Engine.Run(5f);
                GameHost.RunLine($"walk {start.x + 8f} {start.y} {start.z}");
                Assert.True(me.GetHealth() < left || left <= 6f);
            }
            finally
            {
                // Restores difficulty, removes the plate and refills health even when an assertion
                // failed.
                MistsofAvalorPlugin.DifficultyConfig.Value = diff;
                ZNetScene.instance.Destroy(plate);
                me.SetHealth(me.GetMaxHealth());
            }
        }
    }
}
