// The sky-region patches (vegetation, biome, off-grid sectors) and the diagnostics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MistsofAvalor.Tests
{
    public class SkyRegionTests
    {
        /// <summary>
        /// The diagnostic log file in the MistsofAvalor folder under the BepInEx config path.
        /// </summary>
        private static string DiagPath => Path.Combine(BepInEx.Paths.ConfigPath, "MistsofAvalor", "Avalor_diag.log");

        // What the diagnostic log gained while the action ran.
        private static string DiagDuring(Action action)
        {
            // Records the file length before the action and reads from that offset afterwards, so
            // only new text is returned; the file must already exist.
            long from = new FileInfo(DiagPath).Length;
            action();
            // FileShare.ReadWrite lets the read go ahead while the logger still holds the file
            // open for writing.
            using var fs = new FileStream(DiagPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fs.Seek(from, SeekOrigin.Begin);
            return new StreamReader(fs).ReadToEnd();
        }

        [Fact]
        public void VegetationIsSkippedInSkyZonesAndPlacedInOverworldZones()
        {
            TestWorld.Boot();
            var sky = new List<GameObject>();
            var land = new List<GameObject>();
            // At 64 units per zone, zone (500, −500) lies 32000 out on x, in the sky region, and
            // zone (−100, 100) lies in the overworld.
            var skyZone = new Vector2s(500, -500);
            var landZone = new Vector2s(-100, 100);
            ZoneSystem.instance.PlaceVegetation(skyZone, ZoneSystem.GetZonePos(skyZone), null, sky);
            ZoneSystem.instance.PlaceVegetation(landZone, ZoneSystem.GetZonePos(landZone), null, land);
            // Destroys the placed land vegetation so it doesn't stay around for other tests.
            foreach (GameObject go in land) ZNetScene.instance.Destroy(go);
            Assert.Empty(sky);
            Assert.NotEmpty(land);
        }

        [Fact]
        public void OffGridSectorQueryKeepsOnlyObjectsInsideTheAskedRing()
        {
            TestWorld.Boot();
            var centre = new Vector2s(600, -600);
            var made = new List<ZDO>();
            ZDO Make(int dx, int dy, bool distant)
            {
                // Each ZDO sits at the centre of a zone offset from (600, −600), with prefab hash
                // 0; Distant sends it to the distant list.
                ZDO z = ZDOMan.instance.CreateNewZDO(ZoneSystem.GetZonePos(new Vector2s(centre.x + dx, centre.y + dy)), 0);
                z.Distant = distant;
                made.Add(z);
                return z;
            }
            ZDO here = Make(0, 0, false), near = Make(1, 1, false), nearDistant = Make(0, -1, true);
            ZDO distant = Make(3, 0, true);
            Make(2, 2, false);   // inside the near square, outside the near circle
            Make(6, 0, true);    // beyond the whole ring
            Make(40, 0, false);  // far off in the same outside-the-grid bucket
            // With this distance, offset (1, 1) at about 1.41 zones is near while (2, 2) at about
            // 2.83 is not; (3, 0) is distant and (6, 0) is past the ring.
            var sd = new SimulationDistance(2, 2, false);
            try
            {
                var nearList = new List<ZDO>();
                var distantList = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(centre, sd, nearList, distantList);
                // A ZDO flagged Distant that sits inside the near area goes into the near list,
                // not the distant one.
                Assert.Equal(new[] { here, near, nearDistant }.OrderBy(z => z.m_uid.ID), nearList.OrderBy(z => z.m_uid.ID));
                Assert.Equal(new[] { distant }, distantList);

                // With one list only, the distant objects of the whole ring join the near ones.
                var only = new List<ZDO>();
                // The overload that takes one list.
                ZDOMan.instance.FindSectorObjects(centre, sd, only);
                Assert.Equal(new[] { here, near, nearDistant, distant }.OrderBy(z => z.m_uid.ID), only.OrderBy(z => z.m_uid.ID));
            }
            finally
            {
                // Destroys every ZDO made here, including those that are only counted as absent.
                foreach (ZDO z in made) ZDOMan.instance.DestroyZDO(z);
            }
        }

        [Fact]
        public void InTheMazeTheBiomeIsUpdatedQuietlyAndNoCardShows()
        {
            TestWorld.Boot();
            Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null, 10f));
            Player p = Player.m_localPlayer;
            Vector3 home = World.StartTemplePosition + Vector3.up;   // out of the maze, wherever an earlier test left it
            // The profile's known-biome set, checked after the visit to show that AshLands never
            // got recorded.
            var known = Game.instance.GetPlayerProfile().m_knownBiomes;
            string output;
            try
            {
                output = TestWorld.Printed(() =>
                {
                    // (40000, −40000) lies in the sky region.
                    p.transform.position = new Vector3(40000f, 40f, -40000f);
                    Engine.Run(1.5f);
                    p.AddKnownBiome(Heightmap.Biome.AshLands);
                });
                // Reflection reads the player's private biome fields: the biome is AshLands, and
                // the biome data is the same object GetBiomeSector returns for this spot.
                Assert.Equal(Heightmap.Biome.AshLands, AccessTools.Field(typeof(Player), "m_currentBiome").GetValue(p));
                Assert.Same(WorldGenerator.instance.GetBiomeSector(p.transform.position, false),
                    AccessTools.Field(typeof(Player), "m_currentBiomeData").GetValue(p));
            }
            finally
            {
                p.transform.position = home;
                Engine.Run(1.5f);
            }
            // No biome error and no [Biome] line was printed while the player was in the maze.
            Assert.DoesNotContain("GetBiome error", output);
            Assert.DoesNotContain("[Biome]", output);
            Assert.DoesNotContain(Heightmap.Biome.AshLands, known);

            // Outside the maze a new biome is recorded and its card shows.
            Assert.Contains("[Biome] Mistlands", TestWorld.Printed(() => p.AddKnownBiome(Heightmap.Biome.Mistlands)));
            Assert.Contains(Heightmap.Biome.Mistlands, known);
        }

        [Fact]
        public void DiagLogKeepsItsHeaderAndAvalorLinesAndRotatesPast8MiB()
        {
            TestWorld.Boot();
            string mark = Guid.NewGuid().ToString("N");
            string added = DiagDuring(() =>
            {
                // Only the line containing AVALOR is expected in the diagnostic log.
                Jotunn.Logger.LogInfo("sky test: AVALOR line " + mark);
                Jotunn.Logger.LogInfo("sky test: plain line " + mark.ToUpperInvariant());
            });
            Assert.Contains("[Info] sky test: AVALOR line " + mark, added);
            // The plain line carries the upper-case GUID, and this case-sensitive check shows it
            // was filtered out.
            Assert.DoesNotContain(mark.ToUpperInvariant(), added);
            Assert.Contains("Mists of Avalor v1.0.5  -  session started", File.ReadAllText(DiagPath));

            // Adding 8 MiB of filler pushes the file past the rotation size before Init runs
            // again.
            File.AppendAllText(DiagPath, new string('x', 8 * 1024 * 1024));
            // The listener count before Init, so the listeners added by the second Init can be
            // removed afterwards.
            int listeners = BepInEx.Logging.Logger.Listeners.Count;
            AvalorDiagLog.Init("9.9.9");
            try
            {
                // The oversized file moved to .1, and the new log holds only the new header, under
                // 4096 characters.
                Assert.True(new FileInfo(DiagPath + ".1").Length > 8 * 1024 * 1024);
                string fresh = File.ReadAllText(DiagPath);
                Assert.Contains("Mists of Avalor v9.9.9  -  session started", fresh);
                Assert.True(fresh.Length < 4096);
            }
            finally
            {
                // Removes only the listeners added after the recorded count.
                foreach (var extra in BepInEx.Logging.Logger.Listeners.Skip(listeners).ToList())
                    BepInEx.Logging.Logger.Listeners.Remove(extra);
                // Deletes the rotated copy with its 8 MiB of filler.
                File.Delete(DiagPath + ".1");
            }
        }

        [Fact]
        public void TheLocalPlayersDestructionIsExplained()
        {
            TestWorld.Boot();
            // The die command is logged as a death with a respawn pending, and a new local player
            // exists afterwards.
            Assert.Contains("local player destroyed: death, respawn pending", DiagDuring(() => GameHost.RunLine("die")));
            Player me = Player.m_localPlayer;
            Assert.NotNull(me);

            // A peer's DestroyZDO naming this player's ZDO: named, handed on rewound (the game's own
            // handler still destroys the player), and the destroy is told as a network one.
            Vector3 pos = me.transform.position;
            // A package laid out as the destroy handler reads it, a count of 1 followed by the
            // player's ZDO id, then rewound to the start.
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(me.GetZDOID());
            pkg.SetPos(0);
            try
            {
                string log = DiagDuring(() =>
                {
                    // The private handler is called directly, as if peer 42 had sent the package.
                    AccessTools.Method(typeof(ZDOMan), "RPC_DestroyZDO").Invoke(ZDOMan.instance, new object[] { 42L, pkg });
                    Engine.Step();
                });
                // The game's handler has destroyed the player, so the Unity null check reads true.
                Assert.True(me == null);
                Assert.Contains("a DestroyZDO packet from peer 42 names THIS player's own ZDO", log);
                Assert.Contains("THE LOCAL PLAYER OBJECT IS BEING DESTROYED", log);
                Assert.Contains("the destroy came over the NETWORK", log);
            }
            finally
            {
                // Respawns at the old position when no local player came back, so later tests
                // still have one.
                if (Player.m_localPlayer == null) World.SpawnPlayer(pos);
            }
        }
    }
}
