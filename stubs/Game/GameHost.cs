// Stand-in for the game's own assembly: boots the prefab databases, the world session and the local player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;

public static class GameHost
{
    /// <summary>Raised at the end of LoadPrefabs, once ObjectDB and ZNetScene are filled.</summary>
    public static event Action PrefabsLoaded;

    private static GameObject s_holder;
    private static Texture2D s_iconTexture;
    private static long s_nextPlayerID = 1;

    /// <summary>The inactive holder every prefab lives under.</summary>

    public static void LoadPrefabs()
    {
        s_holder = new GameObject("_GamePrefabs");
        s_holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_holder);

        ObjectDB db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        ZNetScene scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        ObjectDB.instance = db;
        ZNetScene.instance = scene;

        foreach (string line in ReadItemTable())
        {
            string[] c = line.Split('\t');
            GameObject item = MakeItem(c[0], c[1], Int(c[2]), Float(c[3]), Int(c[4]),
                (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), c[5]),
                c.Length > 6 && c[6].Trim() != "" ? Int(c[6]) : 1);
            db.m_items.Add(item);
            scene.AddPrefab(item);
        }

        SE_Stats belt = ScriptableObject.CreateInstance<SE_Stats>();
        belt.name = "BeltStrength";
        belt.m_name = "$se_beltstrength";
        belt.m_tooltip = "$se_beltstrength_tooltip";
        belt.m_addMaxCarryWeight = 150f;
        belt.m_icon = Shared(db, "BeltStrength").m_icons[0];
        Shared(db, "BeltStrength").m_equipStatusEffect = belt;

        GameObject workbench = MakeStation("piece_workbench", Piece.PieceCategory.Crafting, Req(db, "Wood", 10));
        GameObject stonecutter = MakeStation("piece_stonecutter", Piece.PieceCategory.Crafting,
            Req(db, "Wood", 10), Req(db, "Iron", 2), Req(db, "Stone", 4));
        scene.AddPrefab(workbench);
        scene.AddPrefab(stonecutter);

        GameObject tableObject = Child(s_holder, "_HammerPieceTable");
        PieceTable table = tableObject.AddComponent<PieceTable>();
        table.m_pieces.Add(workbench);
        table.m_pieces.Add(stonecutter);
        Shared(db, "Hammer").m_buildPieces = table;

        scene.AddPrefab(MakeGolem());
        db.UpdateRegisters();

        PrefabsLoaded?.Invoke();
    }

    /// <summary>Starts a single-peer world session: this peer is the server.</summary>
    public static void StartWorld()
    {
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        ZNet.instance = net;
        ZRoutedRpc.instance = new ZRoutedRpc(net.GetUID());
        ZDOMan.instance = new ZDOMan(net.GetUID());
        Chat.instance = new GameObject("_Chat").AddComponent<Chat>();
        MessageHud.instance = new GameObject("_MessageHud").AddComponent<MessageHud>();
        AudioMan audio = new GameObject("_AudioMan").AddComponent<AudioMan>();
        audio.m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
        AudioMan.instance = audio;
        InventoryGui.instance = new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        StoreGui.instance = new GameObject("_StoreGui").AddComponent<StoreGui>();
    }

    /// <summary>Spawns the local player at the origin with an empty 8x4 inventory.</summary>
    public static Player SpawnPlayer()
    {
        GameObject go = new GameObject("Player");
        go.transform.position = Vector3.zero;
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        player.m_playerID = 100000000L + s_nextPlayerID++;
        player.m_name = player.m_playerName = "Player";
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Adds the "OminousRadar" item, as if the mod that ships it were installed.</summary>
    public static void LoadOminousRadar()
    {
        if (ObjectDB.instance == null || ZNetScene.instance == null || s_holder == null)
            throw new InvalidOperationException("LoadPrefabs must run before LoadOminousRadar.");
        if (ObjectDB.instance.GetItemPrefab("OminousRadar") != null) return;
        GameObject radar = MakeItem("OminousRadar", "$item_ominous_radar", 1, 1f, 0, ItemDrop.ItemData.ItemType.Utility, 6);
        ObjectDB.instance.m_items.Add(radar);
        ObjectDB.instance.UpdateRegisters();
        ZNetScene.instance.AddPrefab(radar);
    }

    /// <summary>Clears every static instance of the game stand-in. Subscribers of PrefabsLoaded are kept.</summary>
    public static void Reset()
    {
        ObjectDB.instance = null;
        ZNetScene.instance = null;
        ZNet.instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        ZNetView.m_forceDisableInit = false;
        Chat.instance = null;
        MessageHud.instance = null;
        AudioMan.instance = null;
        InventoryGui.instance = null;
        StoreGui.instance = null;
        Player.m_localPlayer = null;
        s_holder = null;
        s_iconTexture = null;
        s_nextPlayerID = 1;
    }

    private static IEnumerable<string> ReadItemTable()
    {
        using Stream stream = typeof(GameHost).Assembly.GetManifestResourceStream("Game.items.tsv")
            ?? throw new InvalidOperationException("items.tsv is not embedded in the Game assembly.");
        using StreamReader reader = new StreamReader(stream);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            yield return line.TrimEnd('\r');
        }
    }

    private static int Int(string s) => int.Parse(s.Trim(), CultureInfo.InvariantCulture);
    private static float Float(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);

    private static ItemDrop.ItemData.SharedData Shared(ObjectDB db, string prefab) =>
        db.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

    /// <summary>A child of parent, parented before any component is added so nothing under the holder wakes.</summary>
    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static Sprite Icon(string name)
    {
        if (s_iconTexture == null) s_iconTexture = new Texture2D(1, 1);
        Sprite sprite = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static GameObject MakeItem(string prefab, string token, int maxStack, float weight, int value,
        ItemDrop.ItemData.ItemType type, int maxQuality)
    {
        GameObject go = Child(s_holder, prefab);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_value = value;
        shared.m_itemType = type;
        shared.m_maxQuality = maxQuality;
        shared.m_icons = new[] { Icon(prefab) };
        drop.m_itemData.m_stack = 1;
        drop.m_itemData.m_quality = 1;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static Piece.Requirement Req(ObjectDB db, string prefab, int amount) => new Piece.Requirement
    {
        m_resItem = db.GetItemPrefab(prefab).GetComponent<ItemDrop>(),
        m_amount = amount,
        m_amountPerLevel = 0,
        m_recover = true
    };

    /// <summary>A crafting-station piece built the way the game's station prefabs are laid out.</summary>
    private static GameObject MakeStation(string prefab, Piece.PieceCategory category, params Piece.Requirement[] resources)
    {
        GameObject root = Child(s_holder, prefab);

        Piece piece = root.AddComponent<Piece>();
        piece.m_name = "$" + prefab;
        piece.m_description = "$" + prefab + "_description";
        piece.m_icon = Icon(prefab);
        piece.m_canBeRemoved = true;
        piece.m_category = category;
        piece.m_resources = resources;

        WearNTear wear = root.AddComponent<WearNTear>();
        wear.m_supports = true;
        wear.m_noSupportWear = false;
        wear.m_noRoofWear = false;
        wear.m_health = 1000f;

        root.AddComponent<ZNetView>().m_persistent = false;

        GameObject visual = Child(root, "New");
        visual.AddComponent<MeshFilter>().sharedMesh = BoxMesh(prefab + "_mesh", new Vector3(1.6f, 1f, 0.8f));
        visual.AddComponent<MeshRenderer>().sharedMaterial = Mat(prefab + "_mat");
        visual.AddComponent<LODGroup>();
        BoxCollider solid = visual.AddComponent<BoxCollider>();
        solid.size = new Vector3(1.6f, 1f, 0.8f);
        solid.center = new Vector3(0f, 0.5f, 0f);

        GameObject marker = Child(root, "AreaMarker");
        marker.AddComponent<CircleProjector>().m_radius = 20f;
        GameObject inUse = Child(root, "InUse");
        GameObject haveFire = Child(root, "HaveFire");
        GameObject playerBase = Child(root, "PlayerBase");
        BoxCollider area = playerBase.AddComponent<BoxCollider>();
        area.isTrigger = true;
        area.size = new Vector3(40f, 10f, 40f);
        playerBase.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;

        CraftingStation station = root.AddComponent<CraftingStation>();
        station.m_name = piece.m_name;
        station.m_areaMarker = marker;
        station.m_inUseObject = inUse;
        station.m_haveFireObject = haveFire;
        station.m_effectAreaCollider = area;
        return root;
    }

    private static GameObject MakeGolem()
    {
        GameObject root = Child(s_holder, "StoneGolem");
        root.AddComponent<Character>().m_name = "$enemy_stonegolem";
        root.AddComponent<ZNetView>().m_persistent = true;
        GameObject body = Child(root, "Visual");
        SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = BoxMesh("StoneGolem_mesh", new Vector3(2f, 3f, 1.5f));
        skin.sharedMaterial = Mat("StoneGolem_mat");
        return root;
    }

    private static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

    /// <summary>Eight corners of a box of that size standing on the origin.</summary>
    private static Mesh BoxMesh(string name, Vector3 size)
    {
        float x = size.x * 0.5f, y = size.y, z = size.z * 0.5f;
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = new[]
        {
            new Vector3(-x, 0, -z), new Vector3(x, 0, -z), new Vector3(x, 0, z), new Vector3(-x, 0, z),
            new Vector3(-x, y, -z), new Vector3(x, y, -z), new Vector3(x, y, z), new Vector3(-x, y, z)
        };
        mesh.triangles = new[]
        {
            0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
            1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7
        };
        mesh.RecalculateBounds();
        return mesh;
    }
}
