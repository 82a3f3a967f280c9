/*
 * Adds a hammer piece that clones the hanging ceiling brazier and mounts it on a frame built from
 * the wood pole and beam meshes. Register looks up the three vanilla prefabs, builds the
 * requirements from the brazier's own plus four wood, and passes the clone to Build. Build moves
 * the brazier under a pivot, sets it at the arm's end and trims its chain mesh. It then adds the
 * frame's renderers, box colliders and LOD entries, and copies placement and damage settings from
 * the pole. The icon is rendered and the piece added only after Build succeeds, so a failed step
 * keeps the piece off the hammer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TelvaTia.Pieces
{
    /// <summary>
    /// A coal-fired brazier hung from a wooden framework: a vertical post, a high arm, a brace, and
    /// the brazier chained under the arm, with four feet around the post's bottom.
    /// </summary>
    internal static class BrazierStreetlight
    {
        private const string PrefabName = "Landebex_streetlight_brazier";
        private const string BasePrefab = "piece_brazierceiling01";
        private const string PostPrefab = "wood_pole2";
        private const string BeamPrefab = "wood_beam";

        /// <summary>
        /// Frame sizes in metres in the piece's local space; the pole-width and post-height values
        /// set both the rendered parts and the box colliders.
        /// </summary>
        private const float PoleWidth = 0.4f;
        private const float PostHeight = 4.0f;
        private const float ArmLength = 2.0f;
        private const float BraceScale = 0.75f;
        private const float FootHeight = 2.0f;
        private const float FootOverlap = 0.75f;
        private const float FootInset = 0.002f;

        /// <summary>
        /// Local x of the brazier pivot; the arm collider reaches x 2.0, so the brazier hangs 0.4 m
        /// inside the arm's tip.
        /// </summary>
        private const float BrazierOut = 1.60f;
        /// <summary>
        /// Mesh-space y: a chain island is removed only if its lowest point lies above this, so
        /// links reaching down to the brazier are kept.
        /// </summary>
        private const float KeepChainBelow = -0.7f;
        private const float ChainHangPoint = -0.6845f; // brazier mesh y where both chain legs meet
        /// <summary>
        /// An island counts as on the mesh's vertical axis when its bounds centre is within this
        /// distance of zero on both x and z.
        /// </summary>
        private const float ChainAxisTolerance = 0.02f;
        private const float LightRange = 12f;

        /// <summary>
        /// Runs once vanilla prefabs exist; any missing prefab, component or mesh logs a warning
        /// and skips this piece without throwing.
        /// </summary>
        public static void Register()
        {
            GameObject post = PrefabManager.Instance.GetPrefab(PostPrefab);
            GameObject beam = PrefabManager.Instance.GetPrefab(BeamPrefab);
            GameObject templatePrefab = PrefabManager.Instance.GetPrefab(BasePrefab);
            // Unity's implicit bool check treats a destroyed object as missing as well as a null
            // one.
            Piece template = templatePrefab ? templatePrefab.GetComponent<Piece>() : null;
            if (template == null || post == null || beam == null)
            {
                TelvaTiaPlugin.Log.LogWarning($"'{BasePrefab}', '{PostPrefab}' or '{BeamPrefab}' not found; brazier street light skipped.");
                return;
            }

            // Resources with no item are dropped, the rest are copied by item name with their
            // amounts and recover flag, and four recoverable wood are appended for the frame.
            RequirementConfig[] requirements = template.m_resources
                .Where(r => r != null && r.m_resItem != null)
                .Select(r => new RequirementConfig(r.m_resItem.name, r.m_amount, r.m_amountPerLevel, r.m_recover))
                .Concat(new[] { new RequirementConfig("Wood", 4, 0, recover: true) })
                .ToArray();

            PieceConfig config = new PieceConfig
            {
                Name = "Landebex's Brazier Street Light",
                Description = "A coal-fired brazier hung from a wooden post, for lighting paths and streets.",
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = template.m_craftingStation ? template.m_craftingStation.name : string.Empty,
                Requirements = requirements,
            };

            // Clones the brazier prefab, so Build edits the clone and the vanilla brazier is left
            // as it is.
            CustomPiece piece = new CustomPiece(PrefabName, BasePrefab, config);
            // Returning here skips AddPiece, so a half-built piece never reaches the hammer.
            if (!Build(piece.PiecePrefab, post, beam))
            {
                return;
            }

            // The hanging brazier's own icon wouldn't show the framework.
            Sprite icon = RenderManager.Instance.Render(piece.PiecePrefab, RenderManager.IsometricRotation);
            // A failed render leaves the icon the clone already carries.
            if (icon != null)
            {
                piece.Piece.m_icon = icon;
            }
            else
            {
                TelvaTiaPlugin.Log.LogWarning("Brazier street light: icon render failed; using the hanging brazier's icon.");
            }

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Returns false, before anything is added to the frame, when the fireplace, either visual
        /// or the chain mesh is missing.
        /// </summary>
        private static bool Build(GameObject prefab, GameObject post, GameObject beam)
        {
            Fireplace fireplace = prefab.GetComponent<Fireplace>();
            Transform postVisual = FindVisual(post);
            Transform beamVisual = FindVisual(beam);
            if (fireplace == null || postVisual == null || beamVisual == null)
            {
                TelvaTiaPlugin.Log.LogWarning("Brazier street light: Fireplace or the pole/beam visuals not found; skipped.");
                return false;
            }

            // With a 4.0 m post this is 3.8, the local height where the chain's hang point is
            // placed.
            float height = PostHeight - 0.20f; // 20 cm below the arm's height

            Transform pivot = new GameObject("brazier").transform;
            // The child list is copied before the pivot is parented, so the pivot is not among the
            // children moved under it and the live hierarchy is not enumerated while it changes.
            List<Transform> children = prefab.transform.Cast<Transform>().ToList();
            // With worldPositionStays false each child keeps its local offset, so the whole
            // brazier moves with the pivot as one.
            pivot.SetParent(prefab.transform, worldPositionStays: false);
            foreach (Transform child in children)
            {
                child.SetParent(pivot, worldPositionStays: false);
            }

            // Found relative to the pivot, since every original child now sits under it.
            Transform chain = pivot.Find("New");
            if (chain == null)
            {
                TelvaTiaPlugin.Log.LogWarning("Brazier street light: the brazier's 'New' mesh wasn't found; skipped.");
                return false;
            }
            // The chain's meeting point is placed at height: if the chain sits at local y 0, the
            // pivot y is 3.8 - (0 - 0.6845) = 4.4845, and the hang point lands at 3.8.
            pivot.localPosition = new Vector3(BrazierOut, height - (chain.localPosition.y + ChainHangPoint), 0f);
            // Uses only the chain's local position, read above, so trimming the mesh afterwards
            // does not shift the placement.
            ShortenChain(chain);

            // The path is relative to the pivot; if the object or its Light is absent, the brazier
            // keeps its own range.
            Transform lightObject = pivot.Find("_enabled_high/Point light");
            if (lightObject != null && lightObject.GetComponent<Light>() is Light light)
            {
                light.range = LightRange;
            }

            Transform stray = pivot.Find("collider (5)");
            if (stray != null)
            {
                // DestroyImmediate removes the object at once, where Destroy would wait until the
                // end of the frame.
                UnityEngine.Object.DestroyImmediate(stray.gameObject);
            }

            // The frame renderers are collected so that IncludeInLods can add them to every LOD
            // level.
            List<Renderer> frame = BuildFrame(prefab.transform, postVisual, beamVisual);
            AddFrameColliders(prefab.transform);
            IncludeInLods(prefab, frame);

            // The brazier is placed by the pole's ground rules rather than the ceiling brazier's.
            CopyPlacementRules(prefab.GetComponent<Piece>(), post.GetComponent<Piece>());
            fireplace.m_disableCoverCheck = true;
            if (fireplace.m_smokeSpawner == null)
            {
                // If the fireplace had no smoke spawner set, the first one under the pivot, active
                // or not, is used.
                fireplace.m_smokeSpawner = pivot.GetComponentInChildren<SmokeSpawner>(true);
            }

            // A wooden piece, hit and destroyed as the post is.
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            // The pole's hit and destroy effects are copied only when both pieces have a
            // WearNTear; the material is set to wood either way.
            WearNTear postWearNTear = post.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                wearNTear.m_materialType = WearNTear.MaterialType.Wood;
                if (postWearNTear != null)
                {
                    wearNTear.m_hitEffect = postWearNTear.m_hitEffect;
                    wearNTear.m_destroyedEffect = postWearNTear.m_destroyedEffect;
                }
            }

            // Both prefabs are expected to carry a Piece here, as CopyPlacementRules also uses
            // them.
            prefab.GetComponent<Piece>().m_placeEffect = post.GetComponent<Piece>().m_placeEffect;
            return true;
        }

        /// <summary>
        /// Removes the chain links that lie on the mesh's vertical axis and wholly above <see cref="KeepChainBelow"/>.
        /// Vertices are grouped into islands of coincident points joined by shared triangles.
        /// </summary>
        private static void ShortenChain(Transform meshObject)
        {
            // A mesh that is not CPU-readable cannot be read for vertices, so the full chain is
            // kept.
            MeshFilter filter = meshObject.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (mesh == null || !mesh.isReadable)
            {
                TelvaTiaPlugin.Log.LogWarning("Brazier street light: the brazier mesh can't be read; keeping its full chain.");
                return;
            }

            Vector3[] vertices = mesh.vertices;
            // Union-find: each vertex starts as its own root, and islands are the sets that share
            // a root.
            int[] parent = Enumerable.Range(0, vertices.Length).ToArray();
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            int Root(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            // Joins the two sets by pointing one root at the other; joining two vertices that
            // already share a root changes nothing.
            void Join(int i, int j) => parent[Root(i)] = Root(j);

            // Coincident (within 1e-4 m) vertices form an island; each triangle then pulls its own three together.
            Dictionary<Vector3Int, int> seen = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                // Positions are scaled by 10000 and rounded, so (0.12341, 0, 0) and (0.12339, 0,
                // 0) both map to key (1234, 0, 0) and are joined.
                Vector3Int key = Vector3Int.RoundToInt(vertices[i] * 10000f);
                if (seen.TryGetValue(key, out int other))
                {
                    Join(i, other);
                }
                else
                {
                    seen[key] = i;
                }
            }

            // The index lists are read once and used twice, to join islands here and to filter
            // triangles later.
            List<int[]> triangles = Enumerable.Range(0, mesh.subMeshCount).Select(mesh.GetTriangles).ToList();
            foreach (int[] submesh in triangles)
            {
                for (int i = 0; i < submesh.Length; i += 3)
                {
                    // Joining the first vertex with the other two puts all three of a triangle's
                    // vertices in one island.
                    Join(submesh[i], submesh[i + 1]);
                    Join(submesh[i], submesh[i + 2]);
                }
            }

            // One bounding box per island, keyed by root, grown vertex by vertex.
            Dictionary<int, Bounds> islands = new Dictionary<int, Bounds>();
            for (int i = 0; i < vertices.Length; i++)
            {
                int root = Root(i);
                if (islands.TryGetValue(root, out Bounds bounds))
                {
                    bounds.Encapsulate(vertices[i]);
                    islands[root] = bounds;
                }
                else
                {
                    // A zero-sized box at the first vertex, so Encapsulate grows it only to points
                    // that belong to the island.
                    islands[root] = new Bounds(vertices[i], Vector3.zero);
                }
            }

            // An island with min y -0.65 and centre (0.01, y, 0) is removed; one with min y -0.72,
            // or a centre x of 0.05, is kept.
            HashSet<int> removed = new HashSet<int>(
                islands.Where(island => island.Value.min.y > KeepChainBelow
                            && Mathf.Abs(island.Value.center.x) < ChainAxisTolerance
                            && Mathf.Abs(island.Value.center.z) < ChainAxisTolerance)
                      .Select(island => island.Key));

            // A copy, so the prefab's own mesh is intact on any later use.
            Mesh shortened = UnityEngine.Object.Instantiate(mesh);
            // The copy carries its own name so it can be told apart from the source mesh.
            shortened.name = $"{mesh.name}_landebex_shortchain";
            for (int s = 0; s < triangles.Count; s++)
            {
                List<int> kept = new List<int>(triangles[s].Length);
                int[] submesh = triangles[s];
                for (int i = 0; i < submesh.Length; i += 3)
                {
                    // Checking the first vertex is enough, since all three vertices of a triangle
                    // share one root.
                    if (!removed.Contains(Root(submesh[i])))
                    {
                        kept.Add(submesh[i]);
                        kept.Add(submesh[i + 1]);
                        kept.Add(submesh[i + 2]);
                    }
                }
                // Only the index lists shrink; the removed islands' vertices stay in the copy with
                // no triangles.
                shortened.SetTriangles(kept, s);
            }
            // Bounds are recomputed from the vertices, so the trimmed chain's vertices still count
            // toward them.
            shortened.RecalculateBounds();
            // Only this clone's filter gets the copy; the mesh asset it came from is unchanged.
            filter.sharedMesh = shortened;

            TelvaTiaPlugin.Log.LogDebug($"Brazier street light: removed {removed.Count} chain links from the brazier mesh.");
        }

        /// <summary>
        /// Builds the frame from the pole and beam meshes: a post in two parts, the arm at its top, a brace
        /// between them, and four feet around the post's bottom.
        /// </summary>
        private static List<Renderer> BuildFrame(Transform parent, Transform postVisual, Transform beamVisual)
        {
            List<Renderer> renderers = new List<Renderer>();
            // Rotating 90° about z turns the mesh's x axis to vertical, so scale x becomes the
            // part's height.
            Quaternion vertical = Quaternion.Euler(0f, 0f, 90f); // the beam mesh's axis, to vertical

            // Each post half is scaled 2 m along its axis and 0.4 m across, centred at y 1 and y
            // 3.
            AddPart(parent, "post_lower", postVisual, new Vector3(0f, 1f, 0f), vertical, new Vector3(PoleWidth * 5f, PoleWidth, PoleWidth), renderers);
            AddPart(parent, "post_upper", postVisual, new Vector3(0f, 3f, 0f), vertical, new Vector3(PoleWidth * 5f, PoleWidth, PoleWidth), renderers);
            // The arm is horizontal along x, centred at (1, 4, 0).
            AddPart(parent, "arm", beamVisual, new Vector3(1f, PostHeight, 0f), Quaternion.identity, new Vector3(PoleWidth * 5f, PoleWidth, PoleWidth), renderers);

            // The brace joins (0, 3) to (1, 4): direction (1, 1), length about 1.414, angle 45°,
            // centred at (0.5, 3.5), with a 0.3 m cross-section.
            Vector2 armStart = new Vector2(0f, 3f);
            Vector2 armEnd = new Vector2(1f, PostHeight);
            Vector2 armDirection = armEnd - armStart;
            float braceLength = 0.3f;
            AddPart(parent, "brace", postVisual, (armStart + armEnd) / 2f, Quaternion.Euler(0f, 0f, Mathf.Atan2(armDirection.y, armDirection.x) * Mathf.Rad2Deg), new Vector3(armDirection.magnitude, braceLength, braceLength), renderers);

            // The four feet around the post bottom.
            float centerOffset = PoleWidth / 2f - braceLength + PoleWidth / 2f;
            // centerOffset is 0.2 - 0.3 + 0.2 = 0.1 m, and the narrower side is 0.396 m against
            // the pole's 0.4.
            float footLongSideEnd = PoleWidth * 0.99f;
            // The east and west feet are centred 0.1 m out on x at y 1, and the north and south
            // feet 0.1 m out on z, each 2 m tall along the rotated axis.
            AddPart(parent, "foot_east", postVisual, new Vector3(centerOffset, 1f, 0f), vertical, new Vector3(PoleWidth * 5f, PoleWidth, footLongSideEnd), renderers);
            AddPart(parent, "foot_west", postVisual, new Vector3(-centerOffset, 1f, 0f), vertical, new Vector3(PoleWidth * 5f, PoleWidth, footLongSideEnd), renderers);
            AddPart(parent, "foot_north", postVisual, new Vector3(0f, 1f, centerOffset), vertical, new Vector3(PoleWidth * 5f, footLongSideEnd, PoleWidth), renderers);
            AddPart(parent, "foot_south", postVisual, new Vector3(0f, 1f, -centerOffset), vertical, new Vector3(PoleWidth * 5f, footLongSideEnd, PoleWidth), renderers);

            return renderers;
        }

        private static void AddFrameColliders(Transform parent)
        {
            // The foot collider is 0.6 m square, wider than the 0.4 m post collider that shares
            // its centre line.
            float footSize = PoleWidth * 1.5f;

            // The post box spans y 0 to 4, centred at y 2.
            AddCollider(parent, "collider_post", new Vector3(0f, PostHeight / 2f, 0f), Quaternion.identity, new Vector3(PoleWidth, PostHeight, PoleWidth));
            AddCollider(parent, "collider_foot", new Vector3(0f, FootHeight / 2f, 0f), Quaternion.identity, new Vector3(footSize, FootHeight, footSize));

            float armOffsetFromPost = -(PoleWidth / 2f);
            // The offset is -0.2, so the box is centred at x 0.9 and 2.2 m long, spanning x -0.2
            // to 2.0 at height 4.
            AddCollider(parent, "collider_arm", new Vector3((armOffsetFromPost + ArmLength) / 2f, PostHeight, 0f), Quaternion.identity, new Vector3(ArmLength - armOffsetFromPost, PoleWidth, PoleWidth));
        }

        /// <summary>
        /// The part reuses the visual's mesh and materials; the visual must have both a MeshFilter
        /// and a MeshRenderer.
        /// </summary>
        private static void AddPart(Transform parent, string name, Transform visual, Vector3 position, Quaternion rotation, Vector3 scale, List<Renderer> renderers)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, worldPositionStays: false);
            part.transform.localPosition = position;
            part.transform.localRotation = rotation;
            part.transform.localScale = scale;

            part.AddComponent<MeshFilter>().sharedMesh = visual.GetComponent<MeshFilter>().sharedMesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = visual.GetComponent<MeshRenderer>().sharedMaterials;
            renderers.Add(renderer);
        }

        private static void AddCollider(Transform parent, string name, Vector3 position, Quaternion rotation, Vector3 size)
        {
            // Each collider takes the piece root's layer, so it behaves in physics like the piece
            // itself.
            GameObject colliderObject = new GameObject(name)
            {
                layer = parent.gameObject.layer,
            };
            colliderObject.transform.SetParent(parent, worldPositionStays: false);
            colliderObject.transform.localPosition = position;
            colliderObject.transform.localRotation = rotation;
            BoxCollider collider = colliderObject.AddComponent<BoxCollider>();
            collider.size = size;
        }

        /// <summary>
        /// Adds the frame's renderers to every level of the prefab's LOD group, dropping missing renderers.
        /// </summary>
        private static void IncludeInLods(GameObject prefab, List<Renderer> frame)
        {
            // With no LOD group the frame renderers are left out of any LOD handling.
            LODGroup lodGroup = prefab.GetComponent<LODGroup>();
            if (lodGroup == null)
            {
                return;
            }

            LOD[] lods = lodGroup.GetLODs();
            for (int level = 0; level < lods.Length; level++)
            {
                // Every level gets the same frame renderers, so the frame shows at each detail
                // level and is culled with the group.
                lods[level].renderers = lods[level].renderers.Where(r => r != null).Concat(frame).ToArray();
            }
            lodGroup.SetLODs(lods);
            // Recomputes the group's bounds from its renderers, now frame included.
            lodGroup.RecalculateBounds();
        }

        /// <summary>
        /// Copies twelve placement flags, so the piece is placed under the same rules as the pole.
        /// </summary>
        private static void CopyPlacementRules(Piece piece, Piece post)
        {
            piece.m_groundPiece = post.m_groundPiece;
            piece.m_allowAltGroundPlacement = post.m_allowAltGroundPlacement;
            piece.m_groundOnly = post.m_groundOnly;
            piece.m_noInWater = post.m_noInWater;
            piece.m_notOnWood = post.m_notOnWood;
            piece.m_notOnTiltingSurface = post.m_notOnTiltingSurface;
            piece.m_inCeilingOnly = post.m_inCeilingOnly;
            piece.m_notOnFloor = post.m_notOnFloor;
            piece.m_noClipping = post.m_noClipping;
            piece.m_clipGround = post.m_clipGround;
            piece.m_clipEverything = post.m_clipEverything;
            piece.m_mustBeAboveConnected = post.m_mustBeAboveConnected;
        }

        /// <summary>
        /// Returns the first transform, active or not, named "New" or "new" that has both a
        /// MeshFilter and a MeshRenderer, or null when none matches.
        /// </summary>
        private static Transform FindVisual(GameObject piece)
        {
            return piece.GetComponentsInChildren<MeshFilter>(includeInactive: true)
                .Select(filter => filter.transform)
                .FirstOrDefault(transform => (transform.name == "New" || transform.name == "new") && transform.GetComponent<MeshRenderer>() != null);
        }
    }
}
