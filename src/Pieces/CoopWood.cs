using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace TelvaTia.Pieces
{
    /// <summary>
    /// Shared cost, station, materials and effects that make the coop pieces wooden.
    /// </summary>
    internal static class CoopWood
    {
        private const string PolePrefab = "wood_pole";
        private const string DoorPrefab = "wood_door";

        /// <summary>
        /// A new array is made on every read, so one piece changing its requirements never alters
        /// another's.
        /// </summary>
        public static RequirementConfig[] Cost =>
            new[] { new RequirementConfig("Wood", 2, 0, true) };

        public static string Station => CraftingStations.Workbench;

        /// <summary>The wood pole's "New" and "WornBroken" materials, passed through
        /// the steady wood grain; the worn one falls back to the new one. Returns false
        /// when no wood material was found.</summary>
        public static bool TryGetMaterials(out Material wood, out Material worn)
        {
            var pole = PrefabManager.Instance.GetPrefab(PolePrefab);
            // With no pole prefab the array is empty, so both lookups below find nothing instead
            // of throwing.
            MeshRenderer[] renderers = pole
                ? pole.GetComponentsInChildren<MeshRenderer>(true)
                : new MeshRenderer[0];
            // This matches the renderer's object name exactly and takes the first one found,
            // inactive ones included.
            wood = Meshes.WoodGrain.Steady(renderers
                .FirstOrDefault(r => r.name == "New")?.sharedMaterial);
            worn = Meshes.WoodGrain.Steady(renderers
                .FirstOrDefault(r => r.name == "WornBroken")?.sharedMaterial)
                ?? wood;
            return wood != null;
        }

        /// <summary>Sets the wood material type and takes the wood door's hit, destroyed
        /// and place effects, damage modifiers, and door open and close effects.</summary>
        public static void MakeWooden(GameObject prefab)
        {
            // Each part is guarded on its own. A missing door prefab still leaves the material
            // type set to Wood, and door effects apply only to prefabs with a Door.
            GameObject doorPrefab = PrefabManager.Instance.GetPrefab(DoorPrefab);
            WearNTear wear = prefab.GetComponent<WearNTear>();
            WearNTear doorWear = doorPrefab ? doorPrefab.GetComponent<WearNTear>() : null;
            if (wear != null)
            {
                wear.m_materialType = WearNTear.MaterialType.Wood;
                if (doorWear != null)
                {
                    wear.m_hitEffect = doorWear.m_hitEffect;
                    wear.m_destroyedEffect = doorWear.m_destroyedEffect;
                    wear.m_damages = doorWear.m_damages;
                }
            }
            Piece piece = prefab.GetComponent<Piece>();
            Piece doorPiece = doorPrefab ? doorPrefab.GetComponent<Piece>() : null;
            if (piece != null && doorPiece != null)
            {
                piece.m_placeEffect = doorPiece.m_placeEffect;
            }
            Door door = prefab.GetComponent<Door>();
            Door doorOrigDoor = doorPrefab ? doorPrefab.GetComponent<Door>() : null;
            if (door != null && doorOrigDoor != null)
            {
                door.m_openEffects = doorOrigDoor.m_openEffects;
                door.m_closeEffects = doorOrigDoor.m_closeEffects;
            }
        }
    }
}
