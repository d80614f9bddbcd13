/*
 * Checks that a client joining a server takes the server's values for tracked settings of two
 * plugins and gets its own back on leaving. The server runs as a separate process with its own
 * config root. Synced reads the value in effect through the mod's sync class by reflection, while
 * the client's own config entry keeps its local value.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class NetworkTests
    {
        internal static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read and released for the
            // server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the example host as a server process and waits until it listens.</summary>
        internal static Process Server(string root, int port)
        {
            Process server = Fixture.Launch(root, "--server", port.ToString());
            string line;
            // Reads output until the chainloader reports startup complete, or until the output
            // ends.
            while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("Chainloader startup complete")) { }
            return server;
        }

        internal static void Stop(Process server)
        {
            // Closing standard input lets the server exit; it is killed if it is still running
            // after 20 s.
            server.StandardInput.Close();
            if (!server.WaitForExit(20000)) server.Kill();
        }

        /// <summary>
        /// Calls the non-public static generic Value method on ReplacementSync, typed to the
        /// entry's setting type, to get the value in effect.
        /// </summary>
        static object Synced(ConfigEntryBase entry) =>
            typeof(ValreFen.Plugin).Assembly.GetType("ValreFen.ReplacementSync").GetMethod("Value", BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(entry.SettingType).Invoke(null, new object[] { entry });

        [Fact]
        public void AClientTakesTheServersTrackedSettingsUntilItLeaves()
        {
            var host = Fixture.Start();
            string root = Fixture.NewRoot();
            Fixture.WriteConfig(root, "com.quabebex.valrefen", ("WildDifficulty", "MaximumStars", "3"));
            Fixture.WriteConfig(root, "com.quabebex.obdero", ("Crop Seasons", "SpringGrowth", "3"));
            ConfigEntryBase stars = MovementTests.Setting("com.quabebex.valrefen", "WildDifficulty", "MaximumStars");
            ConfigEntryBase spring = MovementTests.Setting("com.quabebex.obdero", "Crop Seasons", "SpringGrowth");
            // The local values 5 and 1 differ from the server's 3 and 3, so the assertions can
            // tell which side's value is in effect.
            stars.BoxedValue = 5;
            spring.BoxedValue = 1f;
            int port = FreePort();
            Process server = Server(root, port);
            bool joined = false;
            try
            {
                host.Join("127.0.0.1:" + port);
                joined = true;
                // Polls up to 1000 times, each time running 0.1 s of host time and sleeping 10 ms,
                // until the synced star limit is no longer the local 5.
                for (int i = 0; i < 1000 && Synced(stars).Equals(5); i++) { host.Run(0.1f); System.Threading.Thread.Sleep(10); }
                Assert.Equal(3, Synced(stars));
                Assert.Equal(3f, Synced(spring));
                // The server's value changes only what Synced returns; the local entry still holds
                // 5.
                Assert.Equal(5, stars.BoxedValue);
                host.Leave();
                joined = false;
                Assert.Equal(5, Synced(stars));
                Assert.Equal(1f, Synced(spring));
            }
            finally
            {
                // Leaves here only if an assert failed before the test's own Leave.
                if (joined) host.Leave();
                Stop(server);
                stars.BoxedValue = stars.DefaultValue;
                spring.BoxedValue = spring.DefaultValue;
            }
        }
    }
}
