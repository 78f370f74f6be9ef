// The labyrinth is generated, reset and rebuilt; the wipe, the evacuation and the timed reset.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MistsofAvalor.Tests
{
    public class MazeTests
    {
        /// <summary>
        /// A spot near the world origin, far from the maze, where the player waits between builds.
        /// </summary>
        private static readonly Vector3 Home = new Vector3(10f, 50f, 10f);
        // Inside the 400 m ring AnyPlayersInMaze watches, beyond the 300 m the mob director spawns around.
        private static readonly Vector3 Inside = AvalorMazeGenerator.MazeCenter + new Vector3(350f, 0f, 0f);

        private static Player Me()
        {
            TestWorld.Boot();
            // The wait result is not asserted, so after 30 seconds the player is returned whatever
            // state it is in.
            Engine.RunUntil(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting(), 30f);
            return Player.m_localPlayer;
        }

        private static void Stand(Vector3 at)
        {
            Me().transform.position = at;
            // 2.5 seconds of frames let the game react to the new position before the caller goes
            // on.
            Engine.Run(2.5f);
        }

        /// <summary>
        /// Any ZDO past x = 25000 counts as part of the sky maze. Reading the ZDO dictionary finds
        /// objects even where no instance is loaded.
        /// </summary>
        private static List<ZDO> Sky() =>
            AvalorMazeGenerator.GetZDODictionary().Values.Where(z => z.GetPosition().x > 25000f).ToList();

        /// <summary>
        /// ZDOs store their prefab as the stable hash of its name, so the match compares hashes.
        /// </summary>
        private static List<ZDO> Named(string prefab) => Sky().Where(z => z.GetPrefab() == prefab.GetStableHashCode()).ToList();

        // Runs a command that builds a labyrinth (the player out of it) and lets the build finish.
        private static void Build(string line, MazeComplexity size = MazeComplexity.Normal)
        {
            // The player waits at Home, outside the maze, while the command runs and the build
            // finishes.
            Stand(Home);
            MistsofAvalorPlugin.ComplexityConfig.Value = size;
            GameHost.RunLine(line);
            Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 200f));
        }

        private static void EnsureMaze()
        {
            Stand(Home);
            Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 200f);
            // First waits for any build a previous test left running; a new maze is built only if
            // no chunk exists.
            if (Named("Avalor_MazeChunk").Count == 0) Build("avalor_remote_reset");
        }

        [Fact]
        public void GenerateAllBuildsTheNormalLabyrinthAndAResetReplacesIt()
        {
            Stand(Home);
            // Wipes everything within 2000 of the maze centre first, so the counts below see only
            // the new build.
            AvalorResetManager.Instance.WipeSkyZone(AvalorMazeGenerator.MazeCenter, 2000f);
            Engine.Step();
            Build("avalor_generate_all");

            List<ZDO> chunks = Named("Avalor_MazeChunk");
            // The Normal labyrinth makes 25 chunk ZDOs, each carrying 16 bytes of chunk data.
            Assert.Equal(25, chunks.Count);
            Assert.All(chunks, c => Assert.Equal(16, c.GetByteArray("Avalor_ChunkData").Length));
            Assert.Single(Named("Avalor_ExitPortal"));
            // Exactly one prize chest, holding a single item whose drop prefab is the greatsword.
            ZDO prize = Assert.Single(Named("Avalor_PrizeChest"));
            var sword = Assert.Single(ZNetScene.instance.FindInstance(prize).GetComponent<Container>().GetInventory().GetAllItems());
            Assert.Equal("Avalor_Greatsword", sword.m_dropPrefab.name);
            // Every sky ZDO carries AvalorMazePiece = 1.
            Assert.All(Sky(), z => Assert.Equal(1, z.GetInt("AvalorMazePiece")));
            GameObject chunk = ZNetScene.instance.FindInstance(chunks[0]).gameObject;
            // Waits up to 20 seconds for a chunk to get a mesh collider named with _Combined that
            // has a mesh assigned.
            Assert.True(Engine.RunUntil(() => chunk.GetComponentsInChildren<MeshCollider>()
                .Any(c => c.name.EndsWith("_Combined") && c.sharedMesh != null), 20f));

            // The ZDO ids from before the reset; none may survive it, so the reset replaces every
            // piece instead of keeping any.
            var before = new HashSet<ZDOID>(Sky().Select(z => z.m_uid));
            Build("avalor_remote_reset");
            Assert.Equal(25, Named("Avalor_MazeChunk").Count);
            Assert.Single(Named("Avalor_ExitPortal"));
            Assert.DoesNotContain(Sky(), z => before.Contains(z.m_uid));
        }

        [Fact]
        public void ResetIsRefusedFromAfarAndFromInsideRebuildsAndBringsThePlayerToTheStart()
        {
            EnsureMaze();
            ZDOID exit = Assert.Single(Named("Avalor_ExitPortal")).m_uid;
            // The player is at Home, so this reset is refused: five seconds later the exit
            // portal's ZDO still exists.
            GameHost.RunLine("avalor_reset");
            Engine.Run(5f);
            Assert.NotNull(ZDOMan.instance.GetZDO(exit));

            try
            {
                using var sturdy = new Sturdy();   // the creatures of a long stay in the maze must not kill the player
                // 30 units off the start location on x and z puts the player inside the maze,
                // where a reset is accepted.
                Stand(AvalorMazeGenerator.StartLocation + new Vector3(30f, 0f, 30f));
                GameHost.RunLine("avalor_reset");
                // The old exit goes within 15 seconds, and a new build must finish within 60.
                Assert.True(Engine.RunUntil(() => ZDOMan.instance.GetZDO(exit) == null, 15f));
                Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 60f));
                Engine.Run(1f);
                Assert.Single(Named("Avalor_ExitPortal"));
                // The player ends up within half a unit of the start location.
                Assert.True(Vector3.Distance(Me().transform.position, AvalorMazeGenerator.StartLocation) < 0.5f);
            }
            finally { Stand(Home); }
        }

        [Fact]
        public void TheEndShrineStandsOnTheExitCellsFloorBehindThePortal()
        {
            TestWorld.Boot();
            // A clone of the recall rune is registered as Avalor_EndShrine so the build has a
            // shrine prefab to place; finally removes it from both prefab tables.
            GameObject shrine = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab("Avalor_EndShrine", "Avalor_RecallRune");
            ZNetScene.instance.m_prefabs.Add(shrine);
            try
            {
                Build("avalor_remote_reset");
                Vector3 exit = Assert.Single(Named("Avalor_ExitPortal")).GetPosition();
                Vector3 at = Assert.Single(Named("Avalor_EndShrine")).GetPosition();
                // The shrine must sit 0.5 below the exit portal and 2.4 beyond it on z, to within
                // 0.01.
                Assert.True(Vector3.Distance(exit + new Vector3(0f, -0.5f, 2.4f), at) < 0.01f, $"shrine at {at}, exit at {exit}");
            }
            finally
            {
                ZNetScene.instance.m_prefabs.Remove(shrine);
                // m_namedPrefabs is keyed by the name's stable hash, so it has to be cleared on
                // its own apart from m_prefabs.
                ZNetScene.instance.m_namedPrefabs.Remove("Avalor_EndShrine".GetStableHashCode());
            }
        }

        // A connected peer asks the server for a reset or a wipe: refused unless its host is on the admin list.
        [Fact]
        public void AResetOrWipeFromAPeerRunsOnlyWhenThePeerIsAnAdmin()
        {
            EnsureMaze();
            ZDOID exit = Assert.Single(Named("Avalor_ExitPortal")).m_uid;
            // Peer 4242's socket carries the host string that is added to the admin list later.
            var peer = new ZNetPeer { m_uid = 4242L, m_socket = new ZSocketStandIn("steam-4242") };
            ZNet.instance.m_peers.Add(peer);
            try
            {
                // Both requests from a peer that isn't an admin are ignored: after 15 seconds the
                // exit portal's ZDO is still there.
                ZRoutedRpc.instance.InvokeAsPeer(peer.m_uid, AvalorNet.ResetMazeRPC, true);
                ZRoutedRpc.instance.InvokeAsPeer(peer.m_uid, AvalorNet.WipeMazeRPC);
                Engine.Run(15f);
                Assert.NotNull(ZDOMan.instance.GetZDO(exit));

                ZNet.instance.m_adminList.Add("steam-4242");
                // Once the host is on the admin list, the same reset request removes the old exit
                // and a new build follows.
                ZRoutedRpc.instance.InvokeAsPeer(peer.m_uid, AvalorNet.ResetMazeRPC, true);
                Assert.True(Engine.RunUntil(() => ZDOMan.instance.GetZDO(exit) == null, 15f));
                Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 60f));
            }
            finally
            {
                // Removes the peer and the admin entry even when an assertion failed.
                ZNet.instance.m_peers.Remove(peer);
                ZNet.instance.m_adminList.Remove("steam-4242");
            }
        }

        // The carve, as the chunk ZDOs carry it and AvalorMazeGrid decodes it: the size MazeComplexity gives,
        // walls that agree from both sides, stairs between storeys, and every cell reachable from the entrance.
        [Theory]
        [InlineData(MazeComplexity.Normal, 20, 1)]
        [InlineData(MazeComplexity.Hard, 40, 2)]
        public void EveryCellOfTheDecodedGridIsReachableFromTheEntrance(MazeComplexity size, int width, int floors)
        {
            try
            {
                Build("avalor_remote_reset", size);
                var cells = new Dictionary<Vector3Int, byte>();
                // Cells are 6 apart across and 4 apart up. The scan reaches one cell past the grid
                // on each low side and one storey below, where TryGetCell must find nothing. For
                // Normal, x and z run from −11 to 10.
                for (int y = -1; y <= floors; y++)
                    for (int x = -width / 2 - 1; x <= width / 2; x++)
                        for (int z = -width / 2 - 1; z <= width / 2; z++)
                        {
                            Vector3 at = AvalorMazeGenerator.MazeCenter + new Vector3(x * 6f, y * 4f, z * 6f);
                            if (AvalorMazeGrid.TryGetCell(at, out byte bits, out _)) cells[new Vector3Int(x, y, z)] = bits;
                        }
                // Normal gives 20 × 20 × 1 = 400 cells, and Hard gives 40 × 40 × 2 = 3200.
                Assert.Equal(width * width * floors, cells.Count);
                // Bit 64 is set on some cell exactly when the maze has more than one storey.
                Assert.Equal(floors > 1, cells.Any(c => (c.Value & 64) != 0));

                // (step, wall bit on this side, wall bit on the far side)
                var sides = new[] { (new Vector3Int(1, 0, 0), 8, 4), (new Vector3Int(0, 0, 1), 1, 2), (new Vector3Int(0, 1, 0), 32, 16) };
                // The search starts at the low corner (−width/2, 0, −width/2), taken as the
                // entrance.
                var seen = new HashSet<Vector3Int> { new Vector3Int(-width / 2, 0, -width / 2) };
                var todo = new Queue<Vector3Int>(seen);
                while (todo.Count > 0)
                {
                    Vector3Int c = todo.Dequeue();
                    // Each axis is walked both ways. Going the negative way swaps which bit is
                    // read on each side.
                    foreach (var (s, near, far) in sides)
                        foreach (var (sign, bitHere, bitThere) in new[] { (1, near, far), (-1, far, near) })
                        {
                            var to = new Vector3Int(c.x + sign * s.x, c.y + sign * s.y, c.z + sign * s.z);
                            if (!cells.TryGetValue(to, out byte other)) continue;
                            // Walls agree from both sides. For example, a step along +x with bit 8
                            // set here needs bit 4 set on the neighbour.
                            Assert.Equal((cells[c] & bitHere) != 0, (other & bitThere) != 0);
                            // Only an open side lets the search through; seen.Add returns false
                            // for a cell already reached, so no cell is queued twice.
                            if ((cells[c] & bitHere) == 0 && seen.Add(to)) todo.Enqueue(to);
                        }
                }
                // Every decoded cell was reached from the entrance.
                Assert.Equal(cells.Count, seen.Count);
            }
            finally { MistsofAvalorPlugin.ComplexityConfig.Value = MazeComplexity.Normal; }
        }

        [Fact]
        public void RemoveAllKeepTerrainWipesEveryMazePieceButSparesPlayersAndGraves()
        {
            EnsureMaze();
            // A tombstone ZDO and a player ZDO placed near the maze start, which the wipe must
            // spare.
            ZDO tomb = ZDOMan.instance.CreateNewZDO(AvalorMazeGenerator.StartLocation + new Vector3(3f, 0f, 3f), "Player_tombstone".GetStableHashCode());
            ZDO body = ZDOMan.instance.CreateNewZDO(AvalorMazeGenerator.StartLocation + new Vector3(6f, 0f, 6f), "Player".GetStableHashCode());
            try
            {
                GameHost.RunLine("avalor_remove_all keepterrain");
                Engine.Run(1f);
                Assert.NotNull(ZDOMan.instance.GetZDO(tomb.m_uid));
                Assert.NotNull(ZDOMan.instance.GetZDO(body.m_uid));
                // Whatever is left past x = 25000 must be one of those two ZDOs.
                Assert.All(Sky(), z => Assert.True(z == tomb || z == body, z.ToString()));
            }
            finally
            {
                // Destroys the two test ZDOs even when an assertion failed.
                ZDOMan.instance.DestroyZDO(tomb);
                ZDOMan.instance.DestroyZDO(body);
            }
        }

        [Fact]
        public void RemoveAllTakesAPlayerInsideOutBeforeTheWipeAndWithoutAChannelWipesNothing()
        {
            EnsureMaze();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            try
            {
                Stand(Inside);
                // With no routed-RPC instance the command has no channel; it must wipe nothing and
                // leave the player inside.
                ZRoutedRpc.instance = null;
                Console.instance.TryRunCommand("avalor_remove_all keepterrain");
                // Restored at once so later frames have the channel again; finally restores it as
                // well.
                ZRoutedRpc.instance = rpc;
                Engine.Run(1f);
                Assert.True(AvalorRegion.InSkyMaze(Me().transform.position));
                Assert.NotEmpty(Named("Avalor_MazeChunk"));

                // With the channel back, the player is out of the maze within a second while the
                // chunks still stand.
                GameHost.RunLine("avalor_remove_all keepterrain");
                Engine.Run(1f);
                Assert.False(AvalorRegion.InSkyMaze(Me().transform.position));
                Assert.NotEmpty(Named("Avalor_MazeChunk"));
                Engine.Run(12f);
                // The wipe itself follows within 12 more seconds.
                Assert.Empty(Named("Avalor_MazeChunk"));
            }
            finally
            {
                ZRoutedRpc.instance = rpc;
                Stand(Home);
            }
        }

        [Fact]
        public void TheTimedResetWaitsWhileAPlayerIsInsideThenRegenerates()
        {
            Build("avalor_remote_reset");
            ZDOID exit = Assert.Single(Named("Avalor_ExitPortal")).m_uid;
            try
            {
                // Half an hour between timed resets.
                AvalorResetManager.ResetTimerHours.Value = 0.5f;
                Stand(Inside);
                Time.s_realtime += 1800.0;   // half an hour of real time passes
                Engine.FrameStep = 1f;       // and the next minutes at a frame a second
                // 121 seconds at one-second frames give the timer time to fire, yet the exit
                // survives because the player is inside.
                Engine.Run(121f);
                Assert.NotNull(ZDOMan.instance.GetZDO(exit));

                Stand(Home);
                // Back at Home the reset goes through within 61 seconds; frames then return to
                // 0.05 seconds for the build.
                Assert.True(Engine.RunUntil(() => ZDOMan.instance.GetZDO(exit) == null, 61f));
                Engine.FrameStep = 0.05f;
                Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 60f));
                Assert.Single(Named("Avalor_ExitPortal"));
            }
            finally
            {
                Engine.FrameStep = 0.05f;
                // Puts back the 0.05-second frame, the 24-hour interval and the Home position the
                // other tests start from.
                AvalorResetManager.ResetTimerHours.Value = 24f;
                Stand(Home);
            }
        }
    }
}
