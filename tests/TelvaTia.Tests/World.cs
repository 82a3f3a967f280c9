using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Managers;
using TelvaTia.Meshes;
using UnityEngine;
using Xunit;

// The engine, the game and the plug-in keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvaTia.Tests
{
    // The host's part, as example/ does it: a world, and the plug-in loaded once per run.
    internal static class World
    {
        private static bool s_loaded;

        // Warnings and errors the plug-in logged while it started, and since the last Start.
        public static readonly List<string> StartWarnings = new List<string>();
        public static readonly List<string> Warnings = new List<string>();

        public static Player Player => Player.m_localPlayer;

        public static void Start()
        {
            EngineHost.Clear();
            Game.StartWorld();
            Warnings.Clear();
            if (s_loaded) return;
            s_loaded = true;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<TelvaTiaPlugin>();
            TelvaTiaPlugin.Log.LogEvent += (_, e) =>
            {
                if ((e.Level & (LogLevel.Warning | LogLevel.Error)) != 0) Warnings.Add(e.Data.ToString());
            };
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            StartWarnings.AddRange(Warnings);
        }

        public static List<Piece> HammerPieces() =>
            PrefabManager.Instance.GetPrefab(PieceTables.Hammer).GetComponent<PieceTable>().m_pieces
                .Select(p => p.GetComponent<Piece>()).Where(p => p.m_category == "TelvaTia").ToList();

        // Placing a piece is instantiating its prefab into the scene.
        public static GameObject Place(string prefab, Vector3 position, float yaw = 0f) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.Euler(0f, yaw, 0f));

        public static void Aim(Vector3 from, Vector3 at)
        {
            Transform camera = GameCamera.instance.transform;
            camera.position = from;
            camera.rotation = Quaternion.LookRotation(at - from);
        }

        public static ItemDrop.ItemData Item(string name) =>
            ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

        public static int Dropped(string item) =>
            ItemDrop.s_instances.Where(d => d.m_itemData.m_dropPrefab.name == item).Sum(d => d.m_itemData.m_stack);

        // A mesh as the piece's root sees it.
        public static MeshData InRoot(MeshFilter filter, Transform root) =>
            new MeshData().Append(MeshData.From(filter.sharedMesh), root.worldToLocalMatrix * filter.transform.localToWorldMatrix);

        public static Bounds BoundsOf(MeshData data)
        {
            var b = new Bounds(data.Positions[0], Vector3.zero);
            foreach (Vector3 p in data.Positions) b.Encapsulate(p);
            return b;
        }

        // Edges matched by position that don't have exactly two triangles: zero for a closed mesh.
        public static int OpenEdges(MeshData m)
        {
            var uses = new Dictionary<(Vector3Int, Vector3Int), int>();
            for (int t = 0; t < m.Triangles.Count; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    Vector3Int a = Vector3Int.RoundToInt(m.Positions[m.Triangles[t + k]] * 10000f);
                    Vector3Int b = Vector3Int.RoundToInt(m.Positions[m.Triangles[t + (k + 1) % 3]] * 10000f);
                    var key = (a.x, a.y, a.z).CompareTo((b.x, b.y, b.z)) < 0 ? (a, b) : (b, a);
                    uses[key] = uses.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            return uses.Values.Count(n => n != 2);
        }

        // Positive when the faces point outward.
        public static float Volume(MeshData m)
        {
            float sum = 0f;
            for (int t = 0; t < m.Triangles.Count; t += 3)
                sum += Vector3.Dot(m.Positions[m.Triangles[t]], Vector3.Cross(m.Positions[m.Triangles[t + 1]], m.Positions[m.Triangles[t + 2]])) / 6f;
            return sum;
        }
    }
}
