// Stand-in for the game's own classes that the plug-in uses and patches: the inventory, items and
// their drops, the player, the inventory grid, the numbered hotbar, the game with its profile and
// the object database. They place, stack, remove, spawn and draw for real, in the method shapes
// that the plug-in's transpilers look for.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    readonly int m_width, m_height;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { m_width = width; m_height = height; }
    public int GetWidth() { return m_width; }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y); }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }

    /// <summary>
    /// The room on stacks of the same item plus the free cells must hold stack, or the item's own
    /// stack when stack is not above 0.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality) room += item.m_shared.m_maxStackSize - other.m_stack;
        return room >= stack;
    }

    /// <summary>
    /// Fills free stacks of the same item first, then puts the rest in an empty cell: single
    /// items from the top row, stackable ones from the bottom row. False when not all of it fits.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        while (item.m_stack > 0)
        {
            // This stand-in keeps no world levels.
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, 0f);
            if (stack == null) break;
            int moved = Math.Min(item.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack == 0) return true;
        Vector2i position = item.m_shared.m_maxStackSize == 1 ? FindEmptySlot(true) : FindEmptySlot(false);
        if (position.x < 0) return false;
        AddItem(item, position);
        return true;
    }

    public void AddItem(ItemDrop.ItemData item, Vector2i position) { item.m_gridPos = position; m_inventory.Add(item); }

    /// <summary>
    /// Takes amount off the item's stack, and the item itself once none is left.
    /// </summary>
    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        return m_inventory.Find(item => item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize);
    }

    /// <summary>
    /// Looks cell by cell from the top row when topFirst, else from the bottom row; (-1, -1) when
    /// every cell holds an item.
    /// </summary>
    Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>
    /// The items on the ground, in the order they were spawned.
    /// </summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Load();
    }

    /// <summary>
    /// A ground item reads what it is from its ZDO; a prefab has no ZNetView and keeps its data.
    /// </summary>
    void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData = ObjectDB.instance.GetItemPrefab(zdo.GetString("prefab")).GetComponent<ItemDrop>().m_itemData.Clone();
        m_itemData.m_stack = zdo.GetInt("stack");
        m_itemData.m_variant = zdo.GetInt("variant");
        m_itemData.m_quality = zdo.GetInt("quality");
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ZDO zdo = new ZDO();
        zdo.Set("prefab", item.m_dropPrefab.name);
        zdo.Set("stack", amount);
        zdo.Set("variant", item.m_variant);
        zdo.Set("quality", item.m_quality);
        return Spawn(zdo);
    }

    /// <summary>
    /// Creates the ground object of a ZDO, for a new drop and when an area is loaded again.
    /// </summary>
    public static ItemDrop Spawn(ZDO zdo)
    {
        GameObject ground = new GameObject(zdo.GetString("prefab") + "(Clone)");
        ground.AddComponent<ZNetView>().m_zdo = zdo;
        ItemDrop drop = ground.AddComponent<ItemDrop>();
        s_instances.Add(drop);
        return drop;
    }

    public class ItemData
    {
        public int m_stack = 1, m_variant, m_quality = 1;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        public Sprite GetIcon() { return m_shared.m_icons[m_variant]; }

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons;
        }
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 1f;
    public bool IsDead() { return m_health <= 0f; }
}

public class Humanoid : Character
{
    Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() { return m_inventory; }

    /// <summary>
    /// Takes amount of the item out of the inventory and puts that much of it on the ground.
    /// </summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        amount = Math.Min(amount, item.m_stack);
        inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(item, amount, new Vector3(), new Quaternion());
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

/// <summary>
/// The grid that shows one inventory. The game's UI calls DropItem when an item is dragged onto
/// one of its cells.
/// </summary>
public class InventoryGrid
{
    Inventory m_inventory;
    public InventoryGrid(Inventory inventory) { m_inventory = inventory; }

    public bool DropItem(InventoryGrid fromGrid, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory.GetItemAt(pos.x, pos.y) != null) return false;
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = Math.Min(amount, item.m_stack);
        fromGrid.m_inventory.RemoveItem(item, moved.m_stack);
        m_inventory.AddItem(moved, pos);
        return true;
    }
}

public class HotkeyBar : MonoBehaviour
{
    class ElementData { public GameObject m_go; public Image m_icon; }
    List<ElementData> m_elements = new List<ElementData>();

    /// <summary>
    /// Called every frame. Builds one element for each column up to the last item in row 0,
    /// columns 0–7, then shows each item's icon and hides the icons of empty elements.
    /// </summary>
    void UpdateIcons(Player player)
    {
        Inventory inventory = player.GetInventory();
        int count = 0;
        for (int x = 0; x < 8; x++) if (inventory.GetItemAt(x, 0) != null) count = x + 1;
        if (m_elements.Count != count)
        {
            foreach (ElementData old in m_elements) old.m_go.transform.SetParent(null, false);
            m_elements.Clear();
            for (int x = 0; x < count; x++)
            {
                GameObject element = new GameObject("Element" + x);
                element.transform.SetParent(transform, false);
                GameObject icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(element.transform, false);
                m_elements.Add(new ElementData { m_go = element, m_icon = icon.GetComponent<Image>() });
            }
        }
        for (int x = 0; x < m_elements.Count; x++)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(x, 0);
            m_elements[x].m_icon.gameObject.SetActive(item != null);
            if (item != null) m_elements[x].m_icon.sprite = item.GetIcon();
        }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;
    void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

public class PlayerProfile
{
    public long m_playerID;
    public long GetPlayerID() { return m_playerID; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }
}

public static class Utils
{
    /// <summary>
    /// The name of the prefab that an object was made from: "Wood(Clone)" gives "Wood".
    /// </summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        int end = gameObject.name.IndexOf('(');
        return end < 0 ? gameObject.name : gameObject.name.Substring(0, end);
    }
}
