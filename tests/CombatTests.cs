// Combat rules - EnemyDamageScale and MaxHitFraction on a maze creature's hit, the Greatsword's
// +100 health and stamina, the blade recipes kept off the crafting list.
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MistsofAvalor.Tests
{
    public class CombatTests
    {
        // The living local player, standing on open ground far from the maze, nothing equipped.
        private static Player Me()
        {
            TestWorld.Boot();
            Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 60f));
            Player me = Player.m_localPlayer;
            // The player is placed 1 m above the terrain at that spot and holds nothing, so no
            // item bonus changes health.
            me.transform.position = new Vector3(-1500f, WorldGenerator.instance.GetHeight(-1500f, -1500f) + 1f, -1500f);
            me.UnequipAllItems();
            Engine.Run(0.5f);
            return me;
        }

        /// <summary>
        /// Maze creatures spawn at x 26000 with z varying by up to 500 between calls; the outside
        /// ones appear at a fixed point far from it.
        /// </summary>
        private static Character Creature(bool inMaze) => Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"),
            inMaze ? new Vector3(26000f, 900f, 26000f + Random.Range(0f, 500f)) : new Vector3(-2500f, 900f, -2500f), Quaternion.identity).GetComponent<Character>();

        // What one slash of the given size takes from a player at 1000 of 1000 health (the hit lands at once).
        private static float Taken(Player me, Character attacker, float slash)
        {
            // Health is reset before each hit, so every call measures a single hit on its own.
            me.SetMaxHealth(1000f);
            me.SetHealth(1000f);
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(attacker);
            me.Damage(hit);
            return 1000f - me.GetHealth();
        }

        private static void Rules(float scale, float fraction)
        {
            MistsofAvalorPlugin.EnemyDamageScale.Value = scale;
            MistsofAvalorPlugin.MaxHitFraction.Value = fraction;
        }

        [Fact]
        public void AMazeCreaturesHitIsScaledAndCappedAndTheSameHitOutsideIsNot()
        {
            Player me = Me();
            Character maze = Creature(true), outside = Creature(false);
            try
            {
                Rules(0.6f, 0.5f);
                // Scale 0.6 turns 20 into 12; 900 would become 540 but is capped at 0.5 of 1000
                // health, giving 500.
                Assert.Equal(12f, Taken(me, maze, 20f), 3);
                Assert.Equal(500f, Taken(me, maze, 900f), 3);
                // A creature outside the maze gets neither rule: 20 and 900 land unchanged.
                Assert.Equal(20f, Taken(me, outside, 20f), 3);
                Assert.Equal(900f, Taken(me, outside, 900f), 3);
                Rules(2f, 0.5f);
                // A scale of 2 doubles 20 to 40, while 900 (1800 after scaling) is still capped at
                // 500.
                Assert.Equal(40f, Taken(me, maze, 20f), 3);
                Assert.Equal(500f, Taken(me, maze, 900f), 3);
            }
            finally
            {
                // Restores the 0.6 and 0.5 that the tests treat as the baseline; the Step lets the
                // destroys take effect.
                Rules(0.6f, 0.5f);
                ZNetScene.instance.Destroy(maze.gameObject);
                ZNetScene.instance.Destroy(outside.gameObject);
                Engine.Step();
            }
        }

        // A tamed attacker, a hit with no attacker (a trap's), and both rules at 1: the hit lands as struck.
        [Theory]
        [InlineData("tamed", 0.6f, 0.5f)]
        [InlineData("none", 0.6f, 0.5f)]
        [InlineData("maze", 1f, 1f)]
        public void TheRulesStandAsideWhenTheyDoNotApply(string attacker, float scale, float fraction)
        {
            Player me = Me();
            Character maze = Creature(true);
            try
            {
                // Tames the creature through the tamed flag on its ZDO.
                if (attacker == "tamed") maze.GetComponent<ZNetView>().GetZDO().Set("tamed", true);
                Rules(scale, fraction);
                // In every case the full 900 must land, not the capped 500.
                Assert.Equal(900f, Taken(me, attacker == "none" ? null : maze, 900f), 3);
            }
            finally
            {
                Rules(0.6f, 0.5f);
                ZNetScene.instance.Destroy(maze.gameObject);
                Engine.Step();
            }
        }

        [Fact]
        public void TheGreatswordAddsVitalityOnlyWhileItIsTheWeapon()
        {
            Player me = Me();
            Inventory inv = me.GetInventory();
            inv.AddItem(ZNetScene.instance.GetPrefab("Avalor_Greatsword"), 1);
            inv.AddItem(ZNetScene.instance.GetPrefab("THSwordSlayerNature"), 1);
            var blade = inv.GetAllItems().First(i => i.GetPrefabName() == "Avalor_Greatsword");
            var other = inv.GetAllItems().First(i => i.GetPrefabName() == "THSwordSlayerNature");
            float hp = me.GetMaxHealth(), stamina = me.GetMaxStamina();
            try
            {
                me.EquipItem(blade);
                Engine.Step();
                // Both bonuses of +100 are checked together as a tuple.
                Assert.Equal((hp + 100f, stamina + 100f), (me.GetMaxHealth(), me.GetMaxStamina()));
                me.EquipItem(other);
                Engine.Step();
                Assert.Equal((hp, stamina), (me.GetMaxHealth(), me.GetMaxStamina()));
                // Equipping and then unequipping within the same frame must leave no bonus.
                me.EquipItem(blade);
                me.UnequipItem(blade);
                Engine.Step();
                Assert.Equal((hp, stamina), (me.GetMaxHealth(), me.GetMaxStamina()));
            }
            finally
            {
                inv.RemoveItem(blade.m_shared.m_name, 1);
                inv.RemoveItem(other.m_shared.m_name, 1);
            }
        }

        [Fact]
        public void TheBladeRecipesAreOffTheCraftingListButStillExist()
        {
            TestWorld.Boot();
            string[] blades = { "Avalor_Greatsword", "Avalor_Shortsword" };
            // Each blade has exactly one recipe, since the names are compared in sorted order
            // against the array, so a duplicate recipe would fail.
            Assert.Equal(blades, ObjectDB.instance.m_recipes.Select(r => r.m_item.name).Where(blades.Contains).OrderBy(n => n));
            // The recipes exist but must not appear among the recipes the crafting window shows.
            Assert.DoesNotContain(InventoryGui.instance.GetVisibleRecipes(), r => blades.Contains(r.m_item.name));
        }
    }
}
