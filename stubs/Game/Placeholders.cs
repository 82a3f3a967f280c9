// Stand-in for the game's vanilla prefabs: blank placeholders made of boxes, with the names,
// children, components and colliders that the plug-in looks up, kept under an inactive parent
// the way the game keeps its prefabs. The art is blank: plain boxes where a shape is read.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

internal static class Placeholders
{
    private static readonly Shader PieceShader = new Shader("Custom/Piece", "_MainTex", "_Color", "_BumpMap",
        "_RippleDistance", "_Glossiness", "_Cutoff", "_EmissionColor", "_TriplanarMap", "_TriplanarScale", "_TriplanarLocalPos");

    private static Transform s_container;
    private static Mesh s_cube;

    public static void Load(Transform managers)
    {
        s_container = new GameObject("_VanillaPrefabs").transform;
        s_container.SetParent(managers, false);
        s_container.gameObject.SetActive(false);
        s_cube = Boxes("cube", B(0, 0, 0, 1, 1, 1));

        foreach (string item in new[] { "Wood", "Stone", "Iron", "Bronze", "Coal", "Resin", "FineWood", "Grausten", "Blackwood", "Wisp", "Carrot", "CarrotSeeds" })
            AddItem(item);
        // Both piece tables stay empty here, apart from the carrot sapling added later, while the
        // game's hammer and cultivator tables list their pieces.
        Register(new GameObject("_HammerPieceTable")).AddComponent<PieceTable>();
        Register(new GameObject("_CultivatorPieceTable")).AddComponent<PieceTable>();
        foreach (string station in new[] { "piece_workbench", "forge" })
            Register(new GameObject(station)).AddComponent<CraftingStation>().m_name = "$piece_" + station;

        IronFloor();
        StoneFloor();
        Brazier();
        Beam("wood_pole2", "New", new Vector3(0, 1, 0), Quaternion.Euler(0, 0, 90)).GetComponent<Piece>().m_clipEverything = true;
        Beam("wood_beam", "new", Vector3.zero, Quaternion.identity);
        LanternPole();
        Pillar("Piece_grausten_pillarbase_tapered", "new/default_high", "grausten", B(0, 1, 0, 0.5f, 2, 0.5f)).GetComponent<Piece>().m_groundOnly = true;
        Pillar("Piece_grausten_pillarbase_small", "new/default_high", "grausten", B(0, 0.5f, 0, 0.5f, 1, 0.5f));
        Pillar("ashwood_pole_2m", "New/default", "ashwood", B(0, 1, 0, 0.2f, 2, 0.2f));
        Pillar("ashwood_arch_big", "New", "ashwood", B(0, 1, 0, 2, 0.2f, 0.2f));
        Floor1x1();
        Floor2x2();
        Roof();
        FirePit();
        IronGate();
        IronWall();
        WoodPole();
        WoodDoor();
        Wall("woodwall", 2, 2, 2);
        Wall("wood_wall_half", 2, 1, 1);
        Wall("wood_wall_quarter", 1, 1, 1);
        ItemStand("itemstand", B(0, 0, 0.025f, 0.5f, 0.5f, 0.05f), B(0, 0, 0.1f, 0.06f, 0.06f, 0.1f), new Vector3(0, 0, 0.16f), B(0, 0, 0.05f, 0.5f, 0.5f, 0.1f));
        ItemStand("itemstandh", B(0, 0.025f, 0, 0.5f, 0.05f, 0.5f), B(0, 0.1f, 0, 0.06f, 0.1f, 0.06f), new Vector3(0.05f, 0.16f, 0.05f), B(0, 0.05f, 0, 0.5f, 0.1f, 0.5f));
        Crops();

        var diffuse = new Texture2DArray(4, 4, 11, GraphicsFormat.R8G8B8A8_SRGB, TextureCreationFlags.None) { name = "terrain_d_array" };
        diffuse.SetPixels(Enumerable.Repeat(new Color(0.3f, 0.2f, 0.1f), 16).ToArray(), 10);
        new Texture2DArray(4, 4, 6, GraphicsFormat.R8G8B8A8_UNorm, TextureCreationFlags.None) { name = "terrain_n_array" };
    }

    private static Bounds B(float x, float y, float z, float sx, float sy, float sz) => new Bounds(new Vector3(x, y, z), new Vector3(sx, sy, sz));

    // One readable mesh of boxes, each face with its own four corners, wound outward.
    private static Mesh Boxes(string name, params Bounds[] boxes)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Bounds box in boxes)
            foreach (Vector3 n in faces)
            {
                Vector3 u = new Vector3(n.y, n.z, n.x), v = Vector3.Cross(n, u);
                int start = vertices.Count;
                foreach (Vector2 c in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                {
                    vertices.Add(box.center + Vector3.Scale(n + u * c.x + v * c.y, box.extents));
                    normals.Add(n);
                    uvs.Add(new Vector2((c.x + 1) / 2, (c.y + 1) / 2));
                }
                bool outward = Vector3.Dot(Vector3.Cross(vertices[start + 1] - vertices[start], vertices[start + 2] - vertices[start]), n) > 0;
                triangles.AddRange(outward ? new[] { 0, 1, 2, 0, 2, 3 }.Select(i => start + i) : new[] { 0, 2, 1, 0, 3, 2 }.Select(i => start + i));
            }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Material Mat(string name, float ripple = 0f)
    {
        var material = new Material(PieceShader) { name = name };
        if (ripple > 0f) material.SetFloat("_RippleDistance", ripple);
        return material;
    }

    /// <summary>
    /// Each effect prefab here is an empty object under the container, where the game's effects are
    /// sound and particle prefabs.
    /// </summary>
    private static EffectList Fx(string name) => new EffectList
    {
        m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Child(s_container, name) } },
    };

    private static GameObject Register(GameObject prefab)
    {
        prefab.transform.SetParent(s_container, false);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Child(Transform parent, string path, Vector3 position = default)
    {
        Transform current = parent;
        foreach (string part in path.Split('/'))
        {
            Transform next = current.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(current, false);
            }
            current = next;
        }
        current.localPosition = position;
        return current.gameObject;
    }

    private static MeshRenderer Part(Transform parent, string path, Mesh mesh, Material material, Vector3 position = default)
    {
        GameObject go = Child(parent, path, position);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static T Box<T>(Transform parent, string path, Bounds box, string layer = "piece") where T : Collider
    {
        GameObject go = path == null ? parent.gameObject : Child(parent, path);
        go.layer = LayerMask.NameToLayer(layer);
        T collider = go.AddComponent<T>();
        if (collider is BoxCollider b)
        {
            b.center = box.center;
            b.size = box.size;
        }
        return collider;
    }

    private static void Lods(GameObject prefab, params Renderer[][] levels) =>
        prefab.AddComponent<LODGroup>().SetLODs(levels.Select((r, i) => new LOD(i == levels.Length - 1 ? 0.02f : 0.3f, r)).ToArray());

    private static void AddItem(string name)
    {
        // Items here get only a collider, a box model and the ItemDrop, with no ZNetView or
        // Rigidbody, which the game's item prefabs carry.
        GameObject item = Register(new GameObject(name) { layer = LayerMask.NameToLayer("item") });
        Box<BoxCollider>(item.transform, null, B(0, 0, 0, 0.3f, 0.3f, 0.3f), "item");
        Part(item.transform, "model", s_cube, Mat(name.ToLowerInvariant()));
        item.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
        ObjectDB.instance.m_items.Add(item);
    }

    // A piece: network view first, then the piece with its cost and station, and its wear.
    private static GameObject NewPiece(string name, string station, params (string item, int amount)[] costs)
    {
        GameObject prefab = Register(new GameObject(name) { layer = LayerMask.NameToLayer("piece") });
        prefab.AddComponent<ZNetView>();
        Piece piece = prefab.AddComponent<Piece>();
        // No icon or description is set on these pieces, which the game's own pieces have.
        piece.m_name = "$piece_" + name;
        piece.m_craftingStation = station == null ? null : ZNetScene.instance.GetPrefab(station).GetComponent<CraftingStation>();
        piece.m_resources = costs.Select(c => new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(c.item).GetComponent<ItemDrop>(), m_amount = c.amount, m_amountPerLevel = 0,
        }).ToArray();
        piece.m_placeEffect = Fx(name + "_place");
        WearNTear wear = prefab.AddComponent<WearNTear>();
        wear.m_hitEffect = Fx(name + "_hit");
        wear.m_destroyedEffect = Fx(name + "_destroyed");
        wear.m_switchEffect = Fx(name + "_switch");
        return prefab;
    }

    private static void IronFloor()
    {
        GameObject prefab = NewPiece("iron_floor_2x2", "forge", ("Iron", 4));
        Box<BoxCollider>(prefab.transform, null, B(0, 0, 0, 2, 0.1f, 2));
        Material iron = Mat("iron_floor");
        Mesh bars = Boxes("iron_floor_bars", B(-0.5f, 0, 0, 0.05f, 0.05f, 2), B(0.5f, 0, 0, 0.05f, 0.05f, 2));
        MeshRenderer fresh = Part(prefab.transform, "New/bars", bars, iron);
        MeshRenderer worn = Part(prefab.transform, "Worn/bars", bars, iron);
        MeshRenderer broken = Part(prefab.transform, "Broken/bars", bars, iron);
        GameObject destruction = Child(prefab.transform, "Destruction");
        Lods(prefab, new Renderer[] { fresh, worn, broken }, new Renderer[] { fresh });
        WearNTear wear = prefab.GetComponent<WearNTear>();
        wear.m_new = fresh.transform.parent.gameObject;
        wear.m_worn = worn.transform.parent.gameObject;
        wear.m_broken = broken.transform.parent.gameObject;
        wear.m_fragmentRoots = new[] { destruction };
        wear.m_materialType = WearNTear.MaterialType.Iron;
    }

    private static void StoneFloor()
    {
        GameObject prefab = NewPiece("stone_floor_2x2", "piece_workbench", ("Stone", 6));
        Box<BoxCollider>(prefab.transform, null, B(0, -0.25f, 0, 2, 0.5f, 2));
        Part(prefab.transform, "New", Boxes("stone_floor", B(0, -0.25f, 0, 2, 0.5f, 2)), Mat("stone_floor", 0.5f));
        prefab.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
    }

    private static void Brazier()
    {
        GameObject prefab = NewPiece("piece_brazierceiling01", "forge", ("Bronze", 5), ("Coal", 2));
        Transform root = prefab.transform;
        // The bowl, two chain legs down to it, the ring where they meet and the links above it.
        Mesh mesh = Boxes("brazier", B(0, -0.9f, 0, 0.6f, 0.3f, 0.6f), B(0.15f, -0.72f, 0, 0.03f, 0.1f, 0.03f),
            B(-0.15f, -0.72f, 0, 0.03f, 0.1f, 0.03f), B(0, -0.69f, 0, 0.04f, 0.04f, 0.04f), B(0, -0.6f, 0, 0.03f, 0.1f, 0.03f),
            B(0, -0.45f, 0, 0.03f, 0.1f, 0.03f), B(0, -0.3f, 0, 0.03f, 0.1f, 0.03f), B(0, -0.15f, 0, 0.03f, 0.1f, 0.03f),
            B(0, 0, 0, 0.03f, 0.1f, 0.03f));
        MeshRenderer bowl = Part(root, "New", mesh, Mat("brazier"));
        GameObject enabled = Child(root, "_enabled");
        SmokeSpawner smoke = Child(enabled.transform, "smoke").AddComponent<SmokeSpawner>();
        GameObject high = Child(root, "_enabled_high");
        Child(high.transform, "Point light", new Vector3(0, -0.8f, 0)).AddComponent<Light>().range = 5f;
        SphereCollider warmth = Box<SphereCollider>(high.transform, "FireWarmth", default, "character_trigger");
        warmth.isTrigger = true;
        warmth.radius = 3f;
        warmth.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        GameObject low = Child(root, "_enabled_low");
        foreach (GameObject fire in new[] { enabled, high, low }) fire.SetActive(false);
        Box<BoxCollider>(root, "collider (5)", B(0, -0.9f, 0, 0.6f, 0.3f, 0.6f));
        SphereCollider playerBase = Box<SphereCollider>(root, "PlayerBase", default, "character_trigger");
        playerBase.isTrigger = true;
        playerBase.radius = 20f;
        playerBase.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        Lods(prefab, new Renderer[] { bowl });
        Fireplace fireplace = prefab.AddComponent<Fireplace>();
        fireplace.m_enabledObject = enabled;
        fireplace.m_enabledObjectHigh = high;
        fireplace.m_enabledObjectLow = low;
        fireplace.m_smokeSpawner = smoke;
        fireplace.m_fuelItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
        prefab.GetComponent<WearNTear>().m_new = bowl.gameObject;
    }

    // A unit cube along x, sized by its child's scale.
    private static GameObject Beam(string name, string child, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = NewPiece(name, "piece_workbench", ("Wood", 2));
        MeshRenderer renderer = Part(prefab.transform, child, s_cube, Mat("wood_beam"), position);
        renderer.transform.localRotation = rotation;
        renderer.transform.localScale = new Vector3(2, 0.2f, 0.2f);
        Box<BoxCollider>(prefab.transform, null, B(position.x, position.y, position.z, 0.2f, 0.2f, 0.2f));
        return prefab;
    }

    private static void LanternPole()
    {
        GameObject prefab = NewPiece("piece_dvergr_lantern_pole", "forge", ("Iron", 2), ("Resin", 1));
        // The pole, the arm out to the lantern, and the lantern: a top and a body with its glass.
        Mesh mesh = Boxes("dvergr_lantern_pole", B(0, 1, 0, 0.1f, 2, 0.1f), B(0, 1.62f, 0.2f, 0.04f, 0.04f, 0.4f),
            B(0, 1.55f, 0.4f, 0.12f, 0.1f, 0.12f), B(0, 1.3f, 0.4f, 0.2f, 0.3f, 0.2f), B(0, 1.3f, 0.4f, 0.22f, 0.2f, 0.18f));
        Material lantern = Mat("dvergr_lantern");
        lantern.EnableKeyword("_EMISSION");
        lantern.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.5f));
        Part(prefab.transform, "New/default", mesh, lantern);
        Child(prefab.transform, "New/Point Light", new Vector3(0, 1.3f, 0.4f)).AddComponent<Light>().range = 8f;
        prefab.transform.Find("New/Point Light").gameObject.AddComponent<LightLod>();
        Part(prefab.transform, "New/flare", s_cube, lantern, new Vector3(0, 1.3f, 0.4f)).transform.localScale = Vector3.one * 0.05f;
        Box<BoxCollider>(prefab.transform, null, B(0, 1, 0, 0.2f, 2, 0.2f));
    }

    private static GameObject Pillar(string name, string path, string material, Bounds box)
    {
        GameObject prefab = NewPiece(name, "piece_workbench", (material == "grausten" ? "Grausten" : "Blackwood", 2));
        Part(prefab.transform, path, Boxes(name, box), Mat(material));
        Box<BoxCollider>(prefab.transform, null, box);
        return prefab;
    }

    private static void Floor1x1()
    {
        GameObject prefab = NewPiece("wood_floor_1x1", "piece_workbench", ("Wood", 1));
        Box<BoxCollider>(prefab.transform, "collider", B(0, -0.05f, 0, 1, 0.1f, 1));
        Material wood = Mat("wood_floor", 0.3f);
        Mesh planks = Boxes("plank_floor_1x1", Enumerable.Range(0, 4).Select(i => B(-0.375f + 0.25f * i, -0.025f, 0, 0.24f, 0.05f, 1)).ToArray());
        var renderers = new List<Renderer>();
        foreach (string state in new[] { "New", "Worn", "Broken" }) renderers.Add(Part(prefab.transform, state + "/planks", planks, wood));
        WearNTear wear = prefab.GetComponent<WearNTear>();
        wear.m_wet = Part(prefab.transform, "wet", s_cube, wood).gameObject;
        wear.m_snow = Part(prefab.transform, "snow", s_cube, wood).gameObject;
        int n = 1;
        foreach (float x in new[] { -0.5f, 0.5f })
            foreach (float z in new[] { -0.5f, 0.5f })
            {
                GameObject point = Child(prefab.transform, $"$hud_snappoint_corner{n++}", new Vector3(x, 0, z));
                point.tag = "snappoint";
                point.SetActive(false);
            }
        Lods(prefab, renderers.ToArray());
    }

    private static void Floor2x2()
    {
        GameObject prefab = NewPiece("wood_floor", "piece_workbench", ("Wood", 2));
        Box<BoxCollider>(prefab.transform, "collider", B(0, -0.05f, 0, 2, 0.1f, 2));
        Lods(prefab, new Renderer[] { Part(prefab.transform, "New", Boxes("wood_floor", B(0, -0.05f, 0, 2, 0.1f, 2)), Mat("wood_floor")) });
    }

    // Two layers of straw on a slope 2 m deep that rises 1 m, centred 0.5 m up.
    private static void Roof()
    {
        GameObject prefab = NewPiece("wood_roof", "piece_workbench", ("Wood", 2));
        prefab.GetComponent<WearNTear>().m_noRoofWear = false;
        Mesh slab = Boxes("straw", B(0, 0, 0, 2, 0.04f, Mathf.Sqrt(5)));
        Vector3 normal = new Vector3(0, 2, 1).normalized;
        foreach ((string name, float lift) in new[] { ("straw", 0.02f), ("straw_top", 0.07f) })
        {
            MeshRenderer straw = Part(prefab.transform, "New/high/" + name, slab, Mat("straw"), new Vector3(0, 0.5f, 0) + normal * lift);
            straw.transform.localRotation = Quaternion.Euler(Mathf.Atan2(1, 2) * Mathf.Rad2Deg, 0, 0);
        }
    }

    private static void FirePit()
    {
        // The fire pit gets no Fireplace component here, unlike the game's, which burns wood.
        GameObject prefab = NewPiece("fire_pit", null, ("Stone", 5));
        var quad = new Mesh { name = "Quad" };
        quad.SetVertices(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) });
        quad.SetNormals(Enumerable.Repeat(Vector3.back, 4));
        quad.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
        quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        quad.RecalculateBounds();
        foreach (string path in new[] { "New/Quad", "_enabled_high/Quad (1)" })
        {
            MeshRenderer renderer = Part(prefab.transform, path, quad, Mat("ash"));
            renderer.transform.localRotation = Quaternion.Euler(90, 0, 0);
            renderer.transform.localScale = new Vector3(1.5f, 1.5f, 1);
        }
        Child(prefab.transform, "_enabled_low/Point light", new Vector3(0, 0.6f, 0)).AddComponent<Light>().range = 6f;
    }

    // The gate leaf: five tall bars, and rails at the bottom, waist and top as its fittings.
    private static void IronGate()
    {
        GameObject prefab = NewPiece("iron_grate", "forge", ("Iron", 4));
        Material iron = Mat("iron_grate");
        Transform door = Child(prefab.transform, "door").transform;
        Box<BoxCollider>(door, null, B(0, 1.5f, 0, 2, 3, 0.1f));
        Mesh leaf = Boxes("iron_grate_leaf", new[] { -0.8f, -0.4f, 0f, 0.4f, 0.8f }.Select(x => B(x, 1.5f, 0, 0.06f, 3, 0.06f))
            .Concat(new[] { 0.05f, 1.5f, 2.95f }.Select(y => B(0, y, 0, 1.8f, 0.1f, 0.1f))).ToArray());
        MeshRenderer leafRenderer = Part(door, "leaf", leaf, iron);
        MeshRenderer left = Part(prefab.transform, "New/frame_left", Boxes("frame_left", B(-1.05f, 1.55f, 0, 0.1f, 3.1f, 0.1f)), iron);
        MeshRenderer right = Part(prefab.transform, "New/frame_right", Boxes("frame_right", B(1.05f, 1.55f, 0, 0.1f, 3.1f, 0.1f)), iron);
        MeshRenderer top = Part(prefab.transform, "New/frame_top", Boxes("frame_top", B(0, 3.05f, 0, 2.2f, 0.1f, 0.1f)), iron);
        Box<BoxCollider>(top.transform, null, B(0, 3.05f, 0, 2.2f, 0.1f, 0.1f));
        foreach ((string name, Vector3 at) in new[] { ("top_left", new Vector3(-1, 3, 0)), ("top_right", new Vector3(1, 3, 0)), ("bottom_left", new Vector3(-1, 0, 0)), ("bottom_right", new Vector3(1, 0, 0)) })
            Child(prefab.transform, "$hud_snappoint_" + name, at).tag = "snappoint";
        Lods(prefab, new Renderer[] { leafRenderer, left, right, top }, new Renderer[] { left, right, top });
        Door gate = prefab.AddComponent<Door>();
        gate.m_openEffects = Fx("iron_grate_open");
        gate.m_closeEffects = Fx("iron_grate_close");
    }

    private static void IronWall()
    {
        GameObject prefab = NewPiece("iron_wall_2x2", "forge", ("Iron", 2));
        Box<BoxCollider>(prefab.transform, null, B(0, 1, 0, 2, 2, 0.2f));
        Mesh bars = Boxes("iron_wall_bars", new[] { -0.8f, -0.4f, 0f, 0.4f, 0.8f }.Select(x => B(x, 1, 0, 0.06f, 2, 0.06f))
            .Concat(new[] { 0.05f, 1.95f }.Select(y => B(0, y, 0, 2, 0.1f, 0.1f))).ToArray());
        Material iron = Mat("iron_wall");
        Part(prefab.transform, "New/bars", bars, iron);
        Part(prefab.transform, "Worn/bars", bars, iron);
    }

    private static void WoodPole()
    {
        GameObject prefab = NewPiece("wood_pole", "piece_workbench", ("Wood", 1));
        Part(prefab.transform, "New", Boxes("wood_pole", B(0, 0.5f, 0, 0.2f, 1, 0.2f)), Mat("wood_pole", 1.5f));
        Part(prefab.transform, "WornBroken", Boxes("wood_pole_worn", B(0, 0.5f, 0, 0.2f, 1, 0.2f)), Mat("wood_pole_worn", 1.5f));
    }

    private static void WoodDoor()
    {
        GameObject prefab = NewPiece("wood_door", "piece_workbench", ("Wood", 4));
        prefab.GetComponent<WearNTear>().m_damages = new HitData.DamageModifiers { m_chop = HitData.DamageModifier.Weak, m_fire = HitData.DamageModifier.Weak };
        Door door = prefab.AddComponent<Door>();
        door.m_openEffects = Fx("wood_door_open");
        door.m_closeEffects = Fx("wood_door_close");
    }

    // Each state: directly under it the first LOD's planks and beams in one mesh, under "high" a
    // beam of its own, and a renderer for the later LOD.
    private static void Wall(string name, float width, float height, int wood)
    {
        GameObject prefab = NewPiece(name, "piece_workbench", ("Wood", wood));
        Box<BoxCollider>(prefab.transform, null, B(0, height / 2, 0, width, height, 0.2f));
        int count = Mathf.RoundToInt(width / 0.25f);
        float[] beamHeights = height > 1 ? new[] { 0.4f, height - 0.4f } : new[] { height / 2 };
        Mesh first = Boxes(name + "_planks", Enumerable.Range(0, count).Select(i => B(-width / 2 + 0.125f + 0.25f * i, height / 2, 0, 0.24f, height, 0.1f))
            .Concat(beamHeights.Select(y => B(0, y, -0.1f, width, 0.2f, 0.06f))).ToArray());
        Material material = Mat("woodwall", 0.2f);
        foreach (string state in new[] { "New", "Worn", "Broken" })
        {
            Transform holder = Child(prefab.transform, state).transform;
            MeshRenderer planks = Part(holder, "planks", first, material);
            MeshRenderer beam = Part(holder, "high/beam", Boxes(name + "_beam", B(0, height / 2, -0.16f, width, 0.2f, 0.06f)), material);
            MeshRenderer low = Part(holder, "low", Boxes(name + "_low", B(0, height / 2, 0, width, height, 0.1f)), material);
            holder.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.3f, new Renderer[] { planks, beam }), new LOD(0.02f, new Renderer[] { low }) });
        }
    }

    // A plate and a smaller nub, the attach point in front of the nub and the drop point beyond.
    private static void ItemStand(string name, Bounds plate, Bounds nub, Vector3 attach, Bounds collider)
    {
        GameObject prefab = NewPiece(name, "piece_workbench", ("Wood", 1));
        Material wood = Mat("itemstand");
        MeshRenderer plateRenderer = Part(prefab.transform, "New/plate", Boxes(name + "_plate", plate), wood);
        MeshRenderer nubRenderer = Part(prefab.transform, "New/nub", Boxes(name + "_nub", nub), wood);
        Box<BoxCollider>(prefab.transform, "collider", collider);
        ItemStand stand = prefab.AddComponent<ItemStand>();
        stand.m_attachOther = Child(prefab.transform, "attach", attach).transform;
        stand.m_dropSpawnPoint = Child(prefab.transform, "drop", attach * 2.5f).transform;
        Lods(prefab, new Renderer[] { plateRenderer, nubRenderer });
    }

    // A carrot sapling, planted from the cultivator, and the carrot it grows into.
    private static void Crops()
    {
        GameObject sapling = NewPiece("sapling_carrot", null, ("CarrotSeeds", 1));
        sapling.layer = LayerMask.NameToLayer("piece_nonsolid");
        Box<BoxCollider>(sapling.transform, null, B(0, 0.2f, 0, 0.2f, 0.4f, 0.2f), "piece_nonsolid");
        sapling.GetComponent<Piece>().m_cultivatedGroundOnly = true;
        sapling.GetComponent<Piece>().m_onlyInBiome = Heightmap.Biome.Plains;
        sapling.AddComponent<Plant>().m_biome = Heightmap.Biome.Plains;
        ZNetScene.instance.GetPrefab("_CultivatorPieceTable").GetComponent<PieceTable>().m_pieces.Add(sapling);

        GameObject carrot = NewPiece("Pickable_Carrot", null, ("CarrotSeeds", 1));
        carrot.layer = LayerMask.NameToLayer("piece_nonsolid");
        Box<BoxCollider>(carrot.transform, null, B(0, 0.2f, 0, 0.2f, 0.4f, 0.2f), "piece_nonsolid");
        Pickable pickable = carrot.AddComponent<Pickable>();
        pickable.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Carrot");
        pickable.m_amount = 2;
        pickable.m_extraDrops.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("CarrotSeeds"), m_stackMin = 1, m_stackMax = 1 });
        carrot.AddComponent<StaticPhysics>();
    }
}
