using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TelvaTia.Meshes
{
    // An editable copy of a mesh: index-aligned vertex lists and one triangle list. Every edit
    // returns a new MeshData, except Append, which adds to this one so calls can chain.
    internal sealed class MeshData
    {
        // Vertices closer than this (0.1 mm) count as the same point.
        private const float Weld = 10000f;
        private const float PlaneTolerance = 1e-5f;

        public List<Vector3> Positions { get; } = new List<Vector3>();
        public List<Vector3> Normals { get; } = new List<Vector3>();
        public List<Vector2> Uvs { get; } = new List<Vector2>();
        public List<int> Triangles { get; } = new List<int>();
        public int TriangleCount => Triangles.Count / 3;

        // Null when the mesh can't be read; the triangles of every sub-mesh are taken.
        public static MeshData From(Mesh mesh)
        {
            if (mesh == null || !mesh.isReadable)
            {
                return null;
            }

            var data = new MeshData();
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uv = mesh.uv;
            data.Positions.AddRange(vertices);
            // A mesh without normals or uvs gets zeros, so the lists stay index-aligned.
            data.Normals.AddRange(normals.Length == vertices.Length ? normals : new Vector3[vertices.Length]);
            data.Uvs.AddRange(uv.Length == vertices.Length ? uv : new Vector2[vertices.Length]);
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                data.Triangles.AddRange(mesh.GetTriangles(s));
            }
            return data;
        }

        public MeshData Append(MeshData other, Matrix4x4 matrix)
        {
            int offset = Positions.Count;
            // Normals go through the inverse transpose, so they stay perpendicular under uneven
            // scaling.
            Matrix4x4 normalMatrix = matrix.inverse.transpose;
            for (int i = 0; i < other.Positions.Count; i++)
            {
                Positions.Add(matrix.MultiplyPoint3x4(other.Positions[i]));
                Normals.Add(normalMatrix.MultiplyVector(other.Normals[i]).normalized);
                Uvs.Add(other.Uvs[i]);
            }

            // A mirroring matrix turns the faces inside out, so their winding is reversed.
            bool mirrored = matrix.determinant < 0f;
            for (int t = 0; t < other.Triangles.Count; t += 3)
            {
                Triangles.Add(offset + other.Triangles[t]);
                Triangles.Add(offset + other.Triangles[t + (mirrored ? 2 : 1)]);
                Triangles.Add(offset + other.Triangles[t + (mirrored ? 1 : 2)]);
            }
            return this;
        }

        // The part where dot(normal, p) <= d. Triangles crossing the plane are split on it; the
        // opening is left open.
        public MeshData Clip(Vector3 normal, float d)
        {
            var result = new MeshData();
            var kept = new Dictionary<int, int>();
            var split = new Dictionary<(int, int), int>();
            float Side(int i) => Vector3.Dot(normal, Positions[i]) - d;

            int Keep(int i)
            {
                if (!kept.TryGetValue(i, out int index))
                {
                    index = kept[i] = result.Add(Positions[i], Normals[i], Uvs[i]);
                }
                return index;
            }

            // A vertex on an edge is made once, so the triangles on both sides of the edge share it.
            int Split(int a, int b)
            {
                (int, int) key = a < b ? (a, b) : (b, a);
                if (!split.TryGetValue(key, out int index))
                {
                    float t = Side(key.Item1) / (Side(key.Item1) - Side(key.Item2));
                    index = split[key] = result.Add(
                        Positions[key.Item1] + (Positions[key.Item2] - Positions[key.Item1]) * t,
                        (Normals[key.Item1] + (Normals[key.Item2] - Normals[key.Item1]) * t).normalized,
                        Uvs[key.Item1] + (Uvs[key.Item2] - Uvs[key.Item1]) * t);
                }
                return index;
            }

            for (int t = 0; t < Triangles.Count; t += 3)
            {
                // Walks the triangle's edges in order, so the polygon left keeps the winding.
                var polygon = new List<int>(4);
                for (int k = 0; k < 3; k++)
                {
                    int a = Triangles[t + k];
                    int b = Triangles[t + (k + 1) % 3];
                    bool aIn = Side(a) <= PlaneTolerance;
                    bool bIn = Side(b) <= PlaneTolerance;
                    if (aIn)
                    {
                        polygon.Add(Keep(a));
                    }
                    if (aIn != bIn && Mathf.Abs(Side(a)) > PlaneTolerance && Mathf.Abs(Side(b)) > PlaneTolerance)
                    {
                        polygon.Add(Split(a, b));
                    }
                }
                for (int k = 1; k + 1 < polygon.Count; k++)
                {
                    result.Triangles.AddRange(new[] { polygon[0], polygon[k], polygon[k + 1] });
                }
            }
            return result;
        }

        // Clip, with each opening closed by a flat face in the plane. The openings are taken as
        // convex, as a cut box's are.
        public MeshData Cut(Vector3 normal, float d)
        {
            MeshData result = Clip(normal, d);
            Vector3 n = normal.normalized;
            bool OnPlane(Vector3 p) => Mathf.Abs(Vector3.Dot(normal, p) - d) <= PlaneTolerance * 10f;

            // Edges used by one triangle only, matched by position, and lying in the plane.
            var uses = new Dictionary<(Vector3Int, Vector3Int), int>();
            var ends = new Dictionary<(Vector3Int, Vector3Int), (Vector3, Vector3)>();
            for (int t = 0; t < result.Triangles.Count; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3 a = result.Positions[result.Triangles[t + k]];
                    Vector3 b = result.Positions[result.Triangles[t + (k + 1) % 3]];
                    (Vector3Int, Vector3Int) key = EdgeKey(a, b);
                    uses[key] = uses.TryGetValue(key, out int count) ? count + 1 : 1;
                    ends[key] = (a, b);
                }
            }

            // The open edges are grouped into openings by their shared points.
            var parent = new Dictionary<Vector3Int, Vector3Int>();
            Vector3Int Root(Vector3Int p)
            {
                while (!parent[p].Equals(p))
                {
                    p = parent[p];
                }
                return p;
            }

            var points = new Dictionary<Vector3Int, Vector3>();
            foreach (KeyValuePair<(Vector3Int, Vector3Int), int> edge in uses.Where(e => e.Value == 1))
            {
                (Vector3 a, Vector3 b) = ends[edge.Key];
                if (!OnPlane(a) || !OnPlane(b))
                {
                    continue;
                }
                foreach (Vector3 p in new[] { a, b })
                {
                    if (!parent.ContainsKey(Key(p)))
                    {
                        parent[Key(p)] = Key(p);
                        points[Key(p)] = p;
                    }
                }
                Vector3Int ra = Root(edge.Key.Item1);
                Vector3Int rb = Root(edge.Key.Item2);
                if (!ra.Equals(rb))
                {
                    parent[ra] = rb;
                }
            }

            // Each opening is fanned from its centre, in angle order around the normal, facing out.
            Vector3 across = Mathf.Abs(n.y) < 0.9f ? Vector3.Cross(n, Vector3.up).normalized : Vector3.Cross(n, Vector3.right).normalized;
            Vector3 along = Vector3.Cross(n, across);
            foreach (IGrouping<Vector3Int, Vector3> opening in points.Keys.GroupBy(Root, k => points[k]))
            {
                List<Vector3> ring = opening.ToList();
                if (ring.Count < 3)
                {
                    continue;
                }
                Vector3 centre = ring.Aggregate(Vector3.zero, (sum, p) => sum + p) / ring.Count;
                ring.Sort((p, q) => Angle(p - centre).CompareTo(Angle(q - centre)));
                float Angle(Vector3 v) => Mathf.Atan2(Vector3.Dot(v, along), Vector3.Dot(v, across));
                Vector2 Uv(Vector3 p) => new Vector2(Vector3.Dot(p, across), Vector3.Dot(p, along));
                int middle = result.Add(centre, n, Uv(centre));
                int first = result.Positions.Count;
                foreach (Vector3 p in ring)
                {
                    result.Add(p, n, Uv(p));
                }
                for (int i = 0; i < ring.Count; i++)
                {
                    int a = first + i;
                    int b = first + (i + 1) % ring.Count;
                    bool outward = Vector3.Dot(Vector3.Cross(result.Positions[a] - centre, result.Positions[b] - centre), n) > 0f;
                    result.Triangles.AddRange(outward ? new[] { middle, a, b } : new[] { middle, b, a });
                }
            }
            return result;
        }

        // A new MeshData of the islands whose bounds pass, and those islands' bounds. Islands are
        // triangles joined through shared or coincident vertices.
        public MeshData KeepIslands(Func<Bounds, bool> keep, out List<Bounds> kept)
        {
            int[] island = IslandOf();
            Dictionary<int, Bounds> bounds = IslandBounds(island, out List<int> order);

            var keptIslands = new HashSet<int>(order.Where(root => keep(bounds[root])));
            kept = order.Where(keptIslands.Contains).Select(root => bounds[root]).ToList();
            return Select(t => keptIslands.Contains(island[Triangles[t]]));
        }

        // Each island's bounds over the vertices its triangles use, and the islands in the order
        // their first triangles come.
        internal Dictionary<int, Bounds> IslandBounds(int[] island, out List<int> order)
        {
            var bounds = new Dictionary<int, Bounds>();
            order = new List<int>();
            foreach (int v in Triangles)
            {
                int root = island[v];
                if (bounds.TryGetValue(root, out Bounds b))
                {
                    b.Encapsulate(Positions[v]);
                    bounds[root] = b;
                }
                else
                {
                    bounds[root] = new Bounds(Positions[v], Vector3.zero);
                    order.Add(root);
                }
            }
            return bounds;
        }

        // For each vertex, the island it belongs to.
        internal int[] IslandOf()
        {
            int[] parent = Enumerable.Range(0, Positions.Count).ToArray();
            int Root(int i) => Find(parent, i);
            void Join(int a, int b) => parent[Root(a)] = Root(b);

            var seen = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < Positions.Count; i++)
            {
                Vector3Int key = Key(Positions[i]);
                if (seen.TryGetValue(key, out int other))
                {
                    Join(i, other);
                }
                else
                {
                    seen[key] = i;
                }
            }
            for (int t = 0; t < Triangles.Count; t += 3)
            {
                Join(Triangles[t], Triangles[t + 1]);
                Join(Triangles[t], Triangles[t + 2]);
            }
            return Enumerable.Range(0, Positions.Count).Select(Root).ToArray();
        }

        // For each triangle, the number of the flat face it belongs to: triangles sharing an edge
        // with normals that agree to within the tolerance are one face.
        public int[] FlatFaces(float tolerance)
        {
            int count = TriangleCount;
            int[] parent = Enumerable.Range(0, count).ToArray();
            int Root(int i) => Find(parent, i);

            var normals = Enumerable.Range(0, count).Select(FaceNormal).ToArray();
            var byEdge = new Dictionary<(Vector3Int, Vector3Int), List<int>>();
            for (int t = 0; t < count; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    var key = EdgeKey(Positions[Triangles[3 * t + k]], Positions[Triangles[3 * t + (k + 1) % 3]]);
                    if (!byEdge.TryGetValue(key, out List<int> list))
                    {
                        byEdge[key] = list = new List<int>();
                    }
                    foreach (int other in list.Where(o => Vector3.Dot(normals[o], normals[t]) >= tolerance))
                    {
                        parent[Root(other)] = Root(t);
                    }
                    list.Add(t);
                }
            }

            var numbers = new Dictionary<int, int>();
            return Enumerable.Range(0, count)
                .Select(t => numbers.TryGetValue(Root(t), out int n) ? n : numbers[Root(t)] = numbers.Count)
                .ToArray();
        }

        // The triangles for which predicate(centre, normal) holds, asked once each, in order.
        public MeshData Where(Func<Vector3, Vector3, bool> predicate)
        {
            var keep = new bool[TriangleCount];
            for (int t = 0; t < keep.Length; t++)
            {
                Vector3 centre = (Positions[Triangles[3 * t]] + Positions[Triangles[3 * t + 1]] + Positions[Triangles[3 * t + 2]]) / 3f;
                keep[t] = predicate(centre, FaceNormal(t));
            }
            return Select(t => keep[t / 3]);
        }

        // Every y goes to pivot + (y - pivot) * scale. grainScale 1 keeps the texture's density
        // along the stretch, 0 stretches the texture with the mesh.
        public MeshData ExtendY(float pivot, float scale, float grainScale)
        {
            return Remap(y => pivot + (y - pivot) * scale, _ => scale, grainScale, true);
        }

        // A copy spanning y from 0 to height. The end bands that are kept move with their end
        // and keep their shape; the rest stretches between them.
        public MeshData ResizeAlongY(float height, bool stretchTexture, bool keepBottomBand, bool turnNormals,
            bool keepTopBand, float band)
        {
            if (Positions.Count == 0)
            {
                return Remap(y => y, _ => 1f, 0f, false);
            }
            float bottom = Positions.Min(p => p.y);
            float top = Positions.Max(p => p.y);
            float low = keepBottomBand ? band : 0f;
            float high = keepTopBand ? band : 0f;
            float source = top - bottom - low - high;
            // A source no longer than its bands is scaled whole.
            if (source <= 0f)
            {
                low = high = 0f;
                source = top - bottom;
            }
            float scale = (height - low - high) / Mathf.Max(source, 1e-6f);
            return Remap(
                y => y <= bottom + low ? y - bottom
                    : y >= top - high ? height - (top - y)
                    : low + (y - bottom - low) * scale,
                y => y <= bottom + low || y >= top - high ? 1f : scale,
                stretchTexture ? 0f : 1f, turnNormals);
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(Positions);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, Uvs);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateBounds();
            // Tangents come from the uvs, so they are worked out after them.
            mesh.RecalculateTangents();
            return mesh;
        }

        // Moves every y through map. Normals follow the local stretch; the uvs move by their rate
        // of change along y, times grain, so the texture keeps its density where grain is 1.
        private MeshData Remap(Func<float, float> map, Func<float, float> stretch, float grain, bool turnNormals)
        {
            var result = new MeshData();
            result.Triangles.AddRange(Triangles);
            Vector2[] rate = grain != 0f ? UvRateAlongY() : null;
            float origin = Positions.Count > 0 ? Positions.Min(p => p.y) : 0f;
            float shift = origin - map(origin);
            for (int i = 0; i < Positions.Count; i++)
            {
                Vector3 p = Positions[i];
                float y = map(p.y);
                Vector3 n = Normals[i];
                result.Positions.Add(new Vector3(p.x, y, p.z));
                result.Normals.Add(turnNormals ? new Vector3(n.x, n.y / stretch(p.y), n.z).normalized : n);
                result.Uvs.Add(rate == null ? Uvs[i] : Uvs[i] + rate[i] * ((y - p.y + shift) * grain));
            }
            return result;
        }

        // How fast each vertex's uv changes as y rises along its first triangle's plane.
        private Vector2[] UvRateAlongY()
        {
            var rate = new Vector2[Positions.Count];
            var done = new bool[Positions.Count];
            for (int t = 0; t < Triangles.Count; t += 3)
            {
                int a = Triangles[t], b = Triangles[t + 1], c = Triangles[t + 2];
                Vector3 e1 = Positions[b] - Positions[a];
                Vector3 e2 = Positions[c] - Positions[a];
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                // Up as seen within the triangle's plane, written as a mix of its two edges.
                Vector3 up = Vector3.up - n * Vector3.Dot(Vector3.up, n);
                float d11 = Vector3.Dot(e1, e1), d12 = Vector3.Dot(e1, e2), d22 = Vector3.Dot(e2, e2);
                float det = d11 * d22 - d12 * d12;
                Vector2 r = default;
                if (up.sqrMagnitude > 1e-8f && Mathf.Abs(det) > 1e-12f)
                {
                    float u1 = Vector3.Dot(up, e1), u2 = Vector3.Dot(up, e2);
                    float alpha = (u1 * d22 - u2 * d12) / det;
                    float beta = (u2 * d11 - u1 * d12) / det;
                    r = ((Uvs[b] - Uvs[a]) * alpha + (Uvs[c] - Uvs[a]) * beta) / up.sqrMagnitude;
                }
                foreach (int v in new[] { a, b, c })
                {
                    if (!done[v])
                    {
                        rate[v] = r;
                        done[v] = true;
                    }
                }
            }
            return rate;
        }

        private int Add(Vector3 position, Vector3 normal, Vector2 uv)
        {
            Positions.Add(position);
            Normals.Add(normal);
            Uvs.Add(uv);
            return Positions.Count - 1;
        }

        // The triangles whose first index passes, with only the vertices they use.
        private MeshData Select(Func<int, bool> keepTriangle)
        {
            var result = new MeshData();
            var remap = new Dictionary<int, int>();
            for (int t = 0; t < Triangles.Count; t += 3)
            {
                if (!keepTriangle(t))
                {
                    continue;
                }
                for (int k = 0; k < 3; k++)
                {
                    int v = Triangles[t + k];
                    if (!remap.TryGetValue(v, out int index))
                    {
                        index = remap[v] = result.Add(Positions[v], Normals[v], Uvs[v]);
                    }
                    result.Triangles.Add(index);
                }
            }
            return result;
        }

        // The root of i in a union-find forest, halving the path on the way.
        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                i = parent[i] = parent[parent[i]];
            }
            return i;
        }

        private Vector3 FaceNormal(int t)
        {
            Vector3 a = Positions[Triangles[3 * t]];
            return Vector3.Cross(Positions[Triangles[3 * t + 1]] - a, Positions[Triangles[3 * t + 2]] - a).normalized;
        }

        private static Vector3Int Key(Vector3 p) => Vector3Int.RoundToInt(p * Weld);

        private static (Vector3Int, Vector3Int) EdgeKey(Vector3 a, Vector3 b)
        {
            Vector3Int ka = Key(a), kb = Key(b);
            bool ordered = ka.x < kb.x || ka.x == kb.x && (ka.y < kb.y || ka.y == kb.y && ka.z <= kb.z);
            return ordered ? (ka, kb) : (kb, ka);
        }
    }
}
