/*
 * Exercises the plug-in end to end through the World and EngineHost helpers. Each test calls
 * World.Start first, places pieces by prefab name at given positions, and then inspects the placed
 * objects' children, colliders, meshes and materials or drives them through player actions.
 * Anything that changes over time is asserted only after EngineHost.Advance has moved the clock,
 * so each check on a toggled or swapped state comes after such a call. Mesh checks go through
 * MeshData, often built with World.InRoot from a child filter and the piece's root transform, and
 * then compare bounds, planes and island sizes.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TelvaTia.Meshes;
using TelvaTia.Patches;
using TelvaTia.Pieces;
using UnityEngine;
using Xunit;

namespace TelvaTia.Tests
{
    // One test a job, through the plug-in's own start, on placed pieces.
    public class JobTests
    {
        [Fact]
        public void StartPatchesAndRegistersTheTwentyOnePiecesOnce()
        {
            World.Start();
            Assert.Empty(World.StartWarnings);
            // Only methods whose patch info lists the plug-in's Guid as an owner are counted, so
            // patches from other owners don't change the expected 9.
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(TelvaTiaPlugin.PluginGuid)));
            Assert.Equal(21, World.HammerPieces().Count);
            // Raising the vanilla-prefabs event again after start must not register the pieces a
            // second time, so the count stays at 21.
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            Assert.Equal(21, World.HammerPieces().Count);
            // Single throws unless exactly one registered piece has this name, so the lookup also
            // checks for duplicates.
            Piece planter = World.HammerPieces().Single(p => p.name == "Landebex_planter_1x4");
            // The planter has exactly one resource entry, because Single fails on a second one,
            // and that entry is 16 of the item named Wood.
            Assert.Equal(("Wood", 16), (planter.m_resources.Single().m_resItem.name, planter.m_resources.Single().m_amount));
            Assert.Equal("piece_workbench", planter.m_craftingStation.name);
        }

        [Fact]
        public void ChimneyFlueIsAStoneFlueOverATriggerRoof()
        {
            World.Start();
            GameObject flue = World.Place("Landebex_chimney_flue", new Vector3(0, 2, 4));
            // The root box collider is a trigger, while the four children whose names start with
            // support_ stay solid.
            Assert.True(flue.GetComponent<BoxCollider>().isTrigger);
            var strips = flue.GetComponentsInChildren<BoxCollider>().Where(c => c.name.StartsWith("support_")).ToList();
            Assert.Equal(4, strips.Count);
            Assert.All(strips, s => Assert.False(s.isTrigger));
            Assert.Equal(LayerMask.NameToLayer("blocker"), flue.transform.Find("walk_surface").gameObject.layer);
            Renderer[] parts = flue.transform.Find("New").GetComponentsInChildren<Renderer>();
            // The names are compared as an ordered sequence, so the renderers under New must come
            // in exactly this order: the two frames, then the six louvres.
            Assert.Equal(new[] { "frame_east", "frame_west", "louvre_1", "louvre_2", "louvre_3", "louvre_4", "louvre_5", "louvre_6" }, parts.Select(r => r.name));
            Assert.All(parts, r => Assert.Equal((0f, "stone_floor_landebex_noripple"), (r.sharedMaterial.GetFloat("_RippleDistance"), r.sharedMaterial.name)));
            // The LOD group has a single level, and its renderers equal the New renderers in the
            // same order.
            Assert.Equal(parts, flue.GetComponent<LODGroup>().GetLODs().Single().renderers);
            Assert.Equal("stone_floor_2x2_place", flue.GetComponent<Piece>().m_placeEffect.m_effectPrefabs[0].m_prefab.name);
            Assert.Equal("stone_floor_2x2_switch", flue.GetComponent<WearNTear>().m_switchEffect.m_effectPrefabs[0].m_prefab.name);
        }

        [Fact]
        public void BrazierStreetlightHangsTheShortChainedBrazierFromTheArm()
        {
            World.Start();
            GameObject light = World.Place("Landebex_streetlight_brazier", Vector3.zero);
            Transform brazier = light.transform.Find("brazier");
            // Worked: the brazier sits 1.6 along x and 3.8 + 0.6845 = 4.4845 up from the piece
            // origin, with no z offset.
            Assert.Equal(new Vector3(1.6f, 3.8f + 0.6845f, 0f), brazier.localPosition);
            MeshData chain = MeshData.From(brazier.Find("New").GetComponent<MeshFilter>().sharedMesh);
            // The predicate accepts every island, so only the out list of island bounds matters,
            // and it must hold four entries.
            chain.KeepIslands(b => true, out var islands);
            Assert.Equal(4, islands.Count);
            // No island may lie within 0.02 of x = 0 with its lowest point above y = -0.7,
            // measured in the chain mesh's own frame.
            Assert.DoesNotContain(islands, b => b.min.y > -0.7f && Mathf.Abs(b.center.x) < 0.02f);
            Assert.Equal(12f, brazier.Find("_enabled_high/Point light").GetComponent<Light>().range);
            Assert.Null(brazier.Find("collider (5)"));
            // The post parts and the three collider objects are found by name directly under the
            // piece root.
            Assert.All(new[] { "post_lower", "post_upper", "arm", "brace", "collider_post", "collider_foot", "collider_arm" }, n => Assert.NotNull(light.transform.Find(n)));
            Assert.True(light.GetComponent<Piece>().m_clipEverything);
        }

        [Fact]
        public void LanternStreetlightGlassFollowsTheWispFire()
        {
            World.Start();
            GameObject light = World.Place("Landebex_streetlight_lantern", Vector3.zero);
            Assert.All(new[] { "frame_grausten", "frame_ashwood", "arch/New", "lantern", "_enabled/Point Light", "_enabled/flare" }, n => Assert.NotNull(light.transform.Find(n)));
            Assert.Equal(60f, light.transform.Find("_enabled/Point Light").GetComponent<Light>().range);
            // SphereCollider.radius is the set value before any scaling, so this checks the 50
            // that was assigned, not a world-space size.
            Assert.Equal(50f, light.transform.Find("_enabled/FireWarmth").GetComponent<SphereCollider>().radius);
            Renderer glass = light.transform.Find("lantern").GetComponent<Renderer>();

            // The Wisp must be accepted. The glass is then read after 1 s and again after 5 s in
            // total, each time after the clock has moved.
            Assert.True(light.GetComponent<Fireplace>().UseItem(World.Player, World.Item("Wisp")));
            EngineHost.Advance(1f);
            Assert.Equal("dvergr_lantern", glass.sharedMaterial.name);
            EngineHost.Advance(4f);
            // By 5 s in total, the glass has switched to a different material, and that material's
            // emission keyword is off.
            Assert.Equal("dvergr_lantern_landebex_off", glass.sharedMaterial.name);
            Assert.False(glass.sharedMaterial.IsKeywordEnabled("_EMISSION"));
        }

        [Fact]
        public void PlantersHaveRimBedSoilAndLegs()
        {
            World.Start();
            // Worked pairs: the 1x4 planter has three legs and the 1x2 has two. Both are placed at
            // the origin, so every lookup goes through that planter's own transform.
            foreach ((string name, int legs) in new[] { ("Landebex_planter_1x4", 3), ("Landebex_planter_1x2", 2) })
            {
                GameObject planter = World.Place(name, Vector3.zero);
                Transform visual = planter.transform.Find("New");
                Assert.All(new[] { "rim", "bed", "soil" }, n => Assert.NotNull(visual.Find(n)));
                // Enumerating a Transform yields only its direct children, so this counts the legs
                // directly under New.
                Assert.Equal(legs, visual.Cast<Transform>().Count(t => t.name == "leg"));
                Assert.NotNull(planter.transform.Find(PlanterSoil.SoilColliderName).GetComponent<BoxCollider>());
                Material soil = visual.Find("soil").GetComponent<Renderer>().sharedMaterial;
                // The soil material is named with the same constant that names the soil collider
                // child.
                Assert.Equal(PlanterSoil.SoilColliderName, soil.name);
                Assert.NotNull(soil.mainTexture);
            }
        }

        [Fact]
        public void PlantingInAPlanterIsAllowedAndGrowsAnywhere()
        {
            World.Start();
            GameObject planter = World.Place("Landebex_planter_1x2", new Vector3(0, 0, 3));
            GameObject sapling = ZNetScene.instance.GetPrefab("sapling_carrot");
            World.Player.SetupPlacementGhost(ZNetScene.instance.GetPrefab("_CultivatorPieceTable").GetComponent<PieceTable>(), sapling);

            // The first aim comes down from 2.5 m onto open ground at x = 3, away from the planter
            // at x = 0, and the cultivator ghost reports NeedCultivated there. The second aim
            // comes down over the planter, where the status is Valid.
            World.Aim(new Vector3(3, 2.5f, 3), new Vector3(3, 0, 3));
            World.Player.UpdatePlacementGhost(false);
            Assert.Equal(Player.PlacementStatus.NeedCultivated, World.Player.GetPlacementStatus());
            World.Aim(new Vector3(0, 2.5f, 3), new Vector3(0, 0, 3));
            World.Player.UpdatePlacementGhost(false);
            Assert.Equal(Player.PlacementStatus.Valid, World.Player.GetPlacementStatus());
            // Over the planter the ghost is raised to y = 0.65, the height used below for the
            // sapling and carrots placed on it.
            Assert.Equal(new Vector3(0, 0.65f, 3), PlacementGhost.Get(World.Player).transform.position);
            WearNTear wear = planter.GetComponent<WearNTear>();
            // Highlight on the planter must leave m_highlighted false after this placement setup.
            wear.Highlight();
            Assert.False(wear.m_highlighted);

            // A wood floor is placed 3 m up over the planter. After UpdateHealth, the sapling in
            // the planter still reports Healthy, while the one on the ground at x = 3 reports
            // WrongBiome.
            World.Place("wood_floor", new Vector3(0, 3, 3));
            Plant plant = World.Place("sapling_carrot", new Vector3(0, 0.65f, 3)).GetComponent<Plant>();
            Plant outside = World.Place("sapling_carrot", new Vector3(3, 0, 3)).GetComponent<Plant>();
            plant.UpdateHealth(0);
            outside.UpdateHealth(0);
            Assert.Equal((Plant.Status.Healthy, Plant.Status.WrongBiome), (plant.m_status, outside.m_status));
            // The planted sapling reports Plains as its biome and tolerates neither heat nor cold.
            Assert.Equal((Heightmap.Biome.Plains, false, false), (plant.m_biome, plant.m_tolerateHeat, plant.m_tolerateCold));

            // One carrot sits over the planter at y 0.65 and the other floats 2 m up at x = 3, z =
            // 5. After Fall, the first stays at 0.65 and the second drops to 0.
            StaticPhysics resting = World.Place("Pickable_Carrot", new Vector3(0.5f, 0.65f, 3)).GetComponent<StaticPhysics>();
            StaticPhysics floating = World.Place("Pickable_Carrot", new Vector3(3, 2, 5)).GetComponent<StaticPhysics>();
            resting.Fall();
            floating.Fall();
            Assert.Equal((0.65f, 0f), (resting.transform.position.y, floating.transform.position.y));
        }

        [Fact]
        public void DestroyingAPlanterClearsItsSoilAndGivesBackWhatGrew()
        {
            World.Start();
            GameObject planter = World.Place("Landebex_planter_1x2", new Vector3(0, 0, 3));
            GameObject plant = World.Place("sapling_carrot", new Vector3(-0.5f, 0.65f, 3));
            GameObject carrot = World.Place("Pickable_Carrot", new Vector3(0.5f, 0.65f, 3));
            // A single 1000-damage hit destroys the planter. Assert.False works on these objects
            // through UnityEngine.Object's bool conversion, which is false once an object is
            // destroyed, so the sapling and carrot placed on it must be gone too.
            planter.GetComponent<WearNTear>().Damage(new HitData { m_damage = 1000f });
            Assert.False(plant);
            Assert.False(carrot);
            Assert.False(planter);
            // The plant's seed, the carrot's seed and its harvest: two carrots and a seed.
            Assert.Equal((3, 2, 10), (World.Dropped("CarrotSeeds"), World.Dropped("Carrot"), World.Dropped("Wood")));
        }

        [Fact]
        public void CoopFloorIsWarmWhileALitHeaterIsNear()
        {
            World.Start();
            GameObject floor = World.Place("Landebex_chicken_coop_floor", new Vector3(0, 0, 4));
            FloorHeaterControl heater = World.Place("Landebex_floor_heater", new Vector3(0, 0, 16)).GetComponent<FloorHeaterControl>();
            GameObject warmth = floor.GetComponent<CoopFloorWarmth>().m_warmth;
            Assert.Equal(LayerMask.NameToLayer("character_trigger"), warmth.layer);
            Assert.Equal(EffectArea.Type.Heat, warmth.GetComponent<EffectArea>().m_type);

            // Worked: the heater is lit at z 16, 12 m from the floor at z 4, which is beyond the
            // 10 m its hover text states, so the warmth stays off. Moved to z 8, 4 m away, the
            // warmth comes on after the next 2 s, and putting the heater out turns it off again.
            heater.Interact(World.Player, false, false);
            EngineHost.Advance(2f);
            Assert.False(warmth.activeSelf);
            heater.transform.position = new Vector3(0, 0, 8);
            EngineHost.Advance(2f);
            Assert.True(warmth.activeSelf);
            heater.Interact(World.Player, false, false);
            EngineHost.Advance(2f);
            Assert.False(warmth.activeSelf);
        }

        [Fact]
        public void FloorHeaterTogglesItsEmbersAndTellsItsState()
        {
            World.Start();
            World.Place("Landebex_chicken_coop_floor", new Vector3(0, 0, 4));
            GameObject heater = World.Place("Landebex_floor_heater", new Vector3(0, 0, 8));
            FloorHeaterControl control = heater.GetComponent<FloorHeaterControl>();
            // A second of simulated time passes before the hover text is read, and it must already
            // report the coop floor 4 m away.
            EngineHost.Advance(1f);
            Assert.Equal("Landebex's Floor Heater\nOff (1 coop floor in range)\n[<color=yellow><b>E</b></color>] Turn on", control.GetHoverText());

            Assert.True(control.Interact(World.Player, false, false));
            EngineHost.Advance(1f);
            // The lit state is stored on the heater's ZDO under its own key, and the embers follow
            // it after the 1 s advance.
            Assert.True(heater.GetComponent<ZNetView>().GetZDO().GetBool("Landebex_floor_heater_lit"));
            Assert.True(control.m_embers.activeSelf);
            Assert.Contains("On: warming 1 coop floor within 10m", control.GetHoverText());
            // A second Interact puts the heater out, and after another second the embers are
            // hidden.
            control.Interact(World.Player, false, false);
            EngineHost.Advance(1f);
            Assert.False(control.m_embers.activeSelf);
        }

        [Fact]
        public void CoopDoorIsTheIronGateAMetreShorterInWood()
        {
            World.Start();
            GameObject door = World.Place("Landebex_chicken_coop_door", Vector3.zero);
            MeshFilter leaf = door.transform.Find("door/leaf").GetComponent<MeshFilter>();
            // Worked heights, compared to three decimals: the leaf tops out at 2 m and the frame
            // top at 2.1 m. The gate's box is 2 tall and centred at 1, so it spans 0 to 2,
            // matching the top and bottom snap points at 2 and 0.
            Assert.Equal(2f, leaf.sharedMesh.bounds.max.y, 3);
            Assert.Equal(2.1f, door.transform.Find("New/frame_top").GetComponent<MeshFilter>().sharedMesh.bounds.max.y, 3);
            BoxCollider gate = door.transform.Find("door").GetComponent<BoxCollider>();
            Assert.Equal((2f, 1f), (gate.size.y, gate.center.y));
            Assert.Equal(2f, door.transform.Find("$hud_snappoint_top_left").localPosition.y);
            Assert.Equal(0f, door.transform.Find("$hud_snappoint_bottom_left").localPosition.y);
            Assert.Equal(("wood_pole_landebex_steady", 0f), (leaf.GetComponent<Renderer>().sharedMaterial.name, leaf.GetComponent<Renderer>().sharedMaterial.GetFloat("_RippleDistance")));
            Renderer fittings = leaf.transform.Find("fittings").GetComponent<Renderer>();
            Assert.Equal("iron_grate", fittings.sharedMaterial.name);
            // There are two LOD levels: the fittings renderer is in the first and absent from the
            // second.
            Assert.Equal(new[] { true, false }, door.GetComponent<LODGroup>().GetLODs().Select(l => l.renderers.Contains(fittings)));
            Assert.Equal(WearNTear.MaterialType.Wood, door.GetComponent<WearNTear>().m_materialType);
            Assert.Equal("wood_door_open", door.GetComponent<Door>().m_openEffects.m_effectPrefabs[0].m_prefab.name);
        }

        [Fact]
        public void CoopWallIsWoodenAndTheHoverLooksThroughIt()
        {
            World.Start();
            GameObject wall = World.Place("Landebex_chicken_coop_wall", new Vector3(0, 0, 2.5f));
            Assert.Equal("wood_pole_landebex_steady", wall.transform.Find("New/bars").GetComponent<Renderer>().sharedMaterial.name);
            Assert.Equal("wood_pole_worn_landebex_steady", wall.transform.Find("Worn/bars").GetComponent<Renderer>().sharedMaterial.name);
            // Rewrapped: the grain runs along each 2 m bar and rail, half a repeat a metre.
            MeshData bars = MeshData.From(wall.transform.Find("New/bars").GetComponent<MeshFilter>().sharedMesh);
            Assert.Equal((0f, 1f), ((float)System.Math.Round(bars.Uvs.Min(uv => uv.y), 4), (float)System.Math.Round(bars.Uvs.Max(uv => uv.y), 4)));
            Assert.All(bars.Uvs, uv => Assert.InRange(uv.x, 0f, 1f));
            // The item stand is placed 1 m past the wall at z 3.5, turned 180°. The aim runs from
            // z 0 through the wall at z 2.5 to the stand, so the hover must land on the item
            // stand.
            World.Place("Landebex_itemstand", new Vector3(0, 1.2f, 3.5f), 180f);
            World.Aim(new Vector3(0, 1.6f, 0), new Vector3(0, 1.2f, 3.5f));
            World.Player.FindHoverObject(out GameObject hover, out _);
            Assert.NotNull(hover.GetComponentInParent<ItemStand>());

            Object.Destroy(wall);
            GameObject plain = World.Place("woodwall", new Vector3(0, 0, 2.5f));
            // The earlier aim still holds and only the wall has changed, so a plain woodwall in
            // the same place must catch the hover itself.
            World.Player.FindHoverObject(out hover, out _);
            Assert.Equal(plain, hover);
        }

        [Fact]
        public void PlankWallsKeepTheirPlanksAndStretchToThreeMetres()
        {
            World.Start();
            GameObject wall = World.Place("Landebex_wood_wall", Vector3.zero);
            Assert.Null(wall.transform.Find("New/high/beam"));
            MeshData planks = World.InRoot(wall.transform.Find("New/planks").GetComponent<MeshFilter>(), wall.transform);
            // Eight plank islands are expected, each 2 m tall in the piece root's frame, compared
            // to three decimals.
            planks.KeepIslands(b => true, out var islands);
            Assert.Equal(8, islands.Count);
            Assert.All(islands, b => Assert.Equal(2f, b.size.y, 3));

            // Both taller variants must span y 0 to 3 in New, Worn and Broken alike. Their box
            // collider, 3 tall and centred at 1.5, covers the same 0 to 3.
            foreach (string name in new[] { "Landebex_wood_wall_2x3", "Landebex_wood_wall_1x3" })
            {
                GameObject tall = World.Place(name, Vector3.zero);
                foreach (string state in new[] { "New", "Worn", "Broken" })
                {
                    Bounds b = World.BoundsOf(World.InRoot(tall.transform.Find(state + "/planks").GetComponent<MeshFilter>(), tall.transform));
                    Assert.Equal((0f, 3f), ((float)System.Math.Round(b.min.y, 3), (float)System.Math.Round(b.max.y, 3)));
                }
                BoxCollider collider = tall.GetComponent<BoxCollider>();
                Assert.Equal((3f, 1.5f), (collider.size.y, collider.center.y));
            }
        }

        [Fact]
        public void TriangleFloorsKeepHalfTheTile()
        {
            World.Start();
            GameObject floor = World.Place("Landebex_wood_floor_triangle_1x1_1", Vector3.zero);
            // Worked: normal is (1, 0, 1) / √2 ≈ (0.707, 0, 0.707), so Dot(normal, p) <= 1e-4
            // keeps every vertex on the x + z <= 0 side of the diagonal through the origin, with a
            // small tolerance.
            Vector3 normal = new Vector3(1, 0, 1).normalized;
            MeshData planks = World.InRoot(floor.transform.Find("New/planks").GetComponent<MeshFilter>(), floor.transform);
            Assert.All(planks.Positions, p => Assert.True(Vector3.Dot(normal, p) <= 1e-4f));
            // The planks must form a closed surface with no open edges, enclosing 0.024 to four
            // decimals.
            Assert.Equal(0, World.OpenEdges(planks));
            Assert.Equal(0.024f, World.Volume(planks), 4);
            Assert.Equal(3, floor.transform.Cast<Transform>().Count(t => t.name.StartsWith("$hud_snappoint")));
            // The collider is a convex mesh of six vertices, the corner count of a triangular
            // prism.
            MeshCollider prism = floor.transform.Find("collider").GetComponent<MeshCollider>();
            Assert.True(prism.convex);
            Assert.Equal(6, prism.sharedMesh.vertexCount);

            GameObject bevelled = World.Place("Landebex_bevelled_shelf_edge", Vector3.zero);
            MeshData edge = World.InRoot(bevelled.transform.Find("New/planks").GetComponent<MeshFilter>(), bevelled.transform);
            // The shelf edge is copied into a fresh MeshData turned -45° about y. Every resulting
            // island longer than 0.3 along z must be more than three times as long in z as in x.
            new MeshData().Append(edge, Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, -45, 0), Vector3.one)).KeepIslands(b => true, out var turned);
            Assert.All(turned.Where(b => b.size.z > 0.3f), b => Assert.True(b.size.z > 3 * b.size.x));
            // The shelf edge's vertices also stay on the diagonal's side, and no further than 0.5
            // below zero on x and z, with 0.0001 slack.
            Assert.All(edge.Positions, p => Assert.True(Vector3.Dot(normal, p) <= 1e-4f && p.x >= -0.5001f && p.z >= -0.5001f));
        }

        [Fact]
        public void NubItemStandsLoseThePlateAndTheInvisibleOnesHideTheNub()
        {
            World.Start();
            GameObject stand = World.Place("Landebex_itemstand", Vector3.zero);
            // Under New, only the nub still has a renderer.
            Assert.Equal(new[] { "nub" }, stand.transform.Find("New").GetComponentsInChildren<Renderer>().Select(r => r.name));
            BoxCollider collider = stand.transform.Find("collider").GetComponent<BoxCollider>();
            // The collider is a 0.1 m cube centred 0.05 forward on z.
            Assert.True(collider.center == new Vector3(0, 0, 0.05f) && collider.size == new Vector3(0.1f, 0.1f, 0.1f));

            GameObject hidden = World.Place("Landebex_itemstandh_invisible", new Vector3(2, 0, 0));
            Renderer nub = hidden.transform.Find("New/nub").GetComponent<Renderer>();
            ItemStand itemStand = hidden.GetComponent<ItemStand>();
            // Hanging Wood on the invisible stand hides the nub after 0.2 s, and taking the item
            // back with Interact shows the nub again after another 0.2 s.
            Assert.True(itemStand.UseItem(World.Player, World.Item("Wood")));
            EngineHost.Advance(0.2f);
            Assert.False(nub.enabled);
            Assert.True(itemStand.Interact(World.Player, false, false));
            EngineHost.Advance(0.2f);
            Assert.True(nub.enabled);
        }
    }
}
