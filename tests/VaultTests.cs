/*
 * Runs the bank container end to end: this host acts as a client of a separate server process, and
 * a few tests drive a second host through console lines. AtServerBanker sets the shared static
 * server, root and port, joins with Join, and hands the test a freshly placed Banker. Restart,
 * SavePath and the second client read those same statics, so these tests rely on the "host"
 * collection running them one after another. Until runs client frames in step with wall time while
 * it waits, because the server advances on its own; Typed.Wait waits without running any client
 * frames. Results are read from the vault and bag inventories, pending-deposit keys in custom
 * data, the vault files on disk and the last on-screen message.
 */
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
        /// <summary>
        /// Most waits pass this as their failure message, so a refusal from the server shows up in
        /// the test output.
        /// </summary>
        static string LastMessage => MessageHud.instance.m_shown.LastOrDefault().Text;
        static ItemDrop.ItemData Give(string item, int amount) => Bag.AddItem(item, amount, 1, 0, 0, "");

        static GameObject Place(string prefab)
        {
            // Reuses a hammer already in the bag or adds one; either way, it is removed at the
            // end.
            ItemDrop.ItemData hammer = Bag.GetItem("$item_hammer") ?? Bag.AddItem("Hammer", 1, 1, 0, 0, "");
            if (!Me.IsItemEquiped(hammer)) Me.EquipItem(hammer);
            Me.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            // Pieces present before the click are listed so that the new one can be told apart
            // afterwards.
            var before = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).ToList();
            // Holding Attack for one frame places the selected piece where the player is aiming.
            ZInput.SetButton("Attack", true);
            Scheduler.Frame();
            ZInput.SetButton("Attack", false);
            Me.UnequipItem(hammer);
            Bag.RemoveItem(hammer);
            // A spawned copy is named after its prefab, so the name prefix picks out the new
            // piece. Null means nothing was placed, which PlaceBanker asserts against.
            return UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Except(before).Select(p => p.gameObject).FirstOrDefault(g => g.name.StartsWith(prefab));
        }

        /// <summary>Runs the client's frames in real time (as the server process runs its own) until the condition holds.</summary>
        static bool Until(GameHost host, Func<bool> done, float seconds = 40f)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // Returns false on timeout instead of throwing, so callers can assert with their
                // own message.
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                // 20 ms of sleep paired with 0.02 s of frames keeps the client's game time close
                // to wall time.
                System.Threading.Thread.Sleep(20);
                host.Run(0.02f);
            }
            return true;
        }

        /// <summary>
        /// Shared with the reader thread, so every access takes the lock.
        /// </summary>
        static readonly System.Collections.Generic.List<string> ServerLines = new System.Collections.Generic.List<string>();

        /// <summary>Starts the example host as a server process; its output is kept in ServerLines.</summary>
        static Process Serve(string root, int port)
        {
            Process server = NetworkTests.Server(root, port);
            lock (ServerLines) ServerLines.Clear();
            // A background thread drains the server's output so the pipe never fills, and so the
            // test process can exit while the thread still runs. It ends when the output stream
            // closes.
            new System.Threading.Thread(() => { string line; while ((line = server.StandardOutput.ReadLine()) != null) lock (ServerLines) ServerLines.Add(line); }) { IsBackground = true }.Start();
            return server;
        }

        /// <summary>
        /// Set by AtServerBanker and replaced by Restart. Read by Restart, SavePath and the tests
        /// that kill the server or connect a second client.
        /// </summary>
        static Process server;
        static string root;
        static int port;

        /// <summary>Joins the server as a client and waits for the session.</summary>
        static void Join(GameHost host)
        {
            host.Join("127.0.0.1:" + port);
            // The session counts as joined only once both the server peer and the local player
            // exist.
            Assert.True(Until(host, () => ZNet.instance.GetServerPeer() != null && Me));
            Fixture.Stand(host, 12f, 12f);
        }

        /// <summary>Leaves the server, stops it, lets the body change its save files, and starts it again.</summary>
        static void Restart(GameHost host, Action offline)
        {
            // The client leaves first, so the server stops with no session open. The offline body
            // then runs while no server holds the save files, and the new server comes up on the
            // same root and port before the client rejoins.
            host.Leave();
            NetworkTests.Stop(server);
            offline();
            server = Serve(root, port);
            Join(host);
        }

        /// <summary>Places a Banker in front of the client; the server settles its placement payment before it serves anyone.</summary>
        static GameObject PlaceBanker(GameHost host)
        {
            // 250 Coins cover the placement payment.
            Give("Coins", 250);
            GameObject banker = Place("Solrenia_DvergrQuartermaster");
            Assert.NotNull(banker);
            // The pending flag on the Banker's ZDO clears once the server has settled the payment;
            // only then does the test use the Banker.
            Assert.True(Until(host, () => !banker.GetComponent<ZNetView>().GetZDO().GetBool("solrenia.dvergr.placementPending")));
            return banker;
        }

        /// <summary>Starts a server process, joins it, and runs the body at a Banker the client placed.</summary>
        static void AtServerBanker(Action<GameHost, GameObject> body)
        {
            // Fixture.Start returns the shared client host, and each test gets its own server root
            // and free port.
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
                // The cleanup closes the inventory, pops every popup, leaves only while connected
                // to a remote server, and stops the process, so the next test starts from a plain
                // client.
                if (InventoryGui.instance) Gui.Hide();
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                if (ZNet.instance && !ZNet.instance.IsServer()) host.Leave();
                NetworkTests.Stop(server);
            }
        }


        static void Open(GameHost host, GameObject banker)
        {
            Me.Interact(banker, false, false);
            // Waits for both the open container and its inventory, because the vault only arrives
            // from the server. A refusal appears as the last message.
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
                // A character loaded from cloud storage is refused for transfers, and the Wood
                // stays in the bag. The finally block sets the source back to local before the
                // same click is repeated.
                profile.m_fileSource = FileHelpers.FileSource.Cloud;
                try
                {
                    Gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
                    Assert.Equal("Use a local Valheim character for bank transfers and upgrades on this server.", LastMessage);
                    Assert.Equal(30, Bag.CountItems("$item_wood"));
                }
                finally { profile.m_fileSource = FileHelpers.FileSource.Local; }
                Gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
                // From a local character, the same Move click deposits all 30.
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30), LastMessage);

                // A withdrawal sent with the view of the page before the next deposit settled is refused.
                Gui.m_playerGrid.OnLeftClick(Give("Stone", 20).m_gridPos, InventoryGrid.Modifier.Move);
                // The pending deposit's key lies between the vault prefix and "/deposit". Waiting
                // for it to disappear means the Stone deposit has settled.
                string pending = Me.m_customData.Keys.First(k => k.EndsWith("/deposit") && k.StartsWith("solrenia.dvergrquartermaster.vault/"));
                Assert.True(Until(host, () => !Me.m_customData.ContainsKey(pending)));
                Gui.ContainerGrid.OnLeftClick(Vault.GetAllItems().First().m_gridPos, InventoryGrid.Modifier.Move);
                // Refused means nothing comes back: the vault keeps both stacks and the bag has no
                // Wood.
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
                // A Move click on the bag grid deposits the whole stack, and the same click on the
                // container grid withdraws it.
                Gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30), LastMessage);
                Assert.Equal(0, Bag.CountItems("$item_wood"));
                ItemDrop.ItemData stored = Vault.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
                Gui.ContainerGrid.OnLeftClick(stored.m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Bag.CountItems("$item_wood") == 30), LastMessage);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 0), LastMessage);
            });
        }
    
        /// <summary>
        /// Builds paths in the server's save folder under the current root, so it is only valid
        /// inside AtServerBanker.
        /// </summary>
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
                // All three files exist once the first deposit has been saved.
                Assert.All(files, f => Assert.True(File.Exists(f), f));
                // The client keeps its own file for each player id, and its text must equal the
                // revision stored in the character's custom data.
                string character = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "DvergrQuartermaster.characters", Me.GetPlayerID() + ".txt");
                Assert.Equal(Me.m_customData["corvin.dvergrquartermaster.character-save"], File.ReadAllText(character));
                // Contents are kept from after the Wood but before the Stone, to be written back
                // while the server is down.
                byte[][] before = files.Select(File.ReadAllBytes).ToArray();

                Gui.m_playerGrid.OnLeftClick(Give("Stone", 20).m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_stone") == 20), LastMessage);
                // The inventory closes before the restart, so the next interaction starts from a
                // closed view.
                Gui.Hide();

                // The server's vault files go back to before the stone: the world and the character have seen more.
                Restart(host, () => { for (int i = 0; i < files.Length; i++) File.WriteAllBytes(files[i], before[i]); });
                // (The stand-in makes no objects for the server's saved pieces on a client, so the client places a new Banker.)
                GameObject again = PlaceBanker(host);
                Me.Interact(again, false, false);
                // The restored vault is older than the revision the character carries, so the
                // Banker refuses with a save mismatch and no container opens.
                Assert.True(Until(host, () => LastMessage?.StartsWith("Bank save mismatch") == true), LastMessage);
                Assert.False(Gui.IsContainerOpen());
            });
        }

        [Fact]
        public void AClientTakesAllAndBuysATierThroughTheServersVault()
        {
            AtServerBanker((host, banker) =>
            {
                Open(host, banker);
                foreach (string item in new[] { "Wood", "Stone" })
                {
                    Gui.m_playerGrid.OnLeftClick(Give(item, 20).m_gridPos, InventoryGrid.Modifier.Move);
                    // Each deposit must settle, leaving no pending deposit key, before the next
                    // one starts, so Take All sees both stacks.
                    Assert.True(Until(host, () => Vault.CountItems("$item_" + item.ToLowerInvariant()) == 20 && !Me.m_customData.Keys.Any(k => k.EndsWith("/deposit"))), LastMessage);
                }
                // Take All collects both 20-stacks into the bag and empties the vault.
                Gui.m_takeAllButton.onClick.Invoke();
                Assert.True(Until(host, () => LastMessage == "Collected stacks from the vault."), LastMessage);
                Assert.Equal((20, 20), (Bag.CountItems("$item_wood"), Bag.CountItems("$item_stone")));
                Assert.True(Until(host, () => Vault.NrOfItems() == 0), LastMessage);

                // 250 Coins used on the Banker: the server quotes the next tier, takes the coins and adds 3 rows.
                int rows = Vault.GetHeight();
                // Using Coins from the bag on the Banker asks for the next tier with a yes/no
                // popup that quotes 24 stack slots for 250 Coins.
                Me.UseItem(Bag, Give("Coins", 250), false);
                Assert.True(Until(host, () => UnifiedPopup.IsVisible()), LastMessage);
                Assert.Contains("24 stack slots for 250 Coins", ((YesNoPopup)UnifiedPopup.Current).m_text);
                // Answering yes makes the server take all 250 Coins, and the vault grows by 3
                // rows.
                UnifiedPopup.Answer(true);
                Assert.True(Until(host, () => LastMessage == "Storage upgraded."), LastMessage);
                Assert.True(Until(host, () => Vault.GetHeight() == rows + 3), LastMessage);
                Assert.Equal(0, Bag.CountItems("$item_coins"));
            });
        }

        [Fact]
        public void AWithdrawalWhoseAcknowledgementIsLostIsRedeliveredOnceAndNotDoubled()
        {
            AtServerBanker((host, banker) =>
            {
                Open(host, banker);
                Gui.m_playerGrid.OnLeftClick(Give("Wood", 30).m_gridPos, InventoryGrid.Modifier.Move);
                // The deposit must be fully settled before the file's bytes are taken, so any
                // later change comes from the withdrawal.
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30 && !Me.m_customData.Keys.Any(k => k.EndsWith("/deposit"))), LastMessage);
                string vault = SavePath("DvergrQuartermaster", ZNet.instance.GetWorldUID() + ".bin");
                byte[] before = File.ReadAllBytes(vault);
                // The server journals the withdrawal and sends it; it stops before the client's acknowledgement arrives.
                Gui.ContainerGrid.OnLeftClick(Vault.GetAllItems().Single().m_gridPos, InventoryGrid.Modifier.Move);
                // Typed.Wait runs no client frames, so the client cannot acknowledge while the
                // server journals and sends the withdrawal.
                Assert.True(Typed.Wait(() => !File.ReadAllBytes(vault).SequenceEqual(before)));
                System.Threading.Thread.Sleep(500);
                // The server is killed rather than stopped cleanly, so it never sees an
                // acknowledgement.
                server.Kill();
                server.WaitForExit();
                // Running frames delivers the withdrawal that was already sent: the Wood reaches
                // the bag even though the server is gone.
                Assert.True(Until(host, () => Bag.CountItems("$item_wood") == 30), LastMessage);
                // File contents with the withdrawal still journaled, compared against after the
                // restart.
                byte[] pending = File.ReadAllBytes(vault);

                // The restarted server redelivers the journaled withdrawal at the next open: the client acknowledges it without placing it again.
                Restart(host, () => { });
                // A fresh Banker is placed and opened on the restarted server.
                Open(host, PlaceBanker(host));
                // The server records the acknowledgement (its journal drops the withdrawal) and sends nothing more.
                Assert.True(Until(host, () => !File.ReadAllBytes(vault).SequenceEqual(pending)), LastMessage);
                // After one change, the file must stay the same through 3 s of frames: no second
                // redelivery. The client still has exactly 30 Wood and the vault none.
                pending = File.ReadAllBytes(vault);
                host.Run(3f);
                Assert.Equal(pending, File.ReadAllBytes(vault));
                Assert.Equal(30, Bag.CountItems("$item_wood"));
                Assert.Equal(0, Vault.CountItems("$item_wood"));
            });
        }

        [Fact]
        public void ATamperedCharacterSaveKeepsTheBankClosed()
        {
            // Custom data key that holds the bank revision; its bytes are found in the character
            // file by this name.
            const string Revision = "corvin.dvergrquartermaster.character-save";
            AtServerBanker((host, banker) =>
            {
                Open(host, banker);
                Gui.m_playerGrid.OnLeftClick(Give("Wood", 30).m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30 && !Me.m_customData.Keys.Any(k => k.EndsWith("/deposit"))), LastMessage);
                Gui.Hide();
                // The in-memory revision is kept so the finally block can put it back for later
                // tests.
                string saved = Me.m_customData[Revision];
                try
                {
                    // One byte of the saved character changes (a bit of its bank revision flips); the game loads the character again.
                    host.Leave();
                    PlayerProfile profile = Game.instance.GetPlayerProfile();
                    byte[] file = File.ReadAllBytes(profile.GetPath()), key = System.Text.Encoding.UTF8.GetBytes(Revision);
                    // Flips bit 0x10 in the byte one past the end of the first occurrence of the
                    // key's UTF-8 bytes. The key is 41 bytes long, so a key at offset 100 changes
                    // byte 142.
                    file[Enumerable.Range(0, file.Length).First(i => file.AsSpan(i).StartsWith(key)) + key.Length + 1] ^= 0x10;
                    File.WriteAllBytes(profile.GetPath(), file);
                    // The profile is reloaded from the changed file and applied to the player, so
                    // the character now carries the altered revision.
                    Assert.True(profile.Load());
                    profile.LoadPlayerData(Me);
                    Join(host);
                    Give("Stone", 20);
                    // Only the client left, and the server kept running, so the Banker placed
                    // earlier is still the only one.
                    Me.Interact(UnityEngine.Object.FindObjectsByType<QuartermasterPiece>(FindObjectsSortMode.None).Single().gameObject, false, false);
                    Assert.True(Until(host, () => LastMessage == "Bank save mismatch. Restore the matching character save."), LastMessage);
                    // Two more seconds of frames show that the refusal holds: no container opens,
                    // and the Stone never leaves the bag.
                    host.Run(2f);
                    Assert.False(Gui.IsContainerOpen());
                    Assert.Equal(20, Bag.CountItems("$item_stone"));
                }
                finally { Me.m_customData[Revision] = saved; }
            });
        }

        /// <summary>The example host as a process of its own, driven by console lines; its output is kept.</summary>
        sealed class Typed : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// Lines read from the process, shared with the reader thread and guarded by a lock.
            /// </summary>
            readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            /// <summary>
            /// Time since "look" was last typed; Shows uses it to limit how often it asks.
            /// </summary>
            readonly Stopwatch sinceLook = Stopwatch.StartNew();

            internal Typed(string root, params string[] args)
            {
                // Fixture.Launch returns the process with its console redirected, and a background
                // thread keeps reading its output.
                process = Fixture.Launch(root, args);
                new System.Threading.Thread(() => { string line; while ((line = process.StandardOutput.ReadLine()) != null) lock (lines) lines.Add(line); }) { IsBackground = true }.Start();
                // The constructor returns only after the loader reports that startup is complete,
                // and fails the test if that takes over 30 s.
                Assert.True(Wait(() => Saw("[Message:   BepInEx] Chainloader startup complete")));
            }

            internal void Type(params string[] input) { foreach (string line in input) process.StandardInput.WriteLine(line); }
            /// <summary>
            /// Matches whole lines exactly, so callers pass the full printed line.
            /// </summary>
            internal bool Saw(string line) { lock (lines) return lines.Contains(line); }
            /// <summary>Types "look" at most twice a second; whether the line has been printed.</summary>
            internal bool Shows(string line)
            {
                // Typing "look" again lets a state that changed later show up as a new line, and
                // the half-second gap keeps the input from flooding the process.
                if (sinceLook.Elapsed.TotalSeconds > 0.5) { Type("look"); sinceLook.Restart(); }
                return Saw(line);
            }
            /// <summary>
            /// Polls every 20 ms on wall time only; unlike Until, it runs no frames of this host.
            /// </summary>
            internal static bool Wait(Func<bool> done, float seconds = 30f)
            {
                var clock = Stopwatch.StartNew();
                while (!done()) { if (clock.Elapsed.TotalSeconds > seconds) return false; System.Threading.Thread.Sleep(20); }
                return true;
            }
            /// <summary>
            /// Kills the whole process tree and waits for it to end.
            /// </summary>
            internal void Kill() { process.Kill(true); process.WaitForExit(); }
            /// <summary>
            /// Closes the process's input and waits up to 20 s for it to end before killing it; the
            /// Process object is disposed either way.
            /// </summary>
            public void Dispose() { if (!process.HasExited) { process.StandardInput.Close(); if (!process.WaitForExit(20000)) Kill(); } process.Dispose(); }
            /// <summary>
            /// The last 30 lines serve as a failure message.
            /// </summary>
            public override string ToString() { lock (lines) return string.Join("\n", lines.TakeLast(30)); }
        }

        [Fact]
        public void ASecondClientIsRefusedWhileTheFirstHoldsTheVaultAndAdmittedWhenItsClaimLapses()
        {
            AtServerBanker((host, banker) =>
            {
                // A second host process joins the same server as another client; the using
                // statement disposes it when the body returns.
                using var other = new Typed(Fixture.NewRoot(), "--connect", "127.0.0.1:" + port);
                Open(host, banker);
                Gui.m_playerGrid.OnLeftClick(Give("Wood", 30).m_gridPos, InventoryGrid.Modifier.Move);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30), LastMessage);
                // The first client's heartbeats keep its 12 s claim past 12 s.
                var clock = Stopwatch.StartNew();
                // Until is used here only for its 13 s of real-time frames, so its result is
                // ignored.
                Until(host, () => clock.Elapsed.TotalSeconds > 13, 20f);
                Assert.True(Gui.IsContainerOpen());
                // The second client stands beside the Banker (not looking at the first) and uses it.
                other.Type("goto 11 13.2", "key E");
                // The second client's use is refused while the first client holds the vault.
                Assert.True(Until(host, () => other.Shows("message: The bank is in use.")), other.ToString());
                // The first client runs no frames, so it sends no heartbeat: its claim lapses and the second gets the vault.
                System.Threading.Thread.Sleep(13000);
                // After the lapse, the same use opens the vault, which shows the first client's 30
                // Wood.
                other.Type("key E");
                Assert.True(Typed.Wait(() => other.Shows("container: Wood 30")), other.ToString());
                // The server answers no more of the first client's heartbeats: its vault closes after its own 12 s, and the bank is the other's.
                host.Run(13f);
                // host.Run advances 13 s of game time at once, which is enough for the first
                // client's own 12 s limit to close its view.
                Assert.False(Gui.IsContainerOpen());
                Me.Interact(banker, false, false);
                // Now the first client is the one refused.
                Assert.True(Until(host, () => LastMessage == "The bank is in use."), LastMessage);
            });
        }

        [Fact]
        public void ADepositWhoseReplyIsLostIsResentAndSettledOnce()
        {
            AtServerBanker((host, banker) =>
            {
                Open(host, banker);
                string vault = SavePath("DvergrQuartermaster", ZNet.instance.GetWorldUID() + ".bin");
                // The vault file may not exist before the first deposit, so null lets any first
                // write count as the change.
                byte[] before = File.Exists(vault) ? File.ReadAllBytes(vault) : null;
                Gui.m_playerGrid.OnLeftClick(Give("Wood", 30).m_gridPos, InventoryGrid.Modifier.Move);
                // The click records the deposit under a key in custom data before the server
                // replies, and exactly one such key must exist.
                string pending = Me.m_customData.Keys.Single(k => k.StartsWith("solrenia.dvergrquartermaster.vault/") && k.EndsWith("/deposit"));
                // The server commits the deposit; the client leaves before it reads the reply.
                Assert.True(Typed.Wait(() => File.Exists(vault) && (before == null || !File.ReadAllBytes(vault).SequenceEqual(before))));
                // Leaving before any frame reads the reply keeps the key, and the Wood is already
                // out of the bag.
                host.Leave();
                Assert.True(Me.m_customData.ContainsKey(pending));
                Assert.Equal(0, Bag.CountItems("$item_wood"));

                // Back on the server, opening the Banker resends the pending deposit: it settles once.
                Join(host);
                // The server kept running, so the Banker placed earlier is still the only one.
                GameObject again = UnityEngine.Object.FindObjectsByType<QuartermasterPiece>(FindObjectsSortMode.None).Single().gameObject;
                Open(host, again);
                Assert.True(Until(host, () => !Me.m_customData.ContainsKey(pending)), LastMessage);
                Assert.True(Until(host, () => Vault.CountItems("$item_wood") == 30), LastMessage);
                // Two more seconds must change nothing: the resent deposit settles once and is not
                // counted again.
                host.Run(2f);
                Assert.Equal(30, Vault.CountItems("$item_wood"));
                Assert.Equal(0, Bag.CountItems("$item_wood"));
            });
        }

        [Fact]
        public void AHostsVaultEditWhoseSaveIsPendingIsRecoveredAtTheNextStart()
        {
            // This test runs its own host processes as listening servers instead of using
            // AtServerBanker.
            string root = Fixture.NewRoot();
            string port = NetworkTests.FreePort().ToString();
            // Builds a Banker, walks to it and presses E; both starts type the same lines.
            string[] atBanker = { "build Solrenia_DvergrQuartermaster 12 14", "goto 12 12", "key E" };
            string vault;
            using (var host = new Typed(root, "--server", port))
            {
                host.Type(atBanker);
                host.Type("give Wood 30", "store Wood");
                Assert.True(Typed.Wait(() => host.Shows("container: Wood 30")), host.ToString());
                // The single vault file in this root's save folder.
                vault = Directory.GetFiles(Path.Combine(root, "saves", "DvergrQuartermaster"), "*.bin").Single();
                // The vault file can't be written now: the character save carries the stone out, the vault not yet in.
                Directory.CreateDirectory(vault + ".tmp");
                host.Type("give Stone 20", "store Stone");
                Assert.True(Typed.Wait(() => host.Shows("message: Bank storage has not saved. The transfer is pending.")), host.ToString());
                // A .host-transfer file beside the vault keeps the pending transfer until the next
                // start.
                Assert.True(File.Exists(vault + ".host-transfer"));
                // The process is killed, so it ends with the transfer still pending.
                host.Kill();
            }
            // With the directory gone, the second start can write the vault.
            Directory.Delete(vault + ".tmp");
            using (var host = new Typed(root, "--server", port))
            {
                host.Type(atBanker);
                // Recovery puts the Stone into the vault next to the Wood.
                Assert.True(Typed.Wait(() => host.Shows("container: Wood 30, Stone 20")), host.ToString());
                // An empty bag line shows that the Stone was not also handed back.
                Assert.True(host.Saw("bag: "));
                // The transfer file is removed once the transfer has been recovered.
                Assert.False(File.Exists(vault + ".host-transfer"));
            }
        }
    }
}
