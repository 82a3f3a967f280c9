/*
 * Registers four hammer pieces made from clones of the base wall and floor item stands, each cut
 * down to its nub. Register copies the base piece's crafting station and costs into a config and
 * clones the base prefab. Build then reshapes the clone, and only after that is an icon rendered
 * and the piece added; if Build gives up, the piece is never added. Build deletes the plate and
 * pulls the nub, attach point and drop point back by the plate's thickness. It then refits the hit
 * box around the nub. The hidden variants also get NubHider, which switches the nub's renderers
 * with the stand's attachment state.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TelvaTia.Pieces
{
    internal static class NubItemStand
    {
        /// <summary>
        /// Smallest size on every axis of the refitted hit box, so a very thin nub still leaves
        /// something to hit. For example, a nub 0.04 deep gets a box 0.1 deep.
        /// </summary>
        private const float MinColliderSize = 0.1f;
        private const string WallDescription = "The wall item stand without its backplate: just the nub, "
            + "so the item sits right against the wall.";
        private const string FloorDescription = "The floor item stand without its underplate: just the nub, "
            + "so the item sits right on the floor.";
        private const string HiddenNote = " The nub disappears while an item is on it.";

        /// <summary>
        /// The wall and floor variants differ only in base prefab and nubUnderItem. The invisible
        /// ones reuse the same bases with hideNub set and the hidden note added to the description.
        /// </summary>
        public static void RegisterWall() =>
            Register("Landebex_itemstand", "itemstand", "Landebex's Item Stand (V)",
                WallDescription, false, false);

        public static void RegisterFloor() =>
            Register("Landebex_itemstandh", "itemstandh", "Landebex's Item Stand (H)",
                FloorDescription, true, false);

        public static void RegisterInvisibleWall() =>
            Register("Landebex_itemstand_invisible", "itemstand", "Landebex's Invisible Item Stand (V)",
                WallDescription + HiddenNote, false, true);

        public static void RegisterInvisibleFloor() =>
            Register("Landebex_itemstandh_invisible", "itemstandh", "Landebex's Invisible Item Stand (H)",
                FloorDescription + HiddenNote, true, true);

        private static void Register(string prefabName, string basePrefabName, string name,
                                     string description, bool nubUnderItem, bool hideNub)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            Piece basePiece = basePrefab ? basePrefab.GetComponent<Piece>() : null;
            if (basePiece == null)
            {
                TelvaTiaPlugin.Log.LogWarning("'" + basePrefabName + "' not found; " + name + " skipped.");
                return;
            }
            // Each variant costs what its base stand costs, skipping empty slots and entries
            // without an item. Without a base station the Workbench is used.
            PieceConfig config = new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = basePiece.m_craftingStation ? basePiece.m_craftingStation.name : CraftingStations.Workbench,
                Requirements = basePiece.m_resources
                    .Where(r => r != null && r.m_resItem != null)
                    .Select(r => new RequirementConfig(r.m_resItem.name, r.m_amount, r.m_amountPerLevel, r.m_recover))
                    .ToArray()
            };
            // CustomPiece clones the base prefab under the new name, and Build edits that clone.
            CustomPiece piece = new CustomPiece(prefabName, basePrefabName, config);
            // On failure the clone is dropped without being added, so no half-built stand reaches
            // the hammer.
            if (!Build(piece.PiecePrefab, name, nubUnderItem, hideNub))
            {
                return;
            }
            // The icon is rendered after Build so it shows the plateless stand. A failed render
            // leaves the icon the clone carried over from the base.
            Sprite rendered = RenderManager.Instance.Render(piece.PiecePrefab, RenderManager.IsometricRotation);
            if (rendered != null)
            {
                piece.Piece.m_icon = rendered;
            }
            else
            {
                TelvaTiaPlugin.Log.LogWarning(name + ": icon render failed; using the vanilla icon.");
            }
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Cuts the plate off a vanilla item stand, keeping only the nub. All the offsets live in the
        /// root's local frame. With nubUnderItem the nub is then moved under the item's anchor point.
        /// </summary>
        private static bool Build(GameObject prefab, string name, bool nubUnderItem, bool hideNub)
        {
            Transform root = prefab.transform;
            ItemStand itemStand = prefab.GetComponent<ItemStand>();
            BoxCollider collider = root.Find("collider")?.GetComponent<BoxCollider>();
            // All three are needed: the attach point is moved and the box is refitted.
            if (itemStand == null || itemStand.m_attachOther == null || collider == null)
            {
                TelvaTiaPlugin.Log.LogWarning(name + ": no ItemStand, attach point or 'collider' box; skipped.");
                return false;
            }
            // Each direct child whose subtree holds exactly two mesh renderers, inactive ones
            // included, is taken as a plate-and-nub pair. Children with any other count are left
            // alone.
            List<MeshRenderer[]> looks = root.Cast<Transform>()
                .Select(t => t.GetComponentsInChildren<MeshRenderer>(true))
                .Where(r => r.Length == 2)
                .ToList();
            if (looks.Count == 0)
            {
                TelvaTiaPlugin.Log.LogWarning(name + ": no plate-and-nub looks found (game update?); skipped.");
                return false;
            }
            // Of a pair the plate is the bigger part.
            MeshRenderer[] probe = looks[0]
                .OrderByDescending(r => Volume(Bounds(r, root)))
                .ToArray();
            // Only the first pair is measured, and its numbers are applied to every pair.
            Bounds plate = Bounds(probe[0], root);
            Bounds nub = Bounds(probe[1], root);
            // The depth axis is the thinnest one; the nub leans out from the back of the plate that way.
            int depth = plate.size.x <= plate.size.y && plate.size.x <= plate.size.z ? 0
                      : plate.size.y <= plate.size.z ? 1 : 2;
            Vector3 outward = Vector3.zero;
            // Mathf.Sign gives 1 for zero, so a nub centred on the plate counts as leaning toward
            // the positive side.
            outward[depth] = Mathf.Sign(nub.center[depth] - plate.center[depth]);
            // Far is the plate's outward face measured from the root origin, so shift brings that
            // face onto the origin's plane. For example, outward +z with a plate from z 0 to 0.1
            // gives a shift of -0.1 on z. With outward -z and a plate from -0.1 to 0, the shift is
            // +0.1.
            Vector3 shift = -outward * Far(plate, outward);
            Vector3 nubShift = shift;
            if (nubUnderItem)
            {
                // Only the nub slides sideways to sit under the attach point. The depth part is
                // zeroed so the backward shift stays as computed, and the attach point keeps its
                // own sideways place.
                Vector3 sideways = root.InverseTransformPoint(itemStand.m_attachOther.position) - nub.center;
                sideways[depth] = 0f;
                nubShift += sideways;
            }
            foreach (MeshRenderer[] look in looks)
            {
                MeshRenderer[] bigFirst = look.OrderByDescending(r => Volume(Bounds(r, root))).ToArray();
                // Destruction is immediate so the LOD cleanup below already sees the plates as
                // gone.
                Object.DestroyImmediate(bigFirst[0].gameObject);
                // TransformVector turns the root-frame offset into a world offset, taking in the
                // root's rotation and scale.
                bigFirst[1].transform.position += root.TransformVector(nubShift);
            }
            // Attach and drop points get only the backward shift, never the sideways one.
            itemStand.m_attachOther.position += root.TransformVector(shift);
            if (itemStand.m_dropSpawnPoint != null)
            {
                itemStand.m_dropSpawnPoint.position += root.TransformVector(shift);
            }
            // The LOD drops the destroyed renderers.
            LODGroup lodGroup = prefab.GetComponent<LODGroup>();
            if (lodGroup != null)
            {
                LOD[] lods = lodGroup.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    // Destroyed renderers compare equal to null under Unity's overloaded ==, which
                    // is what this filter catches.
                    lods[i].renderers = lods[i].renderers.Where(r => r != null).ToArray();
                }
                lodGroup.SetLODs(lods);
                lodGroup.RecalculateBounds();
            }
            // The box is fitted in the root's frame around the moved nub. On the two side axes it
            // takes the nub's size. On the depth axis it runs from the origin plane out to the
            // nub's far face. For example, a nub reaching 0.15 out gives size 0.15 and centre
            // 0.075 on that axis.
            Bounds nubBounds = new Bounds(nub.center + nubShift, nub.size);
            Vector3 size = Vector3.Max(nubBounds.size, Vector3.one * MinColliderSize);
            size[depth] = Mathf.Max(Far(nubBounds, outward), MinColliderSize);
            Vector3 center = nubBounds.center;
            center[depth] = outward[depth] * size[depth] / 2f;
            GameObject colliderObject = collider.gameObject;
            // Find only looks at direct children, so resetting this transform makes the collider's
            // local frame match the root's. The root-frame centre and size can then be written as
            // they are.
            colliderObject.transform.localPosition = Vector3.zero;
            colliderObject.transform.localRotation = Quaternion.identity;
            colliderObject.transform.localScale = Vector3.one;
            collider.center = center;
            collider.size = size;
            if (hideNub)
            {
                prefab.AddComponent<NubHider>();
            }
            return true;
        }

        /// <summary>
        /// Builds an axis-aligned box in the root's frame by carrying all eight corners of the
        /// mesh's local bounds through the renderer-to-root matrix. A renderer without a mesh gives
        /// a zero-size box at its own origin.
        /// </summary>
        private static Bounds Bounds(Renderer renderer, Transform root)
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Bounds mesh = filter && filter.sharedMesh ? filter.sharedMesh.bounds : new Bounds();
            Matrix4x4 toRoot = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Bounds result = new Bounds(toRoot.MultiplyPoint3x4(mesh.center), Vector3.zero);
            foreach (float sx in new[] { -1f, 1f })
            foreach (float sy in new[] { -1f, 1f })
            foreach (float sz in new[] { -1f, 1f })
            {
                result.Encapsulate(toRoot.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents, new Vector3(sx, sy, sz))));
            }
            return result;
        }

        private static float Volume(Bounds b) => b.size.x * b.size.y * b.size.z;

        /// <summary>
        /// Signed reach of a box along an axis direction: the maximum for a positive axis, or minus
        /// the minimum for a negative one. For example, outward (0,0,-1) with min z -0.1 gives 0.1.
        /// </summary>
        private static float Far(Bounds b, Vector3 outward) =>
            Vector3.Dot(outward, outward.x + outward.y + outward.z > 0f ? b.max : b.min);
    }

    /// <summary>
    /// Hides the nub while there is an item on the stand, and shows it again when there is none.
    /// </summary>
    internal sealed class NubHider : MonoBehaviour
    {
        private ItemStand m_stand;
        private Renderer[] m_nubs;
        /// <summary>
        /// -1 matches neither state, so the first Update always sets the renderers.
        /// </summary>
        private int m_shown = -1;

        private void Awake()
        {
            m_stand = GetComponent<ItemStand>();
            // Every renderer under the stand at Awake, inactive ones included. On the built prefab
            // the plates are already gone.
            m_nubs = GetComponentsInChildren<Renderer>(true);
        }

        private void Update()
        {
            if (m_stand == null)
            {
                return;
            }
            // 1 means empty and shown, 0 means holding an item and hidden. Renderers are touched
            // only when this value changes.
            int visibility = m_stand.HaveAttachment() ? 0 : 1;
            if (visibility == m_shown)
            {
                return;
            }
            m_shown = visibility;
            foreach (Renderer renderer in m_nubs)
            {
                if (renderer != null)
                {
                    renderer.enabled = visibility == 1;
                }
            }
        }
    }
}
