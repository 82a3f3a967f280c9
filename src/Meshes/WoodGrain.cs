using System.Collections.Generic;
using UnityEngine;

namespace TelvaTia.Meshes
{
    // The wooden look given to meshes and materials made for iron: a still wood material, and
    // uvs that run the grain along each part.
    internal static class WoodGrain
    {
        private const string RippleProperty = "_RippleDistance";
        // One repeat of the wood texture every two metres along the grain.
        private const float GrainPerMetre = 0.5f;

        // A copy of the material whose ripple is turned off, so the wood stays still. The source
        // is left unchanged; null gives null.
        public static Material Steady(Material material)
        {
            if (material == null)
            {
                return null;
            }

            var copy = new Material(material) { name = material.name + "_landebex_steady" };
            if (copy.HasProperty(RippleProperty))
            {
                copy.SetFloat(RippleProperty, 0f);
            }
            return copy;
        }

        // A copy with new uvs: v runs along each island's longest side and u across it, on the
        // other side that lies in the face, so every bar reads as a wooden pole.
        public static MeshData Rewrap(MeshData data)
        {
            var copy = new MeshData().Append(data, Matrix4x4.identity);
            int[] island = copy.IslandOf();
            Dictionary<int, Bounds> bounds = copy.IslandBounds(island, out _);

            for (int i = 0; i < copy.Positions.Count; i++)
            {
                // A vertex no triangle uses is never drawn, and keeps its uv.
                if (!bounds.TryGetValue(island[i], out Bounds b))
                {
                    continue;
                }

                Vector3 size = b.size;
                int along = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                int first = (along + 1) % 3;
                int second = (along + 2) % 3;
                // Of the two other axes, the one the face's normal leans on least lies in the face.
                Vector3 normal = copy.Normals[i];
                int across = Mathf.Abs(normal[first]) <= Mathf.Abs(normal[second]) ? first : second;
                Vector3 p = copy.Positions[i] - b.min;
                copy.Uvs[i] = new Vector2(p[across] / Mathf.Max(size[across], 1e-4f), p[along] * GrainPerMetre);
            }
            return copy;
        }
    }
}
