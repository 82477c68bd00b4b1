// Stand-in for the game's items (ObjectDB, ItemDrop, ItemData, Inventory, Recipe): plain data and real stacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The item prefabs and recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    /// <summary>Raised inside Awake, after the instance is set (the Jotunn stand-in adds its items and recipes here).</summary>
    internal static event Action<ObjectDB> Woke;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        Woke?.Invoke(this);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item && item.name == name) return item;
        return null;
    }
}

public class StatusEffect : ScriptableObject
{
}

/// <summary>An item lying in the world (or, on a prefab, the item it stands for).</summary>
public class ItemDrop : MonoBehaviour
{
    const string StackKey = "stack", QualityKey = "quality";

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        // Loaded again: the stack and quality come back from the ZDO.
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_itemData.m_stack = zdo.GetInt(StackKey, m_itemData.m_stack);
            m_itemData.m_quality = zdo.GetInt(QualityKey, m_itemData.m_quality);
        }
    }

    void Save()
    {
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(StackKey, m_itemData.m_stack);
        zdo.Set(QualityKey, m_itemData.m_quality);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    /// <summary>Takes ownership of the item's ZDO for the local peer.</summary>
    public void RequestOwn()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().SetOwner(ZNet.GetUID());
    }

    /// <summary>Puts a copy of an item into the world, holding the given amount.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>A freshly made item instance enters the world; autoPickup false leaves it lying.</summary>
    public static void OnCreateNew(GameObject go, bool autoPickup = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        if (!autoPickup) drop.m_autoPickup = false;
        OnCreateNew(drop);
    }

    public static void OnCreateNew(ItemDrop item)
    {
        if (!item) return;
        if (!item.m_itemData.m_dropPrefab && ObjectDB.instance)
            item.m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.gameObject));
        item.Save();
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        /// <summary>A copy of this item; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_consumeStatusEffect;
            /// <summary>What a build tool (the Hammer) offers.</summary>
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>A grid of slots, each holding one stack; items stack by name and quality up to their max stack size.</summary>
public class Inventory
{
    readonly ItemDrop.ItemData[] m_slots;

    public Inventory(int width, int height)
    {
        m_slots = new ItemDrop.ItemData[Math.Max(1, width) * Math.Max(1, height)];
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        var items = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_slots)
            if (item != null) items.Add(item);
        return items;
    }

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    // How many of this item still fit, in partial stacks and empty slots.
    int Room(ItemDrop.ItemData like)
    {
        int max = MaxStack(like), room = 0;
        foreach (ItemDrop.ItemData slot in m_slots)
            room += slot == null ? max : Stacks(slot, like) ? Math.Max(0, max - slot.m_stack) : 0;
        return room;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0 || !CanAddItem(drop.m_itemData, amount)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        Put(item);
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        Put(item);
        return true;
    }

    // Fills the partial stacks first, then empty slots; the item itself takes the first empty slot it needs.
    void Put(ItemDrop.ItemData item)
    {
        int left = item.m_stack, max = MaxStack(item);
        foreach (ItemDrop.ItemData slot in m_slots)
        {
            if (left == 0) return;
            if (slot == null || !Stacks(slot, item) || slot.m_stack >= max) continue;
            int moved = Math.Min(left, max - slot.m_stack);
            slot.m_stack += moved;
            left -= moved;
        }
        bool placed = false;
        for (int i = 0; i < m_slots.Length && left > 0; i++)
        {
            if (m_slots[i] != null) continue;
            ItemDrop.ItemData stack = placed ? item.Clone() : item;
            placed = true;
            stack.m_stack = Math.Min(left, max);
            left -= stack.m_stack;
            m_slots[i] = stack;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        int at = Array.IndexOf(m_slots, item);
        if (at < 0 || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_slots[at] = null;
        return true;
    }

    static bool Matches(ItemDrop.ItemData item, string name, int quality) =>
        item != null && item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);

    /// <summary>Removes up to amount of the named item, across its stacks. There is no world level here.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            if (!Matches(m_slots[i], name, itemQuality)) continue;
            int taken = Math.Min(amount, m_slots[i].m_stack);
            m_slots[i].m_stack -= taken;
            amount -= taken;
            if (m_slots[i].m_stack <= 0) m_slots[i] = null;
        }
    }

    public int CountItems(string name, int quality = -1, bool worldLevelBased = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_slots)
            if (Matches(item, name, quality)) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_slots)
            if (Matches(item, name, -1)) return item;
        return null;
    }
}

/// <summary>What a crafting station makes, from what.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
