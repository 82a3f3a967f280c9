/*
 * Registers a hammer piece cloned from the Iron Gate and reshapes it into a shorter wooden coop
 * gate before adding it. Register checks that the base prefab and the wood materials exist,
 * creates the CustomPiece and passes its prefab to Build. The wood pass, icon render and AddPiece
 * run only when Build succeeds. Build hands the gate leaf to ShortenLeaf, which squeezes the tall
 * leaf parts and moves the short fittings into a separate child. It then lowers the upper frame
 * vertices, trims the gate collider, drops the top snap points and adds the fittings renderer to
 * the leaf's LOD levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelvaTia.Meshes;
using UnityEngine;

namespace TelvaTia.Pieces
{
    // "Landebex's Chicken Coop Door" (Landebex_chicken_coop_door): a 2x2 gate for the
    // coop, shaped from the Iron Gate. The gate leaf lives under "door", the
    // frame under "New".
    internal static class ChickenCoopDoor
    {
        private const string PrefabName = "Landebex_chicken_coop_door";
        private const string BasePrefab = "iron_grate";
        private const string Description =
            "A 2x2 gate, just the right size for a coop. Keep Hen Solo and "
            + "Cluckbacca safe from meddling wolves and other predators. "
            + "For Renlelia.";

        // The opening is a metre shorter than the stock gate.
        private const float Shorten = 1f;
        /// <summary>
        /// Height, in each frame part's local units, above which vertices are lowered. Vertices at
        /// or below it keep their place, so a part that crosses it is stretched shorter rather than
        /// moved.
        /// </summary>
        private const float SplitHeight = 1.5f;
        /// <summary>
        /// Band, in leaf local units, at each end of the leaf's tall parts. Vertices within EndBand
        /// of y 0 stay put, and those within EndBand of the top drop by the full shift, so the end
        /// caps keep their thickness and only the middle is compressed.
        /// </summary>
        private const float EndBand = 0.1f;

        public static void Register()
        {
            // Both checks run before the CustomPiece is created, so a missing base prefab or wood
            // material leaves nothing half built.
            if (PrefabManager.Instance.GetPrefab(BasePrefab) == null
                || !CoopWood.TryGetMaterials(out Material wood, out Material worn))
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "'iron_grate' or the wood pole's material not found; chicken coop door skipped.");
                return;
            }

            var config = new PieceConfig
            {
                Name = "Landebex's Chicken Coop Door",
                Description = Description,
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = CoopWood.Station,
                Requirements = CoopWood.Cost,
            };

            // Cloned off the Iron Gate, so the gate keeps its collider, hinges
            // and sounds.
            var piece = new CustomPiece(PrefabName, BasePrefab, config);
            GameObject prefab = piece.PiecePrefab;
            // Build runs before MakeWooden and the icon render, so the icon shows the reshaped
            // gate. A failed Build returns here, and AddPiece is never reached.
            if (!Build(prefab, wood)) return;

            CoopWood.MakeWooden(prefab);
            Sprite icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
            if (icon != null)
            {
                piece.Piece.m_icon = icon;
            }
            else
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Chicken coop door: icon render failed; using the Iron Gate's icon.");
            }
            PieceManager.Instance.AddPiece(piece);
        }

        // Returns false when the pieces aren't where the mesh edits expect
        // them; the piece is then not registered.
        private static bool Build(GameObject prefab, Material wood)
        {
            Transform door = prefab.transform.Find("door");
            Transform frame = prefab.transform.Find("New");
            // The first mesh filter under the door, counting inactive ones, is taken as the leaf.
            // The conditional keeps a missing door from being dereferenced.
            MeshFilter leaf = door
                ? door.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault()
                : null;
            if (door == null || frame == null || leaf == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Chicken coop door: the Iron Gate's door or frame wasn't found; skipped.");
                return false;
            }
            Renderer fittingsRenderer = ShortenLeaf(leaf, wood);
            // ShortenLeaf has already logged why it returned null.
            if (fittingsRenderer == null) return false;

            // Frame parts: everything above the split height drops by a metre
            // in world terms.
            foreach (MeshFilter part in frame.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshData data = MeshData.From(part.sharedMesh);
                if (data == null)
                {
                    TelvaTiaPlugin.Log.LogWarning(
                        "Chicken coop door: '" + part.name + "' can't be read; skipped.");
                    return false;
                }
                // Shorten, one world metre, in the part's local units. E.g. lossyScale.y 0.5
                // gives 2.
                float lift = Shorten / part.transform.lossyScale.y;
                for (int i = 0; i < data.Positions.Count; i++)
                {
                    Vector3 p = data.Positions[i];
                    // Only the vertical coordinate changes, so the width and depth of every frame
                    // part stay the same.
                    if (p.y > SplitHeight)
                        data.Positions[i] = new Vector3(p.x, p.y - lift, p.z);
                }
                // Each part gets a newly named mesh, so the Iron Gate's shared mesh object is not
                // edited.
                Mesh rebuilt = WoodGrain.Rewrap(data).ToMesh(part.sharedMesh.name + "_landebex_2x2");
                part.sharedMesh = rebuilt;
                MeshRenderer partRenderer = part.GetComponent<MeshRenderer>();
                if (partRenderer != null) partRenderer.sharedMaterial = wood;
                BoxCollider box = part.GetComponent<BoxCollider>();
                if (box != null)
                {
                    // A box collider on the part is refitted to the rebuilt mesh's local bounds,
                    // so it shrinks with the visible frame.
                    box.center = rebuilt.bounds.center;
                    box.size = rebuilt.bounds.size;
                }
            }

            // The gate collider is shortened from the top.
            BoxCollider gate = door.GetComponent<BoxCollider>();
            if (gate != null)
            {
                Vector3 size = gate.size;
                Vector3 center = gate.center;
                // Size drops by Shorten and the centre by half of that, which keeps the bottom
                // face still. For example, size 3 centred at 1.5 becomes size 2 centred at 1.0,
                // with the bottom at 0 both times. These values are in the collider's own units.
                size.y -= Shorten;
                center.y -= Shorten / 2f;
                gate.size = size;
                gate.center = center;
            }

            // Top snap points move down with the shortened gate.
            foreach (Transform point in prefab.transform)
            {
                // Only direct children of the prefab are visited. A point is lowered only if it
                // carries the snappoint tag and has "top" in its name, matched case-sensitively.
                if (!point.CompareTag("snappoint") || !point.name.Contains("top")) continue;
                point.localPosition -= new Vector3(0f, Shorten, 0f);
            }

            // LODs that show the leaf also show its fittings.
            LODGroup lod = prefab.GetComponent<LODGroup>();
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    // Levels that don't list the leaf renderer are left alone, so the fittings
                    // drop out at the same distance as the leaf.
                    if (!lods[i].renderers.Contains(leaf.GetComponent<Renderer>())) continue;
                    lods[i].renderers = lods[i].renderers.Concat(new Renderer[] { fittingsRenderer }).ToArray();
                }
                // GetLODs hands back a copy, so the edits take effect only through SetLODs.
                // RecalculateBounds then fits the group to the shorter meshes.
                lod.SetLODs(lods);
                lod.RecalculateBounds();
            }
            return true;
        }

        // Splits the leaf into its tall wooden parts, which are squeezed to the
        // new height, and the small fittings, which are moved as whole islands
        // and keep the leaf's original materials in a child. Returns the
        // fittings' renderer so LODs carry it.
        private static Renderer ShortenLeaf(MeshFilter leaf, Material wood)
        {
            MeshData whole = MeshData.From(leaf.sharedMesh);
            if (whole == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Chicken coop door: the gate leaf mesh can't be read; skipped.");
                return null;
            }
            // Top of the leaf in local units. The bottom band is measured from y 0, not from the
            // lowest vertex.
            float height = whole.Positions.Max(p => p.y);
            // Shorten, one world metre, in the leaf's local units.
            float shift = Shorten / leaf.transform.lossyScale.y;
            float newHeight = height - shift;
            float middle = height / 2f;
            // Worked example: height 3 and shift 1 give newHeight 2. Then y 0.05 stays, y 2.95
            // becomes 1.95, and y 1.5 becomes 0.1 + 1.4 × 1.8 / 2.8 = 1.0, so the middle is
            // compressed linearly between the two bands.
            float RemapY(float y) => y <= EndBand ? y
                                    : y >= height - EndBand ? y - shift
                                    : EndBand + (y - EndBand) * (newHeight - 2 * EndBand) / (height - 2 * EndBand);

            // Islands taller than half the leaf are treated as the wooden boards. Each of their
            // vertices is remapped separately, so they get shorter.
            MeshData thin = whole.KeepIslands(b => b.size.y > middle, out _);
            for (int i = 0; i < thin.Positions.Count; i++)
            {
                Vector3 p = thin.Positions[i];
                thin.Positions[i] = new Vector3(p.x, RemapY(p.y), p.z);
            }

            // The remaining short islands are split by the centre of their bounds: below 30 % of
            // the height, above 70 %, or between. The four predicates are complementary, so every
            // bounds matches exactly one of them.
            MeshData bottom = whole.KeepIslands(
                b => b.size.y <= middle && b.center.y < height * 0.3f, out var low);
            MeshData top = whole.KeepIslands(
                b => b.size.y <= middle && b.center.y > height * 0.7f, out var high);
            // Bottom and top fittings move as rigid blocks, by however far RemapY moves the centre
            // of their combined bounds. With the numbers above, a bottom group centred at 0.3
            // moves to about 0.229.
            Move(bottom, low, RemapY);
            Move(top, high, RemapY);

            MeshData fittings = whole.KeepIslands(
                b => b.size.y <= middle && b.center.y >= height * 0.3f && b.center.y <= height * 0.7f, out var waist);
            // Middle fittings are recentred on the new half height instead: a waist centred at 1.5
            // with newHeight 2 moves down by 0.5. When there is no waist island, nothing is moved.
            if (waist.Count > 0) Translate(fittings, newHeight / 2 - Union(waist).center.y);

            Renderer renderer = leaf.GetComponent<MeshRenderer>();
            // The original materials are read before the leaf is switched to wood, so the fittings
            // child keeps them.
            Material[] metal = renderer.sharedMaterials;
            leaf.sharedMesh = WoodGrain.Rewrap(thin)
                .ToMesh(leaf.sharedMesh.name + "_landebex_wood");
            renderer.sharedMaterial = wood;

            var holder = new GameObject("fittings");
            // Passing false gives the holder an identity local transform under the leaf, so the
            // fitting vertices, still in leaf space, line up with the wooden parts.
            holder.transform.SetParent(leaf.transform, false);
            holder.layer = leaf.gameObject.layer;
            MeshData metalParts = new MeshData()
                .Append(bottom, Matrix4x4.identity)
                .Append(top, Matrix4x4.identity)
                .Append(fittings, Matrix4x4.identity);
            holder.AddComponent<MeshFilter>().sharedMesh = metalParts.ToMesh("Landebex_chicken_coop_door_fittings");
            Renderer metalRenderer = holder.AddComponent<MeshRenderer>();
            metalRenderer.sharedMaterials = metal;
            return metalRenderer;
        }

        private static void Move(MeshData part, List<Bounds> bounds, Func<float, float> remap)
        {
            // An empty list means no island matched, and Union needs at least one bounds.
            if (bounds.Count == 0) return;
            float centre = Union(bounds).center.y;
            Translate(part, remap(centre) - centre);
        }

        private static Bounds Union(List<Bounds> bounds)
        {
            // Seeding with the first element keeps the origin out of the union, and encapsulating
            // that element again in the loop changes nothing.
            Bounds all = bounds[0];
            foreach (Bounds b in bounds) all.Encapsulate(b);
            return all;
        }

        private static void Translate(MeshData part, float dy)
        {
            // Shifts only y, in place, leaving normals and other vertex data as they were.
            for (int i = 0; i < part.Positions.Count; i++)
            {
                Vector3 p = part.Positions[i];
                part.Positions[i] = new Vector3(p.x, p.y + dy, p.z);
            }
        }
    }
}
