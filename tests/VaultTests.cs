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

        /// <summary>Starts a server process, joins it, and runs the body at a Banker the client placed.</summary>
        static void AtServerBanker(Action<GameHost, string, GameObject> body)
        {
            GameHost host = Fixture.Start();
            string root = Fixture.NewRoot();
            int port = NetworkTests.FreePort();
            Process server = NetworkTests.Server(root, port);
            ServerLines.Clear();
            new System.Threading.Thread(() => { string line; while ((line = server.StandardOutput.ReadLine()) != null) lock (ServerLines) ServerLines.Add(line); }) { IsBackground = true }.Start();
            bool joined = false;
            try
            {
                host.Join("127.0.0.1:" + port);
                joined = true;
                Assert.True(Until(host, () => ZNet.instance.GetServerPeer() != null && Me));
                Stand(host, 12f, 12f);
                Give("Coins", 250);
                GameObject banker = Place("Solrenia_DvergrQuartermaster");
                Assert.NotNull(banker);
                // The server settles the placement payment before the Banker serves anyone.
                Assert.True(Until(host, () => !banker.GetComponent<ZNetView>().GetZDO().GetBool("solrenia.dvergr.placementPending")));
                body(host, root, banker);
            }
            finally
            {
                if (InventoryGui.instance) Gui.Hide();
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                if (joined) host.Leave();
                NetworkTests.Stop(server);
            }
        }

        static void Dump(GameHost host) => File.WriteAllLines("/tmp/vault-debug.txt", host.Output.Skip(Math.Max(0, host.Output.Count - 80)).Concat(new[]{"MSG " + string.Join(" | ", MessageHud.instance.m_shown.Select(m => m.Text)), "SERVER " + string.Join("\nSERVER ", ServerLines)}));

        static void Open(GameHost host, GameObject banker)
        {
            Me.Interact(banker, false, false);
            bool ok = Until(host, () => Gui.IsContainerOpen() && Vault != null);
            if (!ok) Dump(host);
            Assert.True(ok, LastMessage);
        }

        [Fact]
        public void AClientDepositsAndWithdrawsThroughTheServersVault()
        {
            AtServerBanker((host, root, banker) =>
            {
                Open(host, banker);
                ItemDrop.ItemData wood = Give("Wood", 30);
                Give("Stone", 20);
                Gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
                bool ok = Until(host, () => Vault.CountItems("$item_wood") == 30);
                File.WriteAllLines("/tmp/vault-debug.txt", host.Output.Skip(Math.Max(0, host.Output.Count - 80)).Concat(new[]{"MSG " + LastMessage, "SERVER " + string.Join("\nSERVER ", ServerLines), "BAG " + Bag.CountItems("$item_wood"), "DATA " + string.Join(";", Me.m_customData.Keys), "OPEN " + Gui.IsContainerOpen(), "SNAP " + (typeof(QuartermasterPlugin).Assembly.GetType("DvergrQuartermaster.SharedVaultLink").GetProperty("Snapshot", System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic).GetValue(null) as Inventory)?.CountItems("$item_wood"), "GRID " + Vault?.CountItems("$item_wood") + " " + Vault?.GetHashCode() }));
                Assert.True(ok);
                Assert.Equal(0, Bag.CountItems("$item_wood"));
                ItemDrop.ItemData stored = Vault.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
                Gui.ContainerGrid.OnLeftClick(stored.m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Bag.CountItems("$item_wood") == 30), LastMessage);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 0), LastMessage);
            });
        }
    }
}
