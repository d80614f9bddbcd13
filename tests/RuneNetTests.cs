/*
 * Runs the runes with the shared host as a network client of a separate server process, started
 * fresh for each block on its own root folder. Server reads the child's standard output on a
 * background thread into a locked list, so Type can send a console command and poll Printed for
 * the line that confirms it. Until alternates client frames with real sleeps because the server
 * keeps its own clock, and Join uses it to wait for a live connection. Each block must Leave
 * before its server is disposed, and the finally blocks call Leave again after a failed assertion.
 */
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
    /// <summary>The runes over the network: the shared host is a client of a server process that holds the world.</summary>
    [Collection("host")]
    public class RuneNetTests
    {
        readonly GameHost host = Fixture.Start();
        static Player Me => Player.m_localPlayer;

        /// <summary>A server process whose printed lines are kept as they come.</summary>
        sealed class Server : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// Guarded by a lock on itself, because the reader thread appends while the test thread
            /// searches it through Printed.
            /// </summary>
            readonly List<string> lines = new List<string>();
            /// <summary>
            /// Field initialisers run before the constructor body, so the port is already chosen
            /// when Launch passes it as the server's argument.
            /// </summary>
            public readonly int Port = NetworkTests.FreePort();

            public Server(string root)
            {
                process = Fixture.Launch(root, "--server", Port.ToString());
                var started = new ManualResetEventSlim();
                // Background thread, so a server that never closes its output cannot keep the test
                // process alive.
                new Thread(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        lock (lines) lines.Add(line);
                        if (line.Contains("Chainloader startup complete")) started.Set();
                    }
                    // Also set when the output ends, so a process that exits without the startup
                    // line releases the constructor at once instead of after the full minute.
                    started.Set();
                }) { IsBackground = true }.Start();
                // Fails the test if neither the startup line nor the end of output arrives within
                // 60000 ms.
                Assert.True(started.Wait(60000));
            }

            /// <summary>Types a line into the server's console and waits until it printed what the line ends with.</summary>
            public void Type(string line, string printed)
            {
                process.StandardInput.WriteLine(line);
                // Polls up to 1200 times, 25 ms apart, so about 30 s. Printed searches every line
                // the server has printed, not just the lines after this command, so the expected
                // text must appear only once: "Built piece_chest_wood at 6 0" is not contained in
                // "... at -6 0".
                for (int i = 0; i < 1200 && !Printed(printed); i++) Thread.Sleep(25);
                // The expected text doubles as the failure message.
                Assert.True(Printed(printed), printed);
            }

            public bool Printed(string text) { lock (lines) return lines.Any(l => l.Contains(text)); }

            public void Dispose() => NetworkTests.Stop(process);
        }

        /// <summary>Runs the client's frames until the condition holds (the server runs in real time).</summary>
        void Until(Func<bool> done, float seconds = 10f)
        {
            // t counts game time, 0.05 s per frame, so the default 10 s allows at most 200 frames
            // with a 10 ms real sleep after each. The assert checks the condition once more, so a
            // success on the last frame still passes.
            for (float t = 0f; t < seconds && !done(); t += 0.05f) { host.Run(0.05f); Thread.Sleep(10); }
            Assert.True(done());
        }

        /// <summary>Joins the server and waits until the client stands in its world with a character the server knows.</summary>
        void Join(Server server)
        {
            host.Join("127.0.0.1:" + server.Port);
            // Besides the Connected status, waits until the local player exists under Unity's
            // object test and a second Player object is in the scene, then runs half a second
            // more.
            Until(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected && Me && Object.FindObjectsOfType<Player>().Length > 1);
            host.Run(0.5f);
        }

        void Leave()
        {
            // Calls host.Leave only while a ZNet instance exists and is not the server, so the
            // finally blocks can call this again after a block has already left.
            if (ZNet.instance && !ZNet.instance.IsServer()) host.Leave();
        }

        /// <summary>The client places the rune by hand next to its player, who stands at the world's centre.</summary>
        GameObject Build(string prefab)
        {
            // Two metres along +z from the player, which is within the rune's reach.
            Vector3 at = Me.transform.position + new Vector3(0f, 0f, 2f);
            GameObject placed = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            // The local player's id makes the rune the player's own build.
            placed.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
            host.Run(0.3f);
            return placed;
        }

        /// <summary>
        /// Finds a chest by its x coordinate within 0.1 m. It returns null until the server's chest
        /// has reached the client, which lets Until wait on it, and it throws if two chests share
        /// that x.
        /// </summary>
        static Container ChestAt(float x) => Object.FindObjectsOfType<Container>().SingleOrDefault(c => Mathf.Abs(c.transform.position.x - x) < 0.1f);
        /// <summary>
        /// Only stacks with a drop prefab are counted, so items added without one add nothing. An
        /// inventory with none of them gives 0.
        /// </summary>
        static int Count(Inventory inventory, string prefab) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        /// <summary>
        /// The tests clear m_shown and then wait for this to stop being null, so an empty list
        /// reads as null here.
        /// </summary>
        static string LastMessage => MessageHud.instance.m_shown.LastOrDefault().Text;

        ItemDrop.ItemData Put(string name, int amount, int x, int y)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // Clones the prefab's item data so the stack put in the bag shares nothing with the
            // prefab. The drop prefab is set because Count matches on its name.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            Assert.True(Me.GetInventory().AddItem(item, amount, x, y));
            // Returns whatever now sits at that slot, so the test can follow the stack it put
            // there.
            return Me.GetInventory().GetItemAt(x, y);
        }

        [Fact]
        public void StorageRuneClaimsTheServersChestsThenStoresIntoThem()
        {
            string root = Fixture.NewRoot();
            try
            {
                using (var server = new Server(root))
                {
                    // The server builds the chest itself from its console, so the client first
                    // sees it as a replicated chest that it does not own.
                    server.Type("build piece_chest_wood 6 0 Wood 45", "Built piece_chest_wood at 6 0");
                    server.Type("build piece_chest_wood -6 0 Stone 5", "Built piece_chest_wood at -6 0");
                    Join(server);
                    // The server's chests reach the client with their items, owned by the server.
                    Until(() => ChestAt(6f) && ChestAt(-6f));
                    Container wood = ChestAt(6f), stone = ChestAt(-6f);
                    Assert.Equal(45, Count(wood.GetInventory(), "Wood"));
                    Assert.False(wood.IsOwner() || stone.IsOwner());
                    GameObject rune = Build("ValreFen_StorageRune");
                    // Row y = 1 is the bag below the hotbar row: 30 Wood, 20 Stone and 3 Coal that
                    // no chest holds.
                    Put("Wood", 30, 0, 1); Put("Stone", 20, 1, 1); Put("Coal", 3, 2, 1);

                    Me.Interact(rune, false, false);
                    // Waits up to 5 s because each chest must first be claimed from the server
                    // before anything is stored.
                    Until(() => LastMessage?.StartsWith("Stored") == true, 5f);
                    // Each chest was claimed from the server, granted and filled on the client.
                    Assert.Equal("Stored 50 items.", LastMessage);
                    Assert.True(wood.IsOwner() && stone.IsOwner());
                    // Wood 45 + 30 = 75 ends as a full 50 stack and a new 25 stack. Stone 5 + 20 =
                    // 25, and the message counts 30 + 20 = 50 items.
                    Assert.Equal(new[] { 50, 25 }, wood.GetInventory().GetAllItems().Select(i => i.m_stack));
                    Assert.Equal(25, Count(stone.GetInventory(), "Stone"));
                    Assert.Equal(3, Count(Me.GetInventory(), "Coal"));
                    Leave();
                }

                // A server with the rune turned off grants no chest: after the wait nothing moves.
                root = Fixture.NewRoot();
                // Written into the new root before its server starts, so only that server reads
                // the rune as disabled.
                Fixture.WriteConfig(root, "com.quabebex.valrefen", ("StorageRune", "Enabled", "false"));
                using (var server = new Server(root))
                {
                    server.Type("build piece_chest_wood 6 0 Wood 1", "Built piece_chest_wood at 6 0");
                    Join(server);
                    Until(() => ChestAt(6f));
                    GameObject rune = Build("ValreFen_StorageRune");
                    // Empties the bag so slot (0, 1) is free and the Wood count starts from 0.
                    Me.GetInventory().RemoveAll();
                    Put("Wood", 5, 0, 1);
                    // Without clearing, the earlier "Stored" message would already satisfy the
                    // wait below.
                    MessageHud.instance.m_shown.Clear();
                    Me.Interact(rune, false, false);
                    Until(() => LastMessage != null, 5f);
                    Assert.Equal("No matching chest space found. Some chests were unavailable.", LastMessage);
                    Assert.Equal(5, Count(Me.GetInventory(), "Wood"));
                    // The chest was never granted, so the server still owns it.
                    Assert.False(ChestAt(6f).IsOwner());
                    Leave();
                }
            }
            finally { Leave(); }
        }

        static bool Shown(string text) => GUIStandIn.Drawn.Contains(text);
        /// <summary>
        /// The press takes effect in the next frame, so one 0.04 s frame is run after it.
        /// </summary>
        void Press(string label) { GUIStandIn.Press(label); host.Run(0.04f); }
        /// <summary>
        /// Null while no random event is running.
        /// </summary>
        static RandomEvent Raid => RandEventSystem.instance.GetCurrentRandomEvent();

        [Fact]
        public void RaidRuneRequestsGoToTheServerWhichKeepsAnAdminsSettingsPerWorld()
        {
            string root = Fixture.NewRoot();
            try
            {
                // Not on the server's admin list: the server refuses the rune's controls.
                using (var server = new Server(root))
                {
                    Join(server);
                    GameObject rune = Build("ValreFen_RaidRune");
                    MessageHud.instance.m_shown.Clear();
                    Me.Interact(rune, false, false);
                    Until(() => LastMessage != null);
                    Assert.Equal("Raid controls require server admin privileges.", LastMessage);
                    // Runs one more frame so a window opened by the refused interaction would have
                    // been drawn.
                    host.Run(0.04f);
                    Assert.False(Shown("Raid Rune"));
                    Leave();
                }

                // Listed as an admin, the client saves settings on the server and starts and ends a raid there.
                Directory.CreateDirectory(Path.Combine(root, "saves"));
                // The local user's platform id goes into the admin list before the next server
                // starts, so that server reads it at launch.
                File.WriteAllText(Path.Combine(root, "saves", "adminlist.txt"), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID + "\n");
                string file;
                using (var server = new Server(root))
                {
                    Join(server);
                    // The settings file is under the server's root, named by the world's UID as 16
                    // lower-case hex digits, so it is written on the server's disk and not the
                    // client's.
                    file = Path.Combine(root, "saves", "ValreFen", "RaidRunes", $"{ZNet.instance.GetWorldUID():x16}.raid");
                    GameObject rune = Build("ValreFen_RaidRune");
                    Me.Interact(rune, false, false);
                    Until(() => Shown("Start a raid at this rune"));
                    Assert.True(Shown("100%"));
                    GUIStandIn.Slide("Duration", 150f);
                    GUIStandIn.Slide("Group size", 200f);
                    // One frame lets the slider values register before Save reads them.
                    host.Run(0.04f);
                    Press("Save settings");
                    Until(() => Shown("Raid settings saved for this world."));
                    Assert.Equal(22, new FileInfo(file).Length);

                    Press("Start selected raid");
                    Until(() => Shown("Raid started at the rune.") && Raid != null);
                    Assert.Equal("army_eikthyr", Raid.m_name);
                    // The 150 % duration slider turns the template's 120 s into 180 s, the same
                    // number RunesTests checks in single play.
                    Assert.Equal(180f, Raid.m_duration);
                    Press("End active raid");
                    // The second press on "End raid" is needed before the raid is gone.
                    Press("End raid");
                    Until(() => Shown("Active raid ended.") && Raid == null);
                    Leave();
                }

                // The server's next start loads the saved settings: the panel opens with them.
                using (var server = new Server(root))
                {
                    Join(server);
                    GameObject rune = Build("ValreFen_RaidRune");
                    Me.Interact(rune, false, false);
                    Until(() => Shown("Start a raid at this rune"));
                    // A new server process on the same root opens the panel with the saved 150 %
                    // and 200 %, so the settings were read back from that file.
                    Assert.True(Shown("150%") && Shown("200%"));
                    Press("Close");
                    Leave();
                }
            }
            finally { Leave(); }
        }
    }
}
