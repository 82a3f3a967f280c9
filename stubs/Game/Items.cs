// Stand-in for the game's items, drops, plants and pickables: plain versions of the members the
// plug-in reads, drives or patches. Patched methods are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
    }

    // Every drop lying in the world.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void OnEnable() => s_instances.Add(this);
    private void OnDisable() => s_instances.Remove(this);

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    // Points a new drop's item back at its prefab in the ObjectDB.
    public static void OnCreateNew(ItemDrop item, bool pickedUp)
    {
        string prefabName = item.gameObject.name.Replace("(Clone)", "");
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab != null) item.m_itemData.m_dropPrefab = prefab;
    }

    internal static ItemDrop Spawn(GameObject prefab, int amount, Vector3 position)
    {
        ItemDrop drop = Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
        drop.SetStack(amount);
        OnCreateNew(drop, false);
        return drop;
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>
    /// Every entry that has an item drops here, with a stack drawn between its min and max
    /// inclusive; the game's DropTable also rolls a drop chance and picks only some entries, by
    /// weight.
    /// </summary>
    public List<ItemDrop.ItemData> GetDropListItems() => m_drops.Where(d => d.m_item != null)
        .Select(d => new ItemDrop.ItemData { m_dropPrefab = d.m_item, m_stack = UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1) })
        .ToList();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Vine : MonoBehaviour
{
}

public class Pickable : MonoBehaviour, Interactable
{
    private const string PickedKey = "picked";

    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(PickedKey, false);

    // Picking drops the harvest and leaves the pickable picked.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A pick here spawns the drops at once on this machine; in the game, a pick is sent over
        // the network to the object's owner.
        if (hold || GetPicked() || m_nview == null || !m_nview.IsValid()) return false;
        Vector3 position = transform.position + Vector3.up * 0.2f;
        ItemDrop.Spawn(m_itemPrefab, m_amount, position);
        foreach (ItemDrop.ItemData item in m_extraDrops.GetDropListItems()) ItemDrop.Spawn(item.m_dropPrefab, item.m_stack, position);
        m_nview.GetZDO().Set(PickedKey, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }

    private static readonly Collider[] s_colliders = new Collider[64];
    private static int s_roofMask;
    private static int s_spaceMask;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public float m_growRadius = 0.5f;
    public float m_growRadiusVines;
    public Status m_status;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Sets the status from the ground's biome, its heat and cold, the sky above and the space around.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(transform.position);
        Heightmap.Biome biome = heightmap != null ? heightmap.GetBiome(transform.position) : Heightmap.Biome.None;
        if ((m_biome & biome) == 0) m_status = Status.WrongBiome;
        else if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands) m_status = Status.TooHot;
        else if (!m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain)) m_status = Status.TooCold;
        else if (HaveRoof()) m_status = Status.NoSun;
        else if (!HaveGrowSpace()) m_status = Status.NoSpace;
        else m_status = Status.Healthy;
        m_nview.GetZDO().Set("status", (int)m_status);
    }

    // Something solid above the plant.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveRoof()
    {
        if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        return Physics.Raycast(new Ray(transform.position + Vector3.up * 0.5f, Vector3.up), out _, 100f, s_roofMask);
    }

    // No other plant within the grow radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveGrowSpace()
    {
        if (s_spaceMask == 0) s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        int count = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_colliders, s_spaceMask);
        for (int i = 0; i < count; i++)
        {
            Plant other = s_colliders[i].GetComponentInParent<Plant>();
            if (other != null && other != this) return false;
        }
        return true;
    }
}
