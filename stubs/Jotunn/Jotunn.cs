// Stand-in for Jotunn, the modding library: piece configs, custom pieces cloned from vanilla
// prefabs, and the prefab, piece and render managers, with the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    // A copy of a vanilla piece, kept inactive like a prefab, with the config applied to its Piece.
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(baseName);
            if (basePrefab == null) throw new ArgumentException($"No prefab '{baseName}' to clone for '{name}'");
            PiecePrefab = UnityEngine.Object.Instantiate(basePrefab, Managers.PrefabManager.Instance.PrefabContainer);
            PiecePrefab.name = name;
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = config.PieceTable;
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_category = config.Category;
            Piece.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation)
                ? null
                : Managers.PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            Piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>()
                    ?? throw new ArgumentException($"No item '{r.Item}' for '{name}'"),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover,
            }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        private Transform m_container;

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        // Raised by the host once the vanilla prefabs are loaded; it may be raised again.
        public static event Action OnVanillaPrefabsAvailable;

        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Where cloned prefabs are kept: inactive, and kept across loads.
        public Transform PrefabContainer
        {
            get
            {
                if (m_container != null) return m_container;
                var container = new GameObject("_JotunnPrefabContainer");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
                return m_container = container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (m_container != null)
                foreach (Transform added in m_container)
                    if (added.name == name) return added.gameObject;
            return ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);
        }
    }

    public class PieceManager
    {
        private static PieceManager s_instance;
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        public IReadOnlyList<CustomPiece> Pieces => m_pieces;

        // Adds the piece to its table under its category and makes it placeable by name.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (m_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            PieceTable table = PrefabManager.Instance.GetPrefab(customPiece.PieceTable)?.GetComponent<PieceTable>();
            if (table == null) return false;
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            m_pieces.Add(customPiece);
            return true;
        }
    }

    public class RenderManager
    {
        private static RenderManager s_instance;

        public static RenderManager Instance => s_instance ?? (s_instance = new RenderManager());

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        // No renderer here: a blank icon named after the prefab, when it has anything to render.
        public Sprite Render(GameObject target, Quaternion rotation) =>
            target.GetComponentsInChildren<Renderer>(true).Length > 0 ? new Sprite(target.name) : null;
    }
}
