// Stand-in for the game's world: the network view and its shared data, the scene's prefab list,
// the terrain, the camera, the local player and the text lookup. Game.StartWorld starts a world
// as loading one does. Patched methods are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

// The shared data of one networked object.
public class ZDO
{
    public const long LocalPeer = 1L;

    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public long m_owner = LocalPeer;

    /// <summary>
    /// Ownership here is a comparison with the fixed local peer, so every object counts as owned
    /// until m_owner is changed; the game compares the owner with the running session's peer ID.
    /// </summary>
    public bool IsOwner() => m_owner == LocalPeer;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) ? (bool)v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out object v) ? (float)v : defaultValue;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    // An object placed in the world gets its data, owned here.
    private void Awake() => m_zdo = new ZDO();
    private void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.m_owner = ZDO.LocalPeer;
    }

    public void Register<T>(string name, Action<long, T> handler) => m_rpcs[name] = handler;

    /// <summary>
    /// Only registered handlers run. Each one runs at once on this machine, with LocalPeer as the
    /// sender. The game sends the call over the network to the object's owner instead.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_rpcs.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(new object[] { ZDO.LocalPeer }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public float m_dropRate = 1f;

    private void Awake() => instance = this;

    public int ScaleDrops(GameObject drop, int amount) => Mathf.RoundToInt(amount * m_dropRate);

    // Loads a world: the prefabs once, then the game, a terrain tile, the local player and the camera.
    public static void StartWorld()
    {
        if (ZNetScene.instance == null)
        {
            var managers = new GameObject("_NetSceneRoot");
            DontDestroyOnLoad(managers);
            managers.AddComponent<ObjectDB>();
            managers.AddComponent<ZNetScene>();
            Placeholders.Load(managers.transform);
        }
        new GameObject("_GameMain").AddComponent<Game>();
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider ground = terrain.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, -0.5f, 0f);
        ground.size = new Vector3(64f, 1f, 64f);
        terrain.AddComponent<Heightmap>();
        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        BoxCollider body = player.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.5f, 1.8f, 0.5f);
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.AddComponent<Player>().m_eye = eye.transform;
        var camera = new GameObject("GameCamera");
        camera.transform.position = eye.transform.position;
        camera.AddComponent<GameCamera>();
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private readonly List<Vector3> m_cultivated = new List<Vector3>();

    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void OnEnable() => s_heightmaps.Add(this);
    private void OnDisable() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h =>
        Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    /// <summary>
    /// The point is ignored, and every spot on the tile gives the one biome set in m_biome. The
    /// game works out the biome from the position in the world.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;

    // Within half a metre of a spot the cultivator worked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCultivated(Vector3 worldPos) =>
        m_cultivated.Any(p => new Vector2(p.x - worldPos.x, p.z - worldPos.z).magnitude <= 0.5f);

    public void Cultivate(Vector3 point) => m_cultivated.Add(point);
}

public class Character : MonoBehaviour
{
    public Transform m_eye;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NeedCultivated, WrongBiome, Occupied, PrivateZone }

    public static Player m_localPlayer;

    private static readonly RaycastHit[] s_hits = new RaycastHit[64];
    private static readonly Collider[] s_colliders = new Collider[64];

    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 8f;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private PieceTable m_buildPieces;
    private int m_removeRayMask;
    private int m_placeRayMask;
    private int m_interactMask;
    private bool m_placementGhostValid;

    private void Awake()
    {
        m_localPlayer = this;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
    }

    /// <summary>
    /// Every player gets the fixed ID 1 here, where the game gives the ID stored in the player's
    /// profile.
    /// </summary>
    public long GetPlayerID() => 1L;

    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    // Picks the piece table to build from, and the ghost of a piece in it, without colliders.
    public void SetupPlacementGhost(PieceTable buildPieces, GameObject prefab)
    {
        m_buildPieces = buildPieces;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = Instantiate(prefab);
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    // The camera's ray: the point hit, and the piece or terrain it belongs to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap)
    {
        Transform camera = GameCamera.instance.transform;
        if (Physics.Raycast(new Ray(camera.position, camera.forward), out RaycastHit hit, 50f, m_placeRayMask)
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            return true;
        }
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        if (!PieceRayTest(out Vector3 point, out _, out _, out Heightmap heightmap))
        {
            m_placementStatus = PlacementStatus.Invalid;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.transform.position = point;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        Plant plant = m_placementGhost.GetComponent<Plant>();
        if (piece.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(point)))
            m_placementStatus = PlacementStatus.NeedCultivated;
        else if (piece.m_onlyInBiome != Heightmap.Biome.None && heightmap != null && (piece.m_onlyInBiome & heightmap.GetBiome(point)) == 0)
            m_placementStatus = PlacementStatus.WrongBiome;
        else if (plant != null && HasPlantAround(point, plant.m_growRadius))
            m_placementStatus = PlacementStatus.Occupied;
        else
            m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private bool HasPlantAround(Vector3 point, float radius)
    {
        int count = Physics.OverlapSphereNonAlloc(point, radius, s_colliders, m_removeRayMask);
        for (int i = 0; i < count; i++)
            if (s_colliders[i].GetComponentInParent<Plant>() != null) return true;
        return false;
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    // The nearest thing under the camera's aim within reach, and its character where it is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Transform camera = GameCamera.instance.transform;
        int count = Physics.RaycastNonAlloc(new Ray(camera.position, camera.forward), s_hits, 50f, m_interactMask);
        foreach (RaycastHit hit in s_hits.Take(count).OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            if (Vector3.Distance(m_eye.position, hit.point) < m_maxInteractDistance)
            {
                hover = hit.collider.gameObject;
                hoverCreature = hit.collider.GetComponentInParent<Character>();
            }
            return;
        }
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> { { "KEY_Use", "E" } };

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // Replaces each known $token; unknown ones stay as written.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}
