using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelvaTia.Meshes;
using UnityEngine;

namespace TelvaTia.Pieces
{
    // Raised beds for growing things. A wooden frame holds a flat-topped soil column. The bed
    // is low enough to go under a standard half wall. The wooden floor, beam and pole prefabs
    // lend their meshes and materials.
    internal static class Planter
    {
        /// <summary>
        /// The piece is cloned from this floor prefab. Build removes its children and root
        /// colliders and builds the planter in their place.
        /// </summary>
        private const string BasePrefab = "wood_floor_1x1";
        private const string BeamPrefab = "wood_beam";
        private const string PolePrefab = "wood_pole";
        private const string Description =
            "A raised bed of cultivated soil in a wooden frame, low enough to sit under a half " +
            "wall. Plant anything in it, anywhere, even under a roof. For Orrin.";

        private const float Width = 1f;      // north–south
        private const float RimTop = 0.8f;   // top of the rim (and of the end beams)
        private const float RimHeight = 0.4f; // wall height: the rim and end beams
        private const float RimWidth = 0.2f; // rim and end-beam thickness
        private const float MitreOverrun = 0.5f; // metres each end rim plank runs past its end
                                                 // before the mitre cut (see BuildRim)
        private const float SideBeamLength = 2f; // each rim side beam's length (see BuildRim)

        // Soil and bed, in the planter's own coordinates.
        private const float SoilHeight = 0.65f; // soil top
        /// <summary>
        /// This is 0.035 below the soil at 0.65, so the soil quad shows above the bed box.
        /// </summary>
        private const float BedTop = 0.615f;    // bed surface top
        private const float BedDepth = 0.5f;    // bed box depth below its top
        /// <summary>
        /// 0.16 is less than RimWidth, so the bed and soil run 0.04 m into the rim. The soil quad's
        /// edges (at 0.65) end inside the rim, which spans 0.4 to 0.8, leaving no gap.
        /// </summary>
        private const float BedInset = 0.16f;   // bed's and soil's inset from the frame's outer edges
        private const float LegWidth = 0.4f;    // leg thickness
        private const float LegTop = 0.5f;      // leg height
        private const float SoilTilesPerMetre = 0.5f;

        public static void RegisterLarge()
        {
            // Leg positions are multiplied by the leg span: 4 / 2 - 0.16 - 0.2 = 1.64, putting
            // legs at x = -1.64, 0 and 1.64.
            Register("Landebex_planter_1x4", "Landebex's Large Planter", 4f, 16, new[] { -1f, 0f, 1f });
        }

        public static void RegisterSmall()
        {
            // On the 2 m bed the span is 0.64, so legs sit at x = ±0.64.
            Register("Landebex_planter_1x2", "Landebex's Planter", 2f, 10, new[] { -1f, 1f });
        }

        private static void Register(string prefabName, string displayName, float length, int wood,
            float[] legPositions)
        {
            GameObject floorPrefab = PrefabManager.Instance.GetPrefab(BasePrefab);
            GameObject beamPrefab = PrefabManager.Instance.GetPrefab(BeamPrefab);
            GameObject polePrefab = PrefabManager.Instance.GetPrefab(PolePrefab);
            // If any of the three is missing, the piece is skipped and never registered.
            if (floorPrefab == null || beamPrefab == null || polePrefab == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    $"'{BasePrefab}', '{BeamPrefab}' or '{PolePrefab}' not found; {displayName} skipped.");
                return;
            }

            PieceConfig config = new PieceConfig
            {
                Name = displayName,
                Description = Description,
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", wood, 0, true),
                },
            };

            // Cloned from the floor, so the piece starts with the floor's components. Build
            // replaces its visuals and colliders.
            CustomPiece piece = new CustomPiece(prefabName, BasePrefab, config);

            // Built before the icon is rendered, so the icon shows the planter. If Build fails,
            // the piece is never added.
            if (!Build(piece.PiecePrefab, floorPrefab, beamPrefab, polePrefab, length, legPositions, displayName))
            {
                return;
            }

            // Rendered icon instead of the floor's top-down plank texture.
            Sprite icon = RenderManager.Instance.Render(piece.PiecePrefab, RenderManager.IsometricRotation);
            if (icon != null)
            {
                piece.Piece.m_icon = icon;
            }
            else
            {
                TelvaTiaPlugin.Log.LogWarning(
                    $"{displayName}: icon render failed; using the wood floor's icon.");
            }

            PieceManager.Instance.AddPiece(piece);
        }

        private static bool Build(GameObject prefab, GameObject floor, GameObject beam,
            GameObject pole, float length, float[] legPositions, string displayName)
        {
            // The first "plank" mesh lends its materials to the bed box and, through a copy, to
            // the soil.
            MeshFilter plank = floor.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.name.StartsWith("plank"));
            MeshFilter bed = beam.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == "new");
            MeshRenderer leg = pole.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => r.name == "New");
            // bed is checked before MeshData.From is called. A mesh it can't read gives null and
            // skips the piece.
            MeshData cube = bed != null ? MeshData.From(bed.sharedMesh) : null;
            if (plank == null || bed == null || leg == null || cube == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    $"{displayName}: the floor plank, beam or pole visuals weren't found or can't be read; skipped.");
                return false;
            }

            // The cloned prefab still carries the floor's children (its "New" mesh object,
            // colliders, snap points and such) and colliders. Strip all of it out first:
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
            {
                // Immediate, so the old parts are gone before the new ones are added and before
                // the icon render in this same call.
                Object.DestroyImmediate(child.gameObject);
            }

            // These are colliders on the root itself; the loop above removed only children.
            foreach (Collider collider in prefab.GetComponents<Collider>())
            {
                Object.DestroyImmediate(collider);
            }

            // All visuals go under this one child, which WearNTear and the LOD group point at
            // below.
            Transform parent = new GameObject("New").transform;
            parent.SetParent(prefab.transform, false);

            List<Renderer> renderers = new List<Renderer>
            {
                // Frame: the rim (two long sides, mitred into two end beams—see BuildRim).
                AddMesh(parent, "rim",
                    BuildRim(cube, length, Width, RimTop, RimHeight, RimWidth),
                    bed.GetComponent<MeshRenderer>().sharedMaterials),
                AddBed(parent, bed.sharedMesh, plank.GetComponent<MeshRenderer>(), length),
                AddMesh(parent, "soil", BuildSoil(length),
                    new[] { PlanterSoil.GetSoilMaterial(plank.GetComponent<MeshRenderer>().sharedMaterial) }),
            };
            // AddLegs yields lazily, so the legs are only created when AddRange enumerates it.
            renderers.AddRange(AddLegs(parent, bed.sharedMesh, leg.sharedMaterials, length, legPositions));

            // Colliders go on the root, beside the visual parent rather than under it.
            AddColliders(prefab, length, legPositions);
            AddSnapPoints(prefab.transform, length);

            prefab.AddComponent<PlanterSoil>();

            // Point WearNTear's visual states at this piece's own meshes and drop the floor's
            // wet, snow and fragment ones.
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                // All three states are the same object, so wear never swaps the planter's look.
                wearNTear.m_new = parent.gameObject;
                wearNTear.m_worn = parent.gameObject;
                wearNTear.m_broken = parent.gameObject;
                // These referred to the floor's children, which were destroyed above.
                wearNTear.m_wet = null;
                wearNTear.m_snow = null;
                wearNTear.m_snowWorn = null;
                wearNTear.m_snowBroken = null;
                wearNTear.m_fragmentRoots = null;
            }

            LODGroup lodGroup = prefab.GetComponent<LODGroup>();
            if (lodGroup != null)
            {
                LOD[] lods = lodGroup.GetLODs();
                // Keeps the floor's last cull height for the single LOD, or 0.01 if it had no
                // LODs.
                float cullHeight = lods.Length > 0 ? lods[lods.Length - 1].screenRelativeTransitionHeight : 0.01f;
                // Only renderers in this list are culled with the group, so every renderer made
                // above must be here.
                lodGroup.SetLODs(new[] { new LOD(cullHeight, renderers.ToArray()) });
                lodGroup.RecalculateBounds();
            }

            return true;
        }

        // Two long rim sides made of planks, with the end planks mitred, plus two end beams
        // mitred to meet them.
        internal static MeshData BuildRim(MeshData cube, float length, float width, float top,
            float height, float beamWidth)
        {
            float half = length / 2f;
            float halfWidth = width / 2f;
            float rimCentreY = top - height / 2f;
            MeshData parts = new MeshData();

            // Each side is cut into planks of roughly two metres.
            int planks = Mathf.Max(1, Mathf.RoundToInt(length / SideBeamLength));
            float plankLength = length / planks;

            foreach (float sign in new[] { -1f, 1f })
            {
                for (int i = 0; i < planks; i++)
                {
                    bool first = i == 0;
                    bool last = i == planks - 1;
                    // For the 4 m bed the plank centres are x = -1 and 1.
                    float centre = -half + (i + 0.5f) * plankLength;
                    MeshData plank = new MeshData().Append(cube, Matrix4x4.TRS(
                        new Vector3(centre, rimCentreY, sign * (halfWidth - beamWidth / 2f)),
                        Quaternion.identity, new Vector3(plankLength, height, beamWidth)));
                    for (int v = 0; v < plank.Positions.Count; v++)
                    {
                        Vector3 p = plank.Positions[v];
                        // Only the outer end of the first and last plank is pushed 0.5 m past the
                        // bed's end, so the diagonal cut, not the box end, shapes the corner. A
                        // lone plank is both first and last and grows at both ends.
                        if (first && p.x < centre)
                        {
                            plank.Positions[v] = new Vector3(p.x - MitreOverrun, p.y, p.z);
                        }
                        else if (last && p.x > centre)
                        {
                            plank.Positions[v] = new Vector3(p.x + MitreOverrun, p.y, p.z);
                        }
                    }

                    // Then mitred where it meets a rim end, cut on the diagonal through the
                    // frame's corner.
                    if (first)
                    {
                        // Read as n·p = d, this is x + sign·z = -(half - halfWidth). On the 4 m
                        // bed's north side it passes (-2, 0.5) and (-1.8, 0.3), the frame's outer
                        // and inner corners.
                        plank = plank.Clip(new Vector3(-1f, 0f, -sign), half - halfWidth);
                    }

                    if (last)
                    {
                        plank = plank.Clip(new Vector3(1f, 0f, -sign), half - halfWidth);
                    }

                    parts.Append(plank, Matrix4x4.identity);
                }
            }

            // End beams, mitred at both ends against the long rim sides.
            foreach (float sign in new[] { -1f, 1f })
            {
                // width + 1 runs 0.5 m past each side, the same overrun as the planks, until both
                // ends are clipped.
                MeshData end = new MeshData().Append(cube, Matrix4x4.TRS(
                    new Vector3(sign * (half - beamWidth / 2), rimCentreY, 0f),
                    Quaternion.identity, new Vector3(beamWidth, height, width + 2f * MitreOverrun)));
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each plane is the matching plank's plane with normal and distance negated,
                    // so beam and plank meet on one diagonal from opposite sides.
                    end = end.Clip(new Vector3(-sign, 0f, side), halfWidth - half);
                }

                parts.Append(end, Matrix4x4.identity);
            }

            return parts;
        }

        // The beam's mesh scaled into a box filling the frame, from the bed's top down by its depth.
        private static Renderer AddBed(Transform parent, Mesh cube, MeshRenderer plank, float length)
        {
            Bounds bounds = cube.bounds;
            Vector3 wantedSize = new Vector3(length - 2 * BedInset, BedDepth, Width - 2 * BedInset);
            // Scaling by the mesh's own bounds lets a source of any size fill the wanted box.
            Vector3 scale = new Vector3(wantedSize.x / bounds.size.x, wantedSize.y / bounds.size.y,
                wantedSize.z / bounds.size.z);
            Vector3 wantedCentre = new Vector3(0f, BedTop - BedDepth / 2f, 0f);
            GameObject go = new GameObject("bed");
            go.transform.SetParent(parent, false);
            go.transform.localScale = scale;
            // Subtracting the scaled bounds centre lands the box centre on wantedCentre even if
            // the pivot is off-centre. The 4 m bed comes out 3.68 × 0.5 × 0.68, spanning y 0.115
            // to 0.615.
            go.transform.localPosition = wantedCentre - Vector3.Scale(bounds.center, scale);
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            Renderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = plank.sharedMaterials;

            return renderer;
        }

        // A single upward-facing quad at soil height, inset from the frame the same as the bed.
        private static MeshData BuildSoil(float length)
        {
            // For the 4 m bed the corners are at x = ±1.84 and z = ±0.34, so the UVs run ±0.92 and
            // ±0.17.
            float endX = length / 2 - BedInset;
            float halfZ = Width / 2 - BedInset;
            Vector3[] corners =
            {
                new Vector3(-endX, SoilHeight, -halfZ),
                new Vector3(-endX, SoilHeight, halfZ),
                new Vector3(endX, SoilHeight, halfZ),
                new Vector3(endX, SoilHeight, -halfZ),
            };
            MeshData mesh = new MeshData();
            foreach (Vector3 corner in corners)
            {
                mesh.Positions.Add(corner);
                mesh.Normals.Add(Vector3.up);
                // UVs from the local position, so the soil texture tiles by size.
                mesh.Uvs.Add(new Vector2(corner.x, corner.z) * SoilTilesPerMetre);
            }

            // Both triangles are clockwise seen from above, Unity's front-face winding, so the
            // quad faces up.
            mesh.Triangles.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            return mesh;
        }

        // The beam's mesh stood on end as a square leg at each leg position.
        private static IEnumerable<Renderer> AddLegs(Transform parent, Mesh cube, Material[] materials,
            float length, float[] legPositions)
        {
            float endX = length / 2 - BedInset - RimWidth;
            foreach (float position in legPositions)
            {
                GameObject go = new GameObject("leg");
                go.transform.SetParent(parent, false);
                // A centre at LegTop / 2 with height LegTop runs each leg from the ground to 0.5.
                go.transform.localPosition = new Vector3(position * endX, LegTop / 2, 0f);
                // The 90° turn about z stands the mesh's x axis upright, so the LegTop x-scale
                // becomes the height.
                go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                go.transform.localScale = new Vector3(LegTop, LegWidth, LegWidth);
                go.AddComponent<MeshFilter>().sharedMesh = cube;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = materials;
                yield return renderer;
            }
        }

        private static Renderer AddMesh(Transform parent, string name, MeshData data, Material[] materials)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = data.ToMesh($"Landebex_planter_{name}");
            Renderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            return renderer;
        }

        // Box colliders standing in for the frame, the bed, the soil and the legs.
        private static void AddColliders(GameObject prefab, float length, float[] legPositions)
        {
            Transform parent = prefab.transform;
            float half = length / 2;
            float halfWidth = Width / 2;
            float rimCentreY = RimTop - RimHeight / 2f;

            // The side and end boxes overlap at the corners instead of following the mitres.
            AddCollider(parent, "collider_rim_south",
                new Vector3(0f, rimCentreY, -(halfWidth - RimWidth / 2)),
                new Vector3(length, RimHeight, RimWidth));
            AddCollider(parent, "collider_rim_north",
                new Vector3(0f, rimCentreY, halfWidth - RimWidth / 2),
                new Vector3(length, RimHeight, RimWidth));
            AddCollider(parent, "collider_rim_west",
                new Vector3(-(half - RimWidth / 2), rimCentreY, 0f),
                new Vector3(RimWidth, RimHeight, Width));
            AddCollider(parent, "collider_rim_east",
                new Vector3(half - RimWidth / 2, rimCentreY, 0f),
                new Vector3(RimWidth, RimHeight, Width));

            float bedBottom = BedTop - BedDepth;
            // The bed box stops at 0.6, where the 0.05 soil layer starts, so the soil collider
            // forms the top surface.
            float bedColliderTop = SoilHeight - PlanterSoil.SoilColliderDepth;
            AddCollider(parent, "collider_bed", new Vector3(0f, (bedBottom + bedColliderTop) / 2, 0f),
                new Vector3(length - 2 * BedInset, bedColliderTop - bedBottom, Width - 2 * BedInset));

            // A thin layer on top of the bed that marks the soil.
            AddCollider(parent, PlanterSoil.SoilColliderName,
                new Vector3(0f, SoilHeight - PlanterSoil.SoilColliderDepth / 2, 0f),
                new Vector3(length - 2 * RimWidth, PlanterSoil.SoilColliderDepth, Width - 2 * RimWidth));

            float endX = half - BedInset - RimWidth;
            foreach (float x in legPositions)
            {
                // Legs reach from the ground to 0.05 above the bed's bottom (0.165 m), overlapping
                // the bed box.
                AddCollider(parent, "collider_leg", new Vector3(x * endX, (bedBottom + 0.05f) / 2, 0f),
                    new Vector3(LegWidth, bedBottom + 0.05f, LegWidth));
            }
        }

        internal static void AddCollider(Transform parent, string name, Vector3 centre, Vector3 size)
        {
            // Takes the prefab's layer, and IsOverSoil only queries the piece and piece_nonsolid
            // layers.
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            BoxCollider collider = go.AddComponent<BoxCollider>();
            collider.size = size;
        }

        // Snap points at the frame's four corners.
        internal static void AddSnapPoints(Transform parent, float length)
        {
            int number = 1;
            foreach (float x in new[] { -1f, 1f })
            {
                foreach (float z in new[] { -1f, 1f })
                {
                    GameObject go = new GameObject($"$hud_snappoint_corner {number++}")
                    {
                        tag = "snappoint",
                        layer = parent.gameObject.layer,
                    };
                    go.SetActive(false);
                    go.transform.SetParent(parent, false);
                    // The corners are at ground level: (±2, 0, ±0.5) on the 4 m bed.
                    go.transform.localPosition = new Vector3(x * length / 2, 0f, z * Width / 2);
                }
            }
        }
    }
}
