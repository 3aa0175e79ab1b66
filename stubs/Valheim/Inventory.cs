// Stand-in for Valheim's Inventory: item stacks on a grid of width x height cells.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    // Fired after every change.
    public Action m_onChanged;

    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // The name and background are the game's look; only the size matters here.
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Adds stack pieces of the ObjectDB prefab: onto matching stacks up to their max size first,
    // then into new stacks in the first free cells. Nothing is added when it doesn't all fit.
    // Returns the last stack the pieces went into, or null.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool cheated = false, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        int maxStack = Math.Max(1, shared.m_maxStackSize);
        List<ItemDrop.ItemData> partial = new List<ItemDrop.ItemData>();
        int room = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == shared.m_name && item.m_quality == quality && item.m_stack < maxStack)
            {
                partial.Add(item);
                room += maxStack - item.m_stack;
            }
        }
        room += FreeCellCount() * maxStack;
        if (room < stack) return null;

        int left = stack;
        ItemDrop.ItemData last = null;
        foreach (ItemDrop.ItemData item in partial)
        {
            if (left == 0) break;
            int moved = Math.Min(left, maxStack - item.m_stack);
            item.m_stack += moved;
            item.m_cheated |= cheated;
            left -= moved;
            last = item;
        }
        while (left > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(left, maxStack);
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_equipped = false;
            item.m_cheated = cheated;
            item.m_gridPos = FirstFreeCell();
            m_inventory.Add(item);
            left -= item.m_stack;
            last = item;
        }
        Changed();
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes amount pieces off the stack; an emptied stack leaves the inventory.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes amount pieces of the named item off its stacks, the smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(item => item.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) count += item.m_stack;
        }
        return count;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // Whether a stack of that name (and quality, unless -1) was added as cheated.
    public bool ItemCheated(string name, int quality = -1, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && item.m_cheated) return true;
        }
        return false;
    }

    private ItemDrop.ItemData ItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    private int FreeCellCount() => m_width * m_height - m_inventory.Count;

    // Scans rows top to bottom, each left to right.
    private Vector2i FirstFreeCell()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (ItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    private void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }
}
