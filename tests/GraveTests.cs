// Graves. A maze death's tombstone is sent to the graveyard by the overworld gate; lost graves are
// recovered by the sweep; avalor_gather_graves and avalor_tp_grave.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MistsofAvalor.Tests
{
    /// <summary>
    /// Ready destroys every tombstone and sets SuppressUntil to 0. Each test thus starts with an
    /// empty graveyard and relocation on.
    /// </summary>
    public class GraveTests
    {
        private static readonly Vector3 InMaze = new Vector3(29940f, 502f, 29940f);

        // A player standing and a labyrinth with its overworld gate.
        private static Player Ready()
        {
            TestWorld.Boot();
            // No assertion here: if the wait times out, the test still goes on with whatever
            // player exists.
            Engine.RunUntil(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting(), 30f);
            if (!AvalorMobDirector.TryFindExit(out _) || !AvalorMazeGenerator.TryGetGraveyardPortal(out _))
            {
                GameHost.RunLine("avalor_generate_all");
                Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating &&
                    AvalorMobDirector.TryFindExit(out _) && AvalorMazeGenerator.TryGetGraveyardPortal(out _), 60f));
            }
            // 0 lifts any hold a previous test left, such as the 30 s one the gather test sets.
            Avalor_TombstoneToGraveyard_Patch.SuppressUntil = 0f;
            // An empty graveyard: every grave left from before goes.
            foreach (ZDO grave in Graves())
            {
                // A grave with a live object goes through the scene; one that exists only as a
                // record is destroyed through ZDOMan.
                GameObject live = ZNetScene.instance.FindInstance(grave.m_uid);
                if (live != null) ZNetScene.instance.Destroy(live);
                else ZDOMan.instance.DestroyZDO(grave);
            }
            Engine.Step();
            return Player.m_localPlayer;
        }

        private static Vector3 Gate()
        {
            Assert.True(AvalorMazeGenerator.TryGetGraveyardPortal(out Vector3 gate));
            return gate;
        }

        private static List<ZDO> Graves() => AvalorMazeGenerator.GetZDODictionary().Values
            .Where(z => z.GetPrefab() == "Player_tombstone".GetStableHashCode()).ToList();

        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // The player, carrying 7 coins, dies where it stands; returns the new grave.
        private static ZDO DieAt(Vector3 at)
        {
            Player me = Player.m_localPlayer;
            me.transform.position = at;
            // A clone, so the stack of 7 does not change the prefab's own item data.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 7;
            me.GetInventory().AddItem(item);
            // The grave IDs from before the death pick out the one new grave.
            HashSet<ZDOID> before = new HashSet<ZDOID>(Graves().Select(z => z.m_uid));
            GameHost.RunLine("die");
            return Graves().Single(z => !before.Contains(z.m_uid));
        }

        private static Inventory Contents(ZDO grave) =>
            ZNetScene.instance.FindInstance(grave.m_uid).GetComponent<Container>().GetInventory();

        [Fact]
        public void MazeDeathLeavesTheTombstoneOnTheGraveyardPadWithItsItems()
        {
            Ready();
            ZDO grave = DieAt(InMaze);
            Engine.Run(1f);

            Vector3 at = grave.GetPosition();
            Assert.True(at.x < 25000f);
            // These tests treat 28 m around the gate as the graveyard pad.
            Assert.True(Flat(at, Gate()) <= 28f);
            Assert.True(ZoneSystem.instance.GetGroundHeight(at, out float ground) && at.y >= ground);
            // The object must have been moved to the record's new position too.
            Assert.Equal(at, ZNetScene.instance.FindInstance(grave.m_uid).transform.position);
            Assert.Equal(7, Contents(grave).GetAllItems().Sum(i => i.m_stack));
        }

        [Fact]
        public void OverworldDeathIsLeftWhereItFellAndTwoMazeGravesTakeSeparatePlots()
        {
            Ready();
            Vector3 away = Gate() + new Vector3(60f, 0f, 60f);
            away.y = WorldGenerator.instance.GetHeight(away.x, away.z);
            ZDO field = DieAt(away);
            ZDO first = DieAt(InMaze);
            ZDO second = DieAt(InMaze + new Vector3(6f, 0f, 0f));
            Engine.Run(1f);

            // The overworld grave stays one metre above where the player died.
            Assert.Equal(away + Vector3.up, field.GetPosition());
            // Two maze graves must be at least 2.2 m apart.
            Assert.True(Flat(first.GetPosition(), second.GetPosition()) >= 2.2f);
        }

        [Fact]
        public void RelocatedGraveMovedBackWithinSixSecondsIsReseated()
        {
            Ready();
            ZDO grave = DieAt(InMaze);
            Engine.Run(0.1f);
            Vector3 plot = grave.GetPosition();
            Assert.True(plot.x < 25000f);

            // The relocated grave's object is moved back into the maze; within 1.5 s it must be
            // back on the pad.
            ZNetScene.instance.FindInstance(grave.m_uid).transform.position = InMaze;
            Engine.Run(1.5f);
            Assert.True(Flat(grave.GetPosition(), Gate()) <= 28f);
        }

        [Theory]
        [InlineData(false)]   // more than 2 m under the ground by the gate
        [InlineData(true)]    // in the sky region
        public void SweepBringsALostGraveBackToThePad(bool sky)
        {
            Ready();
            ZDO grave = DieAt(Gate() + new Vector3(4f, 0f, 4f));
            // For the sky case, the grave is put 80 m below the maze point; otherwise, 10 m under
            // where it lay.
            Vector3 lost = sky ? InMaze + new Vector3(0f, -80f, 0f) : grave.GetPosition() + new Vector3(0f, -10f, 0f);
            ZNetScene.instance.FindInstance(grave.m_uid).transform.position = lost;
            Engine.Step();
            // After a frame, the record follows the moved object, so the sweep sees the grave as
            // lost.
            Assert.Equal(lost, grave.GetPosition());

            // The sweep returns how many graves it moved: one now, and none on a second pass.
            Assert.Equal(1, AvalorGraveGuard.Sweep("test"));
            Vector3 at = grave.GetPosition();
            Assert.True(Flat(at, Gate()) <= 28f);
            Assert.True(ZoneSystem.instance.GetGroundHeight(at, out float ground) && at.y >= ground - 2f);
            Assert.Equal(0, AvalorGraveGuard.Sweep("test again"));
        }

        [Fact]
        public void PeriodicSweepRecoversABuriedGraveOnItsOwn()
        {
            Ready();
            ZDO grave = DieAt(Gate() + new Vector3(-4f, 0f, 4f));
            ZNetScene.instance.FindInstance(grave.m_uid).transform.position = grave.GetPosition() + new Vector3(0f, -10f, 0f);
            // 61 s without calling Sweep, so only a periodic sweep can have raised it.
            Engine.Run(61f);
            Assert.True(ZoneSystem.instance.GetGroundHeight(grave.GetPosition(), out float ground) && grave.GetPosition().y >= ground);
        }

        [Fact]
        public void GatherGravesMovesMazeGravesToThePadAndLeavesTheWorldsAlone()
        {
            Ready();
            Vector3 away = Gate() + new Vector3(-70f, 0f, 50f);
            away.y = WorldGenerator.instance.GetHeight(away.x, away.z);
            ZDO field = DieAt(away);
            // Relocation is held off for 30 s, so the next grave stays in the maze for the command
            // to gather.
            Avalor_TombstoneToGraveyard_Patch.SuppressUntil = Time.time + 30f;
            ZDO maze = DieAt(InMaze);
            // Left in the maze (a sweep may have come by meanwhile): put it back there.
            ZNetScene.instance.FindInstance(maze.m_uid).transform.position = InMaze;
            Engine.Step();

            // This process is the server, so the command takes its server path (the client one needs a remote client).
            GameHost.RunLine("avalor_gather_graves");
            // The gathered grave must be on the pad with its 7 coins, and the overworld grave must
            // be where it fell.
            Assert.True(Flat(maze.GetPosition(), Gate()) <= 28f);
            Assert.Equal(7, Contents(maze).GetAllItems().Sum(i => i.m_stack));
            Assert.Equal(away + Vector3.up, field.GetPosition());
        }

        [Fact]
        public void TpGraveLandsOnTheNearestGraveAndHoldsOffRelocationForThirtySeconds()
        {
            Ready();
            ZDO grave = DieAt(Gate() + new Vector3(5f, 0f, -5f));
            Player me = Player.m_localPlayer;
            me.transform.position = grave.GetPosition() + new Vector3(3f, 0f, 0f);
            Engine.Run(2.5f);
            GameHost.RunLine("avalor_tp_grave");
            Engine.RunUntil(() => !me.IsTeleporting(), 5f);
            Assert.True(Vector3.Distance(me.transform.position, grave.GetPosition()) < 2f);

            // Using the grave removes its record.
            GameHost.RunLine("use Player_tombstone");
            Assert.Null(AvalorMazeGenerator.GetZDODictionary().GetValueOrDefault(grave.m_uid));
            // A maze death straight after tp_grave must not print a relocation, within the thirty
            // seconds named in the test.
            Assert.DoesNotContain("grave relocated", TestWorld.Printed(() => DieAt(InMaze)));
        }
    }
}
