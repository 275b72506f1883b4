// The loader's and the game's part, played by the example and the tests: the config folder, the
// game with its profile, world and item prefabs, the numbered hotbar, the local player entering a
// world, the pick-up, a frame of the hotbar, and the plug-in created as the loader creates it.
using System.IO;
using System.Reflection;
using BepInEx;
using HotbarReturn;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public const long PlayerID = 7;
    public static HotkeyBar Bar;

    public static void Start(string configPath)
    {
        Paths.ConfigPath = configPath;
        new GameObject("Game", typeof(Game));
        Game.instance.m_playerProfile = new PlayerProfile { m_playerID = PlayerID };
        new GameObject("ZNet", typeof(ZNet));
        new GameObject("ObjectDB", typeof(ObjectDB));
        foreach (string name in new[] { "Axe", "Club", "Wood", "Stone", "Resin" })
        {
            GameObject prefab = new GameObject(name, typeof(ItemDrop));
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = prefab;
            item.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = name == "Axe" || name == "Club" ? 1 : 50, m_icons = new[] { new Sprite { name = name + " icon" } } };
            ObjectDB.instance.m_items.Add(prefab);
        }
        Bar = new GameObject("HotKeyBar", typeof(HotkeyBar)).GetComponent<HotkeyBar>();
        new GameObject("HotbarReturn").AddComponent<Plugin>();
    }

    /// <summary>
    /// A new local player in the world with this UID, carrying the items of carried (none when null).
    /// </summary>
    public static Inventory EnterWorld(long uid, Inventory carried)
    {
        ZNet.instance.m_world = new World { m_uid = uid };
        Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        Inventory inventory = Player.m_localPlayer.GetInventory();
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 8; x++)
            {
                ItemDrop.ItemData item = carried?.GetItemAt(x, y);
                if (item != null) inventory.AddItem(item.Clone(), item.m_gridPos);
            }
        return inventory;
    }

    public static ItemDrop.ItemData Item(string prefab, int stack)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    public static bool PickUp(ItemDrop.ItemData item)
    {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        return inventory.CanAddItem(item) && inventory.AddItem(item);
    }

    public static void UpdateBar(HotkeyBar bar)
    {
        typeof(HotkeyBar).GetMethod("UpdateIcons", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bar, new object[] { Player.m_localPlayer });
    }

    public static Image Ghost(HotkeyBar bar, int slot) { return bar.transform.Find("Element" + slot)?.Find("HotbarReturnGhost")?.GetComponent<Image>(); }

    public static string ReservationsFile() { return Path.Combine(Paths.ConfigPath, "local.hotbarreturn", PlayerID + "_" + ZNet.instance.GetWorldUID() + ".txt"); }
    public static string[] Reservations() { return File.Exists(ReservationsFile()) ? File.ReadAllLines(ReservationsFile()) : new string[0]; }
}
