// Stand-in for the game's building pieces and the parts they carry: plain versions of the
// members the plug-in reads, drives or patches. Patched methods are kept from inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost;
    }

    public float m_damage;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    // The hammer tab, by name.
    public string m_category = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_groundPiece, m_allowAltGroundPlacement, m_groundOnly, m_noInWater, m_notOnWood,
        m_notOnTiltingSurface, m_inCeilingOnly, m_notOnFloor, m_noClipping, m_clipGround, m_clipEverything,
        m_mustBeAboveConnected, m_cultivatedGroundOnly;
    // None places in any biome.
    public Heightmap.Biome m_onlyInBiome;
    public long m_creator;

    // Drops what placing the piece cost, where it stands.
    public void DropResources(HitData hitData)
    {
        foreach (Requirement r in m_resources)
            if (r != null && r.m_resItem != null && r.m_recover && r.m_amount > 0)
                ItemDrop.Spawn(r.m_resItem.gameObject, r.m_amount, transform.position + Vector3.up * 0.5f);
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public MaterialType m_materialType;
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true;
    public float m_health = 100f;
    public Action m_onDestroyed;
    // Set while the piece is highlighted under the player's aim.
    public bool m_highlighted;

    /// <summary>
    /// Highlighting here only sets a flag; the game's WearNTear.Highlight tints the piece's
    /// renderers for a moment.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight() => m_highlighted = true;

    // Damage that takes the health to nothing destroys the piece, as a hit in the game does.
    public void Damage(HitData hit)
    {
        // The hit's damage comes off the health unchanged, with m_damages ignored; the game's
        // WearNTear scales each damage type by its modifiers and sends hits over the network.
        m_health -= hit.m_damage;
        if (m_health > 0f) return;
        m_onDestroyed?.Invoke();
        GetComponent<Piece>()?.DropResources(hit);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Door : MonoBehaviour
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64 }

    public Type m_type;
}

public class SmokeSpawner : MonoBehaviour
{
}

public class LightLod : MonoBehaviour
{
    public float m_lightDistance = 40f;
}

public class TerrainOp : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public class StaticPhysics : MonoBehaviour
{
    private static int s_fallMask;

    // Drops the object onto the ground below it; pieces under it don't hold it up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fall()
    {
        if (s_fallMask == 0) s_fallMask = LayerMask.GetMask("terrain", "static_solid", "Default");
        if (Physics.Raycast(new Ray(transform.position + Vector3.up * 0.01f, Vector3.down), out RaycastHit hit, 1000f, s_fallMask))
            transform.position = hit.point;
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private void OnEnable() => s_allAreas.Add(this);
    private void OnDisable() => s_allAreas.Remove(this);

    // False inside a ward that another player placed.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
        {
            Piece piece = area.GetComponent<Piece>();
            // Only the ward's creator is let through here, whether or not the ward is on; the
            // game's wards also admit permitted players and block only while switched on.
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && (piece == null || piece.m_creator != me))
            {
                if (flash) Console.WriteLine("[Game] This area is warded.");
                return false;
            }
        }
        return true;
    }
}

public class Fireplace : MonoBehaviour, Interactable
{
    private const string FuelKey = "fuel";
    private const string TimeKey = "lastTime";

    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public float m_startFuel;
    public SmokeSpawner m_smokeSpawner;
    public bool m_disableCoverCheck;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(FuelKey, m_startFuel);
        InvokeRepeating(nameof(UpdateFireplace), 0f, 0.5f);
    }

    // Burns fuel for the time gone by, and shows the fire while any is left.
    private void UpdateFireplace()
    {
        ZDO zdo = m_nview.GetZDO();
        float now = Time.time;
        // Burning here ignores m_disableCoverCheck and the smoke spawner; the game's fireplace
        // also checks whether it is under cover.
        float fuel = Mathf.Max(0f, zdo.GetFloat(FuelKey) - (now - zdo.GetFloat(TimeKey, now)) / m_secPerFuel);
        zdo.Set(FuelKey, fuel);
        zdo.Set(TimeKey, now);
        foreach (GameObject fire in new[] { m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh })
            if (fire != null) fire.SetActive(fuel > 0f);
    }

    /// <summary>
    /// Interacting does nothing here; in the game, interacting with a fireplace adds fuel from the
    /// player's inventory.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    // Takes one of its fuel item, while there is room for it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item?.m_dropPrefab == null || item.m_dropPrefab.name != m_fuelItem.name || !m_nview.IsValid()) return false;
        UpdateFireplace();
        float fuel = m_nview.GetZDO().GetFloat(FuelKey);
        if (fuel > m_maxFuel - 1f) return false;
        m_nview.GetZDO().Set(FuelKey, fuel + 1f);
        UpdateFireplace();
        return true;
    }
}

public class ItemStand : MonoBehaviour, Interactable, Hoverable
{
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    private GameObject m_visualItem;
    private GameObject m_itemPrefab;

    public bool HaveAttachment() => m_visualItem != null;

    // Hangs the item on the stand.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item?.m_dropPrefab == null) return false;
        m_itemPrefab = item.m_dropPrefab;
        m_visualItem = new GameObject(m_itemPrefab.name);
        m_visualItem.transform.SetParent(m_attachOther, false);
        m_visualItem.AddComponent<MeshFilter>().sharedMesh = m_itemPrefab.GetComponentInChildren<MeshFilter>(true)?.sharedMesh;
        m_visualItem.AddComponent<MeshRenderer>();
        return true;
    }

    // Gives the item back as a drop.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        ItemDrop.Spawn(m_itemPrefab, 1, m_dropSpawnPoint.position);
        Destroy(m_visualItem);
        m_visualItem = null;
        return true;
    }

    public string GetHoverText() => HaveAttachment() ? m_visualItem.name : GetHoverName();
    public string GetHoverName() => "Item stand";
}
