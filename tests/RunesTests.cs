using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using StandIn.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class RunesTests : IDisposable
    {
        readonly GameHost host = Fixture.Start();
        readonly List<GameObject> made = new List<GameObject>();
        readonly List<ItemDrop.ItemData> given = new List<ItemDrop.ItemData>();
        static Player Me => Player.m_localPlayer;
        // Far from the other tests' ground, in the Meadows, at the height the player stands at (no fall).
        static Vector3 Site => new Vector3(300f, 31f, 300f);

        public void Dispose()
        {
            Me.UnequipAllItems();
            foreach (ItemDrop.ItemData item in given) Me.GetInventory().RemoveItem(item);
            foreach (GameObject go in made) if (go) ZNetScene.instance.Destroy(go);
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>()) if (Vector3.Distance(drop.transform.position, Site) < 40f) ZNetScene.instance.Destroy(drop.gameObject);
            Stand(new Vector3(0f, 31f, 0f));
            host.Run(0.1f);
        }

        ConfigEntry<T> Entry<T>(string section, string key) =>
            (ConfigEntry<T>)host.Plugins.First(p => p.Info.Metadata.GUID == "com.quabebex.valrefen").Config[section, key];

        static void Stand(Vector3 at)
        {
            Me.transform.position = at;
            Me.transform.rotation = Quaternion.identity;
        }

        /// <summary>A piece built where the hammer puts it, by the local player or another.</summary>
        GameObject Build(string prefab, Vector3 at, long creator = 0)
        {
            GameObject placed = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            placed.GetComponent<Piece>().SetCreator(creator != 0 ? creator : Me.GetPlayerID());
            made.Add(placed);
            return placed;
        }

        ItemDrop.ItemData Give(string name, int amount, int quality = 1)
        {
            ItemDrop.ItemData item = Me.GetInventory().AddItem(name, amount, quality, 0, 0L, "");
            given.Add(item);
            return item;
        }

        int Count(Inventory inventory, string prefab) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void MagnetIsCraftedAtTheForgeAndWidensAutoPickupOnlyWhileWorn()
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == "ValreFen_LodestoneMagnet");
            Assert.Equal("$piece_forge", recipe.m_craftingStation.m_name);
            Assert.Equal(1, recipe.m_minStationLevel);
            Assert.Equal(new[] { "Iron:4", "Chain:2" }, recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.Equal("Lodestone Magnet", recipe.m_item.m_itemData.m_shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Trinket, recipe.m_item.m_itemData.m_shared.m_itemType);

            Stand(Site);
            ItemDrop.ItemData magnet = Give("ValreFen_LodestoneMagnet", 1);
            GameObject resin = ObjectDB.instance.GetItemPrefab("Resin");
            void Drop(float distance) => ItemDrop.DropItem(resin.GetComponent<ItemDrop>().m_itemData, 3, Me.transform.position + Vector3.up + Vector3.right * distance, Quaternion.identity);
            int before = Me.GetInventory().CountItems("$item_resin");
            ConfigEntry<bool> enabled = Entry<bool>("MagnetTrinket", "Enabled");

            // Without the magnet the game's 2 m range leaves both drops at 5 m.
            Drop(5f); Drop(-5f);
            host.Run(0.2f);
            Assert.Equal(before, Me.GetInventory().CountItems("$item_resin"));

            // Worn in the trinket slot the range is PickupRadius (6 m); beyond it nothing comes.
            Assert.True(Me.EquipItem(magnet));
            Drop(8f);

            host.Run(0.2f);
            Assert.Equal(before + 6, Me.GetInventory().CountItems("$item_resin"));
            Assert.Equal(2f, Me.m_autoPickupRange);

            // Disabled at runtime, the worn magnet no longer widens the range.
            enabled.Value = false;
            try
            {
                Drop(4f);
                host.Run(0.2f);
                Assert.Equal(before + 6, Me.GetInventory().CountItems("$item_resin"));
            }
            finally { enabled.Value = true; }
            host.Run(0.2f);
            Assert.Equal(before + 9, Me.GetInventory().CountItems("$item_resin"));
            Me.GetInventory().RemoveItem("$item_resin", 9);
        }
    }
}
