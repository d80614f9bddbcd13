using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using StandIn.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class WorkshopTests
    {
        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();
        static int Coins => Bag.CountItems("$item_coins");
        static string LastMessage => MessageHud.instance.m_shown.LastOrDefault().Text;
        static ItemDrop.ItemData Give(string item, int amount) => Bag.AddItem(item, amount, 1, 0, 0, "");
        static string Pending => Me.m_customData.Keys.FirstOrDefault(k => k.StartsWith("solrenia.dvergrquartermaster.workshop/") && k.EndsWith("/pending"));

        /// <summary>Places a hammer piece 2 m in front of the player, as the attack button does.</summary>
        static GameObject Place(string prefab)
        {
            ItemDrop.ItemData hammer = Bag.GetItem("$item_hammer") ?? Give("Hammer", 1);
            if (!Me.IsItemEquiped(hammer)) Me.EquipItem(hammer);
            Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            var before = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).ToList();
            ZInput.SetButton("Attack", true);
            Scheduler.Frame();
            ZInput.SetButton("Attack", false);
            Me.UnequipItem(hammer);
            return Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Except(before).Select(p => p.gameObject).First(g => g.name.StartsWith(prefab));
        }

        /// <summary>An object of the world as it loads: a ZDO of the prefab, then its object.</summary>
        static GameObject Load(string prefab, float x, float z) =>
            ZNetScene.instance.CreateObject(ZDOMan.instance.CreateNewZDO(new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z), prefab.GetStableHashCode()));

        static void OfferCoins(GameHost host)
        {
            Me.UseItem(Bag, Bag.GetItem("$item_coins") ?? Give("Coins", 1), false);
            if (UnifiedPopup.IsVisible()) UnifiedPopup.Answer(true);
            host.Run(0.2f);
        }

        static void Clean(params GameObject[] placed)
        {
            InventoryGui.instance.Hide();
            StoreGui.instance.Hide();
            while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            foreach (GameObject go in placed) if (go) ZNetScene.instance.Destroy(go);
        }

        // Q1: the seven hammer pieces, their Coins, the Dverger's body and voice.
        [Fact]
        public void TheSevenDvergrPiecesAreHammerPiecesForCoinsWithTheDvergersLookAndVoice()
        {
            GameHost host = Fixture.Start();
            List<GameObject> hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            var pieces = new (string Name, int Price, string Source)[]
            {
                ("Solrenia_DvergrQuartermaster", 250, "sign"), ("Solrenia_DvergrCropMerchant", 250, "sign"), ("Solrenia_DvergrTrophyMerchant", 250, "sign"),
                ("Solrenia_DvergrGoodsMerchant", 250, "sign"), ("Solrenia_DvergrCrafter", 250, "piece_workbench"), ("Solrenia_DvergrSmith", 500, "forge"),
                ("Solrenia_DvergrMasterSmith", 1000, "blackforge"),
            };
            foreach (var (name, price, source) in pieces)
            {
                GameObject prefab = hammer.Single(p => p.name == name);
                Piece.Requirement cost = prefab.GetComponent<Piece>().m_resources.Single();
                Assert.Equal(("Coins", price, false), (cost.m_resItem.name, cost.m_amount, cost.m_recover));
                Assert.Contains(prefab.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "DvergrBuildInvestment");
                // The Dverger's body, its behaviours stripped; the source piece's own art hidden.
                Animator body = prefab.GetComponentInChildren<Animator>(true);
                Assert.Equal("Dverger", body.GetComponent<MeshFilter>().sharedMesh.name);
                Assert.Empty(body.GetComponentsInChildren<MonoBehaviour>(true));
                Assert.All(prefab.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.transform.IsChildOf(body.transform), r.enabled));
                // A headless host renders no icon: the piece keeps its source's.
                Assert.Same(ZNetScene.instance.GetPrefab(source).GetComponent<Piece>().m_icon, prefab.GetComponent<Piece>().m_icon);
            }
            // The Crop Merchant greets the player in the Dverger's voice.
            Fixture.Stand(host, 700f, 300f);
            Give("Coins", 250);
            GameObject merchant = Place("Solrenia_DvergrCropMerchant");
            host.Run(0.5f);
            try
            {
                Me.Interact(merchant, false, false);
                Assert.Contains(Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None), sfx => sfx.name.StartsWith("sfx_dverger_vo_idle") &&
                    Vector3.Distance(sfx.transform.position, merchant.transform.position + Vector3.up * 1.1f) < 0.01f);
            }
            finally { Clean(merchant); }
        }

        // Q7: no roof or fire for the Dvergr stations, the level cap, each kind of upgrade for its own kind of station.
        [Fact]
        public void DvergrStationsNeedNoShelterCapTheirLevelAndCountOnlyTheirOwnUpgrades()
        {
            GameHost host = Fixture.Start();
            var placed = new List<GameObject>();
            try
            {
                // In the open, a workbench wants a roof and a forge a fire; their Dvergr do not.
                Give("Wood", 20);
                Fixture.Stand(host, 600f, 300f);
                placed.Add(Place("piece_workbench"));
                Me.transform.position += Vector3.forward;
                Me.Interact(placed[0], false, false);
                Assert.Equal("$msg_stationneedroof", LastMessage);
                Fixture.Stand(host, 606f, 300f);
                CraftingStation forge = Place("forge").GetComponent<CraftingStation>();
                placed.Add(forge.gameObject);
                Me.transform.position += Vector3.forward;
                Me.Interact(forge.gameObject, false, false);
                Assert.Equal("$msg_needfire", LastMessage);
                Assert.Null(Me.GetCurrentCraftingStation());
                Give("Coins", 750);
                Fixture.Stand(host, 612f, 300f);
                CraftingStation smith = Place("Solrenia_DvergrSmith").GetComponent<CraftingStation>();
                Fixture.Stand(host, 620f, 300f);
                CraftingStation crafter = Place("Solrenia_DvergrCrafter").GetComponent<CraftingStation>();
                placed.AddRange(new[] { smith.gameObject, crafter.gameObject });
                host.Run(0.5f);
                Me.Interact(crafter.gameObject, false, false);
                Assert.Same(crafter, Me.GetCurrentCraftingStation());
                InventoryGui.instance.Hide();
                Fixture.Stand(host, 612f, 300f);
                Me.Interact(smith.gameObject, false, false);
                Assert.Same(smith, Me.GetCurrentCraftingStation());
                InventoryGui.instance.Hide();

                // A vanilla forge extension and a Dvergr forge upgrade between the forge and the Smith: one each.
                placed.Add(Load("forge_ext1", 609f, 305f));
                placed.Add(Load("Solrenia_DvergrUpgrade_forge_ext1", 609f, 304f));
                Assert.Equal((2, 2), (forge.GetLevel(), smith.GetLevel()));

                // The Crafter (a workbench's four extensions: level 5 at most) with a Dvergr upgrade nearby buys three levels.
                Fixture.Stand(host, 620f, 300f);
                placed.Add(Load("Solrenia_DvergrUpgrade_piece_workbench_ext1", 622f, 303f));
                Assert.Equal(2, crafter.GetLevel());
                for (int level = 3; level <= 5; level++)
                {
                    Give("Coins", 250);
                    OfferCoins(host);
                    Assert.Equal((level, 0), (crafter.GetLevel(), Coins));
                }
                Assert.DoesNotContain("Offer", crafter.GetHoverText());
                OfferCoins(host);
                Assert.Equal("This Dvergr is fully upgraded.", LastMessage);
                // A second upgrade piece adds nothing past the maximum.
                placed.Add(Load("Solrenia_DvergrUpgrade_piece_workbench_ext2", 618f, 303f));
                Assert.Equal(5, crafter.GetLevel());
            }
            finally
            {
                Bag.RemoveAll();
                Clean(placed.ToArray());
            }
        }

        // Q8: a removal takes the piece out of the world at once; its Coins wait in the saved character until there is room.
        [Fact]
        public void ARemovedDvergrLeavesTheWorldAndItsCoinsComeOnceFromTheSavedCharacter()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 640f, 300f);
            Give("Coins", 250);
            GameObject merchant = Place("Solrenia_DvergrTrophyMerchant");
            ZDO site = merchant.GetComponent<ZNetView>().GetZDO();
            host.Run(0.5f);
            try
            {
                Assert.Equal((0, null), (Coins, Pending));
                // A full bag: the refund cannot be paid, so the request stays pending in the saved character.
                while (Bag.HaveEmptySlot()) Give("Stone", 50);
                merchant.GetComponent<WearNTear>().Remove();
                Assert.False(merchant);
                Assert.False(site.IsValid());
                Assert.Null(ZDOMan.instance.GetZDO(site.m_uid));
                Assert.Equal("Make room to collect your Dvergr Coins.", LastMessage);
                Assert.NotNull(Pending);

                // The character as its save holds it, as after a restart: the pending request is there again.
                var saved = new PlayerProfile(Game.instance.GetPlayerProfile().GetFilename(), FileHelpers.FileSource.Local);
                Assert.True(saved.Load());
                Me.m_customData.Remove(Pending);
                saved.LoadPlayerData(Me);
                Assert.NotNull(Pending);
                host.Run(2.5f);
                Assert.Equal(0, Coins);

                // Room in the bag: the next retry (every 2 s) collects the 250 Coins, and only once.
                foreach (ItemDrop.ItemData stone in Bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_stone").ToList()) Bag.RemoveItem(stone);
                host.Run(2.5f);
                Assert.Equal((250, null, "Returned 250 Coins."), (Coins, Pending, LastMessage));
                host.Run(2.5f);
                Assert.Equal(250, Coins);
            }
            finally
            {
                Bag.RemoveAll();
                Clean(merchant);
            }
        }

        /// <summary>A server process of the example host; what it prints is read off as it comes.</summary>
        static Process Serve(string root, int port)
        {
            Process server = Fixture.Launch(root, "--server", port.ToString());
            var started = new ManualResetEventSlim();
            new Thread(() =>
            {
                string line;
                while ((line = server.StandardOutput.ReadLine()) != null) if (line.Contains("Chainloader startup complete")) started.Set();
                started.Set();
            }) { IsBackground = true }.Start();
            Assert.True(started.Wait(60000));
            return server;
        }

        /// <summary>Runs the client's frames until the condition holds; the server runs in real time.</summary>
        static void Until(GameHost host, Func<bool> done, float seconds = 40f)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.05f) { host.Run(0.05f); Thread.Sleep(10); }
            Assert.True(done());
        }

        static void Join(GameHost host, int port)
        {
            host.Join("127.0.0.1:" + port);
            Until(host, () => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected && Me && Object.FindObjectsOfType<Player>().Length > 1);
            Bag.RemoveAll();
        }

        static GameObject DvergrAt(float x, float z) => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Where(p => p.name.StartsWith("Solrenia_Dvergr") && Utils.DistanceXZ(p.transform.position, new Vector3(x, 0f, z)) < 0.5f).Select(p => p.gameObject).SingleOrDefault();

        // Q8 between processes: a client's Dvergr are paid and refunded through the server's ledger, which rebuilds
        // a paid placement that a rolled-back world lost.
        [Fact]
        public void AClientsDvergrArePaidAndRefundedThroughTheServerWhichRebuildsThemAfterAWorldRollback()
        {
            GameHost host = Fixture.Start();
            string root = Fixture.NewRoot();
            string world = Path.Combine(root, "saves", "worlds_local", "world.db");
            Process server = Serve(root, NetworkTests.FreePort());
            try
            {
                // The world's save from before any Dvergr.
                NetworkTests.Stop(server);
                File.Copy(world, world + ".before");
                int port = NetworkTests.FreePort();
                server = Serve(root, port);
                Join(host, port);
                Give("Coins", 750);
                Fixture.Stand(host, 0f, 0f);
                GameObject crafter = Place("Solrenia_DvergrCrafter");
                Assert.NotNull(Pending);
                Until(host, () => Pending == null);
                Fixture.Stand(host, 4f, 0f);
                Place("Solrenia_DvergrSmith");
                Until(host, () => Pending == null);
                Assert.Equal(0, Coins);
                Assert.True(File.Exists(Path.Combine(root, "saves", "DvergrQuartermaster", ZNet.instance.GetWorldUID() + ".workshop.bin")));

                // The removal sent twice: the Crafter leaves the world and its 250 Coins come once.
                Fixture.Stand(host, 0f, 0f);
                crafter.GetComponent<WearNTear>().Remove();
                crafter.GetComponent<WearNTear>().Remove();
                Assert.Equal("Your last Dvergr transaction is still pending.", LastMessage);
                Until(host, () => Pending == null && !crafter);
                host.Run(2.5f);
                Assert.Equal((250, "Returned 250 Coins."), (Coins, LastMessage));

                // The world goes back to its save from before the placements; the ledger file stays.
                host.Leave();
                Thread.Sleep(300);
                NetworkTests.Stop(server);
                File.Copy(world + ".before", world, true);
                server = Serve(root, port = NetworkTests.FreePort());
                Join(host, port);
                // The server rebuilds the paid Smith with its Coins, not the removed Crafter; removing the Smith returns its 500.
                Until(host, () => DvergrAt(4f, 2f));
                Assert.Null(DvergrAt(0f, 2f));
                Fixture.Stand(host, 4f, 0f);
                GameObject smith = DvergrAt(4f, 2f);
                smith.GetComponent<WearNTear>().Remove();
                Until(host, () => Pending == null && !smith);
                Assert.Equal((500, "Returned 500 Coins."), (Coins, LastMessage));
            }
            finally
            {
                if (ZNet.instance && !ZNet.instance.IsServer()) host.Leave();
                NetworkTests.Stop(server);
            }
        }

        // Q6: a vanilla trader paying in Coins pays through TradeCoins: coins only where they fit, of the world's level.
        [Fact]
        public void HaldorPaysForASaleOnlyWhenItsCoinsFit()
        {
            GameHost host = Fixture.Start();
            Fixture.Stand(host, 660f, 300f);
            GameObject haldor = Load("Haldor", 660f, 301.5f);
            try
            {
                Me.Interact(haldor, false, false);
                Assert.True(StoreGui.IsVisible());
                Give("Amber", 3);
                StoreGui.instance.m_sellButton.onClick.Invoke();
                Assert.Equal((15, 0), (Coins, Bag.CountItems("$item_amber")));
                Assert.All(Bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_coins"), c => Assert.Equal(Game.m_worldLevel, c.m_worldLevel));

                // No room for the Coins: the ruby is not sold.
                Bag.RemoveAll();
                Give("Ruby", 1);
                while (Bag.HaveEmptySlot()) Give("Stone", 50);
                StoreGui.instance.m_sellButton.onClick.Invoke();
                Assert.Equal((0, 1, "$inventory_full"), (Coins, Bag.CountItems("$item_ruby"), LastMessage));
            }
            finally
            {
                Bag.RemoveAll();
                Clean(haldor);
            }
        }
    }
}
