// The labyrinth's creatures (director, buff, names, sub-bosses, Warden and leash, hunting, boss bar, grace).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MistsofAvalor.Tests
{
    /// <summary>
    /// Each test boots the shared world through Setup and runs Teardown in a finally block. A
    /// failed assertion therefore still returns the player to the temple and lowers its health
    /// again for the next test.
    /// </summary>
    public class CreatureTests
    {
        /// <summary>
        /// A point inside the sky maze. Spawn there gets the maze-only handling this class checks
        /// (buff, Avalorian name, key drop), while a spawn near Home gets none of it.
        /// </summary>
        private static readonly Vector3 MazeSpot = new Vector3(29990f, 500.3f, 29990f);
        /// <summary>
        /// Two metres east and three south of the temple. Teardown and the grace test move the
        /// player here to leave the maze empty.
        /// </summary>
        private static Vector3 Home => World.StartTemplePosition + new Vector3(2f, 0f, -3f);

        // Boots the world; the local player (respawned if a test killed it) gets health enough to stand a fight.
        private static Player Setup(bool needMaze)
        {
            // The difficulty is forced to Normal because the Warden's x4.5 health factor and the
            // x1.2 checks are asserted for that level. The maze is generated only when no exit is
            // found, and the test then waits up to 20 s for one.
            TestWorld.Boot();
            MistsofAvalorPlugin.DifficultyConfig.Value = DifficultyLevel.Normal;
            if (needMaze && !AvalorMobDirector.TryFindExit(out _))
            {
                GameHost.RunLine("avalor_generate_all");
                Assert.True(Engine.RunUntil(() => AvalorMobDirector.TryFindExit(out _), 20f));
            }
            Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null, 10f));
            Player p = Player.m_localPlayer;
            // Engine.Step runs between raising the base HP and SetHealth(GetMaxHealth()). That way
            // the health is filled to the raised maximum, and creatures cannot kill the player
            // during a fight.
            p.m_baseHP = 100000f;
            Engine.Step();
            p.SetHealth(p.GetMaxHealth());
            return p;
        }

        // The player goes back beside the temple, and the director's next tick clears the creatures it left.
        private static void Teardown()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // 25 undoes Setup's 100000. The 5.5 s wait is the same one the grace test uses after
            // moving the player out of the maze.
            p.m_baseHP = 25f;
            if (AvalorRegion.InSkyMaze(p.transform.position)) { p.transform.position = Home; Engine.Run(5.5f); }
            Engine.Step();
        }

        /// <summary>
        /// Creates the prefab at a point without going through the director. Buff, name, drops and
        /// hunting then come only from what happens when that object wakes at that position.
        /// </summary>
        private static Character Spawn(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>
        /// Health read from the prefab, untouched by any per-instance buff, so it serves as the
        /// x1.0 reference: a Draugr's 100 becomes the 120 asserted on a maze spawn.
        /// </summary>
        private static float BaseHealth(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Character>().m_health;

        /// <summary>
        /// Callers that scan every Character test for null before reading a key, since not every
        /// scene object need have a ZDO.
        /// </summary>
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        // The same ZDO woken again as a new object (a reload, or another peer's copy): a second Character.Awake.
        private static Character Reload(Character c)
        {
            // The ZDO is taken before the object goes. Object.Destroy removes only the GameObject,
            // so the same networked record can be woken again. FindInstance covers the scene
            // having already re-created it during the step, and CreateObject covers the scene not
            // having done so.
            ZDO zdo = Zdo(c);
            Object.Destroy(c.gameObject);
            Engine.Step();
            ZNetView again = ZNetScene.instance.FindInstance(zdo);
            return again != null ? again.GetComponent<Character>() : ZNetScene.instance.CreateObject(zdo).GetComponent<Character>();
        }

        private static List<CharacterDrop.Drop> Drops(Character c) => c.GetComponent<CharacterDrop>().m_drops;

        /// <summary>
        /// Both flags must hold: a creature set to hunt but not yet alerted does not count.
        /// </summary>
        private static bool Hunting(Character c) => c.GetComponent<BaseAI>().HuntPlayer() && c.GetComponent<BaseAI>().IsAlerted();

        /// <summary>
        /// Arrives in the maze and expects no new director creatures for 10 s while the HUD shows
        /// the countdown. Then at least three must appear within 20 s, and no earlier than
        /// SPAWN_GRACE after arrival. Each of them must be buffed, named, hunting and carrying one
        /// key drop.
        /// </summary>
        [Fact]
        public void DirectorWaitsOutTheGraceThenSpawnsBuffedNamedHuntingCreaturesAroundThePlayer()
        {
            Player p = Setup(true);
            try
            {
                // An empty maze resets the director's grace clock.
                p.transform.position = Home;
                Engine.Run(5.5f);
                GameHost.RunLine("avalor_tp");
                Assert.True(Engine.RunUntil(() => AvalorRegion.InSkyMaze(p.transform.position), 20f));
                float arrived = Time.time;
                // The snapshot limits the count to creatures that appear after arrival. near also
                // requires the stealth-exempt ZDO flag, which the overworld Draugr in the next
                // test reads as 0.
                var before = new HashSet<Character>(Object.FindObjectsByType<Character>(FindObjectsSortMode.None));
                Func<List<Character>> near = () => Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                    .Where(c => !before.Contains(c) && !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, p.transform.position) < 40f
                        && Zdo(c) != null && Zdo(c).GetInt(AvalorMobDirector.SoMStealthExemptKey) == 1).ToList();
                Engine.Run(10f);
                Assert.Empty(near());
                Assert.Contains(Hud.instance.GetHudLines(), l => l.StartsWith("AvalorGraceCountdown: The dead wake in"));
                Assert.True(Engine.RunUntil(() => near().Count >= 3, 20f));
                // arrived was read as the player landed, so this sets a lower bound of SPAWN_GRACE
                // on the first spawn.
                Assert.True(Time.time - arrived >= AvalorMobDirector.SPAWN_GRACE);
                // One more frame for the newest spawns, whose hunt is set a frame after they are
                // queued.
                Engine.Step();
                foreach (Character c in near())
                {
                    ZDO zdo = Zdo(c);
                    // SubBossZDOKey holds the variant plus one, so any positive value marks a
                    // sub-boss. Sub-bosses skip the exact x1.2 health check, and revenants are
                    // recognised by their name token instead of the Avalorian prefix.
                    bool sub = zdo.GetInt(AvalorMobModifier.SubBossZDOKey) > 0, rev = zdo.GetInt(AvalorMobDirector.RevenantZDOKey) == 1;
                    Assert.True(Hunting(c));
                    Assert.Equal(1, zdo.GetInt(Avalor_GlobalMazeEnemyDifficulty_Patch.HPBuffAppliedZDOKey));
                    if (!sub) Assert.Equal(BaseHealth(Utils.GetPrefabName(c.gameObject)) * 1.2f, c.GetMaxHealth(), 2);
                    Assert.True(rev ? c.m_name == AvalorMobDirector.RevenantNameToken : c.GetHoverName().Contains("Avalorian "), c.m_name);
                    CharacterDrop.Drop key = Assert.Single(Drops(c));
                    // The expected chance comes from KeyChanceFor with both flags, so prefab name
                    // and chance are checked together as one tuple.
                    Assert.Equal(("Avalor_Key", AvalorMobModifier.KeyChanceFor(rev, sub)), (key.m_prefab.name, key.m_chance));
                }
            }
            finally { Teardown(); }
        }

        /// <summary>
        /// A maze Draugr with base health 100 must read 120, get the prefix on its name token and
        /// carry one key drop. After a reload it must still read 120. An overworld Draugr keeps
        /// 100, its own name, the stealth flag 0 and its usual Coins and Amber drops.
        /// </summary>
        [Fact]
        public void MazeCreatureIsBuffedOnceNamedAndGivenAKeyWhileAnOverworldOneGetsNone()
        {
            Setup(false);
            try
            {
                Character maze = Spawn("Draugr", MazeSpot);
                Assert.Equal(120f, maze.GetMaxHealth(), 2);
                Assert.Equal("Avalorian $enemy_draugr", maze.m_name);
                Assert.Equal("Avalor_Key", Assert.Single(Drops(maze)).m_prefab.name);
                // Woken again from the same ZDO: no second +20 %, no doubled name.
                maze = Reload(maze);
                // Current health must also be 120, so the second wake neither buffs again nor
                // leaves health below the buffed maximum. The hover name shows the localised
                // creature name after the single prefix.
                Assert.Equal((120f, 120f, "Avalorian Draugr"), (MathF.Round(maze.GetMaxHealth(), 2), MathF.Round(maze.GetHealth(), 2), maze.GetHoverName()));
                ZNetScene.instance.Destroy(maze.gameObject);

                Character home = Spawn("Draugr", Home + Vector3.forward * 30f);
                Assert.Equal((100f, "$enemy_draugr", 0), (MathF.Round(home.GetMaxHealth(), 2), home.m_name, Zdo(home).GetInt(AvalorMobDirector.SoMStealthExemptKey)));
                Assert.Equal(new[] { "Coins", "Amber" }, Drops(home).Select(d => d.m_prefab.name));
                ZNetScene.instance.Destroy(home.gameObject);
            }
            finally { Teardown(); }
        }

        /// <summary>
        /// Variants 0 to 4 are written to the ZDO as 1 to 5. Goliath has no guarded damage type;
        /// for it the check is instead that the stagger damage factor is zero.
        /// </summary>
        [Theory]
        [InlineData(0, "Goliath ", 1.2f, null)]
        [InlineData(1, "Venomous ", 1.1f, "m_poison")]
        [InlineData(2, "Glacial ", 1.1f, "m_frost")]
        [InlineData(3, "Vampiric ", 1.05f, "m_slash")]
        [InlineData(4, "Lightning ", 1.1f, "m_lightning")]
        public void SubBossMarkOnTheZdoGivesEveryPeerItsPrefixScaleAndImmunity(int variant, string prefix, float scale, string guarded)
        {
            Setup(false);
            try
            {
                Character c = Spawn("Skeleton", MazeSpot);
                // The mark is set before Reload, so it is read only in the second wake, as on a
                // peer that receives just the ZDO.
                Zdo(c).Set(AvalorMobModifier.SubBossZDOKey, variant + 1);
                c = Reload(c);
                // Scale is rounded to three places so that values such as 1.05 compare exactly.
                // Every variant must also be in the Avalor_Undead group.
                Assert.Equal((prefix + "Avalorian $enemy_skeleton", scale, "Avalor_Undead"), (c.m_name, MathF.Round(c.transform.localScale.x, 3), c.m_group));
                if (guarded == null) Assert.Equal(0f, c.m_staggerDamageFactor);
                else Assert.NotEqual(HitData.DamageModifier.Normal,
                    (HitData.DamageModifier)typeof(HitData.DamageModifiers).GetField(guarded).GetValue(c.m_damageModifiers));
                Assert.NotNull(c.GetComponent<AvalorMobBehavior>());
                Assert.Equal(AvalorMobModifier.SubBossKeyChance, Assert.Single(Drops(c)).m_chance);
                ZNetScene.instance.Destroy(c.gameObject);
            }
            finally { Teardown(); }
        }

        /// <summary>
        /// Rises the Warden at the exit and checks its name, its health and its HUD bar. The player
        /// is then placed 20 m from the Warden's post: the Warden must end up beyond its leash,
        /// tethered and no longer alerted. Finally it must come back to within half the leash.
        /// </summary>
        [Fact]
        public void WardenRisesAtTheExitWithItsBarAndBreaksOffBeyondItsLeash()
        {
            Player p = Setup(true);
            try
            {
                AvalorMobDirector.TryFindExit(out _, out ZDOID exitId);
                // If this exit's Warden is already marked down, the maze is reset, and the test
                // waits for an exit with a different ZDOID.
                if (ZDOMan.instance.GetZDO(exitId).GetInt("AvalorWardenDown") == 1)
                {
                    GameHost.RunLine("avalor_remote_reset");
                    Assert.True(Engine.RunUntil(() => AvalorMobDirector.TryFindExit(out _, out ZDOID id) && id != exitId, 30f));
                }
                Engine.Run(2.5f);
                GameHost.RunLine("avalor_tp_end");
                Func<Character> warden = () => Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                    .FirstOrDefault(c => Zdo(c) != null && Zdo(c).GetInt(AvalorMobDirector.WardenZDOKey) == 1);
                Assert.True(Engine.RunUntil(() => warden() != null, 40f));
                Character w = warden();
                Assert.Equal(AvalorMobDirector.WardenNameToken, w.m_name);
                // The spawn's own +20 %, then the Warden's x1.2 and Normal's x4.5.
                Assert.Equal(BaseHealth(Utils.GetPrefabName(w.gameObject)) * 1.2f * 1.2f * 4.5f, w.GetMaxHealth(), 1);
                Engine.Step();
                Assert.Contains("NameText: The Avalorian Warden", Hud.instance.GetHudLines());
                // The stored spawn point is the post that the leash distances below are measured
                // from.
                Assert.True(Zdo(w).GetVec3(ZDOVars.s_spawnPoint, out Vector3 post));
                float leash = AvalorMobDirector.WardenLeash;
                // A Warden left standing by an earlier trip is found at once: the player lands by the exit first.
                Assert.True(Engine.RunUntil(() => !p.IsTeleporting() && !AvalorWardenLeash.IsTethered(w.gameObject), 15f));
                p.transform.position = post + Vector3.right * 20f;
                Assert.True(Engine.RunUntil(() => AvalorWardenLeash.IsTethered(w.gameObject), 10f));
                Assert.True(Vector3.Distance(w.transform.position, post) > leash);
                Assert.False(w.GetComponent<BaseAI>().IsAlerted());
                Assert.True(Engine.RunUntil(() => !AvalorWardenLeash.IsTethered(w.gameObject), 15f));
                // Coming back only to the leash edge is not enough: the Warden must be within half
                // the leash.
                Assert.True(Vector3.Distance(w.transform.position, post) <= leash * 0.5f);
            }
            finally { Teardown(); }
        }

        /// <summary>
        /// Checks that a creature is registered once and dropped from the registry after it is
        /// destroyed. In between, the hunt flag is cleared, and the test expects it back within 2.5
        /// s.
        /// </summary>
        [Fact]
        public void RegistryHoldsACreatureOnceAndForgetsItWhenDestroyedWhileThePinnerKeepsItHunting()
        {
            Setup(false);
            try
            {
                Character c = Spawn("Ghost", MazeSpot);
                // A second Register call must not add a duplicate: Assert.Single below finds c
                // exactly once.
                AvalorStealthCompat.Register(c); // the Awake patch registered it already
                var live = new List<Character>();
                AvalorStealthCompat.CollectLive(live);
                Assert.Single(live, x => ReferenceEquals(x, c));
                Engine.Step();
                Assert.True(Hunting(c)); // the Awake patch queued it for the hunt
                c.GetComponent<BaseAI>().SetHuntPlayer(false);
                Assert.True(Engine.RunUntil(() => c.GetComponent<BaseAI>().HuntPlayer(), 2.5f));
                ZNetScene.instance.Destroy(c.gameObject);
                Engine.Step();
                // The same list is passed again, and after the destroy and a frame it must not
                // hold c.
                AvalorStealthCompat.CollectLive(live);
                Assert.DoesNotContain(live, x => ReferenceEquals(x, c));
            }
            finally { Teardown(); }
        }

        /// <summary>
        /// Rows: queued alone, it hunts; Forget before the next frame drops the queued creature;
        /// owned by another session, it never hunts here.
        /// </summary>
        [Theory]
        [InlineData(false, false, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void HuntQueueSetsTheCreatureHuntingAFrameLaterOnlyOnItsOwnerAndForgetDropsIt(bool forget, bool otherOwner, bool hunts)
        {
            Setup(false);
            try
            {
                // An overworld creature is not queued by the Awake patch; it is queued here.
                Character c = Spawn("Draugr", new Vector3(-200f, 40f, -200f));
                BaseAI ai = c.GetComponent<BaseAI>();
                // The session ID plus one stands for another peer, so this process no longer owns
                // the ZDO.
                if (otherOwner) Zdo(c).SetOwner(ZDOMan.GetSessionID() + 1);
                AvalorHuntEnforcer.Enqueue(c.gameObject);
                // Straight after Enqueue the creature is not hunting yet; the change waits for a
                // later frame.
                Assert.False(ai.HuntPlayer());
                if (forget) AvalorHuntEnforcer.Forget();
                Engine.Run(0.2f);
                Assert.Equal(hunts, ai.HuntPlayer());
                // Ownership returns to this session before the destroy, undoing the otherOwner
                // row's change.
                Zdo(c).SetOwner(ZDOMan.GetSessionID());
                ZNetScene.instance.Destroy(c.gameObject);
            }
            finally { Teardown(); }
        }

        /// <summary>
        /// Rows: a plain token gains the prefix; a prefixed token, including one with a sub-boss
        /// word before it, is left alone; the Warden and revenant tokens never gain it.
        /// </summary>
        [Theory]
        [InlineData("$enemy_draugr", "Avalorian $enemy_draugr")]
        [InlineData("Avalorian $enemy_draugr", "Avalorian $enemy_draugr")]
        [InlineData("Goliath Avalorian $enemy_draugr", "Goliath Avalorian $enemy_draugr")]
        [InlineData("$enemy_avalor_warden", "$enemy_avalor_warden")]
        [InlineData("$enemy_avalor_revenant", "$enemy_avalor_revenant")]
        public void AvalorianNameIsGivenOnceAndLeavesTheBossesTheirOwn(string before, string after)
        {
            TestWorld.Boot();
            // A bare GameObject with only a Character is enough to carry m_name for Apply.
            Character c = new GameObject("NameProbe").AddComponent<Character>();
            c.m_name = before;
            AvalorianName.Apply(c);
            Assert.Equal(after, c.m_name);
            // A null Character must not throw; an exception here would fail the test.
            AvalorianName.Apply(null);
            Object.Destroy(c.gameObject);
        }
    }
}
