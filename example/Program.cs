// Plays the steps of the issues on the stand-ins and prints the numbered hotbar after each one.
using System;
using System.IO;
using System.Linq;
using UnityEngine.UI;

// CreateTempSubdirectory makes a new, uniquely named directory, so every run begins with nothing
// saved from an earlier one.
Host.Start(Directory.CreateTempSubdirectory("hotbarreturn").FullName);
// null means no inventory is carried into world 1.
Inventory inventory = Host.EnterWorld(1, null);
inventory.AddItem(Host.Item("Axe", 1), new Vector2i(0, 0));
inventory.AddItem(Host.Item("Stone", 30), new Vector2i(1, 0));
inventory.AddItem(Host.Item("Wood", 20), new Vector2i(2, 0));
inventory.AddItem(Host.Item("Resin", 5), new Vector2i(3, 0));
Print("Start");

// Drops all 20, the whole stack, from slot index 2, which the bar numbers 3.
Player.m_localPlayer.DropItem(inventory, inventory.GetItemAt(2, 0), 20);
// The newest drop instance is the Wood just dropped; it is kept so the same item can be picked up
// later.
ItemDrop wood = ItemDrop.s_instances[^1];
Print("Dropped the whole Wood stack from slot 3");

Host.PickUp(Host.Item("Club", 1));
Print("Picked up a Club");

inventory = Host.EnterWorld(2, inventory);
Print("Entered another world");
inventory = Host.EnterWorld(1, inventory);
// A new ItemDrop is built from the old drop's ZDO, as a reload of the area would do, and wood now
// points at that new instance.
wood = ItemDrop.Spawn(wood.GetComponent<ZNetView>().GetZDO());
Print("Back in the first world, the Wood re-created from its ZDO");

while (inventory.HaveEmptySlot()) inventory.AddItem(Host.Item("Stone", 50));
// The loop above stops only when HaveEmptySlot turns false; these checks then compare how a Club
// and the returning Wood are treated once every cell but the reserved one is full.
Console.WriteLine("Every other cell filled: CanAddItem(Club) " + inventory.CanAddItem(Host.Item("Club", 1)) + ", HaveEmptySlot " + inventory.HaveEmptySlot()
    + ", GetEmptySlots " + inventory.GetEmptySlots() + ", CanAddItem(the dropped Wood) " + inventory.CanAddItem(wood.m_itemData));
Host.PickUp(wood.m_itemData);
Print("Picked the Wood up again");

// After the pickup the Wood is back in slot index 2, so this drops it again as a whole stack.
Player.m_localPlayer.DropItem(inventory, inventory.GetItemAt(2, 0), 20);
Print("Dropped the Wood again");
InventoryGrid grid = new InventoryGrid(inventory);
// Drags all 50 Stone from (0,3), a cell the loop filled, onto the reserved slot index 2.
grid.DropItem(grid, inventory.GetItemAt(0, 3), 50, new Vector2i(2, 0));
Print("Dragged a Stone stack into slot 3 by hand");

static void Print(string step)
{
    // The bar is updated first, so the ghosts read below match the current inventory.
    Host.UpdateBar(Host.Bar);
    Inventory inventory = Player.m_localPlayer.GetInventory();
    // Keeps only the first tab-separated field of each saved line, which is the slot index.
    string[] reserved = Host.Reservations().Select(line => line.Split('\t')[0]).ToArray();
    Console.WriteLine(step + ":");
    for (int slot = 0; slot < 8; slot++)
    {
        ItemDrop.ItemData item = inventory.GetItemAt(slot, 0);
        Image ghost = Host.Ghost(Host.Bar, slot);
        // An item in the slot wins; failing that, a visible ghost; failing that, a saved
        // reservation alone; otherwise the slot is empty.
        string shown = item != null ? item.m_shared.m_name + " x" + item.m_stack
            : ghost && ghost.gameObject.activeSelf ? "reserved, ghost of " + ghost.sprite.name
            : reserved.Contains(slot.ToString()) ? "reserved" : "empty";
        // Slot indexes 0 to 7 print as the bar's numbers 1 to 8.
        Console.WriteLine("  " + (slot + 1) + ": " + shown);
    }
}
