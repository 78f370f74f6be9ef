/*
 * Moves the player between the overworld StartTemple and the sky maze through the gates, the
 * avalor_tp and avalor_tp_end commands, the arrival watch and the Recall Rune. Each test begins
 * with AtHome, which makes sure a maze and an overworld gate exist, waits out the teleport
 * cooldown, and puts the player at the temple under a Sturdy that Dispose undoes. Positions are
 * compared only in x and z, and clears are read from the ledger's private total. Messages are
 * caught with TestWorld.Printed.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MistsofAvalor.Tests
{
    // Travel in and out of the labyrinth (gates, avalor_tp, avalor_tp_end, arrival watch, Recall Rune).
    public class TravelTests : IDisposable
    {
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Set by AtHome and released by xUnit's Dispose after each test; it stays null if AtHome
        /// never ran, hence the null-conditional call.
        /// </summary>
        private Sturdy _sturdy;

        public void Dispose() => _sturdy?.Dispose();

        /// <summary>
        /// Reads the private static s_totalMazesCleared through Harmony's Traverse, so renaming
        /// that field breaks these tests only at run time.
        /// </summary>
        private static int Clears => Traverse.Create(typeof(AvalorStats)).Field<int>("s_totalMazesCleared").Value;

        private static string Line(string line) => TestWorld.Printed(() => GameHost.RunLine(line));

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal mark, so the console commands parse the
        /// coordinates under any culture.
        /// </summary>
        private static string V(Vector3 v) => FormattableString.Invariant($"{v.x} {v.y} {v.z}");

        // A maze and the gate site stand, and the player waits at the StartTemple with the teleport cooldown over,
        // with health enough that no creature in the maze (a Warden at the exit, a leftover) kills it mid-trip.
        private void AtHome()
        {
            _sturdy = new Sturdy();
            Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 30f);
            // The maze is regenerated when it is missing or no overworld portal stands, since
            // every test below needs both.
            if (!AvalorMazeGenerator.MazeExistsInWorld() || GameHost.FindAll("Avalor_OverworldPortal").Count == 0)
            {
                GameHost.RunLine("avalor_generate_all");
                Engine.RunUntil(() => !AvalorMazeGenerator.Instance.IsGenerating, 30f);
            }
            Engine.RunUntil(() => !Me.IsTeleporting(), 10f);
            // The 2.5 s runs wait out the teleport cooldown after an arrival; the goto puts the
            // player 3 m above the temple marker.
            Engine.Run(2.5f);
            GameHost.RunLine("goto " + V(Temple() + Vector3.up * 3f));
            Engine.Run(2.5f);
        }

        private static GameObject[] Platforms() =>
            UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(g => g.name == "AvalorSafePlatform").ToArray();

        private static Vector3 Temple()
        {
            ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 p);
            return p;
        }

        /// <summary>
        /// Takes the first instance of the prefab on the asked side of the sky-maze boundary; First
        /// throws when there is none.
        /// </summary>
        private static GameObject Gate(string prefab, bool inMaze) =>
            GameHost.FindAll(prefab).First(g => AvalorRegion.InSkyMaze(g.transform.position) == inMaze);

        private static void Flat(Vector3 expected, Vector3 actual, float tolerance = 0.1f)
        {
            Vector3 d = actual - expected;
            // Compares squared horizontal distance with the squared tolerance and ignores height;
            // with the default 0.1 m the limit is 0.01.
            Assert.True(d.x * d.x + d.z * d.z < tolerance * tolerance, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void WalkingIntoTheGateEntersTheMazeAndTheExitGateBringsThePlayerHomeWithAClear()
        {
            AtHome();
            Vector3 gate = Gate("Avalor_OverworldPortal", false).transform.position;
            // Stands 6 m along +z from the gate, so the walk below carries the player into it.
            GameHost.RunLine("goto " + V(gate + new Vector3(0f, 0.5f, 6f)));
            Engine.Run(2.5f);
            // The walk and a 3 s wait are captured together, so the messages printed during the
            // trip are caught.
            string entering = Line("walk " + V(gate + Vector3.up * 0.5f)) + Line("wait 3");
            Assert.Contains("The mists reach for you...", entering);
            Assert.True(AvalorRegion.InSkyMaze(Me.transform.position));
            Assert.False(Me.IsTeleporting());
            Flat(AvalorMazeGenerator.StartLocation, Me.transform.position);

            int clears = Clears;
            Vector3 exit = Gate("Avalor_ExitPortal", true).transform.position;
            // avalor_tp_end puts the player beside the exit; from there the walk goes through the
            // exit gate itself.
            GameHost.RunLine("avalor_tp_end");
            Engine.Run(2.5f);
            string leaving = Line("walk " + V(exit + Vector3.up * 0.5f)) + Line("wait 3");
            Assert.Contains("Returning to the Waking World...", leaving);
            Flat(Temple(), Me.transform.position);
            // Leaving by walking through the exit gate counts exactly one clear.
            Assert.Equal(clears + 1, Clears);
        }

        [Fact]
        public void UsingAGateTravelsButHoldAndAltAreRefusedAndAUseHomeCountsNoClear()
        {
            AtHome();
            var inGate = Gate("Avalor_OverworldPortal", false).GetComponent<AvalorPortalTrigger>();
            var outGate = Gate("Avalor_ExitPortal", true).GetComponent<AvalorPortalTrigger>();
            Assert.StartsWith("Step through to enter the Mists of Avalor", inGate.GetHoverText());
            Assert.StartsWith("Step through to return to the Waking World", outGate.GetHoverText());
            // Interact with hold and with alt both return false, and 3 s later the player is still
            // outside the maze.
            Assert.False(inGate.Interact(Me, true, false));
            Assert.False(inGate.Interact(Me, false, true));
            Engine.Run(3f);
            Assert.False(AvalorRegion.InSkyMaze(Me.transform.position));

            Assert.True(inGate.Interact(Me, false, false));
            Engine.RunUntil(() => !Me.IsTeleporting() && AvalorRegion.InSkyMaze(Me.transform.position), 10f);
            Flat(AvalorMazeGenerator.StartLocation, Me.transform.position);
            Engine.Run(2.5f);
            int clears = Clears;
            // A plain Interact on the exit gate also brings the player home, but unlike walking
            // through it this leaves the clear count unchanged.
            Assert.True(outGate.Interact(Me, false, false));
            Engine.RunUntil(() => !Me.IsTeleporting(), 10f);
            Flat(Temple(), Me.transform.position);
            Assert.Equal(clears, Clears);
        }

        [Fact]
        public void WithNoMazeTpEndSaysSoAndTheFirstEntryForgesItBeforeTheTrip()
        {
            AtHome();
            // Removes the maze but keeps the terrain. avalor_tp_end then reports that no exit
            // exists, while avalor_tp forges a new maze and lands the player at its start.
            GameHost.RunLine("avalor_remove_all keepterrain");
            Engine.Run(1f);
            Assert.False(AvalorMazeGenerator.MazeExistsInWorld());
            Assert.Contains("No maze exit portal found - has the labyrinth been generated? Try avalor_reset.", Line("avalor_tp_end"));
            string said = Line("avalor_tp") + Line("wait 4");
            Assert.Contains("The labyrinth is being forged. Hold fast.", said);
            Assert.True(AvalorMazeGenerator.MazeExistsInWorld());
            Flat(AvalorMazeGenerator.StartLocation, Me.transform.position);
        }

        [Fact]
        public void TpEndLandsBesideTheExitOnAPlatformThatGoesAwayAfterItsTime()
        {
            AtHome();
            Vector3 exit = Gate("Avalor_ExitPortal", true).transform.position;
            var before = Platforms();
            Assert.Contains("Teleporting to the maze exit at", Line("avalor_tp_end"));
            // avalor_tp_end adds exactly one platform, 10 by 1 by 10, centred in x and z on the
            // exit. After 2 s the player stands 6 m along -z from the exit. After 12.5 s in all
            // the platform is destroyed, which Unity's overloaded == reports as null.
            GameObject platform = Platforms().Except(before).Single();
            Assert.Equal(new Vector3(10f, 1f, 10f), platform.transform.localScale);
            Flat(exit, platform.transform.position);
            Engine.Run(2f);
            Flat(exit + new Vector3(0f, 0f, -6f), Me.transform.position);
            Engine.Run(10.5f);
            Assert.True(platform == null);
        }

        [Fact]
        public void ARefusedTripSaysSoAndAStalledOneIsForcedOntoAPlatform()
        {
            AtHome();
            GameHost.RunLine("avalor_tp");
            Engine.RunUntil(() => !Me.IsTeleporting() && AvalorRegion.InSkyMaze(Me.transform.position), 10f);
            // A second avalor_tp issued right after arriving, without the 2.5 s wait used
            // elsewhere, is refused with this message within half a second.
            Assert.Contains("The mists falter... step through again.", Line("avalor_tp") + Line("wait 0.5"));

            // A trip to a sky-region zone that never loads hangs until the watch forces the arrival.
            Engine.Run(2.5f);
            Vector3 target = AvalorMazeGenerator.MazeCenter + new Vector3(2000f, 0f, 2000f);
            GameObject zonePrefab = ZoneSystem.instance.m_zonePrefab;
            // With the zone prefab null the target zone never loads; the finally restores it for
            // later tests.
            ZoneSystem.instance.m_zonePrefab = null;
            string log;
            try
            {
                Assert.True(Me.TeleportTo(target, Me.transform.rotation, true));
                // The watch is armed by hand for this manual teleport. Over 91 s it must log a
                // stall after 12 s, then force the player to the exact target onto a platform 8
                // wide set 0.5 m below it.
                AvalorArrivalWatch.Begin(Me, target, "test trip", true);
                log = TestWorld.Printed(() => Engine.Run(91f));
            }
            finally { ZoneSystem.instance.m_zonePrefab = zonePrefab; }
            Assert.Contains("test trip: still on the loading screen after 12s", log);
            Assert.Contains("The mists relent...", log);
            Assert.False(Me.IsTeleporting());
            Assert.Equal(target, Me.transform.position);
            Assert.Contains(Platforms(), g => g.transform.localScale.x == 8f && g.transform.position == target - new Vector3(0f, 0.5f, 0f));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheRecallRuneSendsThePlayerToTheirBedOrTheWorldCentreWhenItEnds(bool bed)
        {
            AtHome();
            GameHost.RunLine("avalor_tp");
            Engine.RunUntil(() => !Me.IsTeleporting() && AvalorRegion.InSkyMaze(Me.transform.position), 10f);
            Engine.Run(2.5f);
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // With no bed, the expected landing is (0, 50, 0). With a bed, a custom spawn point 10
            // m off the temple in x and z, at ground height plus 1, is set and cleared in finally.
            Vector3 spawn = new Vector3(0f, 50f, 0f);
            if (bed)
            {
                spawn = Temple() + new Vector3(10f, 0f, 10f);
                spawn.y = WorldGenerator.instance.GetHeight(spawn.x, spawn.z) + 1f;
                profile.SetCustomSpawnPoint(spawn);
            }
            try
            {
                // The rune is spawned, used and consumed, which must apply SE_AvalorRecall. The
                // player is still in the maze after 4 s, and within the next 2 s "Returned
                // safely!" appears with the player at the expected point.
                GameHost.RunLine("spawn Avalor_RecallRune");
                GameHost.RunLine("use Avalor_RecallRune");
                GameHost.RunLine("consume Avalor_RecallRune");
                Assert.Contains(Me.GetSEMan().GetStatusEffects(), se => se is SE_AvalorRecall);
                Engine.Run(4f);
                Assert.True(AvalorRegion.InSkyMaze(Me.transform.position));
                Assert.Contains("Returned safely!", Line("wait 2"));
                Assert.Equal(spawn, Me.transform.position);
            }
            finally { profile.ClearCustomSpawnPoint(); }
        }
    }
}
