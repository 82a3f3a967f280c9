/*
 * Builds a buildable hammer piece from a cloned 1x1 wood floor. Build first strips the clone's
 * children and root colliders. It then assembles a "New" visual from a rim mesh generated from the
 * wood beam's mesh, a scaled beam mesh as the base with the floor plank's materials, and an ash
 * quad copied from the fire pit. The fire pit's glow quad and point light are copied under a
 * separate "embers" object, which is handed to a FloorHeaterControl added to the prefab. If a
 * stock prefab or part is missing, a warning is logged and nothing is registered. Build also
 * points every WearNTear state and the LOD group at the new renderers.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TelvaTia.Meshes;
using UnityEngine;

namespace TelvaTia.Pieces
{
    /// <summary>
    /// Landebex's Floor Heater: a wooden box with ash and a glowing ember bed that can be
    /// switched on and off; while it is on, nearby coop floors stay warm enough for eggs
    /// to hatch. Built from a wood floor tile, with beam-mesh side walls and a base, and
    /// the fire pit's ash, glow and point light copied onto it.
    /// </summary>
    internal static class FloorHeater
    {
        private const string PrefabName = "Landebex_floor_heater";
        private const string BasePrefab = "wood_floor_1x1";
        private const string BeamPrefab = "wood_beam";
        private const string FirePitPrefab = "fire_pit";
        private const string Description = "A wooden box of glowing embers. While it's on, Landebex's Chicken Coop Floors within 10m " +
                                           "stay warm enough for eggs to hatch. Turn it off to collect eggs instead. Needs no fuel, " +
                                           "and doesn't mind rain or open sky. For Renlelia.";

        // Box dimensions: a 1 m tile with 25 cm tall, 20 cm wide side walls and an
        // 8 cm base inset 16 cm from each edge.
        private const float Size = 1.0f;
        private const float SideTop = 0.25f;
        private const float SideWidth = 0.2f;
        private const float BaseTop = 0.08f;
        /// <summary>
        /// With a 1 m tile, the base spans 1 − 2·0.16 = 0.68 m on each side.
        /// </summary>
        private const float BaseInset = 0.16f;

        // Heights and widths of the copied ash and glow quads.
        private const float AshHeight = BaseTop + 0.01f;
        /// <summary>
        /// Ash sits at 0.09 m and glow at 0.10 m, each 1 cm above the one below, so neither quad
        /// shares a plane with the base top or the other quad.
        /// </summary>
        private const float GlowHeight = AshHeight + 0.01f;
        /// <summary>
        /// The ash quad is wider than the 0.68 m base, while the glow stays narrower than either.
        /// </summary>
        private const float AshSize = 0.8f;
        private const float GlowSize = 0.55f;

        // Height of the point light above the box.
        private const float LightHeight = 0.5f;

        public static void Register()
        {
            GameObject beamPrefab = PrefabManager.Instance.GetPrefab(BeamPrefab);
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(BasePrefab);
            GameObject firePit = PrefabManager.Instance.GetPrefab(FirePitPrefab);
            // All three stock prefabs are needed, and any one missing skips the piece.
            if (beamPrefab == null || basePrefab == null || firePit == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "'wood_floor_1x1', 'wood_beam' or 'fire_pit' not found; floor heater skipped.");
                return;
            }

            var config = new PieceConfig
            {
                Name = "Landebex's Floor Heater",
                Description = Description,
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig("Stone", 5, 0, true),
                },
            };

            // The clone is made from the wood floor, so Build edits the copy, not the stock tile.
            var custom = new CustomPiece(PrefabName, BasePrefab, config);
            // A failed Build returns before the icon render and AddPiece, so the clone is never
            // registered.
            if (!Build(custom.PiecePrefab, basePrefab, beamPrefab, firePit))
                return;

            // Rendered after Build so the icon shows the new box instead of the floor tile.
            Sprite icon = RenderManager.Instance.Render(
                custom.PiecePrefab, RenderManager.IsometricRotation);
            if (icon != null)
                custom.Piece.m_icon = icon;
            else
                TelvaTiaPlugin.Log.LogWarning(
                    "Floor heater: icon render failed; using the wood floor's icon.");

            PieceManager.Instance.AddPiece(custom);
        }

        private static bool Build(GameObject prefab, GameObject floor,
                                  GameObject beam, GameObject firePit)
        {
            // Takes the first renderer, inactive ones included, whose name starts with "plank".
            MeshRenderer plank = floor.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => r.name.StartsWith("plank"));
            // The name match is exact and case-sensitive: only "new".
            MeshFilter beamSource = beam.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.name == "new");
            MeshData source = beamSource ? MeshData.From(beamSource.sharedMesh) : null;
            // These are hierarchical paths from the fire pit's root, and a renamed stock part
            // makes Find return null and the build stop.
            Transform ashSource = firePit.transform.Find("New/Quad");
            Transform glowSource = firePit.transform.Find("_enabled_high/Quad (1)");
            Transform lightSource = firePit.transform.Find("_enabled_low/Point light");
            if (plank == null || source == null || ashSource == null || glowSource == null
                || lightSource == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Floor heater: the floor plank, beam, or the campfire's ash or light weren't found; skipped.");
                return false;
            }

            // ToList snapshots the children first, so destroying them doesn't disturb the loop.
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
            {
                Object.DestroyImmediate(child.gameObject);
            }
            // All root colliders are removed and replaced by the single box collider added further
            // down.
            foreach (Collider collider in prefab.GetComponents<Collider>())
            {
                Object.DestroyImmediate(collider);
            }

            var newVisual = new GameObject("New");
            newVisual.transform.SetParent(prefab.transform, false);

            var sides = new GameObject("sides");
            sides.transform.SetParent(newVisual.transform, false);
            // The rim is generated from the beam's mesh data for a 1x1 footprint, with both
            // heights at 0.25 m and a 0.2 m wall width.
            sides.AddComponent<MeshFilter>().sharedMesh = Planter.BuildRim(
                source, Size, Size, SideTop, SideTop, SideWidth).ToMesh("Landebex_floor_heater_sides");
            MeshRenderer sideRenderer = sides.AddComponent<MeshRenderer>();
            sideRenderer.sharedMaterials =
                beamSource.GetComponent<MeshRenderer>().sharedMaterials;

            var baseObj = new GameObject("base");
            baseObj.transform.SetParent(newVisual.transform, false);
            Bounds beamBounds = beamSource.sharedMesh.bounds;
            var floorExtent = new Vector3(
                Size - 2f * BaseInset, BaseTop, Size - 2f * BaseInset);
            // Each axis scales the beam mesh's bounds to the 0.68 × 0.08 × 0.68 target box.
            var scale = new Vector3(
                floorExtent.x / beamBounds.size.x,
                floorExtent.y / beamBounds.size.y,
                floorExtent.z / beamBounds.size.z);
            baseObj.transform.localScale = scale;
            // Subtracting the scaled bounds center centers the mesh on X and Z and puts its middle
            // at y 0.04, so it spans y 0 to 0.08.
            baseObj.transform.localPosition = new Vector3(0f, BaseTop / 2f, 0f)
                                              - Vector3.Scale(beamBounds.center, scale);
            baseObj.AddComponent<MeshFilter>().sharedMesh = beamSource.sharedMesh;
            MeshRenderer baseRenderer = baseObj.AddComponent<MeshRenderer>();
            baseRenderer.sharedMaterials = plank.sharedMaterials;

            // The ash sits under "New", outside the embers root, so it stays visible whether the
            // embers are on or off.
            Renderer ash = CopyFlat(ashSource, newVisual.transform, "ash", AshHeight, AshSize);

            // The glow and the light sit under their own root, which the heater control
            // switches on and off.
            var embersRoot = new GameObject("embers");
            // The embers root hangs from the prefab root rather than from "New", and its glow
            // isn't added to the LOD group below.
            embersRoot.transform.SetParent(prefab.transform, false);
            CopyFlat(glowSource, embersRoot.transform, "glow", GlowHeight, GlowSize);
            // The light is cloned with its stock settings and then moved to 0.5 m above the box.
            GameObject emberLight = Object.Instantiate(
                lightSource.gameObject, embersRoot.transform, false);
            emberLight.name = "Point light";
            emberLight.transform.localPosition = new Vector3(0f, LightHeight, 0f);

            // Centered at y 0.125 with size 1 × 0.25 × 1, the collider spans exactly the box's
            // height from 0 to 0.25.
            Planter.AddCollider(prefab.transform, "collider",
                new Vector3(0f, SideTop / 2f, 0f), new Vector3(Size, SideTop, Size));
            Planter.AddSnapPoints(prefab.transform, Size);

            FloorHeaterControl control = prefab.AddComponent<FloorHeaterControl>();
            // The control receives the embers root only after the glow and light are already
            // parented under it.
            control.m_embers = embersRoot;

            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_new = newVisual;
                wear.m_worn = newVisual;
                wear.m_broken = newVisual;
                // The wet and snow variants are cleared along with the children removed above, so
                // only the new visual is ever used.
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_fragmentRoots = null;
            }

            var lod = prefab.GetComponent<LODGroup>();
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                float height = lods.Length > 0
                    ? lods[lods.Length - 1].screenRelativeTransitionHeight : 0.01f;
                lod.SetLODs(new[] { new LOD(height, new Renderer[] { sideRenderer, baseRenderer, ash }) });
                lod.RecalculateBounds();
            }
            return true;
        }

        /// <summary>A copy of a fire pit quad at the given height, scaled so its width
        /// matches the given size, sharing the stock mesh and materials and casting no
        /// shadows.</summary>
        private static Renderer CopyFlat(
            Transform source, Transform parent, string name, float height, float size)
        {
            // The source is expected to carry both a MeshFilter and a MeshRenderer.
            MeshFilter filter = source.GetComponent<MeshFilter>();
            MeshRenderer stockRenderer = source.GetComponent<MeshRenderer>();
            var copy = new GameObject(name);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = new Vector3(0f, height, 0f);
            // The source's world rotation becomes the copy's local rotation under its new parent.
            copy.transform.localRotation = source.rotation;
            // The quad's world width is its mesh width times its world X scale.
            float width = source.lossyScale.x * filter.sharedMesh.bounds.size.x;
            // For example, a mesh 1 unit wide with a world scale of 2 gives width 2, and AshSize
            // 0.8 then scales it by 0.4 to 0.8 m; the 0.01 floor stops division by zero.
            copy.transform.localScale = source.lossyScale * (size / Mathf.Max(0.01f, width));
            copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = stockRenderer.sharedMaterials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return renderer;
        }
    }
}
