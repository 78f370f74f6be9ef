// The gate site at the Start Temple - the automatic site, avalor_spawn_portal, avalor_fix_stones,
// the no-build zone, the terrain arrays and the re-write after a replaced terrain compiler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MistsofAvalor.Tests
{
    /// <summary>
    /// Most tests go through AutoSite, which rebuilds the temple's gate site when it is missing or
    /// malformed. The tests can therefore run in any order, and each leaves one automatic gate.
    /// </summary>
    public class GateSiteTests
    {
        private static Vector3 Temple => World.StartTemplePosition;

        /// <summary>
        /// Matches on the stable hash of the prefab name. The x &lt; 25000 cut keeps overworld
        /// records and leaves out the far region near x 30000 that these tests use for the sky.
        /// </summary>
        private static List<ZDO> Zdos(string prefab) => AvalorMazeGenerator.GetZDODictionary().Values
            .Where(z => z.GetPrefab() == prefab.GetStableHashCode() && z.GetPosition().x < 25000f).ToList();

        /// <summary>
        /// Current ground, edits included, unlike Natural, which is the generator's height without
        /// edits; a gap between the two shows the terrain was changed.
        /// </summary>
        private static float Ground(Vector3 p)
        {
            Assert.True(ZoneSystem.instance.GetGroundHeight(p, out float h));
            return h;
        }

        /// <summary>
        /// Natural height from the world generator, with no terrain edit applied.
        /// </summary>
        private static float Natural(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

        /// <summary>
        /// Returns the text printed while the console line runs, for the message checks.
        /// </summary>
        private static string Run(string line) => TestWorld.Printed(() => GameHost.RunLine(line));

        // The player stands at (x, z) on the ground, facing +z (the aim of avalor_spawn_portal).
        private static void Stand(float x, float z)
        {
            Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null, 10f));   // a respawn may be pending
            Transform t = Player.m_localPlayer.transform;
            // y is the generator's height, which can differ from an edited pad under that spot.
            t.position = new Vector3(x, Natural(new Vector3(x, 0f, z)), z);
            t.rotation = Quaternion.identity;
            Engine.Run(0.5f);
        }

        // The automatic site as the only gate, built through avalor_generate_all unless it stands.
        private static ZDO AutoSite()
        {
            TestWorld.Boot();
            MistsofAvalorPlugin.SpawnPortalAtStart.Value = true;
            // The temple's own spawner builds the site in the world's first seconds: let it finish.
            if (Time.time < 40f) Engine.Run(40f - Time.time);
            Stand(Temple.x, Temple.z - 3f);
            ZDO gate = AutoGate();
            // far is 0 when there is no gate, which fails the range test below and forces a
            // rebuild.
            float far = gate != null ? Flat(gate.GetPosition() - Temple) : 0f;
            // The site is kept only with exactly one overworld gate 68 to 96 m from the temple,
            // and a decor record within 1 m of the gate at terrain pass 10.
            if (Zdos("Avalor_OverworldPortal").Count != 1 || far < 68f || far > 96f || !Zdos("Avalor_PortalDecor")
                .Any(d => Vector3.Distance(d.GetPosition(), gate.GetPosition()) < 1f && d.GetInt("AvalorTerrainPass") == 10))
            {
                Run("avalor_remove_all");
                Engine.Run(2f);
                // Gates that are still left after remove_all are destroyed everywhere, so
                // generation starts with none.
                foreach (ZDO z in Zdos("Avalor_OverworldPortal")) AvalorRemoveAllCommand.DestroyEverywhere(z);
                Run("avalor_generate_all");
                // Ready when the gate exists with at least seven grave stones within 30 m.
                Assert.True(Engine.RunUntil(() => AutoGate() != null && Zdos("MountainGraveStone01")
                    .Count(g => Vector3.Distance(g.GetPosition(), AutoGate().GetPosition()) < 30f) >= 7, 60f));
                Engine.Run(14f);
            }
            return AutoGate();
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// The first gate found within 150 m of the temple, not necessarily the nearest.
        /// </summary>
        private static ZDO AutoGate() => Zdos("Avalor_OverworldPortal").FirstOrDefault(g => Vector3.Distance(g.GetPosition(), Temple) < 150f);

        /// <summary>
        /// Removes the site and expects the ground back to natural height. It then rebuilds the
        /// site and checks its distance, the flat pad, the decor flags, the seven graves and the
        /// avenue.
        /// </summary>
        [Fact]
        public void AutomaticSiteLevelsItsClearingWithGraveyardAndAvenueAndRemoveAllRestoresTheGround()
        {
            ZDO old = AutoSite();
            Vector3 oldPos = old.GetPosition();
            Run("avalor_remove_all");
            Engine.Run(2f);
            Assert.Empty(Zdos("Avalor_OverworldPortal"));
            // 10 m diagonally from the old gate, the ground must match the generator to two
            // decimals, meaning the levelling there was undone.
            Assert.Equal(Natural(oldPos + new Vector3(10f, 0f, 10f)), Ground(oldPos + new Vector3(10f, 0f, 10f)), 2);

            ZDO gate = AutoSite();
            Assert.Single(Zdos("Avalor_OverworldPortal"));
            Assert.True(AvalorNet.TryFindOverworldPortalNearTemple(out Vector3 found, out ZDO foundZdo));
            Assert.Same(gate, foundZdo);
            Vector3 g = gate.GetPosition();
            float far = Flat(g - Temple);
            Assert.InRange(far, 68f, 96f);

            // The pad is flat at the gate's height where the world generator's ground is not.
            float maxOff = 0f;
            // Sixteen bearings 22.5 degrees apart. The radius cycles 6, 11, 16, 21 m with i % 4;
            // for example, i = 5 gives 11 m at 112.5 degrees.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                Vector3 p = g + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (6f + i % 4 * 5f);
                Assert.Equal(g.y, Ground(p), 1);
                maxOff = Mathf.Max(maxOff, Mathf.Abs(Natural(p) - g.y));
            }
            // Without this, a pad on land that was already flat would pass the loop without
            // proving any levelling.
            Assert.True(maxOff > 0.2f, "the natural ground under the pad was already flat");

            ZDO decor = Zdos("Avalor_PortalDecor").Single(d => Vector3.Distance(d.GetPosition(), g) < 1f);
            Assert.Equal(10, decor.GetInt("AvalorTerrainPass"));
            Assert.Equal(1, decor.GetInt("AvalorAvenue"));
            Assert.Equal(7, Zdos("MountainGraveStone01").Count(z => Vector3.Distance(z.GetPosition(), g) < 30f && z.GetInt("AvalorDecor") == 1));
            // The avenue: paving every 2 m from the stones to the gate.
            List<ZDO> road = Zdos("paved_road").Where(z => z.GetInt("AvalorDecor") == 1 && Vector3.Distance(z.GetPosition(), Temple) < far).ToList();
            // Road tiles lie nearer the temple than the gate. At one per 2 m over far minus 20 m,
            // a gate 80 m out needs at least 30.
            Assert.True(road.Count >= (far - 20f) / 2f, $"only {road.Count} road tiles");
        }

        [Fact]
        public void NoBuildZoneRefusesPiecesNearTheGateAndInTheSkyRegion()
        {
            Vector3 g = AutoSite().GetPosition();
            // The extra second makes sure the 30 s interval has passed.
            Engine.Run(31f); // the patch looks for the gate again at most every 30 s
            Player me = Player.m_localPlayer;
            Piece piece = ZNetScene.instance.GetPrefab("piece_groundtorch_blue").GetComponent<Piece>();
            // The unit direction from the temple out through the gate; points are tested along
            // this line beyond the gate.
            Vector3 away = (g - Temple).normalized;
            // 20 m past the gate is refused, a point in the sky region is refused, and 40 m past
            // the gate is allowed.
            foreach ((Vector3 at, bool allowed) in new[] { (g + away * 20f, false), (new Vector3(30010f, 500f, 30010f), false), (g + away * 40f, true) })
            {
                // Pieces already standing at the spot are counted first, so only a newly placed
                // one changes the total.
                int before = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => Vector3.Distance(p.transform.position, at) < 0.1f);
                Assert.Equal(allowed, me.PlacePiece(piece, at, Quaternion.identity, false));
                Engine.Step();
                var placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => Vector3.Distance(p.transform.position, at) < 0.1f).ToList();
                Assert.Equal(before + (allowed ? 1 : 0), placed.Count);
                foreach (Piece p in placed) ZNetScene.instance.Destroy(p.gameObject);
            }
        }

        [Fact]
        public void SpawnPortalRefusesTheTempleGroundAndReplaceLeavesOneDesignatedGate()
        {
            AutoSite();
            Stand(Temple.x + 2f, Temple.z + 12f);
            // The spot 12 m north of the temple is refused, and the automatic gate must still
            // stand afterwards.
            Assert.Contains("that spot is only 20m from the Sacrificial Stones", Run("avalor_spawn_portal replace"));
            Engine.Run(1f);
            Assert.NotNull(AutoGate());

            Stand(Temple.x + 2f, Temple.z + 112f);
            Assert.Contains("(removed 1 existing gate(s))", Run("avalor_spawn_portal replace"));
            Assert.True(Engine.RunUntil(() => Zdos("Avalor_OverworldPortal").Count == 1 && Zdos("Avalor_OverworldPortal")[0].GetInt(AvalorNet.GateKey) == 1, 40f));
            Vector3 g = Zdos("Avalor_OverworldPortal")[0].GetPosition();
            Assert.Equal(Temple.x + 2f, g.x, 1);
            // The new gate keeps the player's x and lies 116 to 232 m north of the temple, ahead
            // of the player at 112 m along +z, which Stand faces.
            Assert.InRange(g.z, Temple.z + 116f, Temple.z + 232f);

            // bare: the gate alone, no site, designated in place of the other.
            Stand(Temple.x - 100f, Temple.z + 112f);
            Run("avalor_spawn_portal bare");
            Engine.Step();
            // The bare gate is added next to the one already there, and only it keeps the gate
            // flag.
            Assert.Equal(2, Zdos("Avalor_OverworldPortal").Count);
            ZDO bare = Zdos("Avalor_OverworldPortal").Single(z => z.GetInt(AvalorNet.GateKey) == 1);
            Assert.True(bare.GetPosition().x < Temple.x - 90f);
            Assert.DoesNotContain(Zdos("Avalor_PortalDecor"), d => Vector3.Distance(d.GetPosition(), bare.GetPosition()) < 1f);
            AutoSite(); // leave the world its automatic site as the one gate
        }

        [Fact]
        public void FixStonesRestoresAMissingAltarOnceAndNoSecondBoulder()
        {
            TestWorld.Boot();
            Stand(Temple.x, Temple.z - 3f);
            // Networked objects whose prefab name contains name, found from colliders within r;
            // Distinct because one object can have several colliders.
            List<GameObject> Near(string name, Vector3 at, float r) => Physics.OverlapSphere(at, r)
                .Select(c => c.GetComponentInParent<ZNetView>()).Where(v => v != null && Utils.GetPrefabName(v.gameObject).Contains(name))
                .Select(v => v.gameObject).Distinct().ToList();
            // Every altar near the temple is removed first, so the command has a missing altar to
            // restore.
            foreach (GameObject stone in Near("BossStone", Temple, 30f)) ZNetScene.instance.Destroy(stone);
            Engine.Step();
            Assert.Empty(Near("BossStone", Temple, 30f));

            Assert.Contains("Sacrificial altar restored. Successfully restored", Run("avalor_fix_stones"));
            Engine.Step();
            GameObject altar = Assert.Single(Near("BossStone", Temple, 30f));
            int rocks = Near("Rock_3", altar.transform.position, 3f).Count;
            // The restored altar must come with exactly one boulder within 3 m.
            Assert.Equal(1, rocks);

            // A second run must report 0 boulders and change neither the altar nor the rock count.
            Assert.Contains("Successfully restored 0 flanking boulders!", Run("avalor_fix_stones"));
            Engine.Step();
            Assert.Single(Near("BossStone", Temple, 30f));
            Assert.Equal(rocks, Near("Rock_3", altar.transform.position, 3f).Count);
        }

        [Fact]
        public void TerrainArraysWriteThroughToTheGroundAndAMisfitIsRefused()
        {
            TestWorld.Boot();
            Stand(Temple.x, Temple.z - 3f);
            Vector3 p = Temple + new Vector3(-40f, 0f, 0f);
            Heightmap hm = Heightmap.FindHeightmap(p);
            TerrainComp comp = hm.GetAndCreateTerrainCompiler();
            // A heightmap of width w has (w + 1) squared vertices; TryArrays must refuse a count
            // one higher.
            int verts = (hm.m_width + 1) * (hm.m_width + 1);
            Assert.False(AvalorTerrainAccess.TryArrays(comp, verts + 1, "test", out _));
            Assert.True(AvalorTerrainAccess.TryArrays(comp, verts, "test", out AvalorTerrainAccess.Arrays a));

            Vector3 o = hm.transform.position;
            // The offset from the heightmap centre is rounded to whole metres and shifted by half
            // the width. For width 64, a point 10 m west of the centre gives vx = 22. v maps that
            // vertex back to world space with m_scale.
            int half = hm.m_width / 2, vx = Mathf.RoundToInt(p.x - o.x) + half, vy = Mathf.RoundToInt(p.z - o.z) + half;
            Vector3 v = new Vector3(o.x + (vx - half) * hm.m_scale, 0f, o.z + (vy - half) * hm.m_scale);
            // Row-major index: row vy times the row length w + 1, plus column vx.
            int i = vy * (hm.m_width + 1) + vx;
            float before = Ground(v), level = a.LevelDelta[i];
            a.LevelDelta[i] = level + 1.5f;
            a.ModifiedHeight[i] = true;
            Assert.True(AvalorTerrainAccess.TrySave(comp, "test"));
            // The heightmap is poked before Ground is read, so the read reflects the saved arrays.
            hm.Poke(0, false);
            Assert.Equal(before + 1.5f, Ground(v), 3);
            // The base height ignores the 1.5 m edit and must still equal the generator's.
            Assert.True(AvalorTerrainAccess.TryBaseHeightAt(v, out float natural));
            Assert.Equal(Natural(v), natural, 3);

            // The original delta is written back, leaving the ground as it was.
            a.LevelDelta[i] = level;
            AvalorTerrainAccess.TrySave(comp, "test");
            hm.Poke(0, false);
            Assert.Equal(before, Ground(v), 3);
        }

        [Fact]
        public void ARestoreTakesOutPaintWhereThatIsTheOnlyEdit()
        {
            TestWorld.Boot();
            Stand(Temple.x, Temple.z - 3f);
            // A heightmap with no terrain compiler yet, so the paint is its only edit.
            Heightmap hm = Heightmap.GetAllHeightmaps().First(h => h.transform.position.x < 25000f && TerrainComp.FindTerrainCompiler(h.transform.position) == null);
            TerrainComp comp = hm.GetAndCreateTerrainCompiler();
            // verts / 2 is the centre vertex: for width 64, 65 x 65 = 4225 and 4225 / 2 = 2112 =
            // 32 x 65 + 32.
            int verts = (hm.m_width + 1) * (hm.m_width + 1), i = verts / 2;
            Assert.True(AvalorTerrainAccess.TryArrays(comp, verts, "test", out AvalorTerrainAccess.Arrays a));
            a.ModifiedPaint[i] = true;
            a.PaintMask[i] = new Color(1f, 0f, 0f, 1f);
            Assert.True(AvalorTerrainAccess.TrySave(comp, "test"));

            // A 3 m patch at the heightmap's centre covers the painted vertex; one zone and one
            // vertex must be reported restored.
            AvalorTerrainRestore.Result r = AvalorTerrainRestore.Restore(new List<AvalorTerrainRestore.Patch>
                { new AvalorTerrainRestore.Patch(hm.transform.position, 3f) });
            Assert.Equal(1, r.Zones);
            Assert.Equal(1, r.Vertices);
        }

        [Fact]
        public void ReplacedTerrainCompilerInASculptedZoneGetsTheSiteRewritten()
        {
            Vector3 g = AutoSite().GetPosition();
            Vector2s zone = ZoneSystem.GetZone(g);
            // The pad point of the gate's zone whose natural ground lies furthest from the pad.
            Vector3 p = Enumerable.Range(0, 400).Select(k => g + new Vector3(k % 20 - 10f, 0f, k / 20 - 10f))
                .Where(q => ZoneSystem.GetZone(q) == zone).OrderByDescending(q => Mathf.Abs(Natural(q) - g.y)).First();
            Assert.True(Mathf.Abs(Natural(p) - g.y) > 0.1f);
            Assert.True(AvalorTerrainSculpt.IsOurs(TerrainComp.FindTerrainCompiler(g)));
            List<ZDO> graves = Zdos("MountainGraveStone01").Where(z => Vector3.Distance(z.GetPosition(), g) < 30f).ToList();

            // A fresh terrain compiler at the zone's position. Right after it appears, the ground
            // must be natural, showing the site's edit is gone; the next check expects the pad
            // back within 10 s.
            Object.Instantiate(ZNetScene.instance.GetPrefab("_TerrainCompiler"), ZoneSystem.GetZonePos(zone), Quaternion.identity);
            Assert.Equal(Natural(p), Ground(p), 2);
            Assert.True(Engine.RunUntil(() => Mathf.Abs(Ground(p) - g.y) < 0.05f, 10f), "the clearing was not re-written");
            Assert.True(AvalorTerrainSculpt.IsOurs(TerrainComp.FindTerrainCompiler(g)));
            Engine.Run(3f);
            // The graveyard still stands on the pad, not lifted or sunk by the ground's round trip.
            Assert.All(graves, z => Assert.Equal(g.y, z.GetPosition().y, 1));
        }
    }
}
