/*
 * Exercises the runes and the magnet in single play on the shared host. Each test stands the
 * player at Site and builds pieces and items through helpers that record them in made and given,
 * then runs frames with host.Run. Results are read from inventories, the HUD's message list and
 * the labels GUIStandIn drew. Dispose runs after every test: it unequips, removes the given items,
 * destroys the built pieces and any nearby non-player characters and drops, and puts the player
 * back at the origin. Tests that change a config entry or raid settings set them back themselves.
 */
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
    /// <summary>
    /// Shares the "host" collection with RuneNetTests, so xUnit runs these tests one at a time
    /// against the same world, and anything a test leaves behind is seen by the next one.
    /// </summary>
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
            // Unequips before removing the given items, so the magnet that one test equips is
            // removed unequipped.
            Me.UnequipAllItems();
            foreach (ItemDrop.ItemData item in given) Me.GetInventory().RemoveItem(item);
            // The `if (go)` check skips pieces a test already destroyed, such as the ward.
            foreach (GameObject go in made) if (go) ZNetScene.instance.Destroy(go);
            // 150 m around Site takes in the monsters of raids started at a rune, and 40 m takes
            // in drops such as resin and the recycler's overflow.
            foreach (Character spawned in Object.FindObjectsOfType<Character>()) if (!spawned.IsPlayer() && Vector3.Distance(spawned.transform.position, Site) < 150f) ZNetScene.instance.Destroy(spawned.gameObject);
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>()) if (Vector3.Distance(drop.transform.position, Site) < 40f) ZNetScene.instance.Destroy(drop.gameObject);
            Stand(new Vector3(0f, 31f, 0f));
            host.Run(0.1f);
        }

        /// <summary>
        /// The cast throws if T does not match the entry's type. First throws if no plug-in with
        /// that GUID is loaded.
        /// </summary>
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
            // A creator of 0 means the local player. Any other id makes the piece another player's
            // build, which the private-chest and ward cases need.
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
            // Requiring an empty slot means the stack returned is exactly the one added and was
            // not merged into another.
            Assert.Null(Me.GetInventory().GetItemAt(x, y));
            Assert.True(Me.GetInventory().AddItem(item, amount, x, y));
            ItemDrop.ItemData placed = Me.GetInventory().GetItemAt(x, y);
            given.Add(placed);
            return placed;
        }

        Container Chest(Vector3 at, string item, int amount, long creator = 0)
        {
            Container chest = Build("piece_chest_wood", at, creator).GetComponent<Container>();
            // The chest's starting stack goes into the first free slot of its inventory.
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
            // Each call drops 3 Resin one metre up, offset along x by the given distance (negative
            // to the west).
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
            // Only the two 5 m drops came in (3 + 3). The 8 m drop lies beyond the radius.
            Assert.Equal(before + 6, Me.GetInventory().CountItems("$item_resin"));
            // Wearing the magnet does not change the player's own field, which stays at 2 m.
            Assert.Equal(2f, Me.m_autoPickupRange);

            // Disabled at runtime, the worn magnet no longer widens the range.
            enabled.Value = false;
            try
            {
                // A drop at 4 m is inside the magnet's range but outside the default one, so with
                // the magnet disabled it stays on the ground.
                Drop(4f);
                host.Run(0.2f);
                Assert.Equal(before + 6, Me.GetInventory().CountItems("$item_resin"));
            }
            finally { enabled.Value = true; }
            host.Run(0.2f);
            // Once re-enabled, the 4 m drop comes in and brings the total to 9. The 8 m drop is
            // left for Dispose.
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
            // 25 m away: it holds Resin, but it lies beyond the rune's search, so Resin stays in
            // the bag.
            Container far = Chest(Site + new Vector3(0f, 0f, 25f), "Resin", 1);
            Container other = Chest(Site + new Vector3(0f, 0f, -6f), "Flint", 1, creator: 4242L);
            other.m_privacy = Container.PrivacySetting.Private;
            Put("Wood", 30, 0, 1); Put("Stone", 20, 1, 1); Put("Resin", 7, 2, 1); Put("Flint", 4, 3, 1); Put("Coal", 3, 4, 1);
            // Wood in hotbar slot (5, 0) must not be stored, because the rune only takes from the
            // bag rows.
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
            // Resin, Flint and Coal keep their 7, 4 and 3. The message counts 30 Wood + 20 Stone =
            // 50.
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
            // The player is now 2 m from the rune, inside the ward's area, so only the ward can
            // cause the refusal.
            Stand(Site + new Vector3(0f, 0f, -2f));
            // The refusal text is the same as before, so the list is cleared to make sure the new
            // refusal is what gets read.
            MessageHud.instance.m_shown.Clear();
            Me.Interact(rune, false, false);
            host.Run(0.2f);
            Assert.Equal("You can't use this Storage Rune.", LastMessage);
            Assert.Equal(1, Count(wood.GetInventory(), "Wood"));

            ZNetScene.instance.Destroy(ward);
            Me.Interact(rune, false, false);
            host.Run(0.2f);
            // With the ward gone the same interaction works: 1 + 9 = 10 Wood in the chest.
            Assert.Equal(10, Count(wood.GetInventory(), "Wood"));
        }
    
        /// <summary>
        /// Builds the label that the recycler lists gear under, the localized name followed by the
        /// quality, so the bronze sword reads "... · Q2".
        /// </summary>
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
            // A single short frame is enough for the recycler's window to replace the raid rune's.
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
            // Refunds against the counts taken before: Wood 2, Bronze 8 + 4 = 12, LeatherScraps 2
            // + 1 = 3.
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
            // Single also proves that exactly one BoneFragments drop exists, with all 5 in one
            // stack.
            ItemDrop bones = Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_dropPrefab.name == "BoneFragments");
            Assert.Equal(5, bones.m_itemData.m_stack);
            Assert.True(Vector3.Distance(bones.transform.position, Me.transform.position) < 1f);
            // The DeerHide came from the refund and not from Put, so it is added to given for
            // Dispose to remove. The Flint stacks are already there.
            given.Add(Me.GetInventory().GetItem("$item_deerhide"));

            Press("Close");
            Assert.False(Shown("Recycler Rune"));
            // Removes the refunded materials, which are not in given.
            Me.GetInventory().RemoveItem("$item_wood", 2);
            Me.GetInventory().RemoveItem("$item_bronze", 12);
            Me.GetInventory().RemoveItem("$item_leatherscraps", 3);
        }
    
        static RandomEvent Raid => RandEventSystem.instance.GetCurrentRandomEvent();
        /// <summary>
        /// In single play the settings file is under the local save-data path, in the same
        /// ValreFen/RaidRunes layout the network test finds under the server's root.
        /// </summary>
        static string RaidFile => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "ValreFen", "RaidRunes", $"{ZNet.instance.GetWorldUID():x16}.raid");

        [Fact]
        public void RaidRuneStartsAndEndsRaidsAtTheRuneAndKeepsItsSettingsPerWorld()
        {
            Stand(Site);
            GameObject rune = Build("ValreFen_RaidRune", Site + new Vector3(0f, 0f, 2f));
            host.Run(11f); // the rune recharges 10 s after a raid another test started
            Me.Interact(rune, false, false);
            host.Run(0.1f);
            Assert.True(Shown("Raid Rune") && Shown("Start a raid at this rune") && Shown("$enemy_eikthyr_raid"));

            // Back from the first raid wraps to the last, a Black Forest one; the rune stands in the Meadows.
            Press("<");
            Assert.True(Shown("$event_foresttrolls"));
            Press("Start selected raid");
            Assert.True(Shown("This raid requires a rune in BlackForest."));
            Assert.Null(Raid);

            // ">" wraps back to the first raid, Eikthyr's, which the Meadows allow.
            Press(">");
            Press("Start selected raid");
            Assert.True(Shown("Raid started at the rune."));
            Assert.Equal("army_eikthyr", Raid.m_name);
            // The raid is placed exactly at the rune's position, not at the player.
            Assert.Equal(rune.transform.position, Raid.m_pos);
            Press("End active raid");
            Press("End raid");
            Assert.True(Shown("Active raid ended."));
            Assert.Null(Raid);

            // Saved settings scale the next raid from its template: 120 s at 150 %, groups of 2-4 at 200 %.
            GUIStandIn.Slide("Duration", 150f);
            GUIStandIn.Slide("Group size", 200f);
            host.Run(0.04f);
            Press("Save settings");
            Assert.True(Shown("Raid settings saved for this world."));
            Assert.Equal(22, new FileInfo(RaidFile).Length);
            // Waits out the rune's 10 s recharge from the raid ended just before.
            host.Run(10f);
            Press("Start selected raid");
            Assert.Equal(180f, Raid.m_duration);
            // Group size 200 % doubles the template's 2 to 4 into 4 to 8.
            Assert.Equal((4, 8), (Raid.m_spawn[0].m_groupSizeMin, Raid.m_spawn[0].m_groupSizeMax));
            Press("End active raid");
            Press("End raid");

            // Automatic raids on a custom schedule: a check every minute that always rolls a raid.
            Press("Use custom check interval and chance");
            // An interval of 1 means one check per minute, and a chance of 100 means every check
            // starts a raid.
            GUIStandIn.Slide("Check interval", 1f);
            GUIStandIn.Slide("Chance per check", 100f);
            host.Run(0.04f);
            Press("Save settings");
            // Moving 9 m away closes the window without pressing Close. The rotation is left as it
            // is.
            Me.transform.position = Site + new Vector3(0f, 0f, 9f); // out of the rune's reach, the window closes
            // 61 s is more than one minute, so at least one scheduled check has run.
            host.Run(61f);
            Assert.False(Shown("Raid Rune"));
            Assert.Contains(Raid.m_name, new[] { "army_eikthyr", "army_theelder" }); // the raids of the Meadows
            // The saved 150 % duration also applies to the automatic raid: 120 s × 1.5 = 180 s.
            Assert.Equal(180f, Raid.m_duration);
            // Clears the raid so the next test does not start with one active.
            RandEventSystem.instance.ResetRandomEvent();

            // Back to the world's defaults.
            Stand(Site);
            Me.Interact(rune, false, false);
            host.Run(0.1f);
            GUIStandIn.Slide("Duration", 100f);
            GUIStandIn.Slide("Group size", 100f);
            GUIStandIn.Slide("Check interval", 46f);
            GUIStandIn.Slide("Chance per check", 20f);
            host.Run(0.04f);
            // The sliders are reset first, then the custom schedule is turned off, so the save
            // writes default values throughout.
            Press("Use custom check interval and chance");
            Press("Save settings");
            Assert.True(Shown("Raid settings saved for this world."));
            Press("Close");
        }
    
        /// <summary>An 8 x 8 PNG, as an icon file in the plug-in folder would be.</summary>
        static byte[] Png()
        {
            var raw = new MemoryStream();
            for (int y = 0; y < 8; y++) { raw.WriteByte(0); raw.Write(Enumerable.Repeat((byte)200, 8 * 4).ToArray()); }
            var packed = new MemoryStream();
            // leaveOpen is true because disposing the zlib stream is what finishes the compressed
            // data, and packed is read after that.
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Fastest, true)) z.Write(raw.ToArray());
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string id, byte[] body)
            {
                // PNG stores chunk lengths big-endian, and reversing the int before BitConverter
                // gives that order on a little-endian machine.
                png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(body.Length)));
                png.Write(System.Text.Encoding.ASCII.GetBytes(id)); png.Write(body); png.Write(new byte[4]);
            }
            Chunk("IHDR", new byte[] { 0, 0, 0, 8, 0, 0, 0, 8, 8, 6, 0, 0, 0 });
            Chunk("IDAT", packed.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }

        [Fact]
        public void QolArtFitsTheLoreStoneToTheRunesAndThePendantToTheMagnet()
        {
            foreach (var (id, glyph) in new[] { ("ValreFen_StorageRune", new Color(0.24f, 0.71f, 1f)), ("ValreFen_RecyclerRune", new Color(0.34f, 0.94f, 0.35f)), ("ValreFen_RaidRune", new Color(1f, 0.5f, 0.16f)) })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(id);
                Transform stone = prefab.transform.Find("Valheim lore stone");
                // The two full-detail parts, not the lower level of detail; only the glyphs take the rune's colour.
                Assert.Equal(new[] { "RuneStone", "RuneStone_runes" }, stone.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.name));
                Material glow = stone.Find("RuneStone_runes").GetComponent<MeshRenderer>().sharedMaterial;
                Assert.Equal(id + " rune glow", glow.name);
                // The glow's emission is the glyph colour scaled by 1.8, while the light keeps the
                // plain glyph colour.
                Assert.Equal(glyph * 1.8f, glow.GetColor("_EmissionColor"));
                Assert.Equal("stone_boulder", stone.Find("RuneStone").GetComponent<MeshRenderer>().sharedMaterial.name);
                Assert.False(prefab.transform.Find("new").GetComponent<MeshRenderer>().enabled);
                Assert.Equal(0.5f, stone.localScale.y);
                // Only the enabled box collider counts, and its height must be 1.5 to three
                // decimals.
                Assert.Equal(1.5f, prefab.GetComponents<BoxCollider>().Single(c => c.enabled).size.y, 3);
                Assert.Equal(glyph, prefab.GetComponentInChildren<Light>(true).color);
                // One log line per rune reports the two installed meshes and the single recoloured
                // glyph material.
                Assert.Contains(host.Output, l => l.EndsWith($"{id} fitted with 2 installed lore-stone meshes and 1 recolored glyph materials."));
            }
            Transform attach = ObjectDB.instance.GetItemPrefab("ValreFen_LodestoneMagnet").transform.Find("attach");
            Assert.False(attach.GetComponent<MeshRenderer>().enabled);
            // The pendant's children must come in this order: iron, bronze, blackmetal.
            Assert.Equal(new[] { "iron", "bronze", "blackmetal" }, attach.Find("Lodestone pendant").Cast<Transform>().Select(t => t.name));

            // No icon file: the piece keeps the ward's icon. With one, the next world load uses it, and fits nothing twice.
            Piece recycler = ZNetScene.instance.GetPrefab("ValreFen_RecyclerRune").GetComponent<Piece>();
            Assert.Equal(64, recycler.m_icon.texture.width);
            // The icons folder sits beside the assembly of the plug-in that has this GUID.
            string folder = Path.Combine(Path.GetDirectoryName(host.Plugins.First(p => p.Info.Metadata.GUID == "com.quabebex.obdero").Info.Location), "icons");
            string icon = Path.Combine(folder, "ValreFen_RecyclerRune.png");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(icon, Png());
            // Calls ZoneSystem's non-public Start through reflection to repeat a world load. The
            // icon is deleted in finally even if that call throws.
            try { typeof(ZoneSystem).GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ZoneSystem.instance, null); }
            finally { File.Delete(icon); }
            // The piece now uses the 8-pixel-wide icon file instead of the 64-pixel ward icon.
            Assert.Equal(8, recycler.m_icon.texture.width);
            // The second load adds no second lore stone to the rune and no second pendant to the
            // magnet.
            Assert.Single(recycler.transform.Cast<Transform>(), t => t.name == "Valheim lore stone");
            Assert.Single(attach.Cast<Transform>(), t => t.name == "Lodestone pendant");
        }
    }
}
