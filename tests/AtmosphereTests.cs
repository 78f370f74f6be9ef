// The look of the labyrinth - crypt fog and light, props, portal glow and runes, exit compass,
// avalor_illuminate and avalor_open.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MistsofAvalor.Tests
{
    public class AtmosphereTests : IDisposable
    {
        /// <summary>
        /// Read afresh on every use, so it follows whatever object is the local player after a
        /// death or teleport; the waits below check it for null.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Set by EnterMaze and disposed in Dispose; it stays null in tests that never enter the
        /// maze.
        /// </summary>
        private Sturdy _sturdy;

        // Into the maze through avalor_tp (generating it if need be), standing at its start, with health enough
        // that the creatures hunting a player who stays past the grace cannot kill it (and take it out) mid-test.
        private void EnterMaze()
        {
            _sturdy = new Sturdy();
            // An earlier test may have left the player inside the maze, and then no teleport is
            // made.
            if (!AvalorRegion.InSkyMaze(Me.transform.position))
            {
                GameHost.RunLine("wait 3");
                GameHost.RunLine("avalor_tp");
                // Waits up to 60 s for a local player that stands inside the maze region and has
                // finished teleporting; a timeout fails the test.
                Assert.True(Engine.RunUntil(() => Me != null && AvalorRegion.InSkyMaze(Me.transform.position) && !Me.IsTeleporting(), 60f));
            }
            Engine.Run(1.1f);
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each test's
        /// Sturdy ends with that test.
        /// </summary>
        public void Dispose() => _sturdy?.Dispose();

        private static void LeaveMaze()
        {
            Engine.Run(2f); // past the teleport cooldown of an arrival
            // Sends the player out of the maze; the wait below confirms it has left the region
            // within 10 s.
            GameHost.RunLine("goto 10 -20");
            Assert.True(Engine.RunUntil(() => !AvalorRegion.InSkyMaze(Me.transform.position), 10f));
            Engine.Run(1.1f);
        }

        /// <summary>
        /// Reads EnvMan's private field by reflection, so renaming that field breaks this at run
        /// time rather than at compile time.
        /// </summary>
        private static GameObject[] EnvParticles() =>
            (GameObject[])HarmonyLib.AccessTools.Field(typeof(EnvMan), "m_currentPSystems").GetValue(EnvMan.instance);

        /// <summary>
        /// Each mist level has its own ExponentialSquared density, compared to 5 decimal places;
        /// the fog colour is the same at every level.
        /// </summary>
        [Theory]
        [InlineData(MistDensity.Little, 0.0016f)]
        [InlineData(MistDensity.Normal, 0.0055f)]
        [InlineData(MistDensity.More, 0.016f)]
        [InlineData(MistDensity.Most, 0.042f)]
        public void InsideTheMazeTheCryptFogFollowsMistDensityAndIsReleasedOutside(MistDensity mist, float density)
        {
            EnterMaze();
            // The setting is changed after arrival, so a single Engine.Step must be enough for the
            // zone to apply it.
            MistsofAvalorPlugin.MistConfig.Value = mist;
            Engine.Step();
            Assert.Equal("Crypt", EnvMan.instance.GetCurrentEnvironment().m_name);
            Assert.True(RenderSettings.fog);
            Assert.Equal(FogMode.ExponentialSquared, RenderSettings.fogMode);
            Assert.Equal(density, RenderSettings.fogDensity, 5);
            Assert.Equal(new Color(0.1f, 0.26f, 0.19f), RenderSettings.fogColor);
            // Put back to Little before leaving; this class restores Little after every mist
            // change it makes.
            MistsofAvalorPlugin.MistConfig.Value = MistDensity.Little;
            LeaveMaze();
            // An empty forced environment shows the crypt override was released, and the fog mode
            // shows the crypt fog is no longer applied.
            Assert.Equal("", EnvMan.instance.GetForceEnvironment());
            Assert.NotEqual(FogMode.ExponentialSquared, RenderSettings.fogMode);
        }

        [Fact]
        public void ADeathInsideTheMazeReleasesTheCryptEnvironmentOnceTheRespawnStandsOutside()
        {
            EnterMaze();
            Assert.Equal("Crypt", EnvMan.instance.GetForceEnvironment());
            GameHost.RunLine("die");
            // Me can be null between the death and the respawn, hence the null check before the
            // position test.
            Assert.True(Engine.RunUntil(() => Me != null && !AvalorRegion.InSkyMaze(Me.transform.position), 10f));
            Engine.Run(1.1f);
            Assert.Equal("", EnvMan.instance.GetForceEnvironment());
        }

        [Fact]
        public void MistNoneTurnsTheFogAndTheEnvironmentParticlesOffInsideAndBackOnAfter()
        {
            EnterMaze();
            // Captured while inside: these are the crypt environment's systems, and the same array
            // is checked again after the mist returns.
            GameObject[] systems = EnvParticles();
            MistsofAvalorPlugin.MistConfig.Value = MistDensity.None;
            Engine.Step();
            Assert.False(RenderSettings.fog);
            Assert.All(systems, ps => Assert.False(ps.activeSelf));
            // Mist back on while still inside hands them back at once.
            MistsofAvalorPlugin.MistConfig.Value = MistDensity.Normal;
            Engine.Step();
            Assert.All(systems, ps => Assert.True(ps.activeSelf));
            // Suppressed again, then the player leaves: the environment shown outside has its particles.
            MistsofAvalorPlugin.MistConfig.Value = MistDensity.None;
            Engine.Step();
            LeaveMaze();
            // The setting is restored only after leaving, yet the assertion below still expects
            // the outside systems to be active.
            MistsofAvalorPlugin.MistConfig.Value = MistDensity.Little;
            // Read afresh, because after leaving the current systems belong to the outside
            // environment.
            Assert.All(EnvParticles(), ps => Assert.True(ps.activeSelf));
        }

        [Fact]
        public void LightingLevelScalesTheAmbientAndTheTorches()
        {
            EnterMaze();
            // Takes the first torch prop inside the maze that has a Light, searching inactive
            // children too.
            Light torch = UnityEngine.Object.FindObjectsByType<AvalorAtmoProp>(FindObjectsSortMode.None)
                .Where(p => p.Kind == AvalorAtmoKind.Torch && AvalorRegion.InSkyMaze(p.transform.position))
                .Select(p => p.GetComponentInChildren<Light>(true)).First(l => l != null);
            MistsofAvalorPlugin.LightingConfig.Value = LightingLevel.None;
            // Lighting changes are given just over a second to take effect, not a single step.
            Engine.Run(1.1f);
            // With lighting None the ambient is near black (grayscale under 0.03) and the torches
            // are switched off.
            Assert.True(RenderSettings.ambientLight.grayscale < 0.03f);
            Assert.False(torch.enabled);
            MistsofAvalorPlugin.LightingConfig.Value = LightingLevel.Most;
            Engine.Run(1.1f);
            Color amb = RenderSettings.ambientLight;
            Assert.Equal(0.30f, amb.r, 2);
            Assert.Equal(0.48f, amb.g, 2);
            Assert.True(torch.enabled);
            Assert.Equal(1.6f, torch.intensity, 3);
            // Restores Some so later tests start from that level.
            MistsofAvalorPlugin.LightingConfig.Value = LightingLevel.Some;
            Engine.Run(1.1f);
        }

        [Fact]
        public void IlluminateTogglesFullBrightInsideTheMaze()
        {
            EnterMaze();
            // DebugBright is static and outlives a test, so it is cleared first and the first
            // command below always switches full-bright on.
            AvalorCryptEnvZone.DebugBright = false;
            GameHost.RunLine("avalor_illuminate");
            Assert.Equal(new Color(0.9f, 0.9f, 0.9f), RenderSettings.ambientLight);
            Assert.Equal(0f, RenderSettings.fogDensity);
            GameHost.RunLine("avalor_illuminate");
            Assert.False(AvalorCryptEnvZone.DebugBright);
            // The second command switches full-bright off, and the fog goes back to the density
            // for the current mist setting.
            Assert.Equal(AvalorCryptEnvZone.FogDensityFor(MistsofAvalorPlugin.MistConfig.Value), RenderSettings.fogDensity);
        }

        // Something that clears the fog after the zone's LateUpdate: the zone paints it back at pre-render and warns once.
        private class Demister : MonoBehaviour
        {
            private void LateUpdate() => RenderSettings.fog = false;
        }

        [Fact]
        public void FogClearedAfterLateUpdateIsRepaintedBeforeRenderingWithOneWarning()
        {
            EnterMaze();
            var go = new GameObject("Demister");
            go.AddComponent<Demister>();
            bool fogAtFrameEnd = false;
            string log;
            // The Demister is destroyed in finally, so it cannot go on clearing fog in later tests
            // even if Printed throws.
            try { log = TestWorld.Printed(() => { Engine.Run(0.2f); fogAtFrameEnd = RenderSettings.fog; }); }
            finally { UnityEngine.Object.Destroy(go); }
            Assert.True(fogAtFrameEnd);
            // The fog is cleared on every frame of the 0.2 s, but the warning is expected exactly
            // once.
            Assert.Single(log.Split('\n'), l => l.Contains("something else is clearing the labyrinth's fog"));
        }

        /// <summary>
        /// Gives null when no HUD line starts with the label, which is how a hidden compass shows
        /// up.
        /// </summary>
        private static string CompassLine() => Hud.instance.GetHudLines().FirstOrDefault(l => l.StartsWith("Label: The Way Out"));

        [Fact]
        public void CompassShowsTheDistanceToTheExitAndWhetherItLiesAboveOrBelow()
        {
            EnterMaze();
            Assert.True(AvalorMobDirector.TryFindExit(out Vector3 exit));
            // Horizontal offset 30 by 40 gives 50 m (the full 3D distance would be about 51), and
            // standing 10 m higher puts the exit below.
            Me.transform.position = exit + new Vector3(30f, 10f, 40f);
            Engine.Run(1.1f);
            Assert.Equal("Label: The Way Out   50m   below", CompassLine());
            // Offset 6 by 8 gives 10 m horizontally; a 1 m height difference adds no above or
            // below word.
            Me.transform.position = exit + new Vector3(-6f, 1f, 8f);
            Engine.Run(1.1f);
            Assert.Equal("Label: The Way Out   10m", CompassLine());
            MistsofAvalorPlugin.ExitCompass.Value = false;
            Engine.Step();
            Assert.Null(CompassLine());
            MistsofAvalorPlugin.ExitCompass.Value = true;
            Engine.Step();
            Assert.NotNull(CompassLine());
        }

        [Fact]
        public void CompassAdjustKeyMovesItAndSavesTheConfigOnRelease()
        {
            EnterMaze();
            var config = GameHost.Plugin.Config;
            float x = AvalorExitCompass.CompassX.Value;
            // With auto-save off, the file changes only when the compass saves it itself.
            config.SaveOnConfigSet = false;
            try
            {
                Input.SetKey(KeyCode.LeftAlt, true);
                Input.SetKey(KeyCode.RightArrow, true);
                // Holding Alt with the right arrow for 0.25 s is expected to move the compass by
                // exactly 10.
                Engine.Run(0.25f);
                Input.SetKey(KeyCode.RightArrow, false);
                Engine.Step();
                Assert.Equal(x + 10f, AvalorExitCompass.CompassX.Value, 3);
                // Not yet written while Alt is still held; the write is expected only when Alt is
                // released.
                Assert.DoesNotContain($"PositionX = {x + 10f}", File.ReadAllText(config.ConfigFilePath));
                Input.SetKey(KeyCode.LeftAlt, false);
                Engine.Step();
                Assert.Contains($"PositionX = {x + 10f}", File.ReadAllText(config.ConfigFilePath));
            }
            finally
            {
                // Releases the key, turns auto-save back on and restores the position, which
                // auto-save then writes to the file.
                Input.SetKey(KeyCode.LeftAlt, false);
                config.SaveOnConfigSet = true;
                AvalorExitCompass.CompassX.Value = x;
            }
        }

        /// <summary>
        /// Renderers of combined chunk meshes, identified by the _Combined name suffix, that lie
        /// inside the maze.
        /// </summary>
        private static MeshRenderer[] Chunks() => UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
            .Where(r => r.gameObject.name.EndsWith("_Combined") && AvalorRegion.InSkyMaze(r.transform.position)).ToArray();

        [Fact]
        public void OpenHidesExactlyTheNonWallChunkRenderersThenWallsThenRestores()
        {
            EnterMaze();
            // Switches the cutaway off first, because an earlier test may have left it on.
            GameHost.RunLine("avalor_open off");
            // The chunks of a maze built just now may still be combining their meshes.
            Assert.True(Engine.RunUntil(() => Chunks().Any(r => r.gameObject.name.Contains("Wall"))
                && Chunks().Any(r => !r.gameObject.name.Contains("Wall")), 30f));
            MeshRenderer[] chunks = Chunks();
            GameHost.RunLine("avalor_open");
            // In the default mode, wall chunks stay visible and every other chunk is hidden.
            Assert.All(chunks, r => Assert.Equal(r.gameObject.name.Contains("Wall"), r.enabled));
            // A chunk mesh built while the cutaway is on is hidden within a second.
            var late = new GameObject("Avalor_CompositeFloor_Combined");
            late.transform.position = Me.transform.position;
            MeshRenderer lateRenderer = late.AddComponent<MeshRenderer>();
            Engine.Run(1.1f);
            Assert.False(lateRenderer.enabled);
            UnityEngine.Object.Destroy(late);
            // The walls mode hides every chunk, walls included, and off shows them all again.
            GameHost.RunLine("avalor_open walls");
            Assert.All(chunks, r => Assert.False(r.enabled));
            GameHost.RunLine("avalor_open off");
            Assert.All(chunks, r => Assert.True(r.enabled));
        }

        [Fact]
        public void GatePortalCarriesTheFlickeringGlowAndRunesDrawnFromTheGeneratedAtlas()
        {
            TestWorld.Boot();
            // A portal is spawned only if none exists yet, so repeated runs do not add more.
            if (UnityEngine.Object.FindObjectsByType<AvalorPortalRuneVFX>(FindObjectsSortMode.None).Length == 0)
                GameHost.RunLine("avalor_spawn_portal");
            Engine.Run(0.5f);
            AvalorPortalRuneVFX runes = UnityEngine.Object.FindObjectsByType<AvalorPortalRuneVFX>(FindObjectsSortMode.None).First();
            Light glow = runes.GetComponentsInChildren<AvalorPortalGlow>().Single().GetComponent<Light>();
            // The glow flickers, so its intensity is only expected to lie between 0.56 and 1.08
            // times 1.35, that is 0.756 to 1.458.
            Assert.InRange(glow.intensity, 1.35f * 0.56f, 1.35f * 1.08f);
            // The distinct texture names of the particle and line renderers, sorted, must be
            // exactly these two.
            var textures = runes.GetComponentsInChildren<Renderer>().Where(r => r is ParticleSystemRenderer || r is LineRenderer)
                .Select(r => r.sharedMaterial.mainTexture.name).Distinct().OrderBy(n => n);
            Assert.Equal(new[] { "Avalor_RuneAtlas", "Avalor_SoftTrail" }, textures);
        }
    }
}
