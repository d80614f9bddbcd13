/*
 * Checks that the shared in-process host, joined as a client, takes its settings from what a
 * server shares and not from its own config. Most tests give the client one value, write a
 * different one into a server process's config, join through Joined and check that behaviour
 * follows the server's value. The dungeon test runs the client as a second process as well. The
 * last test plays the server itself over a raw socket with ZRpc, sending bad settings replies and
 * then a good one. Sync and FromServer reach the non-public static methods of ReplacementSync by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    /// <summary>The shared host as a client: the settings that the server shares through ReplacementSync rule what it does.</summary>
    [Collection("host")]
    public class ClientSettingsTests
    {
        const string ValreFen = "com.quabebex.valrefen", ObdeRo = "com.quabebex.obdero";

        static ConfigEntryBase Setting(string guid, string section, string key) => MovementTests.Setting(guid, section, key);

        static object Sync(string method, ConfigEntryBase entry)
        {
            // Looks the method up by name on the plug-in's ReplacementSync type; a missing type or
            // method fails the test with a null reference.
            MethodInfo m = typeof(ValreFen.Plugin).Assembly.GetType("ValreFen.ReplacementSync").GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic);
            // A generic method is closed over the entry's SettingType, for example int for
            // MaximumStars, so the call matches the setting's type; the entry is the only
            // argument.
            return (m.IsGenericMethodDefinition ? m.MakeGenericMethod(entry.SettingType) : m).Invoke(null, new object[] { entry });
        }

        /// <summary>
        /// True once the client holds a value for this entry that came from the server.
        /// </summary>
        static bool FromServer(ConfigEntryBase entry) => (bool)Sync("HasServerValue", entry);

        /// <summary>Runs the shared host's frames until the condition holds (at most 30 s).</summary>
        static void Until(Func<bool> done)
        {
            // The deadline is wall-clock time; on timeout this returns quietly and the caller's
            // own assert reports the failure.
            var stop = DateTime.UtcNow.AddSeconds(30);
            // Sleeping lets the server process, which runs in real time, answer between the host's
            // simulated frames.
            while (!done() && DateTime.UtcNow < stop) { Fixture.Start().Run(0.1f); System.Threading.Thread.Sleep(10); }
        }

        /// <summary>Starts a server process with this config, joins it, waits for its settings, runs the body, leaves.</summary>
        static void Joined(Action<Process> body, params (string Guid, string Section, string Key, string Value)[] config)
        {
            var host = Fixture.Start();
            string root = Fixture.NewRoot();
            // WriteConfig appends, so several entries for one guid end up in the same file.
            foreach (var c in config) Fixture.WriteConfig(root, c.Guid, (c.Section, c.Key, c.Value));
            int port = NetworkTests.FreePort();
            Process server = NetworkTests.Server(root, port);
            try
            {
                host.Join("127.0.0.1:" + port);
                // WildDifficulty/Enabled marks the arrival of the server's settings; only its
                // presence is awaited, not its value.
                Until(() => FromServer(Setting(ValreFen, "WildDifficulty", "Enabled")));
                Assert.True(FromServer(Setting(ValreFen, "WildDifficulty", "Enabled")));
                body(server);
            }
            finally
            {
                // Runs even when the body throws, so the shared host does not stay connected to a
                // server that is about to stop.
                host.Leave();
                NetworkTests.Stop(server);
            }
        }

        // ---- issue 8: V4 and V17 on a client ----

        [Fact]
        public void AClientsOwnSpawnPassGivesStarsByTheServersRules()
        {
            // The client's own cap is set before joining; the ResetHost attribute restores the
            // start config before the next test.
            Setting(ValreFen, "WildDifficulty", "MaximumStars").BoxedValue = 1;
            Joined(_ =>
            {
                var rule = new SpawnSystem.SpawnData
                {
                    m_name = "Greydwarf", m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"), m_biome = Heightmap.Biome.Meadows,
                    m_maxSpawned = 2, m_groupSizeMin = 1, m_groupSizeMax = 1, m_spawnInterval = 10f, m_spawnChance = 100f,
                };
                List<Character> made = SpawningTests.SpawnPass(SpawningTests.Zone(), rule);
                // Level counts stars plus one: five stars give 6, while the client's own cap of 1
                // would allow at most 2.
                Assert.NotEmpty(made);
                // The client's own cap is one star; the server allows five and rolls five every time.
                Assert.All(made, c => Assert.Equal(6, c.GetLevel()));
            }, (ValreFen, "WildDifficulty", "MaximumStars", "5"), (ValreFen, "WildDifficulty", "FiveStarChance", "100"));
        }

        [Fact]
        public void AClientLeavesTheDungeonsItGeneratesAlone()
        {
            // The shared host starts with Dungeons off (the module installs only when on at start), so the
            // client here is a second process with the same config as its server.
            var config = new[] { ("Dungeons", "Enabled", "true"), ("Dungeons", "MinimumRoomTarget", "7"), ("Dungeons", "MaximumRoomTarget", "7") };
            string root = Fixture.NewRoot(), clientRoot = Fixture.NewRoot();
            Fixture.WriteConfig(root, ValreFen, config);
            // Both processes get the same 7-room target, so only the client's refusal to apply it
            // can make their room counts differ.
            Fixture.WriteConfig(clientRoot, ValreFen, config);
            int port = NetworkTests.FreePort();
            Process server = NetworkTests.Server(root, port);
            string client;
            try
            {
                // Runs the client until its input ends and returns everything it printed.
                client = Fixture.Run(clientRoot, new[] { "location Crypt2" }, "--connect", "127.0.0.1:" + port);
                server.StandardInput.WriteLine("location Crypt2");
            }
            finally { NetworkTests.Stop(server); }
            // The server's output is read only after Stop, so the whole log is there.
            Assert.Contains("Dungeon DG_ForestCrypt generated with 7 rooms", server.StandardOutput.ReadToEnd());
            Assert.Contains("Dungeons ready.", client);
            int rooms = int.Parse(Regex.Match(client, @"Dungeon DG_ForestCrypt generated with (\d+) rooms").Groups[1].Value);
            // A count of 20 to 30 instead of 7 shows that the client's generation was not held to
            // the configured target.
            Assert.InRange(rooms, 20, 30);
        }

        // ---- issue 14: O9 on a client ----

        [Fact]
        public void ACropOnAClientGrowsAtTheServersSpringRate()
        {
            Setting(ObdeRo, "Crop Seasons", "SpringGrowth").BoxedValue = 1f;
            Joined(server =>
            {
                // The server's clock to late on the first day (still spring); the client follows it.
                server.StandardInput.WriteLine("tod 0.95");
                // Waiting past 1700 s keeps the plant time set below from going negative.
                Until(() => ZNet.instance.GetTimeSeconds() > 1700);
                Assert.True(FromServer(Setting(ObdeRo, "Crop Seasons", "SpringGrowth")));
                GameObject carrot = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 4f), Quaternion.identity);
                // Planted 1700 s ago: 5100 s of growth at the server's 3 (it needs 3000-5000), 1700 s at the client's own 1.
                carrot.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, (long)((ZNet.instance.GetTimeSeconds() - 1700.0) * TimeSpan.TicksPerSecond));
                Fixture.Start().Run(0.1f);
                // Unity's destroyed-object check: the sapling was replaced when it grew.
                Assert.False(carrot);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<Pickable>(), p => p.name.StartsWith("Pickable_Carrot"));
            }, (ObdeRo, "Crop Seasons", "SpringGrowth", "3"));
        }

        // ---- issue 9: Exploration with ServerIsAuthoritative ----

        static float Revealed()
        {
            Player me = Player.m_localPlayer;
            me.transform.position = new Vector3(96f, 30f, 0f);
            Scheduler.Frame();
            // Calls the exploration update directly, and the frames around it let the radius text
            // be drawn.
            Minimap.instance.UpdateExplore(0.02f, me);
            Scheduler.Frame();
            // Reads the most recent radius text, which appears only because the test turns
            // DisplayCurrentRadius on.
            string shown = GUIStandIn.Drawn.Last(t => t.StartsWith("Map reveal"));
            return float.Parse(Regex.Match(shown, @"Map reveal (\d+) m").Groups[1].Value);
        }

        [Fact]
        public void AClientRevealsTheMapByTheServersRulesOnlyWhenTheServerIsAuthoritative()
        {
            float shared = 0f, own = 0f;
            Setting(ValreFen, "Exploration", "DisplayCurrentRadius").BoxedValue = true;
            Joined(_ => shared = Revealed(), (ValreFen, "Exploration", "LandRadius", "1000"));
            // The same LandRadius, but with ServerIsAuthoritative off, so the client falls back to
            // its own config.
            Joined(_ => own = Revealed(), (ValreFen, "Exploration", "LandRadius", "1000"), (ValreFen, "Exploration", "ServerIsAuthoritative", "false"));
            Assert.True(shared > 600f, "shared " + shared);
            Assert.True(own < 400f, "own " + own);
        }

        // ---- issue 6: bad replies ----

        /// <summary>A settings reply as a server would send it: version 2, the count, then the pairs and any extra bytes.</summary>
        static ZPackage Reply(int count, params object[] items)
        {
            var pkg = new ZPackage();
            pkg.Write(2);
            pkg.Write(count);
            foreach (object item in items)
                switch (item)
                {
                    case string s: pkg.Write(s); break;
                    case int i: pkg.Write(i); break;
                    // Byte arrays are written one byte at a time as raw extra payload; items of
                    // other types are silently skipped.
                    case byte[] b: foreach (byte x in b) pkg.Write(x); break;
                }
            return pkg;
        }

        [Fact]
        public void BadOrOversizedServerRepliesChangeNothingOnTheClient()
        {
            var host = Fixture.Start();
            ConfigEntryBase stars = Setting(ValreFen, "WildDifficulty", "MaximumStars");
            // The client's own value, which each bad reply must leave in place.
            stars.BoxedValue = 2;
            // A test-side server: the stand-in's own ZRpc on the accepted socket.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ZTcpSocket socket = null;
            try
            {
                host.Join("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                // Blocks until the host's join attempt connects.
                socket = new ZTcpSocket(listener.AcceptTcpClient());
                var server = new ZRpc(socket);
                bool hello = false;
                int asked = 0;
                server.Register<ZPackage>("PeerInfo", (_, p) => hello = true);
                // Records the integer that the client sends in its settings request.
                server.Register<ZPackage>("ValreFen.Settings.1", (_, p) => asked = p.ReadInt());
                Until(() => { server.Update(); return hello; });
                var info = new ZPackage();
                // ZPackage reads fields in order, so they are written in the order the client
                // reads them.
                info.Write(4242L); info.Write("server"); info.Write("Server"); info.Write(Vector3.zero); info.Write(ZDOID.None);
                info.Write("world"); info.Write(77L); info.Write(100.0);
                server.Invoke("PeerInfo", info);
                Until(() => { server.Update(); return asked != 0; });
                Assert.Equal(2, asked);

                const string key = "WildDifficulty/MaximumStars";
                foreach (ZPackage bad in new[]
                {
                    Reply(1, key, 4, new byte[17 * 1024]),     // oversized
                    Reply(2, key, 4, "WildDifficulty/Nope", 1), // a known setting, then an unknown key
                    Reply(1, key, 9),                           // out of range
                    Reply(2, key, 4),                           // shorter than its count
                    Reply(1, key, 4, new byte[1]),              // trailing data
                })
                    server.Invoke("ValreFen.Settings.1", bad);
                // Gives the client time to handle all five replies before the checks.
                host.Run(0.2f);
                Assert.False(FromServer(stars));
                Assert.Equal(2, Sync("Value", stars));

                // A well-formed reply, which must switch the value from 2 to 4.
                server.Invoke("ValreFen.Settings.1", Reply(1, key, 4));
                Until(() => FromServer(stars));
                Assert.Equal(4, Sync("Value", stars));
            }
            finally
            {
                host.Leave();
                socket?.Close();
                listener.Stop();
            }
        }
    }
}
