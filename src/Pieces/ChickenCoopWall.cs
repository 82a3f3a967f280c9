using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelvaTia.Meshes;
using UnityEngine;

namespace TelvaTia.Pieces
{
    // "Landebex's Chicken Coop Wall" (Landebex_chicken_coop_wall): a 2x2 wall of wooden
    // bars with Iron Wall 2x2's bars and spacing. Costs wood.
    internal static class ChickenCoopWall
    {
        private const string PrefabName = "Landebex_chicken_coop_wall";
        private const string BasePrefab = "iron_wall_2x2";
        private const string Description =
            "A 2x2 wall of wooden bars for the coop: plenty of light and air for "
            + "Hen Solo and Cluckbacca, and no way in for the wolves. For Renlelia.";

        public static void Register()
        {
            // A missing base or material skips the piece before anything is built.
            if (PrefabManager.Instance.GetPrefab(BasePrefab) == null
                || !CoopWood.TryGetMaterials(out Material wood, out Material worn))
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "'iron_wall_2x2' or the wood pole's material not found; chicken coop wall skipped.");
                return;
            }

            var config = new PieceConfig
            {
                Name = "Landebex's Chicken Coop Wall",
                Description = Description,
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = CoopWood.Station,
                Requirements = CoopWood.Cost,
            };

            // Cloned off Iron Wall 2x2, so it snaps and tiles like the iron wall.
            var piece = new CustomPiece(PrefabName, BasePrefab, config);
            // When Build fails, AddPiece is never reached.
            if (!Build(piece.PiecePrefab, wood, worn)) return;

            CoopWood.MakeWooden(piece.PiecePrefab);
            piece.PiecePrefab.AddComponent<Patches.SeeThrough>();

            Sprite icon = RenderManager.Instance.Render(
                piece.PiecePrefab, RenderManager.IsometricRotation);
            if (icon != null) piece.Piece.m_icon = icon;
            else TelvaTiaPlugin.Log.LogWarning(
                "Chicken coop wall: icon render failed; using the Cage Wall's icon.");
            PieceManager.Instance.AddPiece(piece);
        }

        // Returns false when a mesh can't be read or none was found; the piece
        // is then not registered.
        private static bool Build(GameObject prefab, Material wood, Material worn)
        {
            // One rewrapped mesh per source mesh, so shared meshes stay shared.
            // Parts under a parent other than "New" get the worn material.
            var rewrapped = new Dictionary<Mesh, Mesh>();
            foreach (MeshFilter meshFilter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = meshFilter.GetComponent<MeshRenderer>();
                // Filters without a renderer or a mesh are skipped and not counted.
                if (renderer == null || meshFilter.sharedMesh == null) continue;
                // Keyed by source mesh, so a mesh used by several filters is converted once and
                // stays shared.
                if (!rewrapped.TryGetValue(meshFilter.sharedMesh, out Mesh mesh))
                {
                    MeshData data = MeshData.From(meshFilter.sharedMesh);
                    if (data == null)
                    {
                        TelvaTiaPlugin.Log.LogWarning(
                            "Chicken coop wall: '" + meshFilter.name + "' can't be read; skipped.");
                        return false;
                    }
                    mesh = WoodGrain.Rewrap(data)
                        .ToMesh(meshFilter.sharedMesh.name + "_landebex_wood");
                    rewrapped[meshFilter.sharedMesh] = mesh;
                }
                meshFilter.sharedMesh = mesh;
                // A filter on the root has no parent and gets the plain wood.
                bool wornPart = meshFilter.transform.parent != null
                    && meshFilter.transform.parent.name != "New";
                renderer.sharedMaterial = wornPart ? worn : wood;
            }
            // False when no mesh was converted at all.
            return rewrapped.Count > 0;
        }
    }
}
