// The stats ledger. Maze deaths (with their killer), clears and the store file, read back through the
// JSON export under <config path>/MistsofAvalor/.
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace MistsofAvalor.Tests
{
    public class StatsTests
    {
        /// <summary>
        /// A fixed point the tests treat as inside the labyrinth, so a death here counts as a maze
        /// death, unlike the field point near the origin.
        /// </summary>
        private static readonly Vector3 InMaze = new Vector3(29940f, 502f, 29940f);
        private static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "MistsofAvalor");

        /// <summary>
        /// Boots the world, waits up to 30 s for a local player that is not mid-teleport, and
        /// generates a maze only when no exit can be found, then allows 60 s for generation to
        /// finish and an exit to appear.
        /// </summary>
        private static Player Ready()
        {
            TestWorld.Boot();
            Engine.RunUntil(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting(), 30f);
            if (!AvalorMobDirector.TryFindExit(out _))
            {
                GameHost.RunLine("avalor_generate_all");
                Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating && AvalorMobDirector.TryFindExit(out _), 60f));
            }
            return Player.m_localPlayer;
        }

        // The export as the ledger writes it now, or (write: false) as the driver last wrote it.
        private static JsonElement Export(bool write = true)
        {
            // The file name is fixed under Folder, so with write false this parses whatever file
            // is already there; a missing file makes File.ReadAllText throw.
            if (write) AvalorStats.WriteExport();
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "altetec_avalor_labyrinth.json"))).RootElement;
        }

        private static int Total(JsonElement e, string key) => e.GetProperty("totals").GetProperty(key).GetInt32();
        private static int Maze(JsonElement e, string key) => e.GetProperty("current_maze").GetProperty(key).GetInt32();
        /// <summary>
        /// A player or killer with no entry reads as 0, so a first death still compares as 0 before
        /// and 1 after.
        /// </summary>
        private static int Mine(JsonElement e, string key) =>
            e.GetProperty("players").TryGetProperty(Game.instance.GetPlayerProfile().GetPlayerID().ToString(), out JsonElement p) ? p.GetProperty(key).GetInt32() : 0;
        private static int Killed(JsonElement e, string killer) =>
            e.GetProperty("defeated_players").TryGetProperty(killer, out JsonElement n) ? n.GetInt32() : 0;

        /// <summary>
        /// One engine step between the move and the die command lets the game see the new position
        /// before the death.
        /// </summary>
        private static void DieIn(Vector3 at)
        {
            Ready().transform.position = at;
            Engine.Step();
            GameHost.RunLine("die");
        }

        [Fact]
        public void MazeDeathAndClearReachTheExportAndSurviveAReloadOfTheStore()
        {
            Ready();
            JsonElement before = Export();
            DieIn(InMaze);
            Assert.True(AvalorMobDirector.TryFindExit(out Vector3 exit));
            // The player has respawned after the death.
            Engine.Run(2.5f);   // past the teleport cooldown after the respawn
            using (new Sturdy())   // a Warden at the exit must not kill the player on the way out
            {
                Ready().transform.position = exit;
                // The player has left once x drops below 25000, well away from the maze
                // coordinates near 29940.
                Assert.True(Engine.RunUntil(() => Player.m_localPlayer.transform.position.x < 25000f, 10f));
            }
            // The 61 simulated seconds give the driver time to write the export itself;
            // Export(write: false) then reads that file rather than forcing a fresh write.
            Engine.Run(61f);

            JsonElement after = Export(write: false);
            // Each counter rises by exactly one: in the totals, the current maze and this player's
            // entry. A death with no creature's hit is credited to "the labyrinth itself".
            Assert.Equal(Total(before, "deaths_in_maze") + 1, Total(after, "deaths_in_maze"));
            Assert.Equal(Total(before, "mazes_cleared") + 1, Total(after, "mazes_cleared"));
            Assert.Equal(Maze(before, "deaths_in_maze") + 1, Maze(after, "deaths_in_maze"));
            Assert.Equal(Maze(before, "times_cleared") + 1, Maze(after, "times_cleared"));
            Assert.Equal(Mine(before, "deaths_in_maze") + 1, Mine(after, "deaths_in_maze"));
            Assert.Equal(Mine(before, "mazes_cleared") + 1, Mine(after, "mazes_cleared"));
            Assert.Equal(Killed(before, "the labyrinth itself") + 1, Killed(after, "the labyrinth itself"));

            // Reloading the store and exporting again must give identical totals and players JSON
            // text, which shows those sections survive a round trip through the store file; the
            // other sections are not compared.
            AvalorStats.Load();
            JsonElement reloaded = Export();
            Assert.Equal(after.GetProperty("totals").ToString(), reloaded.GetProperty("totals").ToString());
            Assert.Equal(after.GetProperty("players").ToString(), reloaded.GetProperty("players").ToString());
        }

        [Fact]
        public void OnlyMazeDeathsCountAndTheLastHitNamesTheKiller()
        {
            Ready();
            JsonElement before = Export();
            Vector3 field = new Vector3(40f, 0f, 40f);
            // The field point sits on the ground at x 40, z 40, outside the maze, so dying there
            // must leave deaths_in_maze unchanged.
            field.y = WorldGenerator.instance.GetHeight(field.x, field.z);
            DieIn(field);
            Assert.Equal(Total(before, "deaths_in_maze"), Total(Export(), "deaths_in_maze"));

            Ready().transform.position = InMaze;
            GameHost.RunLine("spawn Draugr");
            // The name prefix "Draugr(" matches spawned instances, and taking the one nearest
            // InMaze picks the creature just spawned; its localized display name is the key
            // defeated_players uses for the killer.
            Character draugr = Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                .Where(c => c.gameObject.name.StartsWith("Draugr(")).OrderBy(c => Vector3.Distance(c.transform.position, InMaze)).First();
            string killer = Localization.instance.Localize(draugr.m_name);
            Player me = Player.m_localPlayer;
            try
            {
                // At most five 1000-damage hits, stopping once the player is dead; the wait then
                // ends when a different Player object takes over as the local player after the
                // respawn.
                for (int i = 0; i < 5 && !me.IsDead(); i++) GameHost.RunLine("hit Draugr 1000");
                Engine.RunUntil(() => Player.m_localPlayer != null && Player.m_localPlayer != me, 5f);
            }
            finally { ZNetScene.instance.Destroy(draugr.gameObject); }   // left at the maze's start it hunts later tests

            JsonElement after = Export();
            Assert.Equal(Total(before, "deaths_in_maze") + 1, Total(after, "deaths_in_maze"));
            Assert.Equal(Killed(before, killer) + 1, Killed(after, killer));
        }

        [Fact]
        public void ANewMazeResetsThePerMazeCountersOnly()
        {
            Ready();
            // This first export brings the file up to date before the death, so the next one
            // reflects only that death.
            Export();
            DieIn(InMaze);
            JsonElement before = Export();
            Assert.True(Maze(before, "deaths_in_maze") >= 1);

            // The remote reset starts a new maze; the checks expect a new instance_id, zero
            // per-maze deaths and totals whose JSON text is unchanged.
            GameHost.RunLine("avalor_remote_reset");
            Assert.True(Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating && AvalorMobDirector.TryFindExit(out _), 60f));
            JsonElement after = Export();
            Assert.NotEqual(before.GetProperty("current_maze").GetProperty("instance_id").GetString(),
                after.GetProperty("current_maze").GetProperty("instance_id").GetString());
            Assert.Equal(0, Maze(after, "deaths_in_maze"));
            Assert.Equal(before.GetProperty("totals").ToString(), after.GetProperty("totals").ToString());
        }

        // The world closes (the network goes first, then the driver's final save) and another world opens.
        [Fact]
        public void TheLedgerFollowsItsWorldThroughTheFinalSaveAndIntoANewWorld()
        {
            Ready();
            string world = ZNet.instance.GetWorldName();
            string store = Path.Combine(Folder, "avalor_stats_store_" + world + ".tsv");
            // Records a maze death directly for player id 9001, named Asa, killed by a Draugr,
            // without going through the game.
            AvalorStats.RecordMazeDeath(9001L, "Asa", "Draugr");
            ZNet net = ZNet.instance;
            try
            {
                // With ZNet.instance null for one step, the driver treats the network as gone and
                // makes its final save; the finally block restores the instance so later code sees
                // the live network.
                ZNet.instance = null;
                Engine.Step();
            }
            finally { ZNet.instance = net; }
            // A store line is tab-separated; in the P line for 9001 the last field holds the maze
            // deaths (1). The bad-line test maps its last field, 9, to deaths_in_maze the same
            // way.
            Assert.Contains("P\t9001\tAsa\t0\t1", File.ReadAllText(store));

            try
            {
                // The store path includes the world name, so the other world loads a different
                // store, in which this test expects zero maze deaths and no player 9001.
                ZNet.instance.SetWorldName("another-world");
                AvalorStats.Load();
                JsonElement fresh = Export();
                Assert.Equal(0, Total(fresh, "deaths_in_maze"));
                Assert.False(fresh.GetProperty("players").TryGetProperty("9001", out _));
            }
            finally
            {
                // Restoring the name and reloading brings back the original store, which the last
                // assertion checks still holds player 9001.
                ZNet.instance.SetWorldName(world);
                AvalorStats.Load();
            }
            Assert.True(Export().GetProperty("players").TryGetProperty("9001", out _));
        }

        [Fact]
        public void AStoreWithABadLineWarnsAndLoadsTheRest()
        {
            Ready();
            string store = Path.Combine(Folder, "avalor_stats_store_" + ZNet.instance.GetWorldName() + ".tsv");
            // The store uses # for comments, T for a total's key and value, P for a player's id,
            // name and two counts, and K for a killer and count. "many" is not a number, so that
            // line is skipped as unreadable while the other lines load.
            File.WriteAllText(store, "# store\nT\tmazes_cleared\t4\nT\tdeaths_in_maze\tmany\nT\twardens_killed\t2\n" +
                "P\t77\tAsa\t3\t9\nK\tThe Avalorian Warden\t5\n");
            // TestWorld.Printed captures the console output of Load, where the count of skipped
            // lines is reported.
            Assert.Contains("1 unreadable line(s)", TestWorld.Printed(AvalorStats.Load));
            JsonElement e = Export();
            Assert.Equal(4, Total(e, "mazes_cleared"));
            Assert.Equal(0, Total(e, "deaths_in_maze"));
            Assert.Equal(2, Total(e, "wardens_killed"));
            Assert.Equal(9, e.GetProperty("players").GetProperty("77").GetProperty("deaths_in_maze").GetInt32());
            Assert.Equal(5, Killed(e, "The Avalorian Warden"));
        }
    }
}
