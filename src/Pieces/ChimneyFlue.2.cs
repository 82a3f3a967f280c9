using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelvaTia.Meshes;
using UnityEngine;

namespace TelvaTia.Pieces
{
    // A stone vent piece cloned from the iron floor: its roof collider becomes a trigger, narrow
    // collider strips along the edges carry neighbouring pieces, and a stone frame with slanted
    // louvres replaces the visual.
    internal static class ChimneyFlue
    {
        private const string PrefabName = "Landebex_chimney_flue";
        // Cloned for its structure, collider and hammer placement.
        private const string BasePrefab = "iron_floor_2x2";
        // Supplies the stone material and the stone sounds.
        private const string StoneSource = "stone_floor_2x2";
        private const string PieceShader = "Custom/Piece";

        // Dimensions in meters, in the piece's local space.
        private const float HalfTile = 1f;              // half the 2m tile, in meters
        private const float StripWidth = 0.1f;          // the support strips' cross-section
        private const float StripHeight = 0.1f;
        private const float FrameWidth = 0.08f;         // the side plates' thickness
        private const float FrameTop = 0.12f;           // top of the frame above the roof
        private const int SlatCount = 6;                // louvres across the vent
        private const float SlatAngle = 40f;            // each louvre's tilt
        private const float SlatChord = 0.28f;          // louvre depth along the slope
        private const float SlatThickness = 0.04f;      // a boxy stone bar, not a thin plank
        // UV regions on the stone texture: one for elongated faces, one for near-square faces.
        private static readonly Rect StoneEdgeBlocks = new Rect(0.01f, 0.01f, 0.98f, 0.11f);
        private static readonly Rect StoneTile = new Rect(0.01f, 0.145f, 0.24f, 0.24f);

        public static void Register()
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(BasePrefab);
            // Without a Piece component the clone could not be placed, so the flue is skipped
            // rather than registered broken.
            if (!(bool)basePrefab || basePrefab.GetComponent<Piece>() == null)
            {
                TelvaTiaPlugin.Log.LogWarning($"Base prefab '{BasePrefab}' not found or has no Piece component; chimney flue skipped.");
                return;
            }

            GameObject stonePrefab = PrefabManager.Instance.GetPrefab(StoneSource);
            Material stone = FindPieceMaterial(stonePrefab);
            if (stone == null)
            {
                TelvaTiaPlugin.Log.LogWarning($"No '{PieceShader}' material found on '{StoneSource}'; chimney flue keeps the iron look.");
            }

            PieceConfig config = new PieceConfig
            {
                Name = "Landebex's Chimney Flue",
                Description = "Blocks rain but not smoke. Must be 1.5m or more above a fireplace. For Renlelia.",
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Stone", amount: 5, recover: true),
                },
            };

            CustomPiece piece = new CustomPiece(PrefabName, BasePrefab, config);
            // If reshaping fails the piece is never added, so no half-converted iron floor reaches
            // the hammer.
            if (!Reshape(piece.PiecePrefab, stone)) { return; }
            UseStoneEffects(piece.PiecePrefab, stonePrefab);

            // Render the icon from the reshaped prefab so it shows the flue, not the iron floor.
            Sprite icon = RenderManager.Instance.Render(piece.PiecePrefab, RenderManager.IsometricRotation);
            if (icon != null)
            {
                piece.Piece.m_icon = icon;
            }
            else
            {
                TelvaTiaPlugin.Log.LogWarning("Chimney flue: icon render failed; using the iron cage floor's icon.");
            }

            PieceManager.Instance.AddPiece(piece);
        }

        // Turns the cloned iron floor into the stone flue: the roof collider becomes a trigger,
        // support strips go along its edges, and the visual is replaced by the stone frame.
        private static bool Reshape(GameObject prefab, Material stoneMaterial)
        {
            BoxCollider roof = prefab.GetComponent<BoxCollider>();
            if (roof == null)
            {
                TelvaTiaPlugin.Log.LogWarning($"'{BasePrefab}' has no root BoxCollider any more; chimney flue skipped.");
                return false;
            }

            // The roof collider no longer counts as a solid, tagged surface.
            roof.isTrigger = true;
            // Untagged, so the roof no longer counts as the tagged surface the iron floor offered.
            prefab.tag = "Untagged";

            AddSupportStrips(prefab, roof);

            if (!ReplaceVisual(prefab, stoneMaterial)) { return false; }

            // Treat the piece as wood for structural support.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // With the wood material type, the support rules for wood pieces apply instead of
                // iron's.
                wear.m_materialType = WearNTear.MaterialType.Wood;
            }

            return true;
        }

        // The iron floor's sounds would be wrong on a stone piece, so the stone floor's effects are used.
        private static void UseStoneEffects(GameObject prefab, GameObject stonePrefab)
        {
            Piece stone = stonePrefab ? stonePrefab.GetComponent<Piece>() : null;
            WearNTear stoneWear = stonePrefab ? stonePrefab.GetComponent<WearNTear>() : null;
            if (stone == null || stoneWear == null)
            {
                TelvaTiaPlugin.Log.LogWarning($"'{StoneSource}' has no Piece or WearNTear; chimney flue keeps the iron sounds.");
                return;
            }

            // The base check in Register guarantees the clone has a Piece, so this lookup is not
            // null-checked.
            prefab.GetComponent<Piece>().m_placeEffect = stone.m_placeEffect;
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_hitEffect = stoneWear.m_hitEffect;
                wear.m_destroyedEffect = stoneWear.m_destroyedEffect;
                wear.m_switchEffect = stoneWear.m_switchEffect;
            }
        }

        // Four thin collider strips along the roof's edges, so pieces placed beside the flue have
        // something solid to attach to.
        private static void AddSupportStrips(GameObject prefab, BoxCollider roof)
        {
            // Half the 2m roof, minus half the strip width.
            const float Edge = 0.95f;
            const float Long = 2.0f;

            AddStrip(prefab, roof, "support_north", new Vector3(0f, 0f, Edge), new Vector3(Long, StripHeight, StripWidth));
            AddStrip(prefab, roof, "support_south", new Vector3(0f, 0f, -Edge), new Vector3(Long, StripHeight, StripWidth));
            AddStrip(prefab, roof, "support_east", new Vector3(Edge, 0f, 0f), new Vector3(StripWidth, StripHeight, Long));
            AddStrip(prefab, roof, "support_west", new Vector3(-Edge, 0f, 0f), new Vector3(StripWidth, StripHeight, Long));
        }

        private static void AddStrip(GameObject prefab, BoxCollider roof, string name, Vector3 position, Vector3 size)
        {
            // Same layer as the piece, so the strips collide and support like the rest of it.
            GameObject strip = new GameObject(name) { layer = prefab.layer };
            strip.transform.SetParent(prefab.transform, false);
            // Offsets are taken from the roof collider's centre, so the strips follow it even if
            // it is not at the origin.
            strip.transform.localPosition = roof.center + position;
            strip.AddComponent<BoxCollider>().size = size;
        }

        // Swaps the floor's visual for the stone frame and louvres, drops the worn, broken and
        // destruction variants, and points every WearNTear state at the new visual.
        private static bool ReplaceVisual(GameObject prefab, Material stoneMaterial)
        {
            WearNTear wear = prefab.GetComponent<WearNTear>();
            Transform visual = prefab.transform.Find("New");
            if (wear == null || visual == null)
            {
                TelvaTiaPlugin.Log.LogWarning("Chimney flue: couldn't find WearNTear or the 'New' visual; chimney flue skipped.");
                return false;
            }

            // Without the stone material, fall back to the cloned floor's own material.
            Material material = stoneMaterial;
            if (material == null)
            {
                MeshRenderer existing = visual.GetComponentInChildren<MeshRenderer>(true);
                material = existing ? existing.sharedMaterial : null;
            }
            Material stone = WithoutRipple(material);

            foreach (string child in new[] { "Worn", "Broken", "Destruction" })
            {
                Transform old = prefab.transform.Find(child);
                if (old != null) { UnityEngine.Object.DestroyImmediate(old.gameObject); }
            }
            // The fragment roots pointed into the destroyed variants, so they are cleared to leave
            // no dangling references.
            wear.m_fragmentRoots = null;

            // Everything under the visual goes; the frame and louvres replace it.
            List<GameObject> stale = new List<GameObject>();
            // Children are collected first because destroying them while enumerating the transform
            // would change the collection being iterated.
            foreach (Transform child in visual) { stale.Add(child.gameObject); }
            stale.ForEach(UnityEngine.Object.DestroyImmediate);

            List<Renderer> renderers = BuildFrameAndLouvres(visual, stone);

            // A single LOD with the new renderers, keeping the base's last transition height.
            LODGroup lods = prefab.GetComponent<LODGroup>();
            if (lods != null)
            {
                LOD[] cage = lods.GetLODs();
                // Keeps the base's farthest transition height so the flue culls at the same
                // distance; 0.02 is used only when the base has no LODs.
                float far = cage.Length > 0 ? cage[cage.Length - 1].screenRelativeTransitionHeight : 0.02f;
                lods.SetLODs(new[] { new LOD(far, renderers.ToArray()) });
                lods.RecalculateBounds();
            }

            // All three wear states show the one new visual, so damage never switches back to the
            // removed variants.
            wear.m_new = visual.gameObject;
            wear.m_worn = visual.gameObject;
            wear.m_broken = visual.gameObject;
            return true;
        }

        // Two side plates along the roof's east and west edges and a row of tilted louvres between them.
        private static List<Renderer> BuildFrameAndLouvres(Transform parent, Material material)
        {
            List<Renderer> renderers = new List<Renderer>();

            const float edge = HalfTile * 2f;
            // Louvres fit between the plates: 2 - 2 * 0.08 = 1.84 m long.
            float slatLength = edge - FrameWidth * 2f;
            // Plate centres sit half a plate in from the edge, at ±0.96, so their outer faces are
            // flush with the tile.
            float plateX = HalfTile - FrameWidth / 2f;
            float plateTop = FrameTop;
            // Vertical extent of a tilted louvre; the plates reach down as far.
            float slatRadians = SlatAngle * Mathf.Deg2Rad;
            // Vertical extent of a box tilted by 40 degrees: 0.28 * sin 40 + 0.04 * cos 40, about
            // 0.18 + 0.031 = 0.21 m.
            float slatDrop = SlatChord * Mathf.Sin(slatRadians) + SlatThickness * Mathf.Cos(slatRadians);
            // The plates span from 0.12 down to about -0.09, so each louvre's full drop sits
            // inside them.
            float plateBottom = plateTop - slatDrop;

            Mesh railSide = BoxMesh.Create("landebex_flue_side_plate",
                new Vector3(FrameWidth, plateTop - plateBottom, edge), StoneEdgeBlocks, StoneTile);
            float plateCenter = (plateTop + plateBottom) / 2f;
            AddPart(parent, "frame_east", railSide, material, new Vector3(plateX, plateCenter, 0f), Quaternion.identity, renderers);
            AddPart(parent, "frame_west", railSide, material, new Vector3(-plateX, plateCenter, 0f), Quaternion.identity, renderers);

            Mesh louvre = BoxMesh.Create("landebex_flue_slat",
                new Vector3(slatLength, SlatThickness, SlatChord),
                StoneEdgeBlocks, StoneTile, elongation: 3f);
            float step = edge / SlatCount;
            Quaternion slatAngle = Quaternion.Euler(SlatAngle, 0f, 0f);
            // Louvre centres sit half the drop below the frame top, so each tilted bar fills the
            // plate height.
            float top = plateTop - slatDrop / 2f;
            for (int i = 0; i < SlatCount; i++)
            {
                // Centres of six equal 2/6 m bands: -0.833, -0.5, -0.167, 0.167, 0.5, 0.833.
                float z = -edge / 2f + step * (i + 0.5f);
                AddPart(parent, $"louvre_{i + 1}", louvre, material, new Vector3(0f, top, z), slatAngle, renderers);
            }

            return renderers;
        }

        private static void AddPart(Transform parent, string name, Mesh mesh, Material material,
            Vector3 position, Quaternion rotation, List<Renderer> renderers)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = rotation;

            part.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer meshRenderer = part.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;

            renderers.Add(meshRenderer);
        }

        // Returns a copy of the material with its ripple turned off, or the material itself if it has none.
        private static Material WithoutRipple(Material material)
        {
            // Null or ripple-free materials pass through unchanged, so callers need not check
            // first.
            if (material == null || !material.HasProperty("_RippleDistance"))
            {
                return material;
            }

            // A copy, so turning the ripple off leaves the shared stone material on other pieces
            // unchanged.
            Material copy = new Material(material) { name = material.name + "_landebex_noripple" };
            copy.SetFloat("_RippleDistance", 0f);
            return copy;
        }

        // The first material using the piece shader among the source prefab's renderers.
        private static Material FindPieceMaterial(GameObject source)
        {
            if (source == null)
            {
                return null;
            }

            // Only the first matching material is used; null if no renderer uses the piece shader.
            return source.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null && m.shader.name == PieceShader);
        }
    }
}
