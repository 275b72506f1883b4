/*
 * Keeps numbered hotbar slots (row 0, columns 0–7) reserved after the local player drops a whole
 * stack from one, so that the same ground item goes back to its old slot when picked up, and shows
 * a faded icon in the empty slot until then. During a drop, the PlayerDrop prefix pushes a
 * DropAttempt onto currentDrop, SpawnedDrop records the spawned ItemDrop, and the postfix writes a
 * token to the drop's ZDO, stores a Reservation and saves it to a per-player, per-world text file.
 * After a reload, LoadedDrop links the ground item to its reservation again by matching that
 * token. The inventory patches make reserved empty slots count as full for every other item while
 * sending the returning item into its slot. SelectInventory must succeed before Reserved is read,
 * because it reloads state whenever the player or world changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HotbarReturn
{
    [BepInPlugin(Id, "Hotbar Return", "1.0.0")]
    [BepInDependency(QuickSlots, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        const string Id = "local.hotbarreturn";
        const string QuickSlots = "randyknapp.mods.equipmentandquickslots";
        /// <summary>
        /// Column limit for reservations; most loops also stop at the inventory width.
        /// </summary>
        const int Slots = 8;
        const float GhostOpacity = 0.35f;
        const string GhostName = "HotbarReturnGhost";
        /// <summary>
        /// ZDO string key that holds a drop's token, so a reloaded ground item can be matched to
        /// its reservation.
        /// </summary>
        const string DropKey = Id + ".drop";
        /// <summary>
        /// Only slot, DropToken, Variant and Prefab are saved to the file. Icon and GroundItem
        /// exist only in memory, so GroundItem stays null after loading until LoadedDrop fills it
        /// in.
        /// </summary>
        sealed class Reservation { public string DropToken, Prefab; public int Variant; public Sprite Icon; public ItemDrop.ItemData GroundItem; }
        /// <summary>
        /// Indexed by hotbar column. reservationCount must match the number of non-null entries so
        /// callers can exit early when it is zero.
        /// </summary>
        static readonly Reservation[] Reserved = new Reservation[Slots];
        /// <summary>
        /// Delegates to the unpatched private Inventory methods, created in Awake, which the
        /// AddPickup replacements fall back to.
        /// </summary>
        static Func<Inventory, bool, Vector2i> findEmptySlot;
        static Func<Inventory, string, int, float, ItemDrop.ItemData> findFreeStack;
        static readonly MethodInfo ItemAt = AccessTools.Method(typeof(Inventory), "GetItemAt");
        static readonly MethodInfo EmptySlot = AccessTools.Method(typeof(Inventory), "FindEmptySlot");
        static readonly MethodInfo FreeStack = AccessTools.Method(typeof(Inventory), "FindFreeStackItem");
        static readonly FieldInfo BarElements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        /// <summary>
        /// The element type is taken from the generic argument of the m_elements list's type.
        /// </summary>
        static readonly FieldInfo ElementIcon = AccessTools.Field(BarElements.FieldType.GetGenericArguments()[0], "m_icon");
        static ManualLogSource log;
        /// <summary>
        /// Set only after patching and both delegates succeed; until then IsLocal is false, so
        /// every patch does nothing.
        /// </summary>
        static bool ready;
        static int reservationCount;
        /// <summary>
        /// Path of the reservation file loaded now; a different path makes SelectInventory clear
        /// and reload Reserved.
        /// </summary>
        static string activeFile;
        /// <summary>
        /// Attempts form a stack through Previous, so a drop nested inside another restores the
        /// outer attempt when it ends.
        /// </summary>
        sealed class DropAttempt { public DropAttempt Previous; public Inventory Inventory; public ItemDrop.ItemData Item; public int Slot; public ItemDrop Spawn; }
        static DropAttempt currentDrop;
        static Inventory activeInventory;
        static Player activePlayer;

        /// <summary>
        /// If any patch or delegate fails, for example when a transpiler throws because its pattern
        /// is missing, all patches under this id are removed and ready stays false.
        /// </summary>
        void Awake()
        {
            log = Logger;
            var harmony = new Harmony(Id);
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                findEmptySlot = (Func<Inventory, bool, Vector2i>)EmptySlot.CreateDelegate(typeof(Func<Inventory, bool, Vector2i>));
                findFreeStack = (Func<Inventory, string, int, float, ItemDrop.ItemData>)FreeStack.CreateDelegate(typeof(Func<Inventory, string, int, float, ItemDrop.ItemData>));
                ready = true;
                Logger.LogInfo("Hotbar Return is ready for numbered hotbar slots 1–8.");
            }
            catch (Exception error) { harmony.UnpatchAll(Id); Logger.LogError("Hotbar Return could not start. " + error); }
        }

        static bool IsLocal(Inventory inventory) { return ready && Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory(); }
        static bool IsHotbar(Inventory inventory, Vector2i position) { return position.y == 0 && position.x >= 0 && position.x < Slots && position.x < inventory.GetWidth(); }

        /// <summary>
        /// Returns true only for the local player's inventory once a player profile and a world
        /// exist. Callers that get false treat the inventory as having no reservations.
        /// </summary>
        static bool SelectInventory(Inventory inventory)
        {
            if (!IsLocal(inventory)) return false;
            // Fast path when the inventory and player are unchanged; the file is not checked
            // again.
            if (activeInventory == inventory && activePlayer == Player.m_localPlayer) return true;
            if (!Game.instance || Game.instance.GetPlayerProfile() == null || !ZNet.instance || ZNet.instance.GetWorld() == null) return false;

            long world = ZNet.instance.GetWorldUID();
            long player = Game.instance.GetPlayerProfile().GetPlayerID();
            // For example, player 12 in world 34 uses "12_34.txt" in a folder named after Id under
            // the BepInEx config path.
            string file = Path.Combine(Paths.ConfigPath, Id, string.Format(CultureInfo.InvariantCulture, "{0}_{1}.txt", player, world));
            activeInventory = inventory;
            activePlayer = Player.m_localPlayer;
            // A new inventory object that maps to the same file, such as after a respawn, keeps
            // the in-memory reservations, including their Icon and GroundItem.
            if (file == activeFile) return true;

            activeFile = file;
            Array.Clear(Reserved, 0, Reserved.Length);
            reservationCount = 0;
            try
            {
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadLines(file))
                    {
                        string[] fields = line.Split('\t');
                        // A line is kept only if it has 4 fields, a slot from 0 to 7, a token in
                        // 32-digit "N" form, a non-negative variant and a non-empty prefab. No
                        // earlier line may have claimed that slot, and the slot must be empty now.
                        // Any other line is skipped. If a read fails partway, the lines loaded so
                        // far stay in place.
                        if (fields.Length == 4 && int.TryParse(fields[0], out int slot) && Guid.TryParseExact(fields[1], "N", out _) && int.TryParse(fields[2], out int variant)
                            && slot >= 0 && slot < Slots && variant >= 0 && fields[3].Length != 0 && Reserved[slot] == null && inventory.GetItemAt(slot, 0) == null)
                        {
                            Reserved[slot] = new Reservation { DropToken = fields[1], Variant = variant, Prefab = fields[3] };
                            reservationCount++;
                        }
                    }
                }
            }
            catch (Exception error) { log.LogWarning("Could not read saved hotbar reservations. " + error.Message); }
            return true;
        }

        /// <summary>
        /// Writes one tab-separated line per reservation in slot order, so an empty Reserved
        /// produces an empty file.
        /// </summary>
        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(activeFile));
                var lines = new List<string>();
                for (int slot = 0; slot < Slots; slot++)
                {
                    Reservation reservation = Reserved[slot];
                    if (reservation != null) lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}", slot, reservation.DropToken, reservation.Variant, reservation.Prefab));
                }
                // Writes to a temporary file first and then replaces or moves it over the real
                // one, so the real file is swapped in one step rather than rewritten in place.
                string temp = activeFile + ".tmp";
                File.WriteAllLines(temp, lines);
                if (File.Exists(activeFile)) File.Replace(temp, activeFile, null);
                else File.Move(temp, activeFile);
            }
            catch (Exception error) { log.LogWarning("Could not save hotbar reservations. " + error.Message); }
        }

        /// <summary>
        /// Does nothing for an empty slot, which keeps reservationCount accurate and avoids an
        /// extra save.
        /// </summary>
        static void Clear(int slot)
        {
            if (Reserved[slot] == null) return;
            Reserved[slot] = null;
            reservationCount--;
            Save();
        }

        /// <summary>
        /// Matches by object reference to GroundItem, so only the exact ItemData that was on the
        /// ground counts as returning. Returns -1 when nothing matches.
        /// </summary>
        static int ReturningSlot(Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null || !SelectInventory(inventory) || reservationCount == 0) return -1;
            for (int slot = 0; slot < Math.Min(Slots, inventory.GetWidth()); slot++)
            {
                Reservation reservation = Reserved[slot];
                if (reservation != null && object.ReferenceEquals(reservation.GroundItem, item)) return slot;
            }
            return -1;
        }

        /// <summary>
        /// True only while the reserved slot is still empty; if something else fills it, the item
        /// is added the normal way.
        /// </summary>
        static bool IsEmptyReturnSlot(Inventory inventory, ItemDrop.ItemData item, out int slot)
        {
            slot = ReturningSlot(inventory, item);
            return slot >= 0 && inventory.GetItemAt(slot, 0) == null;
        }

        /// <summary>
        /// Counts reserved slots that are empty, skipping the slot reserved for except. For
        /// example, with slots 2 and 5 reserved, slot 2 filled and except reserved for slot 5, the
        /// result is 0; with except null it is 1.
        /// </summary>
        static int CountReservedSpace(Inventory inventory, ItemDrop.ItemData except)
        {
            if (!SelectInventory(inventory) || reservationCount == 0) return 0;
            int count = 0;
            for (int slot = 0; slot < Math.Min(Slots, inventory.GetWidth()); slot++)
            {
                Reservation reservation = Reserved[slot];
                if (reservation != null && (except == null || !object.ReferenceEquals(reservation.GroundItem, except)) && inventory.GetItemAt(slot, 0) == null) count++;
            }
            return count;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
        static class PlayerDrop
        {
            static void Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1, int __2, out DropAttempt __state)
            {
                __state = null;
                // Only whole-stack drops by the local player qualify; dropping 5 from a stack of
                // 10 returns early and reserves nothing.
                if (__instance != Player.m_localPlayer || !Player.m_localPlayer || __1 == null || __2 < __1.m_stack) return;
                Inventory inventory = __0 ?? __instance.GetInventory();
                Vector2i position = __1.m_gridPos;
                // The item must really sit at its recorded hotbar position in this inventory.
                if (!SelectInventory(inventory) || !IsHotbar(inventory, position) || !object.ReferenceEquals(inventory.GetItemAt(position.x, 0), __1)) return;
                __state = new DropAttempt { Inventory = inventory, Item = __1, Slot = position.x, Previous = currentDrop };
                currentDrop = __state;
            }

            static void Postfix(bool __result, DropAttempt __state)
            {
                // A reservation needs a successful drop, a captured spawn and a slot that is now
                // empty.
                if (!__result || __state == null || !__state.Spawn || __state.Inventory.GetItemAt(__state.Slot, 0) != null) return;
                ZNetView view = __state.Spawn.GetComponent<ZNetView>();
                // Only the owner of the ZDO can write the token to it.
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                string token = Guid.NewGuid().ToString("N");
                view.GetZDO().Set(DropKey, token);
                ItemDrop.ItemData item = __state.Spawn.m_itemData;
                // Increases the count only when the slot had no reservation; replacing one keeps
                // the count unchanged.
                if (Reserved[__state.Slot] == null) reservationCount++;
                Reserved[__state.Slot] = new Reservation { DropToken = token, Prefab = Utils.GetPrefabName(__state.Spawn.gameObject), Variant = item.m_variant, Icon = item.GetIcon(), GroundItem = item };
                Save();
            }

            // Finalizers run whether or not DropItem throws, so the attempt stack is always
            // popped.
            static void Finalizer(DropAttempt __state) { if (__state != null) currentDrop = __state.Previous; }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(Quaternion) })]
        static class SpawnedDrop
        {
            // Links the spawned ItemDrop to the current attempt only when the dropped ItemData is
            // the same object.
            static void Postfix(ItemDrop.ItemData __0, ItemDrop __result) { if (currentDrop != null && object.ReferenceEquals(currentDrop.Item, __0)) currentDrop.Spawn = __result; }
        }

        [HarmonyPatch(typeof(ItemDrop), "Load")]
        static class LoadedDrop
        {
            /// <summary>
            /// Runs after a drop loads its data from the ZDO, for example after the game is
            /// reloaded, and points the reservation with the matching token at the new ItemData
            /// object.
            /// </summary>
            static void Postfix(ItemDrop __instance, ZNetView ___m_nview)
            {
                if (!Player.m_localPlayer || !SelectInventory(Player.m_localPlayer.GetInventory()) || reservationCount == 0 || !___m_nview || !___m_nview.IsValid()) return;
                string token = ___m_nview.GetZDO().GetString(DropKey, string.Empty);
                if (token.Length == 0) return;
                for (int slot = 0; slot < Slots; slot++)
                {
                    Reservation reservation = Reserved[slot];
                    if (reservation != null && reservation.DropToken == token) { reservation.GroundItem = __instance.m_itemData; return; }
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        static class FindSpace
        {
            /// <summary>
            /// Swaps both GetItemAt calls in FindEmptySlot for IsOccupied, which takes the same
            /// arguments. A count other than two throws.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) { return ReplaceCalls(source, ItemAt, AccessTools.Method(typeof(FindSpace), nameof(IsOccupied)), false, 2); }
            /// <summary>
            /// Reserved slots look occupied to every item, including the returning one; AddPickup
            /// handles that item before FindEmptySlot is called.
            /// </summary>
            static bool IsOccupied(Inventory inventory, int x, int y) { return inventory.GetItemAt(x, y) != null || (y == 0 && x >= 0 && x < Slots && SelectInventory(inventory) && Reserved[x] != null); }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        static class AddPickup
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                // Both FindEmptySlot calls and the single FindFreeStackItem call are redirected.
                // Each replacement receives the item being added as an extra last argument.
                return ReplaceCalls(ReplaceCalls(source, EmptySlot, AccessTools.Method(typeof(AddPickup), nameof(GetPlacement)), true, 2), FreeStack, AccessTools.Method(typeof(AddPickup), nameof(GetStack)), true, 1);
            }
            static Vector2i GetPlacement(Inventory inventory, bool topFirst, ItemDrop.ItemData item) { return IsEmptyReturnSlot(inventory, item, out int slot) ? new Vector2i(slot, 0) : findEmptySlot(inventory, topFirst); }
            // Returning null keeps the returning item from merging into another stack, so it stays
            // whole for its reserved slot.
            static ItemDrop.ItemData GetStack(Inventory inventory, string name, int quality, float worldLevel, ItemDrop.ItemData item) { return IsEmptyReturnSlot(inventory, item, out _) ? null : findFreeStack(inventory, name, quality, worldLevel); }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(Inventory __instance, ItemDrop.ItemData __0, bool __result)
            {
                if (!__result) return;
                int slot = ReturningSlot(__instance, __0);
                if (slot >= 0 && object.ReferenceEquals(__instance.GetItemAt(slot, 0), __0)) Clear(slot);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        static class Capacity
        {
            // Adds CountReservedSpace(this, item) right after m_inventory.Count, so reserved empty
            // slots count as used except the one reserved for this item. For example, 30 items and
            // two reserved empty slots, one of them this item's, give 31.
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                var instructions = new List<CodeInstruction>(source);
                FieldInfo list = AccessTools.Field(typeof(Inventory), "m_inventory");
                for (int i = 1; i < instructions.Count; i++)
                {
                    if (instructions[i - 1].LoadsField(list) && instructions[i].Calls(AccessTools.PropertyGetter(typeof(List<ItemDrop.ItemData>), "Count")))
                    {
                        instructions.InsertRange(i + 1, new[] {
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldarg_1),
                            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(CountReservedSpace))),
                            new CodeInstruction(OpCodes.Add)
                        });
                        return instructions;
                    }
                }
                throw new InvalidOperationException("Could not find the item count in Inventory.CanAddItem.");
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        static class EmptyCount
        {
            [HarmonyPriority(Priority.Last), HarmonyAfter(QuickSlots)]
            static void Postfix(Inventory __instance, ref int __result) { int reserved = CountReservedSpace(__instance, null); if (reserved != 0) __result = Math.Max(0, __result - reserved); }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        static class HaveSpace
        {
            /// <summary>
            /// Computes the answer again from GetEmptySlots, whose own postfix has already
            /// subtracted the reserved slots.
            /// </summary>
            [HarmonyPriority(Priority.Last), HarmonyAfter(QuickSlots)]
            static void Postfix(Inventory __instance, ref bool __result) { if (__result && CountReservedSpace(__instance, null) != 0) __result = __instance.GetEmptySlots() > 0; }
        }

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        static class ExplicitPlacement
        {
            /// <summary>
            /// __3 is the target grid position; placing any item into a reserved hotbar slot by
            /// hand removes that reservation.
            /// </summary>
            static void Postfix(Inventory ___m_inventory, Vector2i __3, bool __result)
            {
                if (__result && SelectInventory(___m_inventory) && IsHotbar(___m_inventory, __3) && ___m_inventory.GetItemAt(__3.x, 0) != null) Clear(__3.x);
            }
        }

        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        static class DrawBar
        {
            /// <summary>
            /// Finds the check that compares m_elements.Count with local 1. It inserts a call after
            /// the local is loaded and stores the result back into local 1, so the branch compares
            /// against the extended count.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                var instructions = new List<CodeInstruction>(source);
                MethodInfo count = AccessTools.PropertyGetter(BarElements.FieldType, "Count");
                for (int i = 2; i < instructions.Count - 2; i++)
                {
                    if (instructions[i - 1].LoadsField(BarElements) && instructions[i].Calls(count) && instructions[i + 1].opcode == OpCodes.Ldloc_1
                        && (instructions[i + 2].opcode == OpCodes.Beq || instructions[i + 2].opcode == OpCodes.Beq_S))
                    {
                        instructions.InsertRange(i + 2, new[] {
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DrawBar), nameof(ExtendToReservedSlot))),
                            new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Stloc_1)
                        });
                        return instructions;
                    }
                }
                throw new InvalidOperationException("Could not find the slot count in HotkeyBar.UpdateIcons.");
            }
            /// <summary>
            /// Only the bar object with this exact name is changed; other HotkeyBar instances are
            /// left alone.
            /// </summary>
            static bool IsNumberedBar(HotkeyBar bar) { return bar.name == "HotKeyBar"; }
            /// <summary>
            /// Never lowers count. For example, with count 3 and a reservation in column 5, the
            /// downward scan returns 6, so an element exists for slot 5 and its ghost can be drawn.
            /// </summary>
            static int ExtendToReservedSlot(int count, HotkeyBar bar)
            {
                if (!IsNumberedBar(bar) || !Player.m_localPlayer) return count;
                Inventory inventory = Player.m_localPlayer.GetInventory();
                if (!SelectInventory(inventory) || reservationCount == 0) return count;
                for (int slot = Math.Min(Slots, inventory.GetWidth()) - 1; slot >= count; slot--) if (Reserved[slot] != null) return slot + 1;
                return count;
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(HotkeyBar __instance, Player __0)
            {
                if (!IsNumberedBar(__instance) || !__0 || __0 != Player.m_localPlayer || __0.IsDead()) return;
                Inventory inventory = __0.GetInventory();
                if (!SelectInventory(inventory)) return;
                IList elements = (IList)BarElements.GetValue(__instance);
                for (int slot = 0; slot < Math.Min(Slots, elements.Count); slot++)
                {
                    Image original = (Image)ElementIcon.GetValue(elements[slot]);
                    if (!original) continue;
                    Transform existing = original.transform.parent.Find(GhostName);
                    Reservation reservation = Reserved[slot];
                    Sprite sprite = reservation != null && inventory.GetItemAt(slot, 0) == null ? ResolveIcon(reservation) : null;
                    if (!sprite)
                    {
                        if (existing && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
                        continue;
                    }
                    Image ghost = existing ? existing.GetComponent<Image>() : CreateGhost(original);
                    ghost.sprite = sprite;
                    if (!ghost.gameObject.activeSelf) ghost.gameObject.SetActive(true);
                }
            }

            /// <summary>
            /// Uses the icon cached at drop time. After loading from the file it looks up the
            /// prefab by name and picks the icon by variant, caching the result. If the variant is
            /// outside the icons array, the result stays null and no ghost is drawn.
            /// </summary>
            static Sprite ResolveIcon(Reservation reservation)
            {
                if (reservation.Icon || !ObjectDB.instance) return reservation.Icon;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(reservation.Prefab);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop && drop.m_itemData.m_shared.m_icons != null && reservation.Variant < drop.m_itemData.m_shared.m_icons.Length)
                    reservation.Icon = drop.m_itemData.m_shared.m_icons[reservation.Variant];
                return reservation.Icon;
            }

            static Image CreateGhost(Image original)
            {
                RectTransform source = original.rectTransform;
                GameObject copy = new GameObject(GhostName, typeof(RectTransform), typeof(Image));
                RectTransform target = (RectTransform)copy.transform;
                target.SetParent(source.parent, false);
                // Inserting at the original's index moves the original one place later, so it is
                // drawn on top of the ghost.
                target.SetSiblingIndex(source.GetSiblingIndex());
                target.anchorMin = source.anchorMin;
                target.anchorMax = source.anchorMax;
                target.pivot = source.pivot;
                target.sizeDelta = source.sizeDelta;
                target.anchoredPosition3D = source.anchoredPosition3D;
                target.localRotation = source.localRotation;
                target.localScale = source.localScale;
                Image image = copy.GetComponent<Image>();
                image.color = new Color(1f, 1f, 1f, GhostOpacity);
                image.preserveAspect = original.preserveAspect;
                // Not a raycast target, so the ghost does not take pointer events from the slot.
                image.raycastTarget = false;
                return image;
            }
        }

        /// <summary>
        /// Streams the instructions and turns each call to original into a static call to
        /// replacement. If passItem is true, Ldarg_1 is pushed just before the call and takes over
        /// its labels, so jumps still reach the argument load. The count check runs only after
        /// Harmony has read the whole sequence, and a mismatch throws during PatchAll.
        /// </summary>
        static IEnumerable<CodeInstruction> ReplaceCalls(IEnumerable<CodeInstruction> source, MethodInfo original, MethodInfo replacement, bool passItem, int expected)
        {
            int count = 0;
            foreach (CodeInstruction instruction in source)
            {
                if (!instruction.Calls(original)) { yield return instruction; continue; }
                count++;
                if (passItem)
                {
                    var item = new CodeInstruction(OpCodes.Ldarg_1);
                    item.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return item;
                }
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                yield return instruction;
            }
            if (count != expected) throw new InvalidOperationException("Unexpected call count for " + original.Name + ": " + count);
        }
    }
}
