/*
 * Exercises the plug-in's quick slots, equipment panel, dedicated gear and quick rows of the
 * player inventory, and the taller storage-chest container panel, by driving the running game
 * frame by frame. Put records each item it places in mine, and Set records each config value it
 * replaces. Dispose uses both to undo a test: it hides the inventory, restores config, unequips
 * and removes the items, destroys spawned objects and loose drops, and sets the bag back to four
 * rows. Scheduler.Frame advances one frame so the plug-in's per-frame work (row migration, pickup,
 * HUD refresh) runs before each assertion. The class is in the xUnit "host" collection, so its
 * tests never run in parallel with other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Zaldarex.Tests
{
    /// <summary>Quick slots, equipment slots and panel, dedicated inventory rows, storage grid layout (ValreFen).</summary>
    [Collection("host")]
    public class SlotsTests : IDisposable
    {
        /// <summary>
        /// Row indices of the two dedicated rows, far past the bag's four normal rows. As the tests
        /// assert, an equipped helmet is filed at column 0 of GearRow and a chest piece at column
        /// 1, and quick slot n sits at column n−1 of QuickRow.
        /// </summary>
        const int GearRow = 253, QuickRow = 254;
        /// <summary>
        /// Taken from Fixture.Start when the test instance is built; Set reads the plug-in's config
        /// through its plug-in list.
        /// </summary>
        readonly StandIn.Host.GameHost host = Fixture.Start();
        /// <summary>
        /// Items this test placed or picked up; Dispose unequips each and removes it from the bag.
        /// </summary>
        readonly List<ItemDrop.ItemData> mine = new List<ItemDrop.ItemData>();
        readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>
        /// Old config values, newest first because Set inserts at the front. Dispose therefore
        /// restores in reverse order, so a key set twice ends on its original value, and config[0]
        /// is always the entry changed last.
        /// </summary>
        readonly List<(ConfigEntryBase Entry, object Value)> config = new List<(ConfigEntryBase, object)>();

        /// <summary>
        /// Resolved on every read, so after a death and respawn Me and Bag refer to the new player
        /// and its inventory.
        /// </summary>
        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();

        public void Dispose()
        {
            // The inventory is hidden first so the next test starts with it closed.
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            foreach (var (entry, value) in config) entry.BoxedValue = value;
            foreach (ItemDrop.ItemData item in mine)
            {
                // Each item is unequipped before it is removed, since several tests equip what
                // they placed.
                Me.UnequipItem(item, false);
                Bag.RemoveItem(item);
            }
            foreach (GameObject go in objects) if (go) UnityEngine.Object.Destroy(go);
            // Any ItemDrop at the scene root is a loose world drop, for example one from DropNear,
            // and is destroyed; drops parented under other objects are left alone.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) if (drop.transform.parent == null) UnityEngine.Object.Destroy(drop.gameObject);
            // Tests that grow the bag leave it taller. It goes back to the four rows that other
            // tests' counts assume, for example 8 × 4 = 32 cells in the free-space test.
            if (Bag.GetHeight() != 4) { Bag.SetHeight(4); Me.SetInventorySize(4); }
            // One frame lets the destroys and the height change take effect before the next test
            // runs.
            Scheduler.Frame();
        }

        void Set(string section, string key, object value)
        {
            // Looks the entry up by section and key in the plug-in's config and saves its current
            // value for Dispose before boxing in the new one. Tests advance a frame before
            // checking the effect.
            ConfigEntryBase entry = host.Plugins.First(p => p.Info.Metadata.GUID == "com.quabebex.valrefen").Config[section, key];
            config.Insert(0, (entry, entry.BoxedValue));
            entry.BoxedValue = value;
        }

        /// <summary>An item of the named prefab put at a cell of the bag (or a dedicated row), as a loaded save holds it.</summary>
        ItemDrop.ItemData Put(string name, int stack, int x, int y)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // The prefab's item data is cloned so the bag holds its own item, and m_dropPrefab is
            // set the way a saved item has it. The Assert fails the test if the cell is refused,
            // including a dedicated-row cell.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            Assert.True(Bag.AddItem(item, new Vector2i(x, y)));
            mine.Add(item);
            return item;
        }

        void FillBag()
        {
            // Walks only up to GetHeight, so the dedicated rows are never touched. Every empty
            // visible cell gets a 50-stone stack, which makes the bag count as full.
            for (int y = 0; y < Bag.GetHeight(); y++)
                for (int x = 0; x < Bag.GetWidth(); x++)
                    if (Bag.GetItemAt(x, y) == null) Put("Stone", 50, x, y);
        }

        static void Press(KeyCode key, KeyCode held = KeyCode.None)
        {
            // The modifier and the key are down together for exactly one frame, then both are
            // released and one more frame runs. For example, Press(KeyCode.V, KeyCode.LeftAlt) is
            // Alt+V.
            if (held != KeyCode.None) Input.SetKey(held, true);
            Input.SetKey(key, true);
            Scheduler.Frame();
            Input.SetKey(key, false);
            if (held != KeyCode.None) Input.SetKey(held, false);
            Scheduler.Frame();
        }

        GameObject DropNear(string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // One item is dropped a metre above the player and recorded for cleanup. After a
            // frame, a destroyed object (false in Unity) means it was picked up.
            ItemDrop drop = ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, Me.transform.position + Vector3.up, Quaternion.identity);
            objects.Add(drop.gameObject);
            return drop.gameObject;
        }

        /// <summary>
        /// The plug-in's quick-slot row, found as a sibling of the food bar under the HUD; Unity's
        /// Find gives null if it was never built.
        /// </summary>
        static Transform HudRow => Hud.instance.m_foodBarRoot.parent.Find("ZALDAREX Tweaks quick slots");

        [Fact]
        public void QuickSlotKeysUseTheirItemsAndTheOldRowMovesOncePerCharacter()
        {
            // A character from before: its shortcut items sit in the old bag row (InventoryRow 2), no migration mark.
            ItemDrop.ItemData berries = Put("Raspberry", 5, 0, 1), torch = Put("Torch", 1, 1, 1);
            // Removing the mark makes the character look unmigrated. The next frame moves the
            // row-1 items into the quick row and sets the mark to "1".
            Me.m_customData.Remove("zaldarex.dedicatedInventorySlots");
            Scheduler.Frame();
            Assert.Equal(new Vector2i(0, QuickRow), berries.m_gridPos);
            Assert.Equal(new Vector2i(1, QuickRow), torch.m_gridPos);
            Assert.Equal("1", Me.m_customData["zaldarex.dedicatedInventorySlots"]);
            // This item is put into the same old row after the mark exists and stays at (2,1),
            // which shows the move runs once per character.
            ItemDrop.ItemData later = Put("Blueberries", 3, 2, 1);
            Scheduler.Frame();
            Assert.Equal(new Vector2i(2, 1), later.m_gridPos);

            // Z uses quick slot 1, the berries, and eating one takes the stack from 5 to 4.
            Press(KeyCode.Z);
            Assert.Equal(4, berries.m_stack);
            Press(KeyCode.V);                                // plain V uses the torch and leaves auto pickup on
            Assert.True(Me.IsItemEquiped(torch));
            // Wood a metre above the player is gone after one frame, so auto pickup is still on
            // after the plain V.
            GameObject wood = DropNear("Wood");
            Scheduler.Frame();
            Assert.False(wood);
            Press(KeyCode.V, KeyCode.LeftAlt);               // Alt+V is the game's auto pickup toggle
            Assert.True(Me.IsItemEquiped(torch));
            // With auto pickup toggled off the flint survives a frame; the second Alt+V turns
            // pickup back on and the flint is taken.
            GameObject flint = DropNear("Flint");
            Scheduler.Frame();
            Assert.True(flint);
            Press(KeyCode.V, KeyCode.LeftAlt);
            Scheduler.Frame();
            Assert.False(flint);
            // The picked-up wood and flint are now bag items, so they join mine for Dispose.
            mine.AddRange(Bag.GetAllItems().Where(i => i.m_shared.m_name is "$item_wood" or "$item_flint"));

            later.m_gridPos = new Vector2i(3, 1);             // an empty third slot: B does nothing
            // B would use slot 3. An unchanged item count shows nothing was used or added.
            int before = Bag.CountItems();
            Press(KeyCode.B);
            Assert.Equal(before, Bag.CountItems());

            // The HUD row mirrors the slots: slot 1 shows its key Z and its stack of 4, slot 2
            // marks the equipped torch, and slot 3 hides its empty icon.
            Transform row = HudRow;
            Assert.True(row && row.gameObject.activeSelf);
            Transform first = row.Find("Quick slot 1");
            Assert.Equal("Z", first.Find("binding").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal("4", first.Find("amount").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(row.Find("Quick slot 2/equiped").gameObject.activeSelf);
            Assert.False(row.Find("Quick slot 3/icon").gameObject.activeSelf);
            // With ShowOnHud off, the row's object is deactivated after one frame but still
            // exists, so row stays usable.
            Set("QuickSlots", "ShowOnHud", false);
            Scheduler.Frame();
            Assert.False(row.gameObject.activeSelf);
        }

        /// <summary>
        /// The plug-in's equipment panel under the inventory's player section. Click fires a cell's
        /// Button and RightClick its UIInputHandler; both address a cell by name, such as "Head" or
        /// "Dedicated shortcut 1".
        /// </summary>
        static Transform Panel => InventoryGui.instance.m_player.Find("ZALDAREX Tweaks equipment");
        static void Click(string cell) => Panel.Find(cell).GetComponent<Button>().onClick.Invoke();
        static void RightClick(string cell) => Panel.Find(cell).GetComponent<UIInputHandler>().RightClick();

        [Fact]
        public void EquippedGearIsFiledInTheGearRowAndThePanelMovesEquipsAndUsesItems()
        {
            ItemDrop.ItemData helmet = Put("HelmetLeather", 1, 4, 2), chest = Put("ArmorLeatherChest", 1, 5, 2), berries = Put("Raspberry", 5, 6, 2);
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            Scheduler.Frame();
            // Right-clicking bag cell (4,2) equips the helmet and refiles it at column 0 of
            // GearRow. After a frame the Head cell shows its icon, its equipped marker and its
            // tooltip topic, while Chest stays empty.
            gui.m_playerGrid.OnRightClick(new Vector2i(4, 2));
            Assert.True(Me.IsItemEquiped(helmet));
            Assert.Equal(new Vector2i(0, GearRow), helmet.m_gridPos);
            Scheduler.Frame();
            Transform head = Panel.Find("Head");
            Assert.True(head.Find("icon").gameObject.activeSelf);
            Assert.True(head.Find("equiped").gameObject.activeSelf);
            Assert.Equal("$item_helmetleather", head.GetComponent<UITooltip>().m_topic);
            Assert.False(Panel.Find("Chest/icon").gameObject.activeSelf);

            RightClick("Head");                                // right-click unequips; the helmet keeps its cell
            Assert.False(Me.IsItemEquiped(helmet));
            Assert.Equal(new Vector2i(0, GearRow), helmet.m_gridPos);
            Click("Head");                                     // picks it up, and a bag cell takes it
            gui.m_playerGrid.OnLeftClick(new Vector2i(7, 3));
            Assert.Equal(new Vector2i(7, 3), helmet.m_gridPos);

            gui.m_playerGrid.OnLeftClick(new Vector2i(5, 2));  // dragging the chest piece: the Head cell refuses it
            Click("Head");
            Assert.Equal(new Vector2i(5, 2), chest.m_gridPos);
            // Clicking Chest while the chest piece is held equips it and files it at column 1 of
            // GearRow.
            Click("Chest");
            Assert.True(Me.IsItemEquiped(chest));
            Assert.Equal(new Vector2i(1, GearRow), chest.m_gridPos);

            gui.m_playerGrid.OnLeftClick(new Vector2i(6, 2));  // a shortcut cell takes the berries, right-click eats one
            Click("Dedicated shortcut 1");
            Assert.Equal(new Vector2i(0, QuickRow), berries.m_gridPos);
            RightClick("Dedicated shortcut 1");
            Assert.Equal(4, berries.m_stack);
            gui.Hide();
            RightClick("Chest");                               // the panel does nothing while the inventory is closed
            Assert.True(Me.IsItemEquiped(chest));
        }

        [Fact]
        public void FreeSpaceQueriesAndPickupsIgnoreTheDedicatedRows()
        {
            FillBag();
            Bag.RemoveItem(Bag.GetItemAt(7, 3));
            // After the 8 × 4 bag is filled and (7,3) is emptied, one real cell is free. The
            // berries in QuickRow and the helmet in GearRow are not counted, so 31 of 32 cells are
            // used: 31 / 32 × 100 = 96.875 percent.
            ItemDrop.ItemData berries = Put("Raspberry", 5, 0, QuickRow);
            Put("HelmetLeather", 1, 0, GearRow);
            Assert.Equal(1, Bag.GetEmptySlots());
            Assert.True(Bag.HaveEmptySlot());
            Assert.Equal(31f / 32f * 100f, Bag.SlotsUsedPercentage(), 3);

            // The wood takes (7,3), the last free cell, and joins mine.
            GameObject wood = DropNear("Wood");
            Scheduler.Frame();
            Assert.False(wood);
            mine.Add(Bag.GetItemAt(7, 3));
            Assert.Equal(0, Bag.GetEmptySlots());
            // Items can still stack onto the quick slot. 5 held plus 15 makes 20 and is allowed,
            // but 5 plus 16 makes 21 and is refused, so the full bag takes one more berry but not
            // the flint.
            Assert.True(Bag.CanAddItem(berries, 15));
            Assert.False(Bag.CanAddItem(berries, 16));
            GameObject flint = DropNear("Flint");              // a full bag refuses it
            GameObject more = DropNear("Raspberry");           // but the quick slot's stack takes this
            Scheduler.Frame();
            Assert.True(flint);
            Assert.False(more);
            Assert.Equal(6, berries.m_stack);
        }

        [Fact]
        public void SwapsOutOfDedicatedRowsAreSafe()
        {
            // Stone at (0,0) and flint at (1,0) give occupied targets for a quick-slot stack and a
            // gear item.
            ItemDrop.ItemData stone = Put("Stone", 50, 0, 0), flint = Put("Flint", 10, 1, 0);
            ItemDrop.ItemData berries = Put("Raspberry", 5, 0, QuickRow), helmet = Put("HelmetLeather", 1, 0, GearRow);
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            Scheduler.Frame();
            Click("Dedicated shortcut 1");                    // a whole quick-slot stack swaps with what the cell holds
            gui.m_playerGrid.OnLeftClick(new Vector2i(0, 0));
            Assert.Equal(new Vector2i(0, 0), berries.m_gridPos);
            Assert.Equal(new Vector2i(0, QuickRow), stone.m_gridPos);
            Click("Head");                                     // gear onto an occupied cell is refused
            gui.m_playerGrid.OnLeftClick(new Vector2i(1, 0));
            Assert.Equal(new Vector2i(0, GearRow), helmet.m_gridPos);
            Assert.Equal(new Vector2i(1, 0), flint.m_gridPos);
        }

        [Fact]
        public void TurningQuickSlotsOffReturnsTheirItemsToTheBagWhichGrowsUpToNineRows()
        {
            FillBag();
            ItemDrop.ItemData berries = Put("Raspberry", 5, 0, QuickRow), torch = Put("Torch", 1, 1, QuickRow);
            // With four full rows there is no free bag cell, so turning quick slots off adds a
            // fifth row (height 5), and the berries and torch land at (0,4) and (1,4).
            Set("QuickSlots", "Enabled", false);
            Scheduler.Frame();
            Assert.Equal(5, Bag.GetHeight());
            Assert.Equal(new Vector2i(0, 4), berries.m_gridPos);
            Assert.Equal(new Vector2i(1, 4), torch.m_gridPos);
            Press(KeyCode.Z);                                  // the keys do nothing while off
            Assert.Equal(5, berries.m_stack);

            config[0].Entry.BoxedValue = true;                 // at nine full rows an item stays where it is
            Scheduler.Frame();
            // All nine rows are filled. The torch is removed, and its cell and the berries' old
            // cell in row 4 get stone. The berries are put back in QuickRow, so when quick slots
            // go off no real cell is free for them.
            Bag.SetHeight(9);
            Me.SetInventorySize(9);
            FillBag();
            berries.m_gridPos = new Vector2i(0, QuickRow);
            Bag.RemoveItem(torch);
            Put("Stone", 50, 0, 4);
            Put("Stone", 50, 1, 4);
            config[0].Entry.BoxedValue = false;
            Scheduler.Frame();
            // The bag does not grow past nine rows, and the berries stay in the quick row.
            Assert.Equal(9, Bag.GetHeight());
            Assert.Equal(new Vector2i(0, QuickRow), berries.m_gridPos);
        }

        [Fact]
        public void TheGraveGetsDedicatedItemsInRealCellsAndALoadKeepsThem()
        {
            // Kept before the death because Me switches to the new player after the respawn.
            Player fallen = Me;
            // Stone in a real cell, berries in the quick row and a helmet that equipping files
            // into GearRow give one item of each kind.
            ItemDrop.ItemData stone = Put("Stone", 50, 0, 0), berries = Put("Raspberry", 5, 0, QuickRow), helmet = Put("HelmetLeather", 1, 3, 3);
            Me.EquipItem(helmet);
            Assert.Equal(new Vector2i(0, GearRow), helmet.m_gridPos);
            // 10000 blunt damage kills the player and leaves exactly one TombStone.
            fallen.Damage(new HitData { m_damage = { m_blunt = 10000f } });
            TombStone grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Single();
            objects.Add(grave.gameObject);
            Inventory kept = grave.GetComponent<Container>().GetInventory();
            // The grave inventory has five rows. The stone keeps (0,0), and the two dedicated
            // items take real cells in the added row 4 in either order, which is why sets are
            // compared.
            Assert.Equal(5, kept.GetHeight());
            Assert.Same(stone, kept.GetItemAt(0, 0));
            Assert.Equal(new[] { berries, helmet }.ToHashSet(), new[] { kept.GetItemAt(0, 4), kept.GetItemAt(1, 4) }.ToHashSet());
            // 10.5 seconds of game time bring the respawn, and the new player starts with an empty
            // bag.
            host.Run(10.5f);
            Assert.True(Me && Me != fallen && !Me.IsDead());
            Assert.Equal(0, Bag.NrOfItems());

            // A saved character: dedicated-row items stay through the load's position check, a stray cell is dropped.
            ItemDrop.ItemData quick = Put("Raspberry", 5, 1, QuickRow), stray = Put("Flint", 1, 9, 9);
            // Saving and respawning reloads the profile. The quick-row item survives the load's
            // position check, while the flint at (9,9), outside the 8 × 4 grid, is dropped, which
            // leaves one item.
            Game.instance.SavePlayerProfile(false);
            Game.instance.RequestRespawn(0f);
            Scheduler.Frame();
            Assert.NotNull(Bag.GetItemAt(1, QuickRow));
            Assert.Null(Bag.GetItemAt(9, 9));
            Assert.Equal(1, Bag.NrOfItems());
            // The reloaded item is a new object, so it is fetched again for Dispose.
            mine.Add(Bag.GetItemAt(1, QuickRow));
        }

        [Fact]
        public void StorageChestsOpenATallerContainerPanelAndOthersKeepTheGames()
        {
            InventoryGui gui = InventoryGui.instance;
            // Before any chest opens, the stock panel and viewport sizes and the panel's top-left
            // world corner (index 1 of GetWorldCorners) are recorded for later comparison.
            RectTransform panel = gui.m_container, view = gui.ContainerGrid.GetComponent<ScrollRect>().viewport;
            Vector2 stockPanel = panel.sizeDelta, stockView = view.sizeDelta;
            var topLeft = new Vector3[4];
            panel.GetWorldCorners(topLeft);
            Vector3 top = topLeft[1];

            Container Chest(string name, int rows)
            {
                // The object starts inactive so the container's width and height are set before
                // activation runs its Awake. The "(Clone)" suffix makes the name look like an
                // instantiated prefab, and the storage names are what the plug-in keys on.
                var go = new GameObject(name);
                go.SetActive(false);
                go.transform.position = Me.transform.position + Me.transform.forward;
                go.AddComponent<ZNetView>();
                var box = go.AddComponent<Container>();
                objects.Add(go);
                box.m_width = 8;
                box.m_height = rows;
                go.SetActive(true);
                return box;
            }
            Container storage = Chest("zaldarex_storage_cabinet(Clone)", 9), small = Chest("zaldarex_storage_crate(Clone)", 3);
            Container other9 = Chest("chest_other(Clone)", 9);   // no storage name: stock even with many rows

            // For the nine-row storage cabinet the viewport is at least 9 × 70 = 630 tall,
            // vertical scrolling and the scrollbar are off, and the top-left corner stays within
            // 0.01 of its old spot, so the panel grows downward.
            storage.Interact(Me, false, false);
            Scheduler.Frame();
            Assert.True(view.rect.height >= 9 * 70f);
            Assert.True(panel.rect.height > stockPanel.y);
            Assert.False(gui.ContainerGrid.GetComponent<ScrollRect>().vertical);
            Assert.False(gui.ContainerGrid.m_scrollbar.gameObject.activeSelf);
            panel.GetWorldCorners(topLeft);
            Assert.True(Vector3.Distance(top, topLeft[1]) < 0.01f);

            // A nine-row chest without a storage name and a three-row storage crate both get the
            // game's own panel, with stock sizes and vertical scrolling on. Hide runs before each
            // Interact so each container opens anew.
            foreach (Container other in new[] { other9, small })
            {
                gui.Hide();
                other.Interact(Me, false, false);
                Scheduler.Frame();
                Assert.Same(other.GetInventory(), gui.ContainerGrid.GetInventory());
                Assert.Equal(stockPanel, panel.sizeDelta);
                Assert.Equal(stockView, view.sizeDelta);
                Assert.True(gui.ContainerGrid.GetComponent<ScrollRect>().vertical);
            }
        }

        [Fact]
        public void WithBothSlotFeaturesOffThePanelStandsDownButTheDedicatedRowsStayGuarded()
        {
            // Runs a separate game from a fresh root whose config turns both slot features off,
            // then checks its startup log. Equipment slots, quick slots and the panel report
            // disabled, while the dedicated-inventory part still reports ready.
            string root = Fixture.NewRoot();
            Fixture.WriteConfig(root, "com.quabebex.valrefen", ("EquipmentPanel", "Enabled", "false"), ("QuickSlots", "Enabled", "false"));
            string output = Fixture.Run(root, new string[0]);
            Assert.Contains("EquipmentSlots disabled in config.", output);
            Assert.Contains("QuickSlots disabled in config.", output);
            Assert.Contains("EquipmentPanel disabled in config.", output);
            Assert.Contains("DedicatedInventory ready.", output);
        }
    }
}
