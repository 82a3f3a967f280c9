/*
 * Builds a buildable hammer piece by cloning the 2x2 iron floor and reshaping it. The root box
 * collider becomes a trigger, four thin edge strips and a same-sized walk surface on the blocker
 * layer are added, and the intact visual's children are replaced with generated stone side plates
 * and six tilted slats. Register drives the whole path: it looks up the stone floor's piece
 * material, calls Reshape (collider helpers first, then ReplaceVisual), copies the stone floor's
 * effects and renders an icon. A missing base prefab, root collider, WearNTear or "New" visual
 * logs a warning and leaves the piece unregistered. A missing stone material or stone effects only
 * logs a warning and keeps the iron version.
 */
using System.Collections.Generic;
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
    /// Landebex's Chimney Flue: the 2x2 iron floor turned into a flue that blocks rain but lets
    /// smoke through. Its root collider becomes a trigger, four thin support strips and a
    /// walk surface on the "blocker" layer are added, and the iron visuals are replaced by
    /// stone side plates and tilted louvres that use the stone floor's sounds.
    /// </summary>
    internal static class ChimneyFlue
    {
        private const string PrefabName = "Landebex_chimney_flue";
        private const string BasePrefab = "iron_floor_2x2";
        private const string StoneSource = "stone_floor_2x2";
        private const string PieceShader = "Custom/Piece";
        private const string WalkLayer = "blocker";

        /// <summary>
        /// The tile runs from -HalfTile to +HalfTile on the local X and Z axes, and the slat
        /// positions below count from -HalfTile.
        /// </summary>
        private const float HalfTile = 1f;        // half of the 2 m tile
        private const float StripWidth = 0.1f;
        private const float StripHeight = 0.1f;   // thickness
        private const float FrameWidth = 0.08f;
        /// <summary>
        /// The slats' tops touch this height, and the plates reach down as far as the tilted slats
        /// do.
        /// </summary>
        private const float FrameTop = 0.12f;    // top of the side plates
        private const int SlatCount = 6;
        /// <summary>
        /// Used both as an Euler X rotation in degrees and, converted to radians, to work out how
        /// far a tilted slat reaches vertically.
        /// </summary>
        private const float SlatAngle = 40f;     // louvre tilt in degrees
        /// <summary>
        /// Depth of a slat along Z before it is tilted.
        /// </summary>
        private const float SlatChord = 0.28f;
        private const float SlatThickness = 0.04f;

        public static void Register()
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(BasePrefab);
            // Unity's bool conversion treats both a null and a destroyed object as missing.
            if (!basePrefab || basePrefab.GetComponent<Piece>() == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Base prefab 'iron_floor_2x2' not found or has no Piece component; chimney flue skipped.");
                return;
            }

            GameObject stonePrefab = PrefabManager.Instance.GetPrefab(StoneSource);
            // FindPieceMaterial returns null for a null prefab, so a missing stone floor ends in
            // the warning below rather than an exception.
            Material stoneMaterial = FindPieceMaterial(stonePrefab);
            if (stoneMaterial == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "No 'Custom/Piece' material found on 'stone_floor_2x2'; chimney flue keeps the iron look.");
            }

            // Costs 5 Stone at the workbench, with the last RequirementConfig argument set so the
            // stone is recovered.
            var config = new PieceConfig
            {
                Name = "Landebex's Chimney Flue",
                Description = "Blocks rain but not smoke. Must be 2m or more above a fireplace. For Renlelia.",
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Stone", 5, 0, true),
                },
            };

            // CustomPiece clones the base prefab under the new name, so every edit below changes
            // the copy and leaves the stock iron floor unchanged.
            var custom = new CustomPiece(PrefabName, BasePrefab, config);
            // Reshape may already have changed colliders before failing; returning here means that
            // clone is never passed to AddPiece.
            if (!Reshape(custom.PiecePrefab, stoneMaterial)) return;
            UseStoneEffects(custom.PiecePrefab, stonePrefab);

            // Render a fresh icon from the reshaped prefab.
            Sprite icon = RenderManager.Instance.Render(custom.PiecePrefab, RenderManager.IsometricRotation);
            // On a failed render the clone keeps the icon it inherited from the iron floor.
            if (icon != null) custom.Piece.m_icon = icon;
            else TelvaTiaPlugin.Log.LogWarning("Chimney flue: icon render failed; using the iron cage floor's icon.");

            PieceManager.Instance.AddPiece(custom);
        }

        private static bool Reshape(GameObject prefab, Material stoneMaterial)
        {
            // Only the root object's collider is checked; colliders on children are ignored.
            var collider = prefab.GetComponent<BoxCollider>();
            if (collider == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "'iron_floor_2x2' has no root BoxCollider any more; chimney flue skipped.");
                return false;
            }

            // The root collider stops blocking; the separate walk surface is the one
            // players stand on.
            collider.isTrigger = true;
            // Clears any tag the cloned iron floor carried.
            prefab.tag = "Untagged";
            // Both helpers copy the root collider's center and size; marking it a trigger leaves
            // those values unchanged, so they still describe the full 2x2 tile.
            AddSupportStrips(prefab, collider);
            AddWalkSurface(prefab, collider);

            // If this fails, the colliders have already been changed, and Register returns without
            // adding the piece.
            if (!ReplaceVisual(prefab, stoneMaterial))
            {
                return false;
            }
            var wear = prefab.GetComponent<WearNTear>();
            // Skipped when the clone has no WearNTear; otherwise the iron material type is
            // replaced with Wood.
            if (wear != null) wear.m_materialType = WearNTear.MaterialType.Wood;
            return true;
        }

        // Use the stone floor's place, hit, destroyed and switch effects instead of the
        // iron ones.
        private static void UseStoneEffects(GameObject prefab, GameObject stonePrefab)
        {
            // A null stone prefab gives null for both components and ends in the warning.
            Piece stonePiece = stonePrefab ? stonePrefab.GetComponent<Piece>() : null;
            WearNTear stoneWear = stonePrefab ? stonePrefab.GetComponent<WearNTear>() : null;
            if (stonePiece == null || stoneWear == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "'stone_floor_2x2' has no Piece or WearNTear; chimney flue keeps the iron sounds.");
                return;
            }
            // Relies on the Piece that Register checked for on the base prefab, which the clone
            // carries.
            prefab.GetComponent<Piece>().m_placeEffect = stonePiece.m_placeEffect;
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_hitEffect = stoneWear.m_hitEffect;
                wear.m_destroyedEffect = stoneWear.m_destroyedEffect;
                wear.m_switchEffect = stoneWear.m_switchEffect;
            }
        }

        // A child collider on the blocker layer with the roof collider's size, so the
        // flue can be walked on.
        private static void AddWalkSurface(GameObject prefab, BoxCollider roof)
        {
            // NameToLayer returns -1 for a layer name that doesn't exist.
            int layer = LayerMask.NameToLayer(WalkLayer);
            if (layer < 0)
            {
                TelvaTiaPlugin.Log.LogWarning("Chimney flue: no 'blocker' layer; the flue can't be walked on.");
                return;
            }

            // Unlike the support strips, this collider goes on the blocker layer rather than the
            // piece's own layer.
            var surface = new GameObject("walk_surface") { layer = layer };
            // Passing false keeps an identity local transform, so the copied center and size line
            // up with the root collider's local frame.
            surface.transform.SetParent(prefab.transform, false);
            BoxCollider col = surface.AddComponent<BoxCollider>();
            col.center = roof.center;
            col.size = roof.size;
        }

        // Four thin strips along the edges of the roof collider, on the piece's own layer.
        private static void AddSupportStrips(GameObject prefab, BoxCollider roof)
        {
            // Strip centers sit 0.95 m from the middle; with a 0.1 m width each strip spans 0.9 to
            // 1.0 m, flush with the tile edge, and the 2 m length lets the strips overlap at the
            // corners.
            const float inward = 0.95f;
            const float length = 2.0f;

            // North and south strips are offset along Z and run along X; east and west are offset
            // along X and run along Z, all at the collider's center height.
            AddStrip(prefab, roof, "support_north", new Vector3(0f, 0f, inward),
                     new Vector3(length, StripHeight, StripWidth));
            AddStrip(prefab, roof, "support_south", new Vector3(0f, 0f, -inward),
                     new Vector3(length, StripHeight, StripWidth));
            AddStrip(prefab, roof, "support_east", new Vector3(inward, 0f, 0f),
                     new Vector3(StripWidth, StripHeight, length));
            AddStrip(prefab, roof, "support_west", new Vector3(-inward, 0f, 0f),
                     new Vector3(StripWidth, StripHeight, length));
        }

        private static void AddStrip(GameObject prefab, BoxCollider roof, string name,
                                     Vector3 position, Vector3 size)
        {
            var strip = new GameObject(name) { layer = prefab.layer };
            strip.transform.SetParent(prefab.transform, false);
            // The offset is added to the roof center, and with no rotation the strip's size lines
            // up with the prefab's axes.
            strip.transform.localPosition = roof.center + position;
            BoxCollider col = strip.AddComponent<BoxCollider>();
            col.size = size;
        }

        // Removes the cage's worn, broken and destruction visuals and every part of its
        // intact visual, then builds stone side plates and louvres in their place and uses
        // them for all wear states.
        private static bool ReplaceVisual(GameObject prefab, Material stoneMaterial)
        {
            var wear = prefab.GetComponent<WearNTear>();
            // Find looks only for a direct child named "New".
            Transform intact = prefab.transform.Find("New");
            if (wear == null || intact == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Chimney flue: couldn't find WearNTear or the 'New' visual; chimney flue skipped.");
                return false;
            }

            // The fallback takes the iron material from the intact visual, so it has to be read
            // before that visual's children are destroyed below.
            Material material = stoneMaterial;
            if (material == null)
            {
                var anyMesh = intact.GetComponentInChildren<MeshRenderer>(true);
                material = anyMesh ? anyMesh.sharedMaterial : null;
            }
            // Yields the input itself, possibly null, when there is no ripple property to clear.
            Material flat = WithoutRipple(material);

            // Each damage visual is looked up as a direct child, and any that are absent are
            // skipped.
            foreach (string damaged in new[] { "Worn", "Broken", "Destruction" })
            {
                Transform child = prefab.transform.Find(damaged);
                if (child != null) Object.DestroyImmediate(child.gameObject);
            }
            // Fragment roots are cleared along with the destruction visuals removed above.
            wear.m_fragmentRoots = null;

            // The children are collected first because destroying them while enumerating the
            // transform would change the set being iterated.
            var oldParts = new List<GameObject>();
            foreach (Transform child in intact)
                oldParts.Add(child.gameObject);
            oldParts.ForEach(Object.DestroyImmediate);

            // The new parts are built under the existing "New" object, so its name and place in
            // the hierarchy stay the same.
            List<Renderer> visible = BuildFrameAndLouvres(intact, flat);
            var lod = prefab.GetComponent<LODGroup>();
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                // Keeps the original last LOD's cull height, for example 0.05 stays 0.05, and uses
                // 0.02 when the group has no LODs.
                float height = lods.Length > 0 ? lods[lods.Length - 1].screenRelativeTransitionHeight : 0.02f;
                // One LOD holding only the new renderers replaces the old list, whose entries
                // pointed at destroyed parts.
                lod.SetLODs(new[] { new LOD(height, visible.ToArray()) });
                lod.RecalculateBounds();
            }

            // All three wear states point at the same object, so wear changes never switch to
            // another visual.
            wear.m_new = intact.gameObject;
            wear.m_worn = intact.gameObject;
            wear.m_broken = intact.gameObject;
            return true;
        }

        private static List<Renderer> BuildFrameAndLouvres(Transform parent, Material material)
        {
            var visible = new List<Renderer>();
            const float tile = HalfTile * 2f;
            // Slats span 1.84 m, ending at ±0.92; the plates centered at ±0.96 with width 0.08
            // span 0.92 to 1.0, so each slat meets a plate's inner face.
            const float slatSpan = tile - 0.16f;
            const float sideReach = 0.96f;
            float angle = SlatAngle * Mathf.Deg2Rad;
            // The vertical reach of a tilted slat: 0.28·sin40° + 0.04·cos40° ≈ 0.180 + 0.031 ≈
            // 0.211 m.
            float slatBottom = SlatChord * Mathf.Sin(angle) + SlatThickness * Mathf.Cos(angle);
            // With the numbers above, 0.12 − 0.211 ≈ −0.091, just below the tile's origin.
            float frameBottom = FrameTop - slatBottom;
            Mesh plateMesh = BoxMesh.Create("landebex_flue_side_plate",
                new Vector3(FrameWidth, FrameTop - frameBottom, tile),
                StoneEdgeBlocks, StoneTile, 3f);
            // Plate height is about 0.211 m and its center about (0.12 − 0.091) / 2 ≈ 0.015.
            float plateCenter = (FrameTop + frameBottom) / 2f;
            AddPart(parent, "frame_east", plateMesh, material,
                    new Vector3(sideReach, plateCenter, 0f), Quaternion.identity, visible);
            AddPart(parent, "frame_west", plateMesh, material,
                    new Vector3(-sideReach, plateCenter, 0f), Quaternion.identity, visible);

            Mesh slatMesh = BoxMesh.Create("landebex_flue_slat",
                new Vector3(slatSpan, SlatThickness, SlatChord),
                StoneEdgeBlocks, StoneTile, 3f);
            // There are six slots of 2/6 ≈ 0.333 each, and slat centers fall mid-slot at ±0.167,
            // ±0.5 and ±0.833, counted from the tile's near edge at -HalfTile.
            const float spacing = tile / SlatCount;
            Quaternion tilt = Quaternion.Euler(SlatAngle, 0f, 0f);
            // Putting the slat center half its vertical reach below FrameTop gives about 0.015,
            // the same as the plate center, so slats and plates cover the same height band.
            float slatCenter = FrameTop - slatBottom / 2f;
            for (int i = 0; i < SlatCount; i++)
            {
                // The existing slot comment's centers come from this formula; for i = 0 it gives
                // −1 + 0.333·0.5 ≈ −0.833.
                float coord = -HalfTile + spacing * (i + 0.5f);
                AddPart(parent, $"louvre_{i + 1}", slatMesh, material,
                        new Vector3(0f, slatCenter, coord), tilt, visible);
            }
            return visible;
        }

        private static void AddPart(Transform parent, string name, Mesh mesh, Material material,
            Vector3 position, Quaternion rotation, List<Renderer> renderers)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = rotation;
            // Every part shares the given mesh and material instead of getting its own copy.
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // The renderer is collected so the caller can hand the full list to the LOD group.
            renderers.Add(renderer);
        }

        // A copy of the material with its ripple distance set to zero, so the stone
        // surfaces stay still.
        private static Material WithoutRipple(Material material)
        {
            if (material == null || !material.HasProperty("_RippleDistance")) return material;
            // Copying keeps the stone floor's own material unchanged while the chimney flue gets
            // the ripple-free version.
            var copy = new Material(material) { name = material.name + "_landebex_noripple" };
            copy.SetFloat("_RippleDistance", 0f);
            return copy;
        }

        private static Material FindPieceMaterial(GameObject source)
        {
            if (source == null) return null;
            // Searches inactive children too and takes the first non-null material whose shader
            // name matches, or null if there is none.
            return source.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null && m.shader.name == PieceShader);
        }

        // Texture regions handed to the box meshes.
        private static readonly Rect StoneEdgeBlocks = new Rect(0.01f, 0.01f, 0.98f, 0.11f);
        private static readonly Rect StoneTile = new Rect(0.01f, 0.145f, 0.24f, 0.24f);
    }
}
