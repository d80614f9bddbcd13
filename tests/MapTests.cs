using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class MapTests
    {
        const string Guid = "com.quabebex.valrefen";
        static readonly Vector3 Open = new Vector3(96f, 30f, 0f), Forest = new Vector3(300f, 30f, 0f);
        static Player Me => Player.m_localPlayer;

        static ConfigEntryBase Setting(string section, string key) =>
            Chainloader.PluginInfos[Guid].Instance.Config[new ConfigDefinition(section, key)];

        /// <summary>Sets the time of day and weather, lets the sky follow, then has the map reveal
        /// around the player at the spot; returns the radius the readout shows.</summary>
        static float Reveal(Vector3 at, float dayFraction, string weather = "")
        {
            EnvMan.instance.SetForceEnvironment(weather);
            ZNet.instance.SetNetTime((EnvMan.instance.GetDay() + dayFraction) * EnvMan.instance.m_dayLengthSec);
            Me.transform.position = at;
            Scheduler.Frame();
            Minimap.instance.UpdateExplore(0.02f, Me);
            Scheduler.Frame();
            string shown = UnityEngine.GUIStandIn.Drawn.LastOrDefault(t => t.StartsWith("Map reveal"));
            Assert.NotNull(shown);
            return float.Parse(Regex.Match(shown, @"Map reveal (\d+) m").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>The same spot, as seen from the given height above the water.</summary>
        static T Above<T>(float height, Func<T> body)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            ZoneSystem.instance.m_waterLevel = Open.y - height;
            try { return body(); }
            finally { ZoneSystem.instance.m_waterLevel = water; }
        }

        static T With<T>(Func<T> body, params (string Key, object Value)[] settings)
        {
            var old = settings.Select(s => (Entry: Setting("Exploration", s.Key), Value: Setting("Exploration", s.Key).BoxedValue)).ToArray();
            try
            {
                foreach (var s in settings) Setting("Exploration", s.Key).BoxedValue = s.Value;
                return body();
            }
            finally
            {
                foreach (var o in old) o.Entry.BoxedValue = o.Value;
                EnvMan.instance.SetForceEnvironment("");
                Me.transform.position = Open;
                Scheduler.Frame();
            }
        }

        [Fact]
        public void TheSameSpotRevealsLessAtNightOrInAStormThanByDay()
        {
            Fixture.Start();
            (float day, float night, float storm, float forest, float high) = With(() => (Reveal(Open, 0.5f), Reveal(Open, 0f),
                Reveal(Open, 0.5f, "ThunderStorm"), Reveal(Forest, 0.5f), Above(200f, () => Reveal(Open, 0.5f))),
                ("DisplayCurrentRadius", true));
            Assert.True(day > 200f && day < 260f, "day " + day);
            Assert.True(night < 200f && night > 20f, "night " + night);
            Assert.True(storm < day * 0.9f, "storm " + storm);
            Assert.True(high > day * 1.5f, "altitude " + high);
            Assert.True(forest < day * 0.8f, "forest " + forest);
            Assert.True(Minimap.instance.IsExplored(Open + new Vector3(0f, 0f, 230f)));
        }
        /// <summary>A started example host whose frames the test drives: each line typed (a blank one too)
        /// runs one frame of 20 ms.</summary>
        sealed class Peer : IDisposable
        {
            readonly System.Diagnostics.Process process;
            readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            internal readonly string Root;

            internal Peer(string root, params string[] args)
            {
                Root = root;
                process = Fixture.Launch(root, args);
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                Type("");
                Until(() => Output.Contains("> "));
            }

            internal string Output { get { lock (lines) return string.Join("\n", lines); } }
            internal void Type(params string[] input) { foreach (string line in input) process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

            /// <summary>Types a command and waits for its echo; returns what it printed.</summary>
            internal string Ask(string command)
            {
                int from; lock (lines) from = lines.Count;
                Type(command, "");
                string[] said = null;
                Until(() =>
                {
                    lock (lines)
                    {
                        var after = lines.Skip(from).SkipWhile(l => l != "> " + command).ToList();
                        if (after.Skip(1).Any(l => l.StartsWith("> "))) said = after.Skip(1).TakeWhile(l => !l.StartsWith("> ")).ToArray();
                    }
                    return said != null;
                });
                return string.Join("\n", said ?? new string[0]);
            }

            internal string Quit()
            {
                process.StandardInput.Close();
                process.WaitForExit(60000);
                return Output;
            }

            public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }

            static void Until(Func<bool> done)
            {
                var stop = DateTime.UtcNow.AddSeconds(60);
                while (!done() && DateTime.UtcNow < stop) System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>Runs the given seconds of frames in every peer at once, paced like the game.</summary>
        static void Play(float seconds, params Peer[] peers)
        {
            for (float t = 0f; t < seconds; t += 0.04f)
            {
                foreach (Peer peer in peers) peer.Type("", "");
                System.Threading.Thread.Sleep(40);
            }
        }

        static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Shared(string root, params (string Section, string Key, string Value)[] more)
        {
            Fixture.WriteConfig(root, Guid, new[] { ("SharedMap", "SharePins", "true") }.Concat(more).ToArray());
            return root;
        }

        [Fact]
        public void ClientsShareFogAndPinsThroughTheServersBoardWhichOnlyTheOwnerMayDeleteFromAndWhichIsSaved()
        {
            string port = FreePort().ToString(), world = Fixture.NewRoot();
            string server;
            using (var s = new Peer(Shared(world, ("Exploration", "LandRadius", "1000")), "--server", port))
            using (var a = new Peer(Shared(Fixture.NewRoot(), ("SharedMap.Hotkeys", "UploadPins", "F8")), "--connect", "127.0.0.1:" + port))
            using (var b = new Peer(Shared(Fixture.NewRoot()), "--connect", "127.0.0.1:" + port))
            {
                // Pins made before the board is joined stay personal until uploaded.
                a.Ask("pin 500 500 Early");
                b.Ask("pin -500 -500 Before");
                Play(6f, s, a, b);
                Assert.Contains("Connected to shared map with All enabled.", a.Output);
                Assert.Contains("Connected to shared map with All enabled.", b.Output);

                a.Ask("goto 3000 3000");
                a.Ask("pin 3000 3000 Camp");
                // The upload hotkey works only while the large map is open.
                a.Ask("key F8");
                Play(1f, s, a, b);
                Assert.DoesNotContain("Early", s.Ask("pins"));
                a.Ask("map");
                a.Ask("key F8");
                Assert.Equal("Queued 1 personal pins to share.", b.Ask("convertpins"));
                Play(5f, s, a, b);
                // A's fog, explored with the server's LandRadius, reached B through the server.
                Assert.Equal("map at 3000 3700: explored", a.Ask("explored 3000 3700"));
                Assert.Equal("map at 3000 3700: explored by others", b.Ask("explored 3000 3700"));
                string seen = b.Ask("pins");
                Assert.Contains("\"Camp\" at 3000 3000 shared", seen);
                Assert.Contains("\"Early\" at 500 500 shared", seen);
                Assert.Contains("\"Before\" at -500 -500 saved", seen);
                Assert.Contains("\"Before\" at -500 -500 shared", a.Ask("pins"));

                // B may not delete A's pin: the server keeps it.
                b.Ask("unpin 3000 3000");
                Play(2f, s, a, b);
                Assert.Contains("\"Camp\"", s.Ask("pins"));
                a.Ask("unpin 3000 3000");
                Play(2f, s, a, b);
                Assert.DoesNotContain("\"Camp\"", s.Ask("pins"));

                Assert.Equal("Saved 1 local copies of shared pins.", a.Ask("downloadpins"));
                Assert.Equal("Removed 2 personal pins.", a.Ask("deletealllocalpins"));
                a.Quit(); b.Quit();
                server = s.Quit();
            }
            Assert.Contains("Shared map joined with All at 512×512.", server);
            string restart = Fixture.Run(world, new[] { "" }, "--server", port);
            Assert.Matches(@"Loaded shared map for world [0-9a-f]{16} \(512×512, 2 pins\)", restart);
        }
    }
}
