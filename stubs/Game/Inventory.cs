// Stand-in for the game's own assembly: a grid inventory of item stacks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Raised after every change to the contents.</summary>
    public Action m_onChanged;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>The live list.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => Math.Max(0, m_width * m_height - CountOccupiedSlots());

    public float GetTotalWeight()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight();
        return total;
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return item;
        return null;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Total stack count of items with that shared name; quality -1 counts every quality.</summary>
    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    /// <summary>Adds amount of the prefab's item. Adds nothing and returns false when it does not all fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData template = drop.m_itemData.Clone();
        template.m_dropPrefab = prefab;
        template.m_equipped = false;
        return AddStacks(template, amount);
    }

    /// <summary>Adds by prefab name through ObjectDB. Returns the last stack written, or null when unknown or full.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool silent = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        ItemDrop.ItemData template = drop.m_itemData.Clone();
        template.m_dropPrefab = prefab;
        template.m_equipped = false;
        template.m_quality = quality;
        template.m_variant = variant;
        template.m_crafterID = crafterID;
        template.m_crafterName = crafterName ?? "";
        ItemDrop.ItemData last = null;
        return AddStacks(template, stack, x => last = x) ? last : null;
    }

    /// <summary>Removes up to amount of items with that shared name, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(x => x.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0) break;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    private bool AddStacks(ItemDrop.ItemData template, int amount, Action<ItemDrop.ItemData> written = null)
    {
        int maxStack = Math.Max(1, template.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * maxStack;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Stackable(item, template)) room += maxStack - item.m_stack;
        if (room < amount) return false;

        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (amount <= 0) break;
            if (!Stackable(item, template)) continue;
            int add = Math.Min(maxStack - item.m_stack, amount);
            if (add <= 0) continue;
            item.m_stack += add;
            amount -= add;
            written?.Invoke(item);
        }
        while (amount > 0)
        {
            ItemDrop.ItemData stack = template.Clone();
            stack.m_stack = Math.Min(maxStack, amount);
            stack.m_gridPos = FindEmptySlot();
            amount -= stack.m_stack;
            m_inventory.Add(stack);
            written?.Invoke(stack);
        }
        Changed();
        return true;
    }

    private static bool Stackable(ItemDrop.ItemData item, ItemDrop.ItemData other) =>
        item != other && item.m_shared.m_name == other.m_shared.m_name && item.m_quality == other.m_quality
        && item.m_stack < item.m_shared.m_maxStackSize;

    private int CountOccupiedSlots()
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (InGrid(item.m_gridPos)) n++;
        return n;
    }

    private bool InGrid(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height;

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private void Changed() => m_onChanged?.Invoke();
}
