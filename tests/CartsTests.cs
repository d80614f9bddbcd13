/*
 * Drives crafting carts, the gyrocopter and crop seasons in a running game host the way a player
 * would: granting items, building with the hammer through simulated Attack presses, interacting
 * with named child parts and holding input over simulated seconds. Each test makes a Site at its
 * own x coordinate so pieces from different tests never overlap. Site records what a test spawns
 * and on Dispose destroys it and restores the player's position, inventory, equipment, input and
 * seat, because all tests share one host. Scheduler.Frame advances a single frame and Host.Run
 * advances simulated seconds; asserts read ZDOs, inventories and the message hud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    /// <summary>Crafting carts (O13), crop seasons (O9) and the gyrocopter (O14), each on its own patch of ground.</summary>
    [Collection("host")]
    public class CartsTests
    {
        /// <summary>The player on the ground at (x, 0), facing +z; undone on Dispose.</summary>
        sealed class Site : IDisposable
        {
            /// <summary>
            /// Field initializers run in declaration order, so the host is started here before the
            /// next field reads the local player.
            /// </summary>
            internal readonly StandIn.Host.GameHost Host = Fixture.Start();
            internal readonly Player Player = Player.m_localPlayer;
            /// <summary>
            /// Position before the Site moved the player; Dispose puts the player back here.
            /// </summary>
            readonly Vector3 home;
            /// <summary>
            /// Everything listed here is destroyed on Dispose; tests add whatever they spawn so
            /// later tests on the shared host don't find it.
            /// </summary>
            internal readonly List<GameObject> Made = new List<GameObject>();

            internal Site(float x)
            {
                home = Player.transform.position;
                // Ground height is sampled at the column (x, 0) so the player stands on terrain;
                // identity rotation faces +z, which is the "ahead" that Build and Plant rely on.
                Player.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, 0f)), 0f);
                Player.transform.rotation = Quaternion.identity;
                // Starting empty makes every count asserted later equal exactly what the test gave
                // or built.
                Player.GetInventory().RemoveAll();
            }

            internal void Give(string item, int amount) =>
                Player.GetInventory().AddItem(item, amount, 1, 0, 0L, "");

            /// <summary>
            /// CountItems matches the shared display name, so the prefab name such as "Wood" is
            /// first mapped to its item data's m_shared.m_name.
            /// </summary>
            internal int Count(string item) => Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

            /// <summary>
            /// Holding for one frame and releasing for one frame gives code that polls the button
            /// exactly one press, and leaves the button up for the next Press.
            /// </summary>
            internal static void Press(string button)
            {
                ZInput.SetButton(button, true);
                Scheduler.Frame();
                ZInput.SetButton(button, false);
                Scheduler.Frame();
            }

            /// <summary>Builds the hammer piece 2 m ahead as the player does: hammer in hand, piece selected, attack.</summary>
            internal GameObject Build(string piece)
            {
                // The hammer is granted and equipped only when it isn't already in the right hand,
                // so repeated Build calls don't pile up hammers.
                if (Player.GetRightItem()?.m_shared.m_name != "$item_hammer")
                {
                    Give("Hammer", 1);
                    Player.EquipItem(Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_hammer"));
                }
                Scheduler.Frame();
                // Snapshot of existing pieces; the new piece is found as the set difference after
                // the attack.
                var before = UnityEngine.Object.FindObjectsOfType<Piece>().ToList();
                Player.SetSelectedPiece(Hammer().First(p => p.name == piece).GetComponent<Piece>());
                Press("Attack");
                // Unity names instantiated copies with a "(Clone)" suffix, hence StartsWith. If
                // nothing new appeared, the exception carries the last hud message, such as a
                // missing-material notice.
                GameObject made = UnityEngine.Object.FindObjectsOfType<Piece>().Except(before).FirstOrDefault(p => p.name.StartsWith(piece))?.gameObject;
                if (made) Made.Add(made);
                else throw new Exception(piece + " not built: " + LastMessage());
                return made;
            }

            public void Dispose()
            {
                // Networked objects are destroyed through their ZNetView so their ZDO goes too;
                // anything else, or an already invalid view, falls back to a plain Unity Destroy.
                foreach (GameObject go in Made)
                    if (go && go.GetComponent<ZNetView>() is { } view && view.IsValid()) view.Destroy();
                    else if (go) UnityEngine.Object.Destroy(go);
                InventoryGui.instance.Hide();
                // A test may still hold Jump for the gyrocopter; releasing it and running a frame
                // stops the climb before the seat is left.
                ZInput.SetButton("Jump", false);
                Scheduler.Frame();
                // Leaves any seat or hitch the test left the player in, so the next Site starts
                // unattached.
                if (Player.GetDoodadController() != null) Player.StopDoodadControl();
                Player.UnequipAllItems();
                Player.SetNoPlacementCost(false);
                Player.GetInventory().RemoveAll();
                Player.transform.position = home;
                // One last frame so the restored position and emptied inventory are in effect
                // before the next test.
                Scheduler.Frame();
            }
        }

        /// <summary>
        /// The hammer prefab's build-piece list; tests check membership in it and select pieces
        /// from it by prefab name.
        /// </summary>
        static List<GameObject> Hammer() =>
            ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

        /// <summary>
        /// Joins each requirement as "item:amount" in the piece's resource order, e.g. "Wood:10"
        /// for the workbench cart; equality asserts depend on that order.
        /// </summary>
        static string Cost(GameObject piece) =>
            string.Join(",", piece.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        /// <summary>
        /// Searches inactive children too, so parts that are switched off can still be found and
        /// checked; First throws if no part has the name.
        /// </summary>
        static GameObject Part(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

        static string LastMessage() => MessageHud.instance.m_shown.LastOrDefault().Text;

        // ---- O13 crafting carts ----

        [Fact]
        public void CraftingCartsAreHammerPiecesThatCraftHitchAndUpgrade()
        {
            // The host must be running before Hammer() reads ObjectDB, and no Site exists yet at
            // this point.
            Fixture.Start();
            foreach (string id in new[] { "workbench_cart", "forge_cart", "stone_cart", "cauldron_cart", "artisan_cart", "blackforge_cart", "piece_upgradecart" })
                Assert.Contains(Hammer(), p => p.name == id);
            Assert.Equal("Wood:10", Cost(Hammer().First(p => p.name == "workbench_cart")));
            Assert.Equal("Stone:4,Coal:4,Wood:10,Copper:6", Cost(Hammer().First(p => p.name == "forge_cart")));

            using var site = new Site(400f);
            // 20 Wood covers 10 for the bench and 10 for the forge; the rest matches the forge's
            // cost, so after both builds every count is zero.
            site.Give("Wood", 20); site.Give("Stone", 4); site.Give("Coal", 4); site.Give("Copper", 6);
            GameObject bench = site.Build("workbench_cart");
            Assert.Equal(10, site.Count("Wood"));
            // Stepping 3 m along x places the forge beside the bench rather than on it; stepping
            // back faces the bench again.
            site.Player.transform.position += new Vector3(3f, 0f, 0f);
            GameObject forge = site.Build("forge_cart");
            Assert.Equal(0, site.Count("Wood") + site.Count("Copper") + site.Count("Coal") + site.Count("Stone"));
            site.Player.transform.position -= new Vector3(3f, 0f, 0f);

            // Craft a bow at the workbench cart through its bench.
            var station = bench.GetComponent<CraftingStation>();
            // The crafting station is reached through a named child part; the player's current
            // station must then be the cart's own CraftingStation.
            site.Player.Interact(Part(bench, "Crafting bench interaction"), false, false);
            Assert.Same(station, site.Player.GetCurrentCraftingStation());
            site.Give("Wood", 10); site.Give("LeatherScraps", 8);
            // Setting the selected recipe directly and pressing craft skips the recipe list; Wood
            // and LeatherScraps were just given for it.
            InventoryGui.instance.m_selectedRecipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_Bow");
            InventoryGui.instance.OnCraftPressed();
            Assert.Equal(1, site.Count("Bow"));
            InventoryGui.instance.Hide();

            // Hitch it by its tow handle; the cart follows.
            Vector3 start = bench.transform.position;
            // The same interaction on the GroundedHitch child both hitches and, at the second call
            // below, unhitches.
            site.Player.Interact(bench.GetComponentInChildren<Solrenia.AlriRio.GroundedHitch>().gameObject, false, false);
            Assert.True(bench.GetComponent<Vagon>().IsAttached(site.Player));
            // The player moves 3 m along +z; after 0.5 s the cart must have moved more than 2.5 m,
            // so it trails the player closely.
            site.Player.transform.position += new Vector3(0f, 0f, 3f);
            site.Host.Run(0.5f);
            Assert.True(bench.transform.position.z > start.z + 2.5f);
            site.Player.Interact(bench.GetComponentInChildren<Solrenia.AlriRio.GroundedHitch>().gameObject, false, false);
            Assert.False(bench.GetComponent<Vagon>().IsAttached());

            // Upgrade: the first workbench extension's cost, level 2 in the ZDO, station level 2.
            site.Player.transform.position = bench.transform.position + new Vector3(0f, 0f, -2.5f);
            site.Player.SetSelectedPiece(Hammer().First(p => p.name == "piece_upgradecart").GetComponent<Piece>());
            Scheduler.Frame();
            // The upgrade is charged at the first workbench extension's cost; the 4 Wood and 2
            // Iron given next are spent entirely, as the zero count later confirms.
            Assert.Equal(Cost(ZNetScene.instance.GetPrefab("piece_workbench_ext1")), Cost(site.Player.GetSelectedPiece().gameObject));
            site.Give("Wood", 4); site.Give("Iron", 2);
            Site.Press("Attack");
            site.Host.Run(0.1f);
            // An unupgraded cart counts as level 1; one upgrade stores 2 in the ZDO, and the
            // station reports the same level.
            Assert.Equal(2, bench.GetComponent<ZNetView>().GetZDO().GetInt("upgradeLevel"));
            Assert.Equal(2, station.GetLevel());
            Assert.Equal(0, site.Count("Wood") + site.Count("Iron"));
            Assert.Contains("upgraded to level 2", LastMessage());
        }

        [Fact]
        public void ACartUpgradeIsRefusedWithoutMaterialsAndAtTheTopLevel()
        {
            using var site = new Site(450f);
            // Free placement is only for building the bench; it is switched off again so the
            // upgrade is charged.
            site.Player.SetNoPlacementCost(true);
            GameObject bench = site.Build("workbench_cart");
            site.Player.SetNoPlacementCost(false);
            site.Player.transform.position += new Vector3(0f, 0f, -0.5f);
            site.Player.SetSelectedPiece(Hammer().First(p => p.name == "piece_upgradecart").GetComponent<Piece>());
            // Only Wood is given, so the upgrade is refused: the level read with default 1 shows
            // it was never written, and the 4 Wood stay in the inventory.
            site.Give("Wood", 4);
            Site.Press("Attack");
            site.Host.Run(0.1f);
            Assert.Equal("$msg_missingrequirement", LastMessage());
            Assert.Equal(1, bench.GetComponent<ZNetView>().GetZDO().GetInt("upgradeLevel", 1));
            Assert.Equal(4, site.Count("Wood"));

            // Writing level 5 straight into the ZDO makes the next attempt hit the top-level
            // refusal instead of the material check.
            bench.GetComponent<ZNetView>().GetZDO().Set("upgradeLevel", 5);
            Site.Press("Attack");
            Assert.Equal("This cart is fully upgraded.", LastMessage());
        }

        [Fact]
        public void OldCartCargoIsRewrittenToTheGridWithOverflowInRecoveryCrates()
        {
            using var site = new Site(500f);
            site.Player.SetNoPlacementCost(true);
            GameObject cart = site.Build("stone_cart");
            site.Player.SetNoPlacementCost(false);
            // An older cart saved 24 stacks on a wider grid: some off this 6x3 grid, two Wood stacks on one cell.
            var old = new Inventory("old", null, 8, 4);
            string[] kinds = { "Wood", "Stone", "Flint", "Resin", "Coal", "Copper" };
            for (int n = 0; n < 24; n++)
            {
                var item = ObjectDB.instance.GetItemPrefab(kinds[n % kinds.Length]).GetComponent<ItemDrop>().m_itemData.Clone();
                // Stack sizes 1 to 24 make every stack different, so the total compared later
                // fails if any stack is lost or merged wrongly.
                item.m_stack = n + 1;
                item.m_gridPos = new Vector2i(n % 8, n / 8);
                old.GetAllItems().Add(item);
            }
            old.GetAllItems()[6].m_gridPos = new Vector2i(0, 0);
            var package = new ZPackage();
            old.Save(package);
            ZDO zdo = cart.GetComponent<ZNetView>().GetZDO();
            // The old save is written straight into the cart's item ZDO, and the flag set to false
            // marks the cargo as unconverted, so opening the cart triggers the rewrite; afterwards
            // the flag must read true.
            zdo.Set(ZDOVars.s_items, package.GetArray());
            zdo.Set("gunnr_cart_stock_cargo", false);
            int total = old.CountItems();

            var cargo = cart.GetComponent<Vagon>().m_container;
            cargo.Interact(site.Player, false, false);
            site.Host.Run(0.1f);
            Inventory inCart = cargo.GetInventory();
            Assert.Equal(18, inCart.NrOfItems());
            Assert.All(inCart.GetAllItems(), i => Assert.True(i.m_gridPos.x < 6 && i.m_gridPos.y < 3));
            var crates = UnityEngine.Object.FindObjectsOfType<Container>().Where(c => c.name.StartsWith("CargoCrate")).ToList();
            // Crates are registered for cleanup before Assert.Single, so they are still removed
            // when that assert fails.
            site.Made.AddRange(crates.Select(c => c.gameObject));
            Assert.Single(crates);
            Assert.Equal(6, crates[0].GetInventory().NrOfItems());
            // Nothing may be lost: cart and crate together must hold what the old inventory held.
            Assert.Equal(total, inCart.CountItems() + crates[0].GetInventory().CountItems());
            Assert.True(zdo.GetBool("gunnr_cart_stock_cargo"));
            Assert.Contains(site.Host.Output, l => l.Contains("Moved 6 excess crafting cart stacks into 1 recovery crates."));
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void ASignOnACartKeepsItsCargoLabelInTheCartsZdo()
        {
            using var site = new Site(550f);
            site.Player.SetNoPlacementCost(true);
            GameObject cart = site.Build("cauldron_cart");
            var label = cart.GetComponentInChildren<Sign>();
            Assert.Equal("Cart cargo label", label.name);
            site.Player.Interact(label.gameObject, false, false);
            // The entered text must land in the cart's own ZDO as well as in the label's widget.
            site.Host.Command("Turnips");
            Assert.Equal("Turnips", cart.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text));
            Assert.Equal("Turnips", label.m_textWidget.text);
            // Inside another player's ward the sign asks for no text.
            GameObject ward = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), cart.transform.position + Vector3.right * 3f, Quaternion.identity);
            site.Made.Add(ward);
            ward.GetComponent<Piece>().SetCreator(4242L);
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            site.Player.Interact(label.gameObject, false, false);
            Assert.False(TextInput.IsVisible());
        }

        // ---- O14 gyrocopter ----

        const string Gyro = "solrenia_surtling_gyrocopter";

        static void Seat(Site site, GameObject craft, string seat) => site.Player.Interact(Part(craft, seat), false, false);

        /// <summary>
        /// Seat 0 reads the pilot key; any other index reads the passenger key.
        /// </summary>
        static ZDOID Rider(GameObject craft, int seat) =>
            craft.GetComponent<ZNetView>().GetZDO().GetZDOID(seat == 0 ? "gunnr.gyro.pilot" : "gunnr.gyro.passenger");

        static GameObject BuildGyro(Site site)
        {
            // Exactly the gyrocopter's cost, so after the build only the hammer remains, as the
            // next assert checks.
            foreach (var (item, amount) in new[] { ("FineWood", 24), ("Bronze", 18), ("BronzeNails", 12), ("SurtlingCore", 6), ("LeatherScraps", 8) })
                site.Give(item, amount);
            GameObject craft = site.Build(Gyro);
            Assert.Equal(0, site.Player.GetInventory().GetAllItems().Count(i => i.m_shared.m_name != "$item_hammer"));
            // Unequipping stops later Attack or Use input from acting through the hammer; 0.2 s
            // lets the new craft settle.
            site.Player.UnequipAllItems();
            site.Host.Run(0.2f);
            return craft;
        }

        [Fact]
        public void TheGyrocopterBurnsCoalToClimbUnderItsCeilingAndFliesWithThePilot()
        {
            Fixture.Start();
            GameObject piece = Hammer().First(p => p.name == Gyro);
            Assert.Equal("FineWood:24,Bronze:18,BronzeNails:12,SurtlingCore:6,LeatherScraps:8", Cost(piece));
            Assert.Equal("$piece_forge", piece.GetComponent<Piece>().m_craftingStation.m_name);
            Assert.Equal(650f, piece.GetComponent<WearNTear>().m_health);

            using var site = new Site(600f);
            GameObject craft = BuildGyro(site);
            // Coal into the hopper, opened on the ground.
            Container hopper = Part(craft, "Coal hopper hatch").GetComponent<Container>();
            hopper.Interact(site.Player, false, false);
            Scheduler.Frame();
            hopper.GetInventory().AddItem("Coal", 2, 1, 0, 0L, "");
            InventoryGui.instance.Hide();
            Scheduler.Frame();

            // Standing 1 m to the left of the controls keeps them within reach for the
            // interaction.
            site.Player.transform.position = Part(craft, "Pilot controls").transform.position + Vector3.left;
            Seat(site, craft, "Pilot controls");
            site.Host.Run(0.1f);
            Assert.Equal(site.Player.GetZDOID(), Rider(craft, 0));
            Assert.True(site.Player.IsAttached());

            float ground = craft.transform.position.y;
            // Holding Jump for 4 s must lift the craft over 10 m, burn one of the two Coal, and
            // switch on the combustion and powered-rotor parts.
            ZInput.SetButton("Jump", true);
            site.Host.Run(4f);
            Assert.True(craft.transform.position.y > ground + 10f);
            Assert.Equal(1, hopper.GetInventory().CountItems("$item_coal"));
            Assert.True(Part(craft, "Furnace combustion").activeSelf);
            Assert.True(Part(craft, "Rotor under power").activeSelf);
            // Exit is refused in the air.
            Site.Press("Use");
            Assert.Equal(site.Player.GetZDOID(), Rider(craft, 0));

            // Jump stays held for 18 s in total, yet the height ends between 57 and 59 m above the
            // start, so the climb stops at a ceiling.
            site.Host.Run(14f);
            Assert.InRange(craft.transform.position.y, ground + 57f, ground + 59f);
            ZInput.SetButton("Jump", false);
            float z = craft.transform.position.z;
            ZInput.SetButton("Forward", true);
            site.Host.Run(2f);
            ZInput.SetButton("Forward", false);
            // The pilot's position is checked as well as the craft's, showing the pilot is carried
            // along.
            Assert.True(craft.transform.position.z > z + 15f);
            Assert.True(site.Player.transform.position.z > z + 15f);
            ZInput.SetButton("Right", true);
            site.Host.Run(1.5f);
            ZInput.SetButton("Right", false);

            // Turned and down again, landed, the pilot gets out and the seat is free.
            ZInput.SetButton("Crouch", true);
            site.Host.Run(17f);
            ZInput.SetButton("Crouch", false);
            site.Host.Run(0.5f);
            Assert.InRange(craft.transform.position.y, ground - 0.01f, ground + 0.3f);
            Site.Press("Use");
            site.Host.Run(0.1f);
            Assert.True(Rider(craft, 0).IsNone());
            Assert.False(site.Player.IsAttached());
            Assert.False(site.Player.IsDead());
        }

        [Fact]
        public void WithoutCoalTheGyrocopterStaysDownAndTellsThePilot()
        {
            using var site = new Site(650f);
            GameObject craft = BuildGyro(site);
            site.Player.transform.position = Part(craft, "Pilot controls").transform.position + Vector3.left;
            Seat(site, craft, "Pilot controls");
            site.Host.Run(0.1f);
            float ground = craft.transform.position.y;
            // With an empty hopper, 2 s of Jump must leave the craft within -0.5 to +0.1 m of the
            // ground, show the coal message and keep the furnace part off.
            ZInput.SetButton("Jump", true);
            site.Host.Run(2f);
            ZInput.SetButton("Jump", false);
            Assert.InRange(craft.transform.position.y, ground - 0.5f, ground + 0.1f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Text == "Put Coal in the gyrocopter hopper.");
            Assert.False(Part(craft, "Furnace combustion").activeSelf);
            // Landed, the pilot can leave; the seat is freed.
            Site.Press("Use");
            site.Host.Run(0.1f);
            Assert.True(Rider(craft, 0).IsNone());
            Assert.False(site.Player.IsAttached());
        }

        [Fact]
        public void GyrocopterSeatsHoldOneRiderEachWhileTheirPulseLasts()
        {
            using var site = new Site(700f);
            GameObject craft = BuildGyro(site);
            var view = craft.GetComponent<ZNetView>();
            // A second player's client asks for the rider seat.
            GameObject other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Part(craft, "Passenger steps").transform.position + Vector3.left, Quaternion.identity);
            site.Made.Add(other);
            Scheduler.Frame();
            ZDOID second = other.GetComponent<Player>().GetZDOID();
            view.InvokeRPC("gunnr_gyro_join", 1, second);
            Scheduler.Frame();
            Assert.Equal(second, Rider(craft, 1));

            // The rider seat is taken: this player is refused there, and gets the pilot seat.
            site.Player.transform.position = Part(craft, "Passenger steps").transform.position + Vector3.left * 0.5f;
            // With seat 1 taken, the player's attempt there leaves the seat unchanged and the
            // player unattached; the pilot seat is still free.
            Seat(site, craft, "Passenger steps");
            site.Host.Run(0.1f);
            Assert.Equal(second, Rider(craft, 1));
            Assert.Contains("Stop and close the coal hopper before boarding.", LastMessage());
            Assert.False(site.Player.IsAttached());
            site.Player.transform.position = Part(craft, "Pilot controls").transform.position + Vector3.left;
            Seat(site, craft, "Pilot controls");
            site.Host.Run(0.1f);
            Assert.Equal(site.Player.GetZDOID(), Rider(craft, 0));

            // The pilot's own pulse keeps the pilot seat; the rider's lapses after 8 s without one.
            for (int i = 0; i < 5; i++) { view.InvokeRPC("gunnr_gyro_seat_pulse", 1); site.Host.Run(2f); }
            Assert.Equal(second, Rider(craft, 1));
            site.Host.Run(9f);
            Assert.True(Rider(craft, 1).IsNone());
            Assert.Equal(site.Player.GetZDOID(), Rider(craft, 0));
            // The leave request for seat 0 frees the pilot seat within one frame.
            view.InvokeRPC("gunnr_gyro_leave", 0);
            Scheduler.Frame();
            Assert.True(Rider(craft, 0).IsNone());
        }

        // ---- O9 crop seasons ----

        /// <summary>Runs the body at a calendar time (days after the first morning), then puts the clock back.</summary>
        static void AtDay(double day, Action body)
        {
            // The clock is saved first and put back in finally, so a failing body still leaves
            // later tests at the original time.
            double before = ZNet.instance.GetTimeSeconds();
            EnvMan env = EnvMan.instance;
            // The day count is measured from the morning of day 1 in whole day lengths, e.g. 12.5
            // lands halfway through the day twelve days after that morning.
            ZNet.instance.SetNetTime(env.GetMorningStartSec(1) + day * env.m_dayLengthSec);
            try { body(); }
            finally { ZNet.instance.SetNetTime(before); }
        }

        /// <summary>
        /// Moves net time forward without running frames; the plants see the elapsed time only once
        /// Host.Run lets them update.
        /// </summary>
        static void Skip(double seconds) => ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);

        static GameObject Plant(Site site, string prefab, float x)
        {
            // The plant goes 4 m ahead of the player, with x as a sideways offset so two plants
            // don't overlap.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), site.Player.transform.position + new Vector3(x, 0f, 4f), Quaternion.identity);
            site.Made.Add(go);
            return go;
        }

        /// <summary>
        /// Sums stack sizes of matching drops within 8 m and registers each for cleanup; drops from
        /// earlier harvests still lying there are counted again.
        /// </summary>
        static int Drops(Site site, string item) => UnityEngine.Object.FindObjectsOfType<ItemDrop>()
            .Where(d => d.name.StartsWith(item) && Vector3.Distance(d.transform.position, site.Player.transform.position) < 8f)
            .Sum(d => { site.Made.Add(d.gameObject); return d.m_itemData.m_stack; });

        [Fact]
        public void CropsFollowTheFortyDayYearAndTheHudShowsTheSeason()
        {
            using var site = new Site(750f);
            AtDay(12.5, () =>
            {
                Scheduler.Frame();
                Assert.Contains(Hud.instance.GetShownStatusEffects(), e => e.Name == "Summer" && e.Text.EndsWith(" 3"));
            });
            // Spring growth counts twice: 2600 s after planting a carrot (3000-5000 s to grow) is ripe.
            AtDay(1.5, () =>
            {
                // At day 1.5 it is spring, where growth counts twice: 2600 s count as 5200 s,
                // above the 5000 s upper bound, so the carrot is ripe whatever its rolled growth
                // time.
                GameObject carrot = Plant(site, "sapling_carrot", 0f);
                Scheduler.Frame();
                Skip(2600);
                site.Host.Run(10.1f);
                // A destroyed Unity object compares as false, so this checks the sapling was
                // replaced, and the next assert finds the pickable carrot.
                Assert.False(carrot);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<Pickable>(), p => { site.Made.Add(p.gameObject); return p.name.StartsWith("Pickable_Carrot"); });
            });
        }

        [Fact]
        public void WinterAndALastYearsPlantingKillCropsButNotOtherPlants()
        {
            using var site = new Site(800f);
            AtDay(25, () =>
            {
                GameObject old = Plant(site, "sapling_turnip", 0f);
                Scheduler.Frame();
                // Planted on day 25 and skipped 20 days ahead to day 45, the turnip comes from the
                // previous forty-day year and must be gone.
                Skip(20 * EnvMan.instance.m_dayLengthSec);
                site.Host.Run(10.1f);
                Assert.False(old);
            });
            AtDay(31, () =>
            {
                // On day 31 a crop dies right away while the beech sapling beside it stays.
                GameObject crop = Plant(site, "sapling_onion", 0f), tree = Plant(site, "Beech_Sapling", 2f);
                site.Host.Run(0.1f);
                Assert.False(crop);
                Assert.True(tree);
                // With the module off in config, winter leaves crops alone.
                var enabled = (BepInEx.Configuration.ConfigEntry<bool>)site.Host.Plugins.First(p => p.Info.Metadata.GUID == "com.quabebex.obdero")
                    .Config[new BepInEx.Configuration.ConfigDefinition("Crop Seasons", "Enabled")];
                enabled.Value = false;
                try
                {
                    GameObject kept = Plant(site, "sapling_onion", 0f);
                    site.Host.Run(0.1f);
                    Assert.True(kept);
                }
                finally { enabled.Value = true; }
            });
        }

        [Fact]
        public void AFallHarvestYieldsFallHarvestTimesTheCrop()
        {
            using var site = new Site(850f);
            int spring = 0;
            AtDay(5, () =>
            {
                site.Player.Interact(Plant(site, "Pickable_Carrot", 0f), false, false);
                Scheduler.Frame();
                // A spring harvest gives 1 carrot; the fall harvest below must add 2 more on top
                // of it.
                spring = Drops(site, "Carrot");
                Assert.Equal(1, spring);
            });
            AtDay(22, () =>
            {
                site.Player.Interact(Plant(site, "Pickable_Carrot", 0f), false, false);
                Scheduler.Frame();
                // Subtracting the spring carrot, still lying within 8 m, leaves only the fall
                // yield; the raspberry bush still gives 1.
                Assert.Equal(2, Drops(site, "Carrot") - spring);
                site.Player.Interact(Plant(site, "RaspberryBush", 0f), false, false);
                Scheduler.Frame();
                Assert.Equal(1, Drops(site, "Raspberry"));
            });
        }
    }
}
