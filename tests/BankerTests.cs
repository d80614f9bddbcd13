/*
 * Drives the Dvergr pieces under test through the local player, the inventory GUI and the store
 * GUI of a hosted game, and checks the banker's vault, the three merchants and the crafter. Each
 * test gets the host from Fixture.Start, stands the player at its own spot, gives coins and places
 * its piece through Place, which spends that piece's cost from the bag. The tests then advance
 * time with host.Run and act through button callbacks, grid clicks and popup answers. They read
 * the results from the bag, the GUI labels and the message log. Every test ends in a finally block
 * that calls Clean, so the next test starts with an empty bag, no popups and no leftover piece.
 */
using System;
using System.IO;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so these tests take turns on the
    /// one game world and local player.
    /// </summary>
    [Collection("host")]
    public class BankerTests
    {
        /// <summary>
        /// These shortcuts look up the current instances on every use, so they follow whichever
        /// player and GUI the host has live.
        /// </summary>
        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        /// <summary>Places a hammer piece in front of the player, as the attack button does.</summary>
        static GameObject Place(string prefab)
        {
            // Reuses a hammer already in the bag, found by its shared name, or else adds one.
            ItemDrop.ItemData hammer = Bag.GetItem("$item_hammer") ?? Bag.AddItem("Hammer", 1, 1, 0, 0, "");
            if (!Me.IsItemEquiped(hammer)) Me.EquipItem(hammer);
            Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            // A snapshot of every piece in the scene before the click, so the new piece can be
            // found afterwards by set difference.
            var before = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).ToList();
            // Attack is held for exactly one scheduled frame with the hammer equipped, then
            // released.
            ZInput.SetButton("Attack", true);
            Scheduler.Frame();
            ZInput.SetButton("Attack", false);
            Me.UnequipItem(hammer);
            // Instantiated copies carry the prefab name plus a suffix, hence StartsWith; the
            // result is null when no piece with that name appeared.
            return UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Except(before).Select(p => p.gameObject).FirstOrDefault(g => g.name.StartsWith(prefab));
        }

        static ItemDrop.ItemData Give(string item, int amount) => Bag.AddItem(item, amount, 1, 0, 0, "");
        static string LastMessage => MessageHud.instance.m_shown.LastOrDefault().Text;

        /// <summary>
        /// Hides the inventory GUI only when pieces are passed, closes every open popup, destroys
        /// the pieces still alive and empties the bag of everything not equipped, so the next test
        /// starts without coins or leftovers.
        /// </summary>
        static void Clean(params GameObject[] placed)
        {
            if (placed.Length > 0) Gui.Hide();
            while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            foreach (GameObject go in placed) if (go) ZNetScene.instance.Destroy(go);
            // ToList takes a copy first, because RemoveItem changes the item list that the query
            // reads.
            foreach (ItemDrop.ItemData item in Bag.GetAllItems().Where(i => !i.m_equipped).ToList()) Bag.RemoveItem(item);
        }

        [Fact]
        public void BankerVaultTakesItemsInAndOutAndSellsTiers()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 300f, 300f);
            Give("Coins", 300);
            // Placing spends the banker's cost from the bag: 300 coins given, 250 spent, 50 left.
            GameObject banker = Place("Solrenia_DvergrQuartermaster");
            Assert.Equal(50, Bag.CountItems("$item_coins"));
            host.Run(0.5f);
            try
            {
                Me.Interact(banker, false, false);
                host.Run(0.1f);
                Assert.True(Gui.IsContainerOpen());
                // Take All followed by Clean empties whatever the shared vault kept from earlier
                // tests and also removes the 50 leftover coins, which are given back next so that
                // the tier purchase below starts from 50.
                Gui.m_takeAllButton.onClick.Invoke();
                Clean();
                Give("Coins", 50);
                Inventory vault = Gui.ContainerGrid.GetInventory();
                // 8 columns, 3 rows a tier (a new vault has one tier; the world's vault may have more from other tests).
                int rows = vault.GetHeight();
                // A remainder of 0 for rows % 3 checks that the height is a whole number of
                // three-row tiers, and the item count checks that the reset above left the vault
                // empty.
                Assert.Equal((8, 0, 0), (vault.GetWidth(), rows % 3, vault.NrOfItems()));

                // A drag from the bag onto a vault cell, a shift-click, Stack All.
                ItemDrop.ItemData wood = Give("Wood", 30), stone = Give("Stone", 20);
                // A left-click on a bag item picks the stack up and a left-click on vault cell (2,
                // 1) drops it there, as a mouse drag does.
                Gui.m_playerGrid.OnLeftClick(wood.m_gridPos);
                Gui.ContainerGrid.OnLeftClick(new Vector2i(2, 1));
                Assert.Equal(30, vault.GetItemAt(2, 1)?.m_stack);
                // The Move modifier is the shift-click, which sends the whole stack into the open
                // container.
                Gui.m_playerGrid.OnLeftClick(stone.m_gridPos, InventoryGrid.Modifier.Move);
                Assert.Equal(20, vault.CountItems("$item_stone"));
                Give("Wood", 10);
                Give("Resin", 5);
                // Stack All tops up only the stacks the vault already holds: the 10 wood join the
                // 30 at (2, 1) to make 40, while the resin has no stack in the vault and stays in
                // the bag.
                Gui.m_stackAllButton.onClick.Invoke();
                Assert.Equal(40, vault.GetItemAt(2, 1).m_stack);
                Assert.Equal((0, 5), (Bag.CountItems("$item_wood"), Bag.CountItems("$item_resin")));

                // Vault items stay in the vault: right-click, ground drop, drop outside the panel.
                ItemDrop.ItemData stored = vault.GetItemAt(2, 1);
                // Neither this right-click nor the DropItem call may move the stack; the asserts
                // after the outside drop check that it is still 40 and still the same object.
                Gui.ContainerGrid.OnRightClick(new Vector2i(2, 1));
                Assert.False(Me.DropItem(vault, stored, 5));
                // Picks the stack up, then calls the GUI's private OnDropOutside through
                // reflection, as a drop outside the panel would; the vault answers with a message
                // instead of dropping it.
                Gui.ContainerGrid.OnLeftClick(new Vector2i(2, 1));
                typeof(InventoryGui).GetMethod("OnDropOutside", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Gui, null);
                Assert.Equal("Move the item to your inventory first.", LastMessage);
                Assert.Equal(40, stored.m_stack);
                Assert.Same(stored, vault.GetItemAt(2, 1));

                // Half a second of play lets the vault write its save file, named after the world
                // UID under the local save path.
                host.Run(0.5f);
                string file = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "DvergrQuartermaster", ZNet.instance.GetWorldUID() + ".bin");
                Assert.True(File.Exists(file));

                // Take All empties the vault into the bag.
                Gui.m_takeAllButton.onClick.Invoke();
                Assert.Equal(0, vault.NrOfItems());
                Assert.Equal((40, 20), (Bag.CountItems("$item_wood"), Bag.CountItems("$item_stone")));

                // Coins on the Banker: 50 Coins are refused, 250 buy the next tier of 24 slots.
                ItemDrop.ItemData coins = Bag.GetItem("$item_coins");
                // Using coins while the banker is open asks through a yes/no popup; with only 50
                // coins, the yes answer is refused.
                Me.UseItem(Bag, coins, false);
                Assert.Contains("24 stack slots for 250 Coins", ((YesNoPopup)UnifiedPopup.Current).m_text);
                UnifiedPopup.Answer(true);
                Assert.Equal("You need 250 coins to upgrade.", LastMessage);
                Give("Coins", 250);
                // 250 more coins make 300, so the upgrade spends 250 and leaves 50.
                Me.UseItem(Bag, coins, false);
                UnifiedPopup.Answer(true);
                Assert.Equal("Storage upgraded.", LastMessage);
                Assert.Equal(50, Bag.CountItems("$item_coins"));
                // A tier adds three rows, and 75 rows is one page of 25 tiers. A new vault of 3
                // rows grows to 6, while a vault already at 75 rows from earlier tests keeps that
                // height on this page.
                Assert.Equal(Math.Min(rows + 3, 75), Gui.ContainerGrid.GetInventory().GetHeight());
            }
            finally
            {
                Clean(banker);
            }
        }
    
        /// <summary>
        /// Finds a child of the container panel by exact name, inactive ones included; First
        /// throws, and so fails the test, if no such child exists.
        /// </summary>
        static T Part<T>(string name) where T : Component => Gui.m_container.GetComponentsInChildren<T>(true).First(c => c.name == name);
        static void Click(string button) => Part<UnityEngine.UI.Button>("Quartermaster " + button).onClick.Invoke();
        /// <summary>
        /// Reads the first text component under the named part, inactive ones included.
        /// </summary>
        static string Label(string text) => Part<Transform>("Quartermaster " + text).GetComponentInChildren<TMPro.TMP_Text>(true).text;

        [Fact]
        public void BankPanelSearchFiltersByNameAndCategoryAcrossPages()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 320f, 300f);
            // These 250 coins pay for the banker itself.
            Give("Coins", 250);
            GameObject banker = Place("Solrenia_DvergrQuartermaster");
            host.Run(0.5f);
            try
            {
                Me.Interact(banker, false, false);
                host.Run(0.1f);
                // Buy tiers until the vault has a second page (25 tiers a page).
                for (int i = 0; i < 26 && !Part<TMPro.TMP_Text>("Quartermaster Bank Page").gameObject.activeSelf; i++)
                {
                    // Each pass gives and spends 250 coins for one tier. The loop stops once the
                    // page label turns active, which marks a second page, and 26 passes are enough
                    // to go past 25 tiers even from a new vault.
                    Me.UseItem(Bag, Give("Coins", 250), false);
                    UnifiedPopup.Answer(true);
                    host.Run(0.05f);
                }
                Assert.Equal("1 / 2", Label("Bank Page"));
                Inventory first = Gui.ContainerGrid.GetInventory();
                // Shift-clicks every stack on page 1 into the bag, working on a copy of the list
                // because each move changes the vault; the next line then stores exactly one wood,
                // one stone and one sword there.
                foreach (ItemDrop.ItemData item in first.GetAllItems().ToList()) Gui.ContainerGrid.OnLeftClick(item.m_gridPos, InventoryGrid.Modifier.Move);
                foreach (string item in new[] { "Wood", "Stone", "SwordBronze" }) Gui.m_playerGrid.OnLeftClick(Give(item, 1).m_gridPos, InventoryGrid.Modifier.Move);
                Click("Next");
                host.Run(0.05f);
                Assert.Equal("2 / 2", Label("Bank Page"));
                Inventory second = Gui.ContainerGrid.GetInventory();
                // Each page is its own Inventory object, and the grid swaps to it when the page
                // changes.
                Assert.NotSame(first, second);
                // Page 2 is emptied the same way and given a single fine wood, which is the only
                // match for the name filter on that page.
                foreach (ItemDrop.ItemData item in second.GetAllItems().ToList()) Gui.ContainerGrid.OnLeftClick(item.m_gridPos, InventoryGrid.Modifier.Move);
                Gui.m_playerGrid.OnLeftClick(Give("FineWood", 1).m_gridPos, InventoryGrid.Modifier.Move);
                Click("Prev");
                host.Run(0.05f);
                Assert.Equal("1 / 2", Label("Bank Page"));

                // The name filter: matches on this page, then the next match on page 2; bulk actions are off.
                var field = Part<GUIFramework.GuiInputField>("Quartermaster Search");
                // Setting the field's text and running a short while lets the panel apply the
                // filter. Page 1 then counts one match, the wood, and Take All stays disabled
                // while a filter is set.
                field.text = "wood";
                host.Run(0.05f);
                Assert.Equal("1 matching stack", Label("Match Count"));
                Assert.False(Gui.m_takeAllButton.interactable);
                // With a filter set, the Next button is relabelled; Trim drops any padding in the
                // label.
                Assert.Equal("Next match", Label("Next").Trim());
                // Next match jumps to the following page that has a match, here the fine wood on
                // page 2.
                Click("Next");
                host.Run(0.05f);
                Assert.Equal(("2 / 2", "1 matching stack"), (Label("Bank Page"), Label("Match Count")));
                // A further Next match finds nothing after page 2 and leaves the page as it is.
                Click("Next");
                host.Run(0.05f);
                Assert.Equal("2 / 2", Label("Bank Page"));
                field.text = "troll";
                host.Run(0.05f);
                Assert.Equal("No matches on page", Label("Match Count"));

                // The category button opens the nine categories; Weapons keeps only the sword.
                Click("Clear");
                Click("Prev");
                Click("All items");
                Assert.Equal(9, Part<Transform>("Quartermaster Categories").childCount);
                Click("Weapons");
                host.Run(0.05f);
                Assert.Equal(("Weapons", "1 matching stack"), (Label("All items"), Label("Match Count")));
                Click("Clear");
                host.Run(0.05f);
                // Clear resets the filter label to All items, blanks the match count and enables
                // Take All again.
                Assert.Equal(("All items", "", true), (Label("All items"), Label("Match Count"), Gui.m_takeAllButton.interactable));

                field.text = "wood";
                host.Run(0.05f);
                // The gamepad: moving down past the vault's last row focuses the panel's controls; B lets go.
                var events = UnityEngine.EventSystems.EventSystem.current;
                // Selects the leftmost cell of page 1's last row, then moves one row down past the
                // grid, which hands gamepad focus to the filter button.
                Gui.ContainerGrid.SetGamepadSelection(new Vector2i(0, first.GetHeight() - 1));
                Gui.ContainerGrid.MoveSelection(0, 1);
                var filter = Part<UnityEngine.UI.Button>("Quartermaster All items");
                Assert.Same(filter.gameObject, events.currentSelectedGameObject);
                // The filter button's navigation links the search field on its left, Clear on its
                // right and Next below it, with nothing above.
                Assert.Same(field, filter.navigation.selectOnLeft);
                Assert.Same(Part<UnityEngine.UI.Button>("Quartermaster Clear"), filter.navigation.selectOnRight);
                Assert.Same(Part<UnityEngine.UI.Button>("Quartermaster Next"), filter.navigation.selectOnDown);
                Assert.Null(filter.navigation.selectOnUp);
                // B is held for one short run and then released; afterwards the event system no
                // longer has the filter button selected.
                ZInput.SetButton("JoyButtonB", true);
                host.Run(0.05f);
                ZInput.SetButton("JoyButtonB", false);
                Assert.NotSame(filter.gameObject, events.currentSelectedGameObject);
            }
            finally
            {
                Clean(banker);
            }
        }
    
        static StoreGui Store => StoreGui.instance;
        static string[] Offers => Enumerable.Range(0, Store.m_listRoot.childCount).Select(i => Store.m_listRoot.GetChild(i).name).ToArray();
        static int Coins => Bag.CountItems("$item_coins");

        /// <summary>
        /// Coins gained by one press of the sell button, taken as the bag's coin count after the
        /// press minus the count before.
        /// </summary>
        static int Sell()
        {
            int before = Coins;
            Store.m_sellButton.onClick.Invoke();
            return Coins - before;
        }

        [Fact]
        public void TrophyMerchantBuysTrophiesAndTreasureAndSellsNothing()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 340f, 300f);
            Give("Coins", 250);
            GameObject merchant = Place("Solrenia_DvergrTrophyMerchant");
            host.Run(0.5f);
            try
            {
                Me.Interact(merchant, false, false);
                Assert.True(StoreGui.IsVisible());
                Assert.Empty(Offers);
                Give("TrophyBoar", 3);
                Give("TrophyEikthyr", 1);
                Give("Amber", 2);
                Give("Wood", 5);
                host.Run(0.05f);
                // The tooltip names the next sale: three boar trophies at 2 coins each, for 6.
                Assert.Equal("Sell 3 for 6 Coins", Store.m_sellButton.GetComponent<UITooltip>().m_text);
                // Each press sells one kind, in the asserted order: 3 boar trophies for 6, the
                // Eikthyr trophy for 120, 2 amber for 10 (5 each), and nothing for the wood, which
                // stays in the bag.
                Assert.Equal(new[] { 6, 120, 10, 0 }, new[] { Sell(), Sell(), Sell(), Sell() });
                Assert.Equal((0, 5), (Bag.CountItems("$item_trophyboar"), Bag.CountItems("$item_wood")));
                // Every coin stack in the bag must carry the world's current level.
                Assert.All(Bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_coins"), c => Assert.Equal(Game.m_worldLevel, c.m_worldLevel));
                host.Run(0.05f);
                // After a short run, the tooltip reports that nothing sellable is left.
                Assert.Equal("No items this merchant buys.", Store.m_sellButton.GetComponent<UITooltip>().m_text);
            }
            finally
            {
                Store.Hide();
                Clean(merchant);
            }
        }

        [Fact]
        public void CropMerchantBuysCropsAndSellsKnownSeeds()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 360f, 300f);
            Give("Coins", 250);
            GameObject merchant = Place("Solrenia_DvergrCropMerchant");
            host.Run(0.5f);
            try
            {
                // Seeds that were held once and then removed still make the merchant offer them;
                // the short run in between lets the game register them before they go.
                Give("CarrotSeeds", 1);
                Give("TurnipSeeds", 1);
                host.Run(0.05f);
                Bag.RemoveItem("$item_carrotseeds", 1);
                Bag.RemoveItem("$item_turnipseeds", 1);
                Me.Interact(merchant, false, false);
                Assert.Equal(new[] { "$item_carrotseeds", "$item_turnipseeds" }, Offers);
                Give("Coins", 20);
                // Index 1 is the turnip seeds in the offer list above; buying one out of 20 coins
                // leaves 11, so the price is 9.
                Store.SelectItem(1, false);
                Store.m_buyButton.onClick.Invoke();
                Assert.Equal((1, 11), (Bag.CountItems("$item_turnipseeds"), Coins));
                Give("Carrot", 5);
                Give("DeerHide", 2);
                Give("Cloudberry", 1);
                Give("TrophyBoar", 1);
                // The bought turnip seed is removed, so the four sales below cover only the stacks
                // just given.
                Bag.RemoveItem("$item_turnipseeds", 1);
                // 5 carrots sell for 10 (2 each), 2 deer hides for 6 (3 each) and one cloudberry
                // for 10. The boar trophy, which this merchant refuses, brings 0 and stays in the
                // bag.
                Assert.Equal(new[] { 10, 6, 10, 0 }, new[] { Sell(), Sell(), Sell(), Sell() });
                Assert.Equal(1, Bag.CountItems("$item_trophyboar"));
            }
            finally
            {
                Store.Hide();
                Clean(merchant);
            }
        }

        [Fact]
        public void GoodsMerchantSellsOffersOnceTheirBossIsDefeatedAndBuysNothing()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 380f, 300f);
            Give("Coins", 250);
            GameObject merchant = Place("Solrenia_DvergrGoodsMerchant");
            host.Run(0.5f);
            // Records whether Eikthyr's defeat key was set, so that the finally block can restore
            // the world's state.
            bool hadKey = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            try
            {
                // Without the key, only the three base goods are offered.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                Me.Interact(merchant, false, false);
                Assert.Equal(new[] { "$item_wood", "$item_stone", "$item_flint" }, Offers);
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                // The store is closed before the second interaction, so the offer list is built
                // again with the key set.
                Store.Hide();
                Me.Interact(merchant, false, false);
                Assert.Equal(8, Offers.Length);
                Assert.Contains("$item_bronze", Offers);
                // Bronze costs every coin in the bag here: the bag ends with one bronze and no
                // coins.
                Give("Coins", 300);
                Store.SelectItem(Array.IndexOf(Offers, "$item_bronze"), false);
                Store.m_buyButton.onClick.Invoke();
                Assert.Equal((1, 0), (Bag.CountItems("$item_bronze"), Coins));
                Give("Amber", 1);
                // This merchant buys nothing, so even amber, which the trophy merchant buys, sells
                // for 0.
                Assert.Equal(0, Sell());
            }
            finally
            {
                // If the key was set before the test, the SetGlobalKey call above has already
                // restored it; otherwise it is removed again.
                if (!hadKey) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                Store.Hide();
                Clean(merchant);
            }
        }
    
        [Fact]
        public void DvergrCrafterUpgradesForCoinsAndRefundsOnRemoval()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 400f, 300f);
            Give("Coins", 250);
            GameObject crafter = Place("Solrenia_DvergrCrafter");
            try
            {
                // Placing the crafter spent all 250 coins given for it.
                Assert.Equal(0, Coins);
                CraftingStation station = crafter.GetComponent<CraftingStation>();
                Give("Coins", 1);
                // Half a second of play passes before the level is read; it starts at 1.
                host.Run(0.5f);
                Assert.Equal(1, station.GetLevel());
                // Using coins on the placed station asks through a popup, and a single coin is
                // refused.
                Me.UseItem(Bag, Bag.GetItem("$item_coins"), false);
                Assert.Equal("Raise the crafting level to 2 for 250 Coins?", ((YesNoPopup)UnifiedPopup.Current).m_text);
                UnifiedPopup.Answer(true);
                Assert.Equal("You need 250 Coins to upgrade.", LastMessage);
                // 249 more coins make 250, the exact price, so after the upgrade the bag holds
                // none.
                Give("Coins", 249);
                Me.UseItem(Bag, Bag.GetItem("$item_coins"), false);
                UnifiedPopup.Answer(true);
                host.Run(0.5f);
                Assert.Equal((2, 0), (station.GetLevel(), Coins));
                crafter.GetComponent<WearNTear>().Remove();
                crafter.GetComponent<WearNTear>()?.Remove();
                host.Run(0.5f);
                // Placement 250 plus the upgrade 250, refunded once though the removal was sent twice.
                Assert.Equal(500, Coins);
                // A separate workshop save file lies next to the vault's, also named after the
                // world UID.
                Assert.True(File.Exists(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "DvergrQuartermaster", ZNet.instance.GetWorldUID() + ".workshop.bin")));
            }
            finally
            {
                Clean(crafter);
            }
        }
    }
}
