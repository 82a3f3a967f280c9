using System;
using System.Linq;
using TelvaTia.Meshes;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TelvaTia.Pieces;

/// <summary>
///     Half a 1x1 wood floor, cut corner to corner. Fills small triangular gaps or finishes a shelf's end.
///
///     Built from the game's own 1x1 floor: its meshes (per damage state) are read and cut on the diagonal, the snap
///     points beyond the cut and the snow parts are dropped, and the box collider is rebuilt as a triangular prism over
///     the kept half. The original floor's other components are kept untouched.
/// </summary>
internal static class TriangleFloor
{
    private const string BasePrefab = "wood_floor_1x1";

    private const string BevelledDescription =
        "Half a 1x1 wood floor with its planks running along the long edge, which gives the end of a 1x1 shelf a neat bevelled corner into the wall behind it.";

    /// <summary>
    /// The two cut normals run along the two different diagonals of the tile. The bevelled edge
    /// uses the same cut as (1).
    /// </summary>
    public static void Register1() =>
        Register("Landebex_wood_floor_triangle_1x1_1", "Landebex's Triangular Wood Floor 1x1 (1)", new Vector3(1f, 0, 1f));

    public static void Register2() =>
        Register("Landebex_wood_floor_triangle_1x1_2", "Landebex's Triangular Wood Floor 1x1 (2)", new Vector3(-1f, 0, 1f));

    /// <summary>
    ///     A half floor whose planks run along the cut edge, giving the end of a 1x1 shelf a bevelled corner.
    /// </summary>
    public static void RegisterBevelled() => Register("Landebex_bevelled_shelf_edge", "Landebex's Bevelled Shelf Edge",
        new Vector3(1f, 0, 1f),
        BevelledDescription,
        true);

    private const float BevelledPlankLength = 1.6f;

    private const string Description =
        "Half a 1x1 wood floor, cut corner to corner. Fills small triangular gaps, or finishes the end of a 1x1 shelf with a 45° corner into the wall behind it.";

    private static void Register(string prefabName, string name, Vector3 cutNormal, string description = Description,
        bool planksAlongCut = false)
    {
        var @base = PrefabManager.Instance.GetPrefab(BasePrefab);
        var piece = @base ? @base.GetComponent<Piece>() : null;
        if (piece == null)
        {
            TelvaTiaPlugin.Log.LogWarning($"'{BasePrefab}' not found; {name} skipped.");
            return;
        }

        // Cost and crafting station follow the stock floor, so a half tile costs as much as a
        // whole one. Resource entries with no item are left out.
        var config = new PieceConfig
        {
            Name = name,
            Description = description,
            PieceTable = PieceTables.Hammer,
            Category = TelvaTiaPlugin.HammerCategory,
            CraftingStation = piece.m_craftingStation ? piece.m_craftingStation.name : CraftingStations.Workbench,
            Requirements = piece.m_resources.Where(r => r != null && r.m_resItem != null).Select(r =>
                new RequirementConfig(r.m_resItem.name, r.m_amount, r.m_amountPerLevel, r.m_recover)).ToArray()
        };

        var custom = new CustomPiece(prefabName, BasePrefab, config);
        // Build returns false when the stock floor lacks something it needs, and the piece is then
        // never added.
        if (!Build(custom.PiecePrefab, name, cutNormal.normalized, planksAlongCut)) return;

        // The icon is rendered after Build, so it shows the cut shape.
        var rendered = RenderManager.Instance.Render(custom.PiecePrefab, RenderManager.IsometricRotation);
        if (rendered != null)
            custom.Piece.m_icon = rendered;
        else
            TelvaTiaPlugin.Log.LogWarning($"{name}: icon render failed; using the 1x1 floor's icon.");

        PieceManager.Instance.AddPiece(custom);
    }

    /// <summary>
    ///     Cuts each damage state's meshes in the piece root's own space, removes the snap points beyond the cut and
    ///     the snow parts, and replaces the floor's box collider with a triangular prism of the same height.
    /// </summary>
    private static bool Build(GameObject prefab, string name, Vector3 cutNormal, bool planksAlongCut)
    {
        var root = prefab.transform;
        // The new collider takes its height from the floor's own box collider.
        var colliderTransform = root.Find("collider");
        var colliderBox = colliderTransform ? colliderTransform.GetComponent<BoxCollider>() : null;
        if (colliderBox == null)
        {
            TelvaTiaPlugin.Log.LogWarning($"{name}: '{BasePrefab}' has no 'collider' box; skipped.");
            return false;
        }

        var cut = false;
        foreach (var state in new[] { "New", "Worn", "Broken" }.Select(n => root.Find(n))
                     .Where(s => s != null))
            foreach (var filter in state.GetComponentsInChildren<MeshFilter>(true)
                         .Where(f => f.sharedMesh != null))
            {
                var original = MeshData.From(filter.sharedMesh);
                if (original == null)
                {
                    TelvaTiaPlugin.Log.LogWarning($"{name}: '{filter.sharedMesh.name}' can't be read; skipped.");
                    // Meshes cut before this point stay cut, but the piece is not registered.
                    return false;
                }

                // Maps the mesh into the root's space, where the cut plane passes through the
                // root's origin. The inverse below brings the result back, so the filter's own
                // transform is unchanged.
                var localMatrix = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var inLocalSpace = new MeshData().Append(original, localMatrix);
                var cutLocal = planksAlongCut ? AlongCut(inLocalSpace, cutNormal) : inLocalSpace.Cut(cutNormal, 0f);
                filter.sharedMesh = new MeshData().Append(cutLocal, localMatrix.inverse)
                    .ToMesh(filter.sharedMesh.name + "_landebex_triangle");
                cut = true;
            }

        if (!cut)
        {
            TelvaTiaPlugin.Log.LogWarning($"{name}: '{BasePrefab}' has no New, Worn or Broken meshes; skipped.");
            return false;
        }

        // The meshes shrank, so the LOD group's bounds are measured again.
        var lodGroup = prefab.GetComponent<LODGroup>();
        if (lodGroup) lodGroup.RecalculateBounds();

        // The children are copied to a list first, because destroying them while walking the
        // transform would change what is being enumerated.
        foreach (var t in root.Cast<Transform>().ToList())
        {
            var point = root.InverseTransformPoint(t.position);
            var childName = t.name;
            // The 0.01 margin keeps snap points lying on the diagonal, where the dot product is 0.
            // Only points beyond the cut are dropped.
            var beyondCut = childName.StartsWith("$hud_snappoint") && Vector3.Dot(cutNormal, point) > 0.01f;
            if (beyondCut || childName.Contains("snow"))
                UnityEngine.Object.DestroyImmediate(t.gameObject);
        }

        // The height comes from the box measured in root space, so a rotated or scaled collider
        // child still gives the right bottom and top.
        var bounds = BoxBoundsInPiece(colliderBox, root);
        // For (1, 0, 1) the four corners' dot products are about -0.71, 0, 0.71 and 0, so three
        // corners remain. The triangle list below assumes exactly three.
        var corners = new[]
        {
            new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f)
        }.Where(c => Vector3.Dot(cutNormal, new Vector3(c.x, 0, c.y)) <= 0.01f).ToArray();
        var mesh = new Mesh { name = "Landebex_triangle_floor_collider" };
        // Vertex 2i is corner i at the box's bottom, and 2i+1 is the same corner at its top.
        mesh.SetVertices(corners.SelectMany(c => new[]
            { new Vector3(c.x, bounds.min.y, c.y), new Vector3(c.x, bounds.max.y, c.y) }).ToList());
        // The first two triangles close the bottom and top. The other six make two per side wall,
        // going corner 0 to 1, 1 to 2, then 2 to 0.
        mesh.SetTriangles(new[] { 0, 2, 4, 1, 5, 3, 0, 1, 2, 2, 1, 3, 2, 3, 4, 4, 3, 5, 4, 5, 0, 0, 5, 1 }, 0);
        mesh.RecalculateBounds();

        // Takes the name and layer of the collider it replaces.
        var go = new GameObject("collider") { layer = colliderBox.gameObject.layer };
        go.transform.SetParent(root, false);
        var mc = go.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;
        // The prism is convex, so marking the collider convex loses none of its shape.
        mc.convex = true;
        mc.sharedMaterial = colliderBox.sharedMaterial;
        // The old collider is removed only after its layer and material have been copied.
        UnityEngine.Object.DestroyImmediate(colliderTransform.gameObject);

        return true;
    }

    /// <summary>
    ///     Stretches the floor's planks, turns them to run along the cut edge, pushes them back against that edge and
    ///     trims them to the tile.
    /// </summary>
    private static MeshData AlongCut(MeshData floor, Vector3 cutNormal)
    {
        // Maps the floor's z onto y, so ExtendY acts along the floor's z axis. The inverse turns
        // the result back.
        var vertical = Matrix4x4.identity;
        vertical.SetColumn(1, new Vector4(0, 0, -1, 0));
        vertical.SetColumn(2, new Vector4(0, 1, 0, 0));
        var horizontal = new MeshData()
            .Append(new MeshData().Append(floor, vertical).ExtendY(0f, BevelledPlankLength, 1f), vertical.inverse);

        // A quarter turn so the second stretch runs across the planks.
        var quarterTurn = Matrix4x4.identity;
        // Maps x onto y, so this ExtendY acts along the floor's x axis.
        quarterTurn.SetColumn(0, new Vector4(0, 1, 0, 0));
        quarterTurn.SetColumn(1, new Vector4(-1, 0, 0, 0));
        // 1/√2 ≈ 0.707 is the distance from a 1x1 tile's diagonal to the far corner of either
        // half.
        var planks = new MeshData().Append(
            new MeshData().Append(horizontal, quarterTurn).ExtendY(0f, 1f / Mathf.Sqrt(2f), 1f),
            quarterTurn.inverse);

        var across = cutNormal.normalized;
        // For across = (1, 0, 1)/√2 this gives side = (-1, 0, 1)/√2, which runs along the cut.
        var side = Vector3.Cross(across, Vector3.up).normalized;
        var toCut = Matrix4x4.identity;
        // Local x becomes the cut normal and local z the cut direction, while y stays up.
        toCut.SetColumn(0, across);
        toCut.SetColumn(1, Vector3.up);
        toCut.SetColumn(2, side);
        var aligned = new MeshData().Append(planks, toCut);

        // reach is the mesh's furthest point along the cut normal. Moving back by it puts that
        // point on the diagonal and the whole mesh on the kept side.
        var reach = aligned.Positions.Max(p => Vector3.Dot(p, across));
        // The two trims sit at x = -0.5 and z = -0.5, the tile edges that bound the half kept for
        // the (1, 0, 1) normal.
        return new MeshData().Append(aligned, Matrix4x4.Translate(-across * reach)).Cut(new Vector3(-1f, 0, 0), 0.5f)
            .Cut(new Vector3(0, 0, -1f), 0.5f);
    }

    private static Bounds BoxBoundsInPiece(BoxCollider box, Transform root)
    {
        // All eight corners are taken because a rotated child box is not axis-aligned in root
        // space. The bounds start as a point at the centre and grow.
        var toPiece = root.worldToLocalMatrix * box.transform.localToWorldMatrix;
        var half = box.size / 2f;
        var bounds = new Bounds(toPiece.MultiplyPoint3x4(box.center), Vector3.zero);
        foreach (var sx in new[] { -1f, 1f })
        foreach (var sy in new[] { -1f, 1f })
        foreach (var sz in new[] { -1f, 1f })
            bounds.Encapsulate(toPiece.MultiplyPoint3x4(box.center +
                                                        Vector3.Scale(half, new Vector3(sx, sy, sz))));
        return bounds;
    }
}
