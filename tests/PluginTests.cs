// The plug-in's jobs, played on the stand-ins as the loader and the game join them.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests share static state through Host, including the local player, its numbered bar and the
/// saved reservations, so the assembly attribute above runs them one at a time.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Holds what Host.Start wrote to the console, so the first test can look for the ready message
    /// after the fact.
    /// </summary>
    static readonly string log;
    /// <summary>
    /// Raised before each use, so the first world is 1 and no two tests share a world id.
    /// </summary>
    static long world;

    /// <summary>
    /// The loader creates the plug-in once per run.
    /// </summary>
    static PluginTests()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // Output is captured only around Start and restored right after, so later test output goes
        // back to the real console.
        Console.SetOut(output);
        Host.Start(Directory.CreateTempSubdirectory("hotbarreturn-tests").FullName);
        Console.SetOut(console);
        log = output.ToString();
    }

    /// <summary>
    /// Each test plays in a world of its own, so reservations stay apart.
    /// </summary>
    static Inventory NewWorld(params (string prefab, int stack, int x, int y)[] items)
    {
        // Passing null brings no inventory in, so each test starts from an empty grid and adds its
        // items at fixed cells.
        Inventory inventory = Host.EnterWorld(++world, null);
        foreach (var (prefab, stack, x, y) in items) inventory.AddItem(Host.Item(prefab, stack), new Vector2i(x, y));
        return inventory;
    }

    static ItemDrop DropSlot(Inventory inventory, int slot)
    {
        ItemDrop.ItemData item = inventory.GetItemAt(slot, 0);
        Assert.True(Player.m_localPlayer.DropItem(inventory, item, item.m_stack));
        // The newest entry in s_instances is taken as the drop that DropItem just spawned.
        return ItemDrop.s_instances[^1];
    }

    static bool GhostShown(HotkeyBar bar, int slot)
    {
        Image ghost = Host.Ghost(bar, slot);
        // A missing ghost counts as not shown, the same as one that is inactive.
        return ghost && ghost.gameObject.activeSelf;
    }

    [Fact]
    public void StartReachesReadyWithEveryPatchApplied()
    {
        Assert.Contains("Hotbar Return is ready for numbered hotbar slots 1–8.", log);
        // Counts only the patched methods whose patch info lists the owner id local.hotbarreturn,
        // so patches by any other owner don't change the total.
        Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("local.hotbarreturn")));
    }

    [Fact]
    public void WholeStackDroppedFromTheHotbarIsPickedUpIntoItsSlot()
    {
        Inventory inventory = NewWorld(("Axe", 1, 2, 0));
        ItemDrop ground = DropSlot(inventory, 2);
        string token = ground.GetComponent<ZNetView>().GetZDO().GetString("local.hotbarreturn.drop");
        // 32 characters is the length of a Guid written with the N format, with no dashes.
        Assert.Equal(32, token.Length);
        // A saved line is tab-separated, with the slot first and the token second; here it is 2,
        // the token, 0 and the prefab Axe.
        Assert.Equal(new[] { "2\t" + token + "\t0\tAxe" }, Host.Reservations());
        Assert.True(Host.PickUp(ground.m_itemData));
        Assert.Same(ground.m_itemData, inventory.GetItemAt(2, 0));
        Assert.Empty(Host.Reservations());
    }

    [Fact]
    public void PartialRowOneAndOtherHumanoidDropsReserveNothing()
    {
        Inventory inventory = NewWorld(("Wood", 20, 0, 0), ("Wood", 20, 1, 1), ("Axe", 1, 2, 0));
        // Three drops that must not reserve: only 5 of a 20 stack from row 0, a whole stack from
        // row 1, and a drop made by a Humanoid that is not the local player.
        Player.m_localPlayer.DropItem(inventory, inventory.GetItemAt(0, 0), 5);
        Player.m_localPlayer.DropItem(inventory, inventory.GetItemAt(1, 1), 20);
        new GameObject("Troll", typeof(Humanoid)).GetComponent<Humanoid>().DropItem(inventory, inventory.GetItemAt(2, 0), 1);
        Assert.Empty(Host.Reservations());
    }

    [Fact]
    public void ReturningStackIsNotMergedIntoAnotherStack()
    {
        // The second Wood stack has room for 10 more, so a plain pickup could top it up; the
        // asserts require the 20 to come back whole into slot 2.
        Inventory inventory = NewWorld(("Wood", 20, 2, 0), ("Wood", 10, 0, 3));
        Assert.True(Host.PickUp(DropSlot(inventory, 2).m_itemData));
        Assert.Equal(20, inventory.GetItemAt(2, 0).m_stack);
        Assert.Equal(10, inventory.GetItemAt(0, 3).m_stack);
    }

    [Fact]
    public void OtherItemsSkipTheReservedSlotAndCountItTakenWhileTheReturningItemFits()
    {
        Inventory inventory = NewWorld(("Axe", 1, 3, 0));
        // Fills all 32 cells of the 8 by 4 grid except (3,0), where the Axe sits, so after the
        // drop the reserved cell is the only empty one.
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 8; x++)
                if (x != 3 || y != 0) inventory.AddItem(Host.Item("Stone", 50), new Vector2i(x, y));
        ItemDrop ground = DropSlot(inventory, 3);
        // A Club, which is not the returning item, must neither land in the reserved cell nor
        // count it as free.
        Assert.False(inventory.AddItem(Host.Item("Club", 1)));
        Assert.Null(inventory.GetItemAt(3, 0));
        Assert.False(inventory.CanAddItem(Host.Item("Club", 1)));
        Assert.False(inventory.HaveEmptySlot());
        Assert.Equal(0, inventory.GetEmptySlots());
        Assert.True(inventory.CanAddItem(ground.m_itemData));
    }

    /// <summary>
    /// Postfix that lowers the empty-slot count by 31.
    /// </summary>
    static void LessQuickSlots(ref int __result) { __result -= 31; }

    [Fact]
    public void EmptySlotCountNeverGoesBelowZero()
    {
        Inventory inventory = NewWorld(("Axe", 1, 3, 0), ("Club", 1, 4, 0));
        DropSlot(inventory, 3);
        // After both drops the 32-cell grid is empty; taking away the two reserved slots and the
        // 31 from the postfix would give -1, and the test expects 0 instead.
        DropSlot(inventory, 4);
        Harmony quickSlots = new Harmony("randyknapp.mods.equipmentandquickslots");
        // The postfix is added under a Harmony id other than the plug-in's, and the finally block
        // removes it so later tests see the normal count.
        quickSlots.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.GetEmptySlots)), postfix: new HarmonyMethod(typeof(PluginTests), nameof(LessQuickSlots)));
        try { Assert.Equal(0, inventory.GetEmptySlots()); }
        finally { quickSlots.UnpatchAll(quickSlots.Id); }
    }

    [Fact]
    public void ItemDraggedIntoTheReservedSlotEndsTheReservation()
    {
        Inventory inventory = NewWorld(("Axe", 1, 3, 0), ("Stone", 50, 0, 3));
        DropSlot(inventory, 3);
        InventoryGrid grid = new InventoryGrid(inventory);
        // Drags the whole 50 Stone stack from (0,3) onto the reserved cell (3,0).
        Assert.True(grid.DropItem(grid, inventory.GetItemAt(0, 3), 50, new Vector2i(3, 0)));
        Assert.Empty(Host.Reservations());
    }

    [Fact]
    public void GhostShowsInTheReservedSlotUntilTheItemIsBack()
    {
        Inventory inventory = NewWorld(("Axe", 1, 0, 0), ("Wood", 20, 2, 0), ("Resin", 5, 3, 0));
        ItemDrop ground = DropSlot(inventory, 2);
        Host.UpdateBar(Host.Bar);
        Image ghost = Host.Ghost(Host.Bar, 2);
        Assert.True(GhostShown(Host.Bar, 2));
        Assert.Same(ground.m_itemData.GetIcon(), ghost.sprite);
        // The ghost is drawn faint, and with raycastTarget off it doesn't catch pointer events
        // meant for the slot.
        Assert.Equal(0.35f, ghost.color.a);
        Assert.False(ghost.raycastTarget);
        // The ghost sits directly before the slot's Icon child, so the icon is drawn over it.
        Assert.Equal(ghost.transform.GetSiblingIndex() + 1, ghost.transform.parent.Find("Icon").GetSiblingIndex());
        Host.PickUp(ground.m_itemData);
        Host.UpdateBar(Host.Bar);
        Assert.False(GhostShown(Host.Bar, 2));
    }

    [Fact]
    public void OnlyTheNumberedBarIsExtendedToTheReservedSlotAndShowsItsGhost()
    {
        Inventory inventory = NewWorld(("Axe", 1, 0, 0), ("Wood", 20, 5, 0));
        DropSlot(inventory, 5);
        // A second HotkeyBar that is not the numbered bar; updating it must not show a ghost in
        // its slot 5.
        HotkeyBar other = new GameObject("QuickSlotBar", typeof(HotkeyBar)).GetComponent<HotkeyBar>();
        Host.UpdateBar(other);
        Host.UpdateBar(Host.Bar);
        Assert.False(GhostShown(other, 5));
        Assert.True(GhostShown(Host.Bar, 5));
    }

    [Fact]
    public void ReservationOutlivesLeavingTheWorldAndAReloadOfItsArea()
    {
        Inventory inventory = NewWorld(("Axe", 1, 0, 0), ("Wood", 20, 2, 0));
        long home = world;
        ZDO zdo = DropSlot(inventory, 2).GetComponent<ZNetView>().GetZDO();
        // The inner call runs first: the inventory is carried into a new world, then back into
        // home.
        inventory = Host.EnterWorld(home, Host.EnterWorld(++world, inventory));
        // A new ItemDrop is built from the old ZDO, as when the area reloads; the drop token
        // stored on the ZDO is what ties it back to the reservation.
        ItemDrop reloaded = ItemDrop.Spawn(zdo);
        Host.UpdateBar(Host.Bar);
        Assert.True(GhostShown(Host.Bar, 2));
        Assert.True(Host.PickUp(reloaded.m_itemData));
        Assert.Same(reloaded.m_itemData, inventory.GetItemAt(2, 0));
        Assert.Empty(Host.Reservations());
    }

    [Fact]
    public void SavedLinesAreKeptOnlyByTheRules()
    {
        Inventory inventory = NewWorld(("Stone", 50, 1, 0), ("Axe", 1, 7, 0));
        string token = Guid.NewGuid().ToString("N");
        // Of the lines written below, only kept and noIcon should survive. The others are a second
        // line for slot 0, slot 1 where Stone already lies, a line missing its fourth field, a bad
        // token, -1 in the third field, an empty prefab, and slot 8, which is past the bar.
        string kept = "0\t" + token + "\t0\tWood", noIcon = "6\t" + token + "\t1\tWood";
        Directory.CreateDirectory(Path.GetDirectoryName(Host.ReservationsFile()));
        File.WriteAllLines(Host.ReservationsFile(), new[] { kept, "0\t" + token + "\t0\tStone", "1\t" + token + "\t0\tWood", "2\t" + token + "\t0", "3\tnot-a-token\t0\tWood",
            "4\t" + token + "\t-1\tWood", "5\t" + token + "\t0\t", "8\t" + token + "\t0\tWood", noIcon });
        // Dropping the Axe from slot 7 adds one more line after the two that survive, which gives
        // 3 lines in all.
        DropSlot(inventory, 7);
        string[] lines = Host.Reservations();
        Assert.Equal(new[] { kept, noIcon }, lines.Take(2));
        Assert.Equal(3, lines.Length);
        Host.UpdateBar(Host.Bar);
        Assert.True(GhostShown(Host.Bar, 0));
        // The noIcon line stays saved, but with 1 in its third field no ghost is shown for slot 6.
        Assert.False(GhostShown(Host.Bar, 6));
    }
}
