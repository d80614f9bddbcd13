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
    
        static string Label(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name) + " · Q" + item.m_quality;
        static bool Shown(string text) => GUIStandIn.Drawn.Contains(text);
        // The press lands in the next frame; what it changed is drawn in the frame after.
        void Press(string label) { GUIStandIn.Press(label); host.Run(0.04f); }

        [Fact]
        public void RecyclerRuneRefundsTheRecipeAndUpgradesOfTheChosenGear()
        {
            Stand(Site);
            GameObject recycler = Build("ValreFen_RecyclerRune", Site + new Vector3(0f, 0f, 2f));
            GameObject raid = Build("ValreFen_RaidRune", Site + new Vector3(2f, 0f, 0f));
            ItemDrop.ItemData sword = Put("SwordBronze", 1, 0, 1);
            sword.m_quality = 2;
            ItemDrop.ItemData cape = Put("CapeDeerHide", 1, 1, 1);
            ItemDrop.ItemData spear = Put("SpearBronze", 1, 2, 1);
            int[] before = new[] { "Wood", "Bronze", "LeatherScraps" }.Select(n => Count(Me.GetInventory(), n)).ToArray();

            // Only one rune window is open at a time: the recycler closes the raid rune's.
            Me.Interact(raid, false, false);
            host.Run(0.1f);
            Assert.True(Shown("Raid Rune"));
            Me.Interact(recycler, false, false);
            host.Run(0.02f);
            Assert.False(Shown("Raid Rune"));
            Assert.True(Shown("Recycler Rune"));
            Assert.True(Shown(Label(sword)) && Shown(Label(cape)) && Shown(Label(spear)));

            // Gear with no recipe has nothing to refund, and the recycle button does nothing.
            Press(Label(spear));
            Assert.True(Shown("This gear has no crafting recipe with materials to refund."));
            Press("Recycle selected gear");
            Assert.True(Me.GetInventory().ContainsItem(spear));

            // Quality 2: the recipe (Wood 2, Bronze 8, LeatherScraps 2) and one upgrade (Bronze 4, LeatherScraps 1).
            Press(Label(sword));
            Assert.True(Shown("12 × " + Localization.instance.Localize("$item_bronze")));
            Press("Recycle selected gear");
            Assert.False(Me.GetInventory().ContainsItem(sword));
            Assert.True(Shown("Recycled. Materials returned to your inventory."));
            Assert.Equal(new[] { 2, 12, 3 }, new[] { "Wood", "Bronze", "LeatherScraps" }.Select((n, i) => Count(Me.GetInventory(), n) - before[i]));
            Assert.False(Shown(Label(sword)));
            Assert.True(Me.GetInventory().ContainsItem(cape));

            // With the bag full, the cape's slot takes its DeerHide; its BoneFragments drop at the player's feet.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < Me.GetInventory().GetWidth(); x++)
                    if (Me.GetInventory().GetItemAt(x, y) == null) Put("Flint", 50, x, y);
            Press(Label(cape));
            Press("Recycle selected gear");
            Assert.True(Shown("Recycled. Overflow materials dropped at your feet."));
            Assert.Equal(4, Count(Me.GetInventory(), "DeerHide"));
            ItemDrop bones = Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_dropPrefab.name == "BoneFragments");
            Assert.Equal(5, bones.m_itemData.m_stack);
            Assert.True(Vector3.Distance(bones.transform.position, Me.transform.position) < 1f);
            given.Add(Me.GetInventory().GetItem("$item_deerhide"));

            Press("Close");
            Assert.False(Shown("Recycler Rune"));
            Me.GetInventory().RemoveItem("$item_wood", 2);
            Me.GetInventory().RemoveItem("$item_bronze", 12);
            Me.GetInventory().RemoveItem("$item_leatherscraps", 3);
        }
    }
}
