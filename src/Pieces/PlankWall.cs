/*
 * Registers hammer wall pieces made from clones of the base wood walls with their short beams
 * taken out, plus two taller walls grown from the 2x2 and 1x1 bases. Each public method fills a
 * Spec. The shared Register turns it into a config, clones the base prefab and has Build rework
 * the clone, and only then renders an icon and adds the piece. Build walks the New, Worn and
 * Broken states, deleting short renderers under "high" and swapping LOD0 meshes for beam-free
 * copies made by Planks. For taller walls it also moves and stretches everything else from the
 * pivot through Lift.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelvaTia.Meshes;
using UnityEngine;

namespace TelvaTia.Pieces
{
    internal static class PlankWall
    {
        /// <summary>
        /// The height below which a mesh counts as a beam rather than a plank.
        /// </summary>
        private const float BeamMaxHeight = 0.5f;

        private const string Wall2x2 = "woodwall";
        private const string WallHalf = "wood_wall_half";
        private const string Wall1x1 = "wood_wall_quarter";

        /// <summary>
        /// The vanilla 2x2 wood wall with nothing but its planks.
        /// </summary>
        public static void RegisterWall()
        {
            Register(new Spec
            {
                PrefabName = "Landebex_wood_wall",
                BasePrefab = Wall2x2,
                Name = "Landebex's Wood Wall",
                Description = "The 2x2 wood wall with nothing but its planks: no beams across the back.",
                HeightScale = 1f
            });
        }

        /// <summary>
        /// The vanilla 2x1 wood wall with nothing but its planks.
        /// </summary>
        public static void RegisterHalf()
        {
            Register(new Spec
            {
                PrefabName = "Landebex_wood_wall_half",
                BasePrefab = WallHalf,
                Name = "Landebex's Wood Wall Half",
                Description = "The 2x1 wood wall with nothing but its planks: no beam across the back.",
                HeightScale = 1f
            });
        }

        /// <summary>
        /// The vanilla 1x1 wood wall with nothing but its planks.
        /// </summary>
        public static void Register1x1()
        {
            Register(new Spec
            {
                PrefabName = "Landebex_wood_wall_1x1",
                BasePrefab = Wall1x1,
                Name = "Landebex's Wood Wall 1x1",
                Description = "The 1x1 wood wall with nothing but its planks: no beam across the back.",
                HeightScale = 1f
            });
        }

        /// <summary>
        /// A wall of the same planks, 2 m wide and three metres tall.
        /// </summary>
        public static void Register2x3()
        {
            // The 2x2 base's heights are scaled by 1.5 upward from Pivot 0; for example, a 2 m
            // height becomes 3 m. Cost replaces the base wall's costs.
            Register(new Spec
            {
                PrefabName = "Landebex_wood_wall_2x3",
                BasePrefab = Wall2x2,
                Name = "Landebex's Wood Wall 2x3",
                Description = "A wall of plain planks, 2 m wide and 3 m tall.",
                HeightScale = 1.5f,
                Pivot = 0f,
                GrainScale = 1f,
                Cost = new[] { new RequirementConfig("Wood", 3, 0, true) }
            });
        }

        /// <summary>
        /// A wall of the same planks, 1 m wide and three metres tall.
        /// </summary>
        public static void Register1x3()
        {
            // The 1x1 base is scaled threefold, so a 1 m height becomes 3 m. This wall's
            // GrainScale is half the 2x3 wall's.
            Register(new Spec
            {
                PrefabName = "Landebex_wood_wall_1x3",
                BasePrefab = Wall1x1,
                Name = "Landebex's Wood Wall 1x3",
                Description = "A wall of plain planks, 1 m wide and 3 m tall.",
                HeightScale = 3f,
                Pivot = 0f,
                GrainScale = 0.5f,
                Cost = new[] { new RequirementConfig("Wood", 2, 0, true) }
            });
        }

        /// <summary>
        /// HeightScale 1 leaves the geometry as it is, and in that case Pivot and GrainScale are
        /// never read, so the unscaled walls leave them at 0. A null Cost means the base piece's
        /// costs are copied.
        /// </summary>
        private struct Spec
        {
            public string PrefabName;
            public string BasePrefab;
            public string Name;
            public string Description;
            public float HeightScale;
            public float Pivot;
            public float GrainScale;
            public RequirementConfig[] Cost;
        }

        private static void Register(Spec spec)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(spec.BasePrefab);
            Piece basePiece = basePrefab ? basePrefab.GetComponent<Piece>() : null;
            if (basePiece == null)
            {
                TelvaTiaPlugin.Log.LogWarning("'" + spec.BasePrefab + "' not found; " + spec.Name + " skipped.");
                return;
            }
            PieceConfig config = new PieceConfig
            {
                Name = spec.Name,
                Description = spec.Description,
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = basePiece.m_craftingStation ? basePiece.m_craftingStation.name : CraftingStations.Workbench,
                Requirements = spec.Cost ?? basePiece.m_resources
                    .Where(r => r != null && r.m_resItem != null)
                    .Select(r => new RequirementConfig(r.m_resItem.name, r.m_amount, r.m_amountPerLevel, r.m_recover))
                    .ToArray()
            };
            // CustomPiece clones the base prefab under the new name, and Build edits that clone.
            CustomPiece piece = new CustomPiece(spec.PrefabName, spec.BasePrefab, config);
            // On failure the clone is dropped without being added.
            if (!Build(piece.PiecePrefab, spec))
            {
                return;
            }
            // The icon is rendered after Build so it shows the reworked wall. A failed render
            // keeps the icon the clone carried over.
            Sprite rendered = RenderManager.Instance.Render(piece.PiecePrefab, RenderManager.IsometricRotation);
            if (rendered != null)
            {
                piece.Piece.m_icon = rendered;
            }
            else
            {
                TelvaTiaPlugin.Log.LogWarning(spec.Name + ": icon render failed; using the vanilla wall's icon.");
            }
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Walks the wall's New, Worn and Broken states. Short renderers under "high" are thrown away,
        /// the first LOD's meshes are swapped for their planks, and on a taller wall the rest of the
        /// pieces and the colliders are lifted and stretched from the pivot.
        /// </summary>
        private static bool Build(GameObject prefab, Spec spec)
        {
            Transform root = prefab.transform;
            Transform[] states = new[] { "New", "Worn", "Broken" }.Select(n => root.Find(n)).ToArray();
            if (states.Any(s => s == null || s.GetComponent<LODGroup>() == null))
            {
                TelvaTiaPlugin.Log.LogWarning(spec.Name + ": '" + spec.BasePrefab
                    + "' no longer has New, Worn and Broken LODs; skipped.");
                return false;
            }
            // Each shared mesh is split once.
            Dictionary<Mesh, Mesh> cache = new Dictionary<Mesh, Mesh>();
            foreach (Transform state in states)
            {
                // Only direct children named "high" are searched. The renderer list is copied
                // first because renderers are destroyed while walking it.
                foreach (Transform child in state.Cast<Transform>().Where(c => c.name == "high"))
                {
                    foreach (MeshRenderer renderer in child.GetComponentsInChildren<MeshRenderer>(true).ToList())
                    {
                        Bounds bounds = PieceBounds(renderer, root);
                        // For example, a beam 0.2 tall is destroyed, while a plank 1.9 tall stays
                        // and, on a taller wall, is moved and stretched.
                        if (bounds.size.y < BeamMaxHeight)
                        {
                            Object.DestroyImmediate(renderer.gameObject);
                        }
                        else if (spec.HeightScale != 1f)
                        {
                            Lift(renderer.transform, root, spec, stretch: true);
                        }
                    }
                }
                LODGroup group = state.GetComponent<LODGroup>();
                LOD[] lods = group.GetLODs();
                // Only LOD0 meshes are rebuilt; the lower LODs keep their meshes.
                foreach (MeshFilter filter in lods[0].renderers.Where(r => r != null)
                                                  .Select(r => r.GetComponent<MeshFilter>())
                                                  .Where(f => f != null && f.sharedMesh != null))
                {
                    // The cache is keyed by the original mesh, so a mesh used by several filters
                    // or states is rebuilt once and the result is shared.
                    if (!cache.TryGetValue(filter.sharedMesh, out Mesh planks))
                    {
                        planks = Planks(filter, root, spec);
                        if (planks == null)
                        {
                            // A mesh that can't be split stops the whole build, and Register then
                            // drops the piece.
                            return false;
                        }
                        cache[filter.sharedMesh] = planks;
                    }
                    filter.sharedMesh = planks;
                }
                if (spec.HeightScale != 1f)
                {
                    // LOD0 renderers are skipped because Planks already stretched their meshes.
                    // Every other direct child of the state, apart from "high", is moved, and the
                    // lower-LOD renderers are also stretched.
                    HashSet<Transform> planks = new HashSet<Transform>(
                        lods[0].renderers.Where(r => r != null).Select(r => r.transform));
                    HashSet<Transform> beams = new HashSet<Transform>(
                        lods.Skip(1).SelectMany(l => l.renderers).Where(r => r != null).Select(r => r.transform));
                    foreach (Transform piece in state)
                    {
                        if (!planks.Contains(piece) && piece.name != "high")
                        {
                            Lift(piece, root, spec, beams.Contains(piece));
                        }
                    }
                    // Bounds are refreshed because moving and stretching changed the renderers'
                    // extents.
                    group.RecalculateBounds();
                }
            }
            if (spec.HeightScale != 1f)
            {
                // Root children other than the three states are moved but not stretched.
                foreach (Transform child in root)
                {
                    if (!states.Contains(child))
                    {
                        Lift(child, root, spec, false);
                    }
                }
                foreach (BoxCollider collider in prefab.GetComponents<BoxCollider>())
                {
                    // Root box colliders are scaled about the pivot on y. For example, with Pivot
                    // 0 and HeightScale 1.5, centre y 1 and size y 2 become 1.5 and 3.
                    Vector3 center = collider.center;
                    collider.center = new Vector3(center.x,
                        spec.Pivot + (center.y - spec.Pivot) * spec.HeightScale, center.z);
                    collider.size = Vector3.Scale(collider.size, new Vector3(1f, spec.HeightScale, 1f));
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null after a warning when the mesh can't be read or nothing can be dropped from
        /// it; Build then stops.
        /// </summary>
        private static Mesh Planks(MeshFilter filter, Transform root, Spec spec)
        {
            MeshData data = MeshData.From(filter.sharedMesh);
            if (data == null)
            {
                TelvaTiaPlugin.Log.LogWarning(spec.Name + ": '" + filter.sharedMesh.name
                    + "' can't be read; skipped.");
                return null;
            }
            // Splitting and extending happen in the root's frame, so heights follow the root's up
            // whatever the filter's own rotation and scale. The result is then mapped back with
            // the inverse matrix.
            Matrix4x4 toRoot = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            MeshData full = new MeshData().Append(data, toRoot);
            // The test keeps parts at least BeamMaxHeight tall. The bounds of the dropped parts
            // come back in removed.
            MeshData planks = full.KeepIslands(b => b.size.y >= BeamMaxHeight, out List<Bounds> removed);
            // If nothing was dropped, the wall is skipped rather than built with its beams.
            if (removed.Count == 0 || planks.TriangleCount == full.TriangleCount)
            {
                TelvaTiaPlugin.Log.LogWarning(spec.Name + ": '" + filter.sharedMesh.name
                    + "' has no beams or no planks to tell apart (game update?); skipped.");
                return null;
            }
            if (spec.HeightScale != 1f)
            {
                planks = planks.ExtendY(spec.Pivot, spec.HeightScale, spec.GrainScale);
            }
            // The filter's original mesh is only read here. A new mesh with a derived name
            // replaces it on the filter.
            return new MeshData().Append(planks, toRoot.inverse).ToMesh(filter.sharedMesh.name + "_landebex_planks");
        }

        /// <summary>
        /// Moves a child's height in the root's frame away from the pivot; with stretch it is also scaled
        /// along its axis that lies closest to the root's up.
        /// </summary>
        private static void Lift(Transform child, Transform root, Spec spec, bool stretch)
        {
            // Works on world position through the root's frame, so it holds whatever the child's
            // parent is. For example, with Pivot 0 and HeightScale 1.5, a child at y 1.8 moves to
            // 2.7, while one at 0 stays put.
            Vector3 local = root.InverseTransformPoint(child.position);
            local.y = spec.Pivot + (local.y - spec.Pivot) * spec.HeightScale;
            child.position = root.TransformPoint(local);
            if (!stretch)
            {
                return;
            }
            // The child's axis closest to the root's up.
            int axis = Enumerable.Range(0, 3)
                .OrderByDescending(i => Mathf.Abs(Vector3.Dot(child.TransformDirection(Axis(i)), root.up)))
                .First();
            Vector3 scale = child.localScale;
            // Scaling a local axis rather than world y lets a rotated child grow along whichever
            // of its own axes points most nearly up.
            scale[axis] *= spec.HeightScale;
            child.localScale = scale;
        }

        /// <summary>
        /// Maps 0, 1 and 2 to the local x, y and z unit vectors.
        /// </summary>
        private static Vector3 Axis(int i) => i == 1 ? Vector3.up : (i == 0 ? Vector3.right : Vector3.forward);

        /// <summary>
        /// Axis-aligned box in the root's frame from the eight corners of the mesh's local bounds.
        /// A renderer without a mesh yields a zero-size box at its own origin.
        /// </summary>
        private static Bounds PieceBounds(Renderer renderer, Transform root)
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
    }
}
