// Stand-in for the game's own assembly: items, the item database and the stable string hash.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit FNV-1a over the UTF-16 chars; never string.GetHashCode.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // This is not the game's own stable hash, so values made here don't match hashes the
            // game computes or stores. A null string is also hashed here as if it were empty,
            // where the game's version throws.
            uint h = 2166136261u;
            foreach (char c in s ?? "")
            {
                h = (h ^ c) * 16777619u;
            }
            return (int)h;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Spawns the item's drop prefab in the world at pos, holding a copy of the item with amount in its stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 pos, Quaternion rot)
    {
        if (item == null) return null;
        GameObject prefab = item.m_dropPrefab;
        GameObject go;
        if (prefab != null)
        {
            go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            go.name = prefab.name;
        }
        else
        {
            go = new GameObject(item.m_shared?.m_name ?? "ItemDrop");
            go.transform.position = pos;
            go.transform.rotation = rot;
        }
        if (!go.activeSelf) go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        if (prefab != null) drop.m_itemData.m_dropPrefab = prefab;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
            Legs, Hidden, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            Trinket, Trophy
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        /// <summary>Per-item key/value store. Not engine-serialized: copies the engine makes start empty.</summary>
        [NonSerialized]
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>Copy of this item; the shared data stays shared, the custom data is copied.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.None: case ItemType.Material: case ItemType.Consumable: case ItemType.Customization:
                case ItemType.Fish: case ItemType.Trophy: case ItemType.Misc: case ItemType.Hidden:
                    return false;
                default:
                    return true;
            }
        }
    }
}

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => $"({x}, {y})";
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private int m_registeredCount = -1;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Rebuilds the name-hash lookup from m_items (first prefab of a name wins).</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            int hash = item.name.GetStableHashCode();
            if (!m_itemByHash.ContainsKey(hash)) m_itemByHash[hash] = item;
        }
        m_registeredCount = m_items.Count;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_registeredCount != m_items.Count) UpdateRegisters();
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        // m_items may have been edited in place since the last rebuild.
        UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) && item != null ? item : null;
    }
}
