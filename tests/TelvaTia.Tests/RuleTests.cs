/*
 * Exercises the mesh-editing helpers on boxes built by Box, then the planter, pickable, plant,
 * heater and piece registration inside the shared World. Mesh tests chain MeshData operations and
 * check positions, normals, UVs, open edges and volume. World tests each call World.Start, place
 * prefabs, act on them, and read drop counts, plant statuses, ZDO flags or logged warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvaTia.Meshes;
using TelvaTia.Pieces;
using UnityEngine;
using Xunit;

namespace TelvaTia.Tests
{
    // The rules the jobs rest on: the mesh edits, the planter's soil, the patches and the heater.
    public class RuleTests
    {
        /// <summary>
        /// Unit rectangle, passed as both region arguments of BoxMesh.Create.
        /// </summary>
        private static readonly Rect Whole = new Rect(0, 0, 1, 1);

        /// <summary>
        /// Appends the box, translated to at, to an empty MeshData; with Vector3.one at the origin
        /// its faces sit at ±0.5.
        /// </summary>
        private static MeshData Box(Vector3 size, Vector3 at) =>
            new MeshData().Append(MeshData.From(BoxMesh.Create("box", size, Whole, Whole)), Matrix4x4.Translate(at));

        [Fact]
        public void ClipKeepsTheLowSideOpenWithValuesInterpolatedOnThePlane()
        {
            // Clipping the unit cube at x = 0 with normal +x keeps the x ≤ 0 half and leaves the
            // cut open, so open edges stay non-zero.
            MeshData half = Box(Vector3.one, Vector3.zero).Clip(Vector3.right, 0f);
            Assert.All(half.Positions, p => Assert.True(p.x <= 1e-5f));
            Assert.NotEqual(0, World.OpenEdges(half));
            // Top-face vertices lying on the cut plane: x = 0 is midway between -0.5 and 0.5, so
            // their interpolated UV x must be 0.5.
            var onCut = Enumerable.Range(0, half.Positions.Count).Where(i => Mathf.Abs(half.Positions[i].x) < 1e-5f && half.Normals[i] == Vector3.up).ToList();
            Assert.NotEmpty(onCut);
            Assert.All(onCut, i => Assert.Equal(0.5f, half.Uvs[i].x, 4));
        }

        [Fact]
        public void CutClosesEachOpeningFacingOutOnBothSides()
        {
            // Diagonal plane through the cube's centre, tried in both orientations so the closing
            // cap must face out whichever side is kept.
            Vector3 diagonal = new Vector3(1, 0, 1).normalized;
            foreach (Vector3 normal in new[] { diagonal, -diagonal })
            {
                MeshData half = Box(Vector3.one, Vector3.zero).Cut(normal, 0f);
                // Unlike Clip, Cut closes the opening: no open edges, and exactly half the unit
                // volume, 0.5.
                Assert.Equal(0, World.OpenEdges(half));
                Assert.Equal(0.5f, World.Volume(half), 4);
                Assert.All(half.Positions, p => Assert.True(Vector3.Dot(normal, p) <= 1e-5f));
            }
        }

        [Fact]
        public void KeepIslandsJoinsCoincidentVerticesAndHandsOutTheKeptBounds()
        {
            // A 1×3×1 box at the origin and a unit cube at x = 5 form two separate islands.
            MeshData two = Box(new Vector3(1, 3, 1), Vector3.zero).Append(Box(Vector3.one, new Vector3(5, 0, 0)), Matrix4x4.identity);
            // Only the tall island passes (height 3 > 2), so one box's 12 triangles remain and
            // kept holds just its bounds.
            MeshData tall = two.KeepIslands(b => b.size.y > 2f, out List<Bounds> kept);
            Assert.Equal(12, tall.TriangleCount);
            Assert.True(kept.Single().size == new Vector3(1, 3, 1) && kept.Single().center == Vector3.zero);
        }

        [Fact]
        public void FlatFacesNumberEachFlatSideAndWhereAsksOncePerTriangleInOrder()
        {
            MeshData cube = Box(Vector3.one, Vector3.zero);
            // With a 0.999 threshold, each cube side's two triangles share one face number, giving
            // 0,0,1,1 up to 5,5.
            int[] faces = cube.FlatFaces(0.999f);
            Assert.Equal(Enumerable.Range(0, 6).SelectMany(f => new[] { f, f }), faces);

            var asked = new List<Vector3>();
            // The predicate receives each triangle's centroid and normal; recording centroids
            // checks one call per triangle, in triangle order.
            MeshData top = cube.Where((centre, normal) => { asked.Add(centre); return normal == Vector3.up; });
            Assert.Equal(Enumerable.Range(0, 12).Select(t => (cube.Positions[cube.Triangles[3 * t]] + cube.Positions[cube.Triangles[3 * t + 1]] + cube.Positions[cube.Triangles[3 * t + 2]]) / 3f), asked);
            // Only the two +y triangles pass, and all their vertices lie at y = 0.5.
            Assert.Equal(2, top.TriangleCount);
            Assert.All(top.Positions, p => Assert.Equal(0.5f, p.y));
        }

        [Fact]
        public void ExtendYStretchesFromThePivotAndGrainScaleSetsTheTextureDensity()
        {
            // A 2-high post, spanning y -1 to 1.
            MeshData post = Box(new Vector3(0.1f, 2, 0.1f), Vector3.zero);
            foreach ((float grain, float span) in new[] { (1f, 1.5f), (0f, 1f) })
            {
                // ExtendY(-1, 1.5) keeps the bottom at -1 and lifts the top to 2; grain 1 gives a
                // side UV span of 1.5, grain 0 a span of 1.
                MeshData tall = post.ExtendY(-1f, 1.5f, grain);
                Assert.Equal((-1f, 2f), (tall.Positions.Min(p => p.y), tall.Positions.Max(p => p.y)));
                var side = Enumerable.Range(0, tall.Positions.Count).Where(i => tall.Normals[i] == Vector3.right).Select(i => tall.Uvs[i].x).ToList();
                Assert.Equal(span, side.Max() - side.Min(), 4);
            }
        }

        [Fact]
        public void ResizeAlongYSpansFromZeroAndKeepsTheEndBandsItIsToldTo()
        {
            // A pillar from y 1 to 2 with 0.03-thick foot and cap plates: the foot spans 1.0 to
            // 1.03, the cap 1.97 to 2.0.
            MeshData pillar = Box(new Vector3(0.1f, 1, 0.1f), new Vector3(0, 1.5f, 0))
                .Append(Box(new Vector3(0.3f, 0.03f, 0.3f), new Vector3(0, 1.015f, 0)), Matrix4x4.identity)
                .Append(Box(new Vector3(0.3f, 0.03f, 0.3f), new Vector3(0, 1.985f, 0)), Matrix4x4.identity);
            // Kept end bands hold the plates at 0.03 thick; otherwise the height doubling from 1
            // to 2 stretches them to 0.06.
            foreach ((bool keep, float footTop, float capBottom) in new[] { (true, 0.03f, 1.97f), (false, 0.06f, 1.94f) })
            {
                // The result must span y 0 to 2, whatever the source's starting height.
                MeshData resized = pillar.ResizeAlongY(2f, true, keep, true, keep, 0.05f);
                Assert.Equal((0f, 2f), (resized.Positions.Min(p => p.y), resized.Positions.Max(p => p.y)));
                // Only the plates, at 0.15 half-width, reach past x = 0.1; the pillar is only 0.05
                // wide on each side of its axis.
                var rims = resized.Positions.Where(p => p.x > 0.1f).Select(p => (float)Math.Round(p.y, 4)).Distinct().OrderBy(y => y);
                Assert.Equal(new[] { 0f, footTop, capBottom, 2f }, rims);
            }
        }

        [Fact]
        public void BoxMeshFacesTakeTheirRegionByElongationAndPointOutward()
        {
            // A wide flat region for the long sides and a square region in the upper half of the
            // texture for the ends.
            var longRegion = new Rect(0, 0, 1, 0.1f);
            var squareRegion = new Rect(0, 0.5f, 0.5f, 0.5f);
            MeshData box = MeshData.From(BoxMesh.Create("box", new Vector3(1, 1, 4), longRegion, squareRegion, 3f));
            // End faces along the 4-long z axis must use the square region (v ≥ 0.5) and the
            // elongated sides the long one (v ≤ 0.1).
            for (int i = 0; i < box.Positions.Count; i++)
                Assert.True(Mathf.Abs(box.Normals[i].z) > 0.5f ? box.Uvs[i].y >= 0.5f : box.Uvs[i].y <= 0.1f + 1e-5f);
            // 1×1×4 gives volume 4, and a closed box has no open edges.
            Assert.Equal(4f, World.Volume(box), 4);
            Assert.Equal(0, World.OpenEdges(box));
        }

        [Fact]
        public void SoilIsFoundOnlyWhileAPlanterIsEnabledAndWithinFiveCentimetres()
        {
            World.Start();
            // A stray collider with the soil name on the piece layer, far from where the planter
            // goes.
            var stray = new GameObject(PlanterSoil.SoilColliderName) { layer = LayerMask.NameToLayer("piece") };
            stray.AddComponent<BoxCollider>();
            stray.transform.position = new Vector3(8, 0.5f, 8);
            // Before any planter exists it isn't soil; once one is placed, even this stray
            // collider counts.
            Assert.False(PlanterSoil.IsOverSoil(new Vector3(8, 0.5f, 8)));
            PlanterSoil planter = World.Place("Landebex_planter_1x2", new Vector3(0, 0, 3)).GetComponent<PlanterSoil>();
            Assert.True(PlanterSoil.IsOverSoil(new Vector3(8, 0.5f, 8)));

            var down = new Ray(new Vector3(0, 2, 3), Vector3.down);
            // The downward ray hits soil at y 0.65, z 3; a point 0.04 away snaps to the hit, while
            // one 0.06 away is out of range and comes back unchanged.
            Assert.True(planter.TryHitSoil(down, new Vector3(0, 0.65f, 3.04f), out Vector3 soil));
            Assert.True(soil == new Vector3(0, 0.65f, 3));
            Assert.False(planter.TryHitSoil(down, new Vector3(0, 0.65f, 3.06f), out soil));
            Assert.True(soil == new Vector3(0, 0.65f, 3.06f));
        }

        [Fact]
        public void APickedPickableInADestroyedPlanterGivesBackOnlyItsCost()
        {
            World.Start();
            GameObject planter = World.Place("Landebex_planter_1x2", new Vector3(0, 0, 3));
            // Picks a carrot growing in the planter, then records drop counts as the baseline.
            Assert.True(World.Place("Pickable_Carrot", new Vector3(0.5f, 0.65f, 3)).GetComponent<Pickable>().Interact(World.Player, false, false));
            (int seeds, int carrots) = (World.Dropped("CarrotSeeds"), World.Dropped("Carrot"));
            // Destroying the planter adds one seed, the pickable's cost, and no further carrot.
            planter.GetComponent<WearNTear>().Damage(new HitData { m_damage = 1000f });
            Assert.Equal((seeds + 1, carrots), (World.Dropped("CarrotSeeds"), World.Dropped("Carrot")));
        }

        [Fact]
        public void UpdateHealthPutsThePlantsRulesBackWhenItThrows()
        {
            World.Start();
            World.Place("Landebex_planter_1x2", new Vector3(0, 0, 3));
            // A plant built directly on a bare GameObject rather than placed from a prefab;
            // UpdateHealth throws on it.
            var unplaced = new GameObject("plant") { layer = LayerMask.NameToLayer("piece_nonsolid") };
            unplaced.transform.position = new Vector3(0, 0.65f, 3);
            Plant plant = unplaced.AddComponent<Plant>();
            plant.m_biome = Heightmap.Biome.Plains;
            Assert.Throws<NullReferenceException>(() => plant.UpdateHealth(0));
            // After the throw, the biome is still Plains and both tolerance flags are false.
            Assert.Equal((Heightmap.Biome.Plains, false, false), (plant.m_biome, plant.m_tolerateHeat, plant.m_tolerateCold));
        }

        [Fact]
        public void InAPlanterOnlyVinesTakeAPlantsGrowSpace()
        {
            World.Start();
            World.Place("Landebex_planter_1x2", new Vector3(0, 0, 3));
            // Two carrots 0.2 apart inside the planter, and two more 0.2 apart outside it.
            Plant plant = World.Place("sapling_carrot", new Vector3(-0.5f, 0.65f, 3)).GetComponent<Plant>();
            plant.m_biome = Heightmap.Biome.Meadows;
            World.Place("sapling_carrot", new Vector3(-0.3f, 0.65f, 3));
            Plant outside = World.Place("sapling_carrot", new Vector3(5, 0, 5)).GetComponent<Plant>();
            outside.m_biome = Heightmap.Biome.Meadows;
            World.Place("sapling_carrot", new Vector3(5.2f, 0, 5));
            plant.UpdateHealth(0);
            outside.UpdateHealth(0);
            // Inside the planter a neighbouring carrot doesn't block growth; outside, the same
            // spacing gives NoSpace.
            Assert.Equal((Plant.Status.Healthy, Plant.Status.NoSpace), (plant.m_status, outside.m_status));

            var vine = new GameObject("vine") { layer = LayerMask.NameToLayer("piece_nonsolid") };
            vine.AddComponent<Vine>();
            vine.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
            vine.transform.position = new Vector3(-0.9f, 0.7f, 3);
            // A vine about 0.4 away, within the 0.5 vine grow radius, does block growth in the
            // planter.
            plant.m_growRadiusVines = 0.5f;
            plant.UpdateHealth(0);
            Assert.Equal(Plant.Status.NoSpace, plant.m_status);
        }

        [Fact]
        public void TheHeaterIgnoresAHeldKeyAndRefusesInsideAnothersWard()
        {
            World.Start();
            GameObject heater = World.Place("Landebex_floor_heater", new Vector3(0, 0, 8));
            FloorHeaterControl control = heater.GetComponent<FloorHeaterControl>();
            ZDO zdo = heater.GetComponent<ZNetView>().GetZDO();
            // A hold interaction returns false and leaves the lit flag false.
            Assert.False(control.Interact(World.Player, true, false));
            Assert.False(zdo.GetBool("Landebex_floor_heater_lit"));

            var ward = new GameObject("guard_stone");
            // A ward by creator 2 with radius 10 covers the heater 8 away; Interact returns true,
            // yet the heater stays unlit.
            ward.AddComponent<Piece>().m_creator = 2L;
            ward.AddComponent<PrivateArea>().m_radius = 10f;
            Assert.True(control.Interact(World.Player, false, false));
            Assert.False(zdo.GetBool("Landebex_floor_heater_lit"));
        }

        [Fact]
        public void AMissingPrefabOrAnUnreadableMeshSkipsOnlyThatPieceWithAWarning()
        {
            World.Start();
            int pieces = World.HammerPieces().Count;
            GameObject floor = ZNetScene.instance.GetPrefab("iron_floor_2x2");
            // With iron_floor_2x2 removed, ChimneyFlue.Register must skip with a warning; the
            // prefab goes back straight after.
            ZNetScene.instance.m_prefabs.Remove(floor);
            ChimneyFlue.Register();
            ZNetScene.instance.m_prefabs.Add(floor);
            Assert.Contains(World.Warnings, w => w.Contains("chimney flue skipped"));

            MeshFilter bars = ZNetScene.instance.GetPrefab("iron_wall_2x2").transform.Find("New/bars").GetComponent<MeshFilter>();
            Mesh readable = bars.sharedMesh;
            // A copy uploaded with UploadMeshData(true) is no longer readable, so
            // ChickenCoopWall.Register can't read the bars; the original mesh is then restored.
            bars.sharedMesh = UnityEngine.Object.Instantiate(readable);
            bars.sharedMesh.UploadMeshData(true);
            ChickenCoopWall.Register();
            bars.sharedMesh = readable;
            Assert.Contains(World.Warnings, w => w.Contains("Chicken coop wall: 'bars' can't be read; skipped."));
            // Exactly these two warnings are logged, and the hammer piece count equals the count
            // taken before either registration.
            Assert.Equal(2, World.Warnings.Count);
            Assert.Equal(pieces, World.HammerPieces().Count);
        }
    }
}
