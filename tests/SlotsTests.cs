using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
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
        const int GearRow = 253, QuickRow = 254;
        readonly StandIn.Host.GameHost host = Fixture.Start();
        readonly List<ItemDrop.ItemData> mine = new List<ItemDrop.ItemData>();
        readonly List<GameObject> objects = new List<GameObject>();
        readonly List<(ConfigEntryBase Entry, object Value)> config = new List<(ConfigEntryBase, object)>();

        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();

        public void Dispose()
        {
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            foreach (var (entry, value) in config) entry.BoxedValue = value;
            foreach (ItemDrop.ItemData item in mine)
            {
                Me.UnequipItem(item, false);
                Bag.RemoveItem(item);
            }
            foreach (GameObject go in objects) if (go) UnityEngine.Object.Destroy(go);
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) if (drop.transform.parent == null) UnityEngine.Object.Destroy(drop.gameObject);
            if (Bag.GetHeight() != 4) { Bag.SetHeight(4); Me.SetInventorySize(4); }
            Scheduler.Frame();
        }

        void Set(string section, string key, object value)
        {
            ConfigEntryBase entry = host.Plugins.First(p => p.Info.Metadata.GUID == "com.quabebex.valrefen").Config[section, key];
            config.Insert(0, (entry, entry.BoxedValue));
            entry.BoxedValue = value;
        }

        /// <summary>An item of the named prefab put at a cell of the bag (or a dedicated row), as a loaded save holds it.</summary>
        ItemDrop.ItemData Put(string name, int stack, int x, int y)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            Assert.True(Bag.AddItem(item, new Vector2i(x, y)));
            mine.Add(item);
            return item;
        }

        void FillBag()
        {
            for (int y = 0; y < Bag.GetHeight(); y++)
                for (int x = 0; x < Bag.GetWidth(); x++)
                    if (Bag.GetItemAt(x, y) == null) Put("Stone", 50, x, y);
        }

        static void Press(KeyCode key, KeyCode held = KeyCode.None)
        {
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
            ItemDrop drop = ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, Me.transform.position + Vector3.up, Quaternion.identity);
            objects.Add(drop.gameObject);
            return drop.gameObject;
        }

        static Transform HudRow => Hud.instance.m_foodBarRoot.parent.Find("ZALDAREX Tweaks quick slots");

        [Fact]
        public void QuickSlotKeysUseTheirItemsAndTheOldRowMovesOncePerCharacter()
        {
            // A character from before: its shortcut items sit in the old bag row (InventoryRow 2), no migration mark.
            ItemDrop.ItemData berries = Put("Raspberry", 5, 0, 1), torch = Put("Torch", 1, 1, 1);
            Me.m_customData.Remove("zaldarex.dedicatedInventorySlots");
            Scheduler.Frame();
            Assert.Equal(new Vector2i(0, QuickRow), berries.m_gridPos);
            Assert.Equal(new Vector2i(1, QuickRow), torch.m_gridPos);
            Assert.Equal("1", Me.m_customData["zaldarex.dedicatedInventorySlots"]);
            ItemDrop.ItemData later = Put("Blueberries", 3, 2, 1);
            Scheduler.Frame();
            Assert.Equal(new Vector2i(2, 1), later.m_gridPos);

            Press(KeyCode.Z);
            Assert.Equal(4, berries.m_stack);
            Press(KeyCode.V);                                // plain V uses the torch and leaves auto pickup on
            Assert.True(Me.IsItemEquiped(torch));
            GameObject wood = DropNear("Wood");
            Scheduler.Frame();
            Assert.False(wood);
            Press(KeyCode.V, KeyCode.LeftAlt);               // Alt+V is the game's auto pickup toggle
            Assert.True(Me.IsItemEquiped(torch));
            GameObject flint = DropNear("Flint");
            Scheduler.Frame();
            Assert.True(flint);
            Press(KeyCode.V, KeyCode.LeftAlt);
            Scheduler.Frame();
            Assert.False(flint);
            mine.AddRange(Bag.GetAllItems().Where(i => i.m_shared.m_name is "$item_wood" or "$item_flint"));

            later.m_gridPos = new Vector2i(3, 1);             // an empty third slot: B does nothing
            int before = Bag.CountItems();
            Press(KeyCode.B);
            Assert.Equal(before, Bag.CountItems());

            Transform row = HudRow;
            Assert.True(row && row.gameObject.activeSelf);
            Transform first = row.Find("Quick slot 1");
            Assert.Equal("Z", first.Find("binding").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal("4", first.Find("amount").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(row.Find("Quick slot 2/equiped").gameObject.activeSelf);
            Assert.False(row.Find("Quick slot 3/icon").gameObject.activeSelf);
            Set("QuickSlots", "ShowOnHud", false);
            Scheduler.Frame();
            Assert.False(row.gameObject.activeSelf);
        }
    }
}
