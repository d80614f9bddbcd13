using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class VaultTests
    {
        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;
        static Inventory Vault => Gui.ContainerGrid.GetInventory();
        static string LastMessage => MessageHud.instance.m_shown.LastOrDefault().Text;
        static ItemDrop.ItemData Give(string item, int amount) => Bag.AddItem(item, amount, 1, 0, 0, "");

        static void Stand(GameHost host, float x, float z)
        {
            Me.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
            Me.transform.rotation = Quaternion.identity;
            Me.Jump(true);
            host.Run(1f);
        }

        static GameObject Place(string prefab)
        {
            ItemDrop.ItemData hammer = Bag.GetItem("$item_hammer") ?? Bag.AddItem("Hammer", 1, 1, 0, 0, "");
            if (!Me.IsItemEquiped(hammer)) Me.EquipItem(hammer);
            Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            var before = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).ToList();
            ZInput.SetButton("Attack", true);
            Scheduler.Frame();
            ZInput.SetButton("Attack", false);
            Me.UnequipItem(hammer);
            Bag.RemoveItem(hammer);
            return UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Except(before).Select(p => p.gameObject).FirstOrDefault(g => g.name.StartsWith(prefab));
        }

        /// <summary>Runs the client's frames in real time (as the server process runs its own) until the condition holds.</summary>
        static bool Until(GameHost host, Func<bool> done, float seconds = 20f)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                System.Threading.Thread.Sleep(20);
                host.Run(0.02f);
            }
            return true;
        }

        static readonly System.Collections.Generic.List<string> ServerLines = new System.Collections.Generic.List<string>();

        /// <summary>Starts the example host as a server process; its output is kept in ServerLines.</summary>
        static Process Serve(string root, int port)
        {
            Process server = NetworkTests.Server(root, port);
            lock (ServerLines) ServerLines.Clear();
            new System.Threading.Thread(() => { string line; while ((line = server.StandardOutput.ReadLine()) != null) lock (ServerLines) ServerLines.Add(line); }) { IsBackground = true }.Start();
            return server;
        }

        static Process server;
        static string root;
        static int port;

        /// <summary>Joins the server as a client and waits for the session.</summary>
        static void Join(GameHost host)
        {
            host.Join("127.0.0.1:" + port);
            Assert.True(Until(host, () => ZNet.instance.GetServerPeer() != null && Me));
            Stand(host, 12f, 12f);
        }

        /// <summary>Leaves the server, stops it, lets the body change its save files, and starts it again.</summary>
        static void Restart(GameHost host, Action offline)
        {
            host.Leave();
            NetworkTests.Stop(server);
            offline();
            server = Serve(root, port);
            Join(host);
        }

        /// <summary>Places a Banker in front of the client; the server settles its placement payment before it serves anyone.</summary>
        static GameObject PlaceBanker(GameHost host)
        {
            Give("Coins", 250);
            GameObject banker = Place("Solrenia_DvergrQuartermaster");
            Assert.NotNull(banker);
            Assert.True(Until(host, () => !banker.GetComponent<ZNetView>().GetZDO().GetBool("solrenia.dvergr.placementPending")));
            return banker;
        }

        /// <summary>Starts a server process, joins it, and runs the body at a Banker the client placed.</summary>
        static void AtServerBanker(Action<GameHost, GameObject> body)
        {
            GameHost host = Fixture.Start();
            root = Fixture.NewRoot();
            port = NetworkTests.FreePort();
            server = Serve(root, port);
            try
            {
                Join(host);
                body(host, PlaceBanker(host));
            }
            finally
            {
                if (InventoryGui.instance) Gui.Hide();
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                if (ZNet.instance && !ZNet.instance.IsServer()) host.Leave();
                NetworkTests.Stop(server);
            }
        }


        static void Open(GameHost host, GameObject banker)
        {
            Me.Interact(banker, false, false);
            Assert.True(Until(host, () => Gui.IsContainerOpen() && Vault != null), LastMessage);
        }

        [Fact]
        public void TheServersVaultRefusesACloudCharacterAndAStaleView()
        {
            AtServerBanker((host, banker) =>
            {
                Open(host, banker);
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                ItemDrop.ItemData wood = Give("Wood", 30);
                profile.m_fileSource = FileHelpers.FileSource.Cloud;
                try
                {
                    Gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
                    Assert.Equal("Use a local Valheim character for bank transfers and upgrades on this server.", LastMessage);
                    Assert.Equal(30, Bag.CountItems("$item_wood"));
                }
                finally { profile.m_fileSource = FileHelpers.FileSource.Local; }
                Gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30), LastMessage);

                // A withdrawal sent with the view of the page before the next deposit settled is refused.
                Gui.m_playerGrid.OnLeftClick(Give("Stone", 20).m_gridPos, InventoryGrid.Modifier.Move);
                string pending = Me.m_customData.Keys.First(k => k.EndsWith("/deposit") && k.StartsWith("solrenia.dvergrquartermaster.vault/"));
                Assert.True(Until(host, () => !Me.m_customData.ContainsKey(pending)));
                Gui.ContainerGrid.OnLeftClick(Vault.GetAllItems().First().m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => LastMessage == "The vault changed. Try the transfer again."), LastMessage);
                Assert.True(Until(host, () => Vault.CountItems("$item_stone") == 20 && Vault.CountItems("$item_wood") == 30));
                Assert.Equal(0, Bag.CountItems("$item_wood"));
            });
        }

        [Fact]
        public void AClientDepositsAndWithdrawsThroughTheServersVault()
        {
            AtServerBanker((host, banker) =>
            {
                Open(host, banker);
                ItemDrop.ItemData wood = Give("Wood", 30);
                Give("Stone", 20);
                Gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30), LastMessage);
                Assert.Equal(0, Bag.CountItems("$item_wood"));
                ItemDrop.ItemData stored = Vault.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
                Gui.ContainerGrid.OnLeftClick(stored.m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Bag.CountItems("$item_wood") == 30), LastMessage);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 0), LastMessage);
            });
        }
    
        static string SavePath(string folder, string file) => Path.Combine(root, "saves", folder, file);

        [Fact]
        public void ASavedVaultCarriesCheckpointsAndARolledBackVaultIsRefused()
        {
            AtServerBanker((host, banker) =>
            {
                long world = ZNet.instance.GetWorldUID();
                Open(host, banker);
                Gui.m_playerGrid.OnLeftClick(Give("Wood", 30).m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30), LastMessage);
                // The server's vault file, its SHA-256 checkpoint and hash-chained history; the client's character revision.
                string[] files = { SavePath("DvergrQuartermaster", world + ".bin"), SavePath("DvergrQuartermaster.checkpoints", world + ".bin"), SavePath("DvergrQuartermaster.checkpoints", world + ".bin.history") };
                Assert.All(files, f => Assert.True(File.Exists(f), f));
                string character = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "DvergrQuartermaster.characters", Me.GetPlayerID() + ".txt");
                Assert.Equal(Me.m_customData["corvin.dvergrquartermaster.character-save"], File.ReadAllText(character));
                byte[][] before = files.Select(File.ReadAllBytes).ToArray();

                Gui.m_playerGrid.OnLeftClick(Give("Stone", 20).m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_stone") == 20), LastMessage);
                Gui.Hide();

                // The server's vault files go back to before the stone: the world and the character have seen more.
                Restart(host, () => { for (int i = 0; i < files.Length; i++) File.WriteAllBytes(files[i], before[i]); });
                // (The stand-in makes no objects for the server's saved pieces on a client, so the client places a new Banker.)
                GameObject again = PlaceBanker(host);
                Me.Interact(again, false, false);
                Assert.True(Until(host, () => LastMessage?.StartsWith("Bank save mismatch") == true), LastMessage);
                Assert.False(Gui.IsContainerOpen());
            });
        }
    }
}
