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

        /// <summary>Puts a stack into the bag at a slot, as a pickup or a move there would.</summary>
        ItemDrop.ItemData Put(string name, int amount, int x, int y)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            Assert.Null(Me.GetInventory().GetItemAt(x, y));
            Assert.True(Me.GetInventory().AddItem(item, amount, x, y));
            ItemDrop.ItemData placed = Me.GetInventory().GetItemAt(x, y);
            given.Add(placed);
            return placed;
        }

        Container Chest(Vector3 at, string item, int amount, long creator = 0)
        {
            Container chest = Build("piece_chest_wood", at, creator).GetComponent<Container>();
            chest.GetInventory().AddItem(item, amount, 1, 0, 0L, "");
            return chest;
        }

        static string LastMessage => MessageHud.instance.m_shown.LastOrDefault().Text;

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
    
        [Fact]
        public void StorageRuneMovesBagItemsIntoNearbyChestsThatHoldThem()
        {
            Stand(Site);
            GameObject rune = Build("ValreFen_StorageRune", Site + new Vector3(0f, 0f, 2f));
            Container wood = Chest(Site + new Vector3(6f, 0f, 0f), "Wood", 45);
            Container stone = Chest(Site + new Vector3(-6f, 0f, 0f), "Stone", 5);
            Container far = Chest(Site + new Vector3(0f, 0f, 25f), "Resin", 1);
            Container other = Chest(Site + new Vector3(0f, 0f, -6f), "Flint", 1, creator: 4242L);
            other.m_privacy = Container.PrivacySetting.Private;
            Put("Wood", 30, 0, 1); Put("Stone", 20, 1, 1); Put("Resin", 7, 2, 1); Put("Flint", 4, 3, 1); Put("Coal", 3, 4, 1);
            ItemDrop.ItemData hotbar = Put("Wood", 10, 5, 0);

            Me.Interact(rune, false, false);
            host.Run(0.2f);

            // Wood tops up the 45 stack to 50, then fills a new slot; the hotbar row stays.
            Assert.Equal(new[] { 50, 25 }, wood.GetInventory().GetAllItems().Select(i => i.m_stack));
            Assert.Equal(25, Count(stone.GetInventory(), "Stone"));
            Assert.Equal(10, hotbar.m_stack);
            Assert.True(Me.GetInventory().ContainsItem(hotbar));
            // No chest in range holds Resin or Coal; the Flint chest is another player's private one.
            Assert.Equal(1, Count(far.GetInventory(), "Resin"));
            Assert.Equal(1, Count(other.GetInventory(), "Flint"));
            Assert.Equal(new[] { 7, 4, 3 }, new[] { "Resin", "Flint", "Coal" }.Select(n => Count(Me.GetInventory(), n)));
            Assert.Equal("Stored 50 items.", LastMessage);
        }

        [Fact]
        public void StorageRuneDoesNothingOutOfReachOrInsideAnotherPlayersWard()
        {
            GameObject rune = Build("ValreFen_StorageRune", Site);
            Container wood = Chest(Site + new Vector3(4f, 0f, 0f), "Wood", 1);
            Put("Wood", 9, 0, 1);

            // 6.5 m away: the game still lets the player use it, the rune refuses.
            Stand(Site + new Vector3(-6.5f, 0f, 0f));
            Me.Interact(rune, false, false);
            host.Run(0.2f);
            Assert.Equal("You can't use this Storage Rune.", LastMessage);
            Assert.Equal(9, Count(Me.GetInventory(), "Wood"));

            // In reach, but inside an enabled ward that another player built.
            GameObject ward = Build("guard_stone", Site + new Vector3(0f, 0f, 3f), creator: 4242L);
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            Stand(Site + new Vector3(0f, 0f, -2f));
            MessageHud.instance.m_shown.Clear();
            Me.Interact(rune, false, false);
            host.Run(0.2f);
            Assert.Equal("You can't use this Storage Rune.", LastMessage);
            Assert.Equal(1, Count(wood.GetInventory(), "Wood"));

            ZNetScene.instance.Destroy(ward);
            Me.Interact(rune, false, false);
            host.Run(0.2f);
            Assert.Equal(10, Count(wood.GetInventory(), "Wood"));
        }
    }
}
