using UnityEngine;

namespace TelvaTia.Meshes
{
    // A box mesh whose faces take their UVs from one of two texture regions: faces that are at least
    // 'elongation' times longer than wide use the long region, the others the square one.
    internal static class BoxMesh
    {
        private static readonly Vector3[] FaceNormals =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
        };

        public static Mesh Create(string name, Vector3 size, Rect longRegion, Rect squareRegion, float elongation = 3f)
        {
            Vector3 h = size / 2f;
            var vertices = new System.Collections.Generic.List<Vector3>(24);
            var normals = new System.Collections.Generic.List<Vector3>(24);
            var uv = new System.Collections.Generic.List<Vector2>(24);
            var triangles = new System.Collections.Generic.List<int>(36);

            foreach (Vector3 n in FaceNormals)
            {
                // Any vector perpendicular to the normal becomes the face's 'across' axis (the first
                // cyclic rotation of the normal components does the job).
                Vector3 across = new Vector3(n.y, n.z, n.x);
                // The cross product of two perpendicular unit axes completes the face's frame with
                // a third axis.
                Vector3 longAxis = Vector3.Cross(n, across);

                float sizeAcross = Mathf.Abs(Vector3.Dot(size, across));
                float sizeLong = Mathf.Abs(Vector3.Dot(size, longAxis));
                bool horizontalLong = sizeAcross >= sizeLong;
                // For a 1.84 × 0.04 × 0.28 louvre with elongation 3, the 1.84 × 0.28 face is 6.6
                // times longer than wide and gets the long region.
                Rect region = Mathf.Max(sizeAcross, sizeLong) >= elongation * Mathf.Min(sizeAcross, sizeLong)
                    ? longRegion
                    : squareRegion;

                Vector3 center = Vector3.Scale(n, h);
                Vector3 perp = Vector3.Scale(across, h);
                Vector3 along = Vector3.Scale(longAxis, h);
                Vector3[] corners =
                {
                    center - perp - along,
                    center + perp - along,
                    center + perp + along,
                    center - perp + along,
                };

                int start = vertices.Count;
                foreach (Vector3 c in corners)
                {
                    vertices.Add(c);
                    normals.Add(n);
                    // Each corner's coordinate along an axis is ±half the size, so dividing by the
                    // size and adding 0.5 gives 0 or 1.
                    float aLong = Vector3.Dot(c, across) / sizeAcross + 0.5f;
                    float bLong = Vector3.Dot(c, longAxis) / sizeLong + 0.5f;
                    // The face's longer side runs along the region's width.
                    float x = horizontalLong ? aLong : bLong;
                    float y = horizontalLong ? bLong : aLong;
                    uv.Add(new Vector2(region.x + x * region.width, region.y + y * region.height));
                }

                // Wind the triangles so the face points outward, whichever way the corners turn.
                bool ccw = Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), n) > 0f;
                triangles.AddRange(ccw
                    ? new[] { start, start + 1, start + 2, start, start + 2, start + 3 }
                    : new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            // Tangents are computed after the UVs are set, since they are derived from them.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
