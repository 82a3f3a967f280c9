using System.Collections.Generic;
using UnityEngine;

namespace TelvaTia.Meshes;

/// <summary>
///     A quad-faced cuboid mesh for the spawner: 24 vertices (4 per face, so each face keeps its own flat normal and its
///     own copy of the region's slice), box-projected UVs, and the winding worked out per face from the face's own
///     geometry so no face is ever drawn inside out.
/// </summary>
internal static class BoxMesh
{
    private static readonly Vector3[] FaceNormals =
    {
        Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
    };

    /// <summary>
    ///     Builds a cuboid of the given <paramref name="size" /> whose faces map onto regions of a shared texture sheet:
    ///     a face whose longer side is at least <paramref name="elongation" />x its shorter side gets
    ///     <paramref name="longRegion" />, every other face gets <paramref name="squareRegion" />. On each face the
    ///     region's long direction follows the face's longer side.
    ///     Texture coordinates are box-projected in the 0-1 square of each region rather than from a material-wide
    ///     wrapping, so a texture packing several looks can give each one its own slice.
    /// </summary>
    public static Mesh Create(string name, Vector3 size, Rect longRegion, Rect squareRegion,
        float elongation = 3f)
    {
        var half = size / 2f;
        var positions = new List<Vector3>(24);
        var normals = new List<Vector3>(24);
        var uvs = new List<Vector2>(24);
        var triangles = new List<int>(36);

        foreach (var normal in FaceNormals)
        {
            // Two orthogonal directions in the face's plane.
            var side = new Vector3(normal.y, normal.z, normal.x);
            // For Vector3.right, side is forward and other is down. A cyclic swap of a unit axis
            // gives another axis, so side always lies in the face's plane.
            var other = Vector3.Cross(normal, side);
            var sideLength = Mathf.Abs(Vector3.Dot(size, side));
            var otherLength = Mathf.Abs(Vector3.Dot(size, other));
            // A tie counts as side being the longer one.
            var onlyLongAxis = sideLength >= otherLength;
            // With size (3, 1, 1) and elongation 3, the top face is 3 by 1 and gets longRegion,
            // while the end faces are 1 by 1 and get squareRegion.
            var region = Mathf.Max(sideLength, otherLength) >= elongation * Mathf.Min(sideLength, otherLength)
                ? longRegion
                : squareRegion;

            var center = Vector3.Scale(normal, half);
            var sideOffset = Vector3.Scale(side, half);
            var otherOffset = Vector3.Scale(other, half);
            var corners = new[]
            {
                center - sideOffset - otherOffset, center + sideOffset - otherOffset,
                center + sideOffset + otherOffset, center - sideOffset + otherOffset
            };

            var start = positions.Count;
            foreach (var corner in corners)
            {
                positions.Add(corner);
                normals.Add(normal);
                // Each corner lands on 0 or 1, as ±length/2 / length + 0.5. A zero size component
                // divides by zero here.
                var u = Vector3.Dot(corner, side) / sideLength + 0.5f;
                var v = Vector3.Dot(corner, other) / otherLength + 0.5f;
                // u and v swap when other is longer, so the region's u always runs along the
                // face's longer side.
                var alongU = onlyLongAxis ? u : v;
                var alongV = onlyLongAxis ? v : u;
                uvs.Add(new Vector2(region.x + alongU * region.width, region.y + alongV * region.height));
            }

            // Corner order 0-1-2 faces outward exactly when its edge cross product points along
            // the normal. Otherwise the triangles are emitted in reverse.
            var windsOutward = Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), normal) > 0;
            triangles.AddRange(windsOutward
                ? new[] { start, start + 1, start + 2, start, start + 2, start + 3 }
                : new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }

        var mesh = new Mesh { name = name };
        mesh.SetVertices(positions);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        // Tangents are computed so normal-mapped materials shade correctly.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
