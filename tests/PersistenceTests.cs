using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using StandIn.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Zaldarex.Tests
{
    /// <summary>What players build is kept with the world: a client's pieces stay when it leaves, the host saves
    /// them, loads them at its next start and sends them to the clients that join.</summary>
    [Collection("host")]
    public class PersistenceTests
    {
        readonly GameHost host = Fixture.Start();
        static Player Me => Player.m_localPlayer;

        /// <summary>The example host as a server process on the root's world; its output is drained as it comes.</summary>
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

        /// <summary>Runs the client's frames in real time until the condition holds.</summary>
        void Until(Func<bool> done, float seconds = 30f)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.05f) { host.Run(0.05f); Thread.Sleep(10); }
            Assert.True(done());
        }

        void Join(int port)
        {
            host.Join("127.0.0.1:" + port);
            Until(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected && Me && Object.FindObjectsOfType<Player>().Length > 1);
        }

        static Container Chest => Object.FindObjectsOfType<Container>().SingleOrDefault(c => Mathf.Abs(c.transform.position.x - 6f) < 0.1f);
        static GameObject Rune => Object.FindObjectsOfType<Piece>().Select(p => p.gameObject).SingleOrDefault(g => Utils.GetPrefabName(g) == "ValreFen_StorageRune");
        static int Wood(Inventory inventory) => inventory.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack);
        static string LastMessage => MessageHud.instance.m_shown.LastOrDefault().Text;

        /// <summary>The client puts Wood in its bag and uses the rune, which fills the server's chest.</summary>
        void Store(GameObject rune, int wood)
        {
            // Below the hotbar row, which the rune leaves alone.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            item.m_stack = wood;
            Assert.True(Me.GetInventory().AddItem(item, wood, 0, 1));
            MessageHud.instance.m_shown.Clear();
            Me.Interact(rune, false, false);
            Until(() => LastMessage != null, 5f);
            Assert.Equal($"Stored {wood} items.", LastMessage);
            // Real time for the chest's new contents to reach the server before the client leaves.
            for (int i = 0; i < 20; i++) { host.Run(0.05f); Thread.Sleep(25); }
        }

        [Fact]
        public void AChestTheStorageRuneFilledAndTheClientsRuneAreThereAfterTheHostRestarts()
        {
            string root = Fixture.NewRoot();
            int port = NetworkTests.FreePort();
            Process server = Serve(root, port);
            try
            {
                server.StandardInput.WriteLine("build piece_chest_wood 6 0 Wood 1");
                Join(port);
                Until(() => Chest);
                GameObject placed = Object.Instantiate(ZNetScene.instance.GetPrefab("ValreFen_StorageRune"), Me.transform.position + new Vector3(0f, 0f, 2f), Quaternion.identity);
                placed.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
                host.Run(0.3f);
                Store(placed, 30);
                Assert.Equal(31, Wood(Chest.GetInventory()));
                // Leaving hands the client's pieces to the server; the end of its input saves the world and quits.
                host.Leave();
                Thread.Sleep(300);
                NetworkTests.Stop(server);

                // The next start loads both pieces from the world file; a client that joins gets them with the chest's
                // contents, owned by the server, and the rune still stores into the chest.
                Assert.Null(Chest);
                server = Serve(root, port = NetworkTests.FreePort());
                Join(port);
                Until(() => Chest && Rune);
                Assert.Equal(31, Wood(Chest.GetInventory()));
                Assert.False(Chest.IsOwner() || Rune.GetComponent<ZNetView>().IsOwner());
                Me.GetInventory().RemoveAll();
                Store(Rune, 5);
                Assert.Equal(36, Wood(Chest.GetInventory()));
            }
            finally
            {
                if (ZNet.instance && !ZNet.instance.IsServer()) host.Leave();
                NetworkTests.Stop(server);
            }
        }
    }
}
