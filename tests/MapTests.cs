/*
 * Tests the mod's map module on the example host in two ways. Some tests run in process through
 * Fixture.Start: they switch live Exploration settings with With, set the time, weather, altitude
 * and position in Reveal, and read the reveal radius back from the "Map reveal" text that the
 * readout draws into GUIStandIn.Drawn. Other tests run the host as a separate process through
 * Fixture.Run or Peer: they write config files, type console lines (each blank line runs one 20 ms
 * frame) and parse the pins and map states it prints. The shared-map tests write board files in
 * the module's binary layout and start a server on a free loopback port. Being in the "host"
 * collection keeps these tests from running in parallel with the other tests that use the same
 * host.
 */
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
        /// <summary>
        /// Plugin GUID of the mod under test. It keys Chainloader.PluginInfos and names the config
        /// file "&lt;Guid&gt;.cfg" that the process tests read back.
        /// </summary>
        const string Guid = "com.quabebex.valrefen";
        /// <summary>
        /// Open is the reference spot for every radius check and the place With returns the player
        /// to. The tests expect the Forest spot to reveal less than 80% of Open's daytime radius.
        /// Both sit at y 30, which Above measures against.
        /// </summary>
        static readonly Vector3 Open = new Vector3(96f, 30f, 0f), Forest = new Vector3(300f, 30f, 0f);
        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Returns the running plugin's live entry; assigning its BoxedValue is how the in-process
        /// tests switch settings.
        /// </summary>
        static ConfigEntryBase Setting(string section, string key) =>
            Chainloader.PluginInfos[Guid].Instance.Config[new ConfigDefinition(section, key)];

        /// <summary>Sets the time of day and weather, lets the sky follow, then has the map reveal
        /// around the player at the spot; returns the radius the readout shows.</summary>
        static float Reveal(Vector3 at, float dayFraction, string weather = "")
        {
            // The default empty name leaves no weather forced, the same call With uses to clear it
            // afterwards.
            EnvMan.instance.SetForceEnvironment(weather);
            // Net time is set to the start of the current day plus the fraction, times the day
            // length. With day 3 and 0.5 this is 3.5 day lengths, which is midday; 0 gives
            // midnight.
            ZNet.instance.SetNetTime((EnvMan.instance.GetDay() + dayFraction) * EnvMan.instance.m_dayLengthSec);
            Me.transform.position = at;
            // The first frame lets the sky and environment follow the new time, weather and
            // position before exploring. The second frame lets the readout draw the radius that
            // UpdateExplore used.
            Scheduler.Frame();
            Minimap.instance.UpdateExplore(0.02f, Me);
            Scheduler.Frame();
            // NaN when no readout was drawn, so every later comparison is false and its assert
            // fails instead of throwing here.
            return Shown() ?? float.NaN;
        }

        /// <summary>The same spot, as seen from the given height above the water.</summary>
        static T Above<T>(float height, Func<T> body)
        {
            // Lowers the water level so Open stands height metres above it: with 200 the level
            // becomes 30 - 200 = -170. The finally block restores it even if the body throws.
            float water = ZoneSystem.instance.m_waterLevel;
            ZoneSystem.instance.m_waterLevel = Open.y - height;
            try { return body(); }
            finally { ZoneSystem.instance.m_waterLevel = water; }
        }

        /// <summary>
        /// Applies Exploration settings for the body only, then puts back the old values, clears
        /// forced weather, returns the player to Open and runs a frame, so each call starts from
        /// the same state.
        /// </summary>
        static T With<T>(Func<T> body, params (string Key, object Value)[] settings)
        {
            // All old values are read before any assignment, so a key given twice is still
            // restored to its value from before the call.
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
            // All five reveals share one With, so the readout stays on throughout and settings are
            // restored once. The altitude reveal runs inside Above(200), that is, with the water
            // 200 m below Open.
            Fixture.Start();
            (float day, float night, float storm, float forest, float high) = With(() => (Reveal(Open, 0.5f), Reveal(Open, 0f),
                Reveal(Open, 0.5f, "ThunderStorm"), Reveal(Forest, 0.5f), Above(200f, () => Reveal(Open, 0.5f))),
                ("DisplayCurrentRadius", true));
            Assert.True(day > 200f && day < 260f, "day " + day);
            Assert.True(night < 200f && night > 20f, "night " + night);
            Assert.True(storm < day * 0.9f, "storm " + storm);
            Assert.True(high > day * 1.5f, "altitude " + high);
            Assert.True(forest < day * 0.8f, "forest " + forest);
            // 230 m north of Open lies well beyond the game's own 100 m radius, so only the
            // module's larger reveal can have explored it.
            Assert.True(Minimap.instance.IsExplored(Open + new Vector3(0f, 0f, 230f)));
            // The game's own radius is back after each reveal; the factors show when asked for.
            Assert.Equal(100f, Minimap.instance.m_exploreRadius);
            // A fresh reveal with the factor breakdown turned on; a copy of the drawn texts is
            // taken before With's cleanup frame runs.
            var drawn = With(() => { Reveal(Open, 0.5f); return UnityEngine.GUIStandIn.Drawn.ToList(); }, ("DisplayVisibilityFactors", true));
            // Shown parses only whole digits, so day is already whole and F0 prints it unchanged:
            // a readout of "Map reveal 232 m" gives day 232 and the same prefix here.
            Assert.Contains(drawn, t => t.StartsWith($"Map reveal {day:F0} m\nBase 200 m · light +0.2"));
        }

        /// <summary>
        /// Returns the most recently drawn readout's radius in whole metres, or null when none was
        /// drawn. The nullable result lets the turned-off test assert that no readout appeared.
        /// </summary>
        static float? Shown()
        {
            string shown = UnityEngine.GUIStandIn.Drawn.LastOrDefault(t => t.StartsWith("Map reveal"));
            return shown == null ? null : float.Parse(Regex.Match(shown, @"Map reveal (\d+) m").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With the visibility model off, the readout follows plain multipliers: 200 by day, 160 at
        /// night (×0.8) and 100 in a storm (×0.5). MaximumRadius caps the result, and a Ship at the
        /// player's spot switches to the sea radius.
        /// </summary>
        [Fact]
        public void WithoutTheVisibilityModelTheOldMultipliersApplyWithinTheLimitsAndATurnedOffModuleLeavesTheGamesRadius()
        {
            Fixture.Start();
            var ship = new GameObject("karve");
            try
            {
                var old = With(() => (Reveal(Open, 0.5f), Reveal(Open, 0f), Reveal(Open, 0.5f, "ThunderStorm")),
                    ("DisplayCurrentRadius", true), ("UseVisibilityModel", false));
                Assert.Equal((200f, 160f, 100f), old);
                // The 200 m day radius is capped to the 150 m maximum.
                Assert.Equal(150f, With(() => Reveal(Open, 0.5f), ("DisplayCurrentRadius", true), ("MaximumRadius", 150f)));
                // An object carrying a Ship component at Open is enough for the reveal to use the
                // sea radius, 300 by default.
                ship.transform.position = Open;
                ship.AddComponent<Ship>();
                Assert.Equal(300f, With(() => Reveal(Open, 0.5f), ("DisplayCurrentRadius", true), ("UseVisibilityModel", false)));
                // A 600 m sea radius is cut to the 500 m maximum.
                Assert.Equal(500f, With(() => Reveal(Open, 0.5f), ("DisplayCurrentRadius", true), ("UseVisibilityModel", false), ("SeaRadius", 600f), ("MaximumRadius", 500f)));
                UnityEngine.Object.Destroy(ship);

                // Turned off: no readout, and the game's own 100 m radius reveals the fog.
                Vector3 fresh = new Vector3(0f, 30f, -2400f);
                // No Reveal here: with the module off, the game's own UpdateExplore runs, and a
                // frame follows so that any readout would be drawn.
                Assert.Null(With(() =>
                {
                    Me.transform.position = fresh;
                    Minimap.instance.UpdateExplore(0.02f, Me);
                    Scheduler.Frame();
                    return Shown();
                }, ("DisplayCurrentRadius", true), ("Enabled", false)));
                // 96 m lies inside the game's 100 m radius and 192 m lies outside it.
                Assert.True(Minimap.instance.IsExplored(fresh + new Vector3(0f, 0f, 96f)));
                Assert.False(Minimap.instance.IsExplored(fresh + new Vector3(0f, 0f, 192f)));
            }
            finally { if (ship) UnityEngine.Object.Destroy(ship); }
        }

        /// <summary>
        /// The config is written under another plugin's GUID and the host is run with no input. The
        /// mod's own config must then carry 350 as LandRadius and true as DisplayCurrentRadius,
        /// while SeaRadius keeps its default of 300.
        /// </summary>
        [Fact]
        public void TheOldPathfinderSettingsAreTheDefaults()
        {
            string root = Fixture.NewRoot();
            Fixture.WriteConfig(root, "dev.crystal.pathfinder", ("Base", "LandExploreRadius", "350"), ("Miscellaneous", "DisplayCurrentRadiusValue", "true"));
            Fixture.Run(root, new string[0]);
            string config = System.IO.File.ReadAllText(System.IO.Path.Combine(root, "BepInEx", "config", Guid + ".cfg"));
            Assert.Contains("LandRadius = 350", config);
            Assert.Contains("DisplayCurrentRadius = true", config);
            Assert.Contains("SeaRadius = 300", config);
        }

        /// <summary>
        /// Adds 30 blank lines after the commands, which is 30 frames of 20 ms, or 0.6 s, so their
        /// effects settle before the next command.
        /// </summary>
        static string[] Wait(params string[] lines) => lines.Concat(Enumerable.Repeat("", 30)).ToArray();

        [Fact]
        public void ANamedPortalNearbyAddsAPinThatFollowsItsNameAndAnUnnamedOneAddsNone()
        {
            string root = Fixture.NewRoot();
            // Portals at (100,100) named Home, at (300,300) unnamed and at (600,600) named Far.
            // The player goes near Home, renames it Away, walks to the unnamed one, then returns
            // and renames Home's portal to markup only. Each step is followed by a pins listing.
            Fixture.WriteConfig(root, Guid, ("PortalPins", "Enabled", "true"));
            string[] input = new[] { "portal 100 100 Home", "portal 300 300", "portal 600 600 Far" }
                .Concat(Wait("goto 100 104")).Concat(new[] { "pins" })
                .Concat(Wait("portal 100 100 Away")).Concat(new[] { "pins" })
                .Concat(Wait("goto 300 303")).Concat(new[] { "pins" })
                .Concat(Wait("goto 100 104", "portal 100 100 <b></b>")).Concat(new[] { "pins" }).ToArray();
            // Splits the output at each echoed "> pins"; Skip(1) drops what came before the first.
            // From each chunk only "pin " lines are kept, joined by "|", so an empty string means
            // no pins.
            string[] lists = Fixture.Run(root, input).Split("> pins").Skip(1)
                .Select(part => string.Join("|", part.Split('\n').Where(l => l.StartsWith("pin ")))).ToArray();
            // The pin follows the rename, the unnamed portal adds nothing, and a name made only of
            // tags removes the pin.
            Assert.Equal(new[]
            {
                "pin Icon4 \"[Portal] Home\" at 100 100 saved",
                "pin Icon4 \"[Portal] Away\" at 100 100 saved",
                "pin Icon4 \"[Portal] Away\" at 100 100 saved",
                "",
            }, lists);
        }

        [Fact]
        public void InSinglePlayerTheSharedMapDoesNothing()
        {
            var host = Fixture.Start();
            // Each shared-pin command must answer with the unavailable message and must not create
            // the SharedMaps folder under the local save path.
            foreach (string command in new[] { "convertpins", "downloadpins", "deletealllocalpins" })
            {
                host.Command(command);
                Assert.Equal("Shared pins are unavailable.", host.Output.Last());
            }
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "ValreFen", "SharedMaps")));
        }

        /// <summary>A started example host whose frames the test drives: each line typed (a blank one too)
        /// runs one frame of 20 ms.</summary>
        sealed class Peer : IDisposable
        {
            readonly System.Diagnostics.Process process;
            /// <summary>
            /// Filled from standard output on a background thread, so every read and write locks
            /// it.
            /// </summary>
            readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            internal readonly string Root;

            /// <summary>Starts the host; the first lines are typed at once, so they run before it has joined anything.</summary>
            internal Peer(string root, string[] first, params string[] args)
            {
                Root = root;
                process = Fixture.Launch(root, args);
                // Typed before reading starts; standard input buffers them until the host reads
                // its first lines.
                Type(first);
                // Null Data marks the end of the stream and is skipped.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                // A blank line runs a frame; the prompt echo "> " shows that the host has started
                // reading input.
                Type("");
                Until(() => Output.Contains("> "));
            }

            internal string Output { get { lock (lines) return string.Join("\n", lines); } }
            /// <summary>
            /// Flushes after each batch so the host sees the lines now rather than when the buffer
            /// fills.
            /// </summary>
            internal void Type(params string[] input) { foreach (string line in input) process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

            /// <summary>Types a command and waits for its echo; returns what it printed.</summary>
            internal string Ask(string command)
            {
                // The count is taken before typing, so an echo of the same command from earlier
                // output is never matched.
                int from; lock (lines) from = lines.Count;
                // The trailing blank line runs one more frame, whose prompt echo marks the end of
                // the command's output.
                Type(command, "");
                string[] said = null;
                Until(() =>
                {
                    lock (lines)
                    {
                        // The command's output is every line after its echo up to the next line
                        // starting "> ". Until that next echo exists, said stays null and polling
                        // continues. For example "> pos", "1 2 3", "> " yields just "1 2 3".
                        var after = lines.Skip(from).SkipWhile(l => l != "> " + command).ToList();
                        if (after.Skip(1).Any(l => l.StartsWith("> "))) said = after.Skip(1).TakeWhile(l => !l.StartsWith("> ")).ToArray();
                    }
                    return said != null;
                });
                // After a timeout, said is still null and the result is empty, so the caller's
                // asserts are what fail.
                return string.Join("\n", said ?? new string[0]);
            }

            internal string Quit()
            {
                // Closing standard input leaves the host with no more commands; the method waits
                // up to 60 s for it to exit, then returns all output.
                process.StandardInput.Close();
                process.WaitForExit(60000);
                return Output;
            }

            /// <summary>
            /// Kills the host if it is still running, then releases the process handle.
            /// </summary>
            public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }

            static void Until(Func<bool> done)
            {
                // Polls every 20 ms for up to 60 s and returns without error on timeout.
                var stop = DateTime.UtcNow.AddSeconds(60);
                while (!done() && DateTime.UtcNow < stop) System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>Runs the given seconds of frames in every peer at once, paced like the game.</summary>
        static void Play(float seconds, params Peer[] peers)
        {
            // Each 40 ms step types two blank lines into each peer, which is two 20 ms frames, so
            // frames keep pace with wall time. Six seconds is about 150 steps, or 300 frames per
            // peer.
            for (float t = 0f; t < seconds; t += 0.04f)
            {
                foreach (Peer peer in peers) peer.Type("", "");
                System.Threading.Thread.Sleep(40);
            }
            // Waits until every peer has run the frames typed so far.
            foreach (Peer peer in peers) peer.Ask("pos");
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; it is read and then released for
            // the host to bind.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Shared(string root, params (string Section, string Key, string Value)[] more)
        {
            // Every shared-map peer gets SharePins on plus any extra settings. The root is
            // returned so it can be passed inline.
            Fixture.WriteConfig(root, Guid, new[] { ("SharedMap", "SharePins", "true") }.Concat(more).ToArray());
            return root;
        }

        /// <summary>
        /// Written into both the board header and the world meta file. The board is named after it
        /// as 16 hex digits, for example "0000000000005eed.fqlmap".
        /// </summary>
        const long WorldUid = 0x5eed;

        /// <summary>A shared map file as the module writes it: one explored pixel and the given pins.</summary>
        static byte[] MapFile(int pixel, params (string Owner, string Name, float X, float Z)[] pins)
        {
            // The layout is an int header constant, the world uid, the size 512, then 512×512 bits
            // packed 8 per byte (32768 bytes). After that come the pin count and, for each pin, a
            // 16-byte id, length-prefixed owner and name, x, y = 0 and z floats, a type byte and a
            // bool.
            var memory = new System.IO.MemoryStream();
            using (var output = new System.IO.BinaryWriter(memory))
            {
                output.Write(0x314D5046);
                output.Write(WorldUid);
                output.Write(512);
                var pixels = new byte[512 * 512 / 8];
                // Pixel p sets bit p % 8 of byte p / 8: pixel 1000 is bit 0 of byte 125.
                pixels[pixel / 8] |= (byte)(1 << pixel % 8);
                output.Write(pixels);
                output.Write(pins.Length);
                foreach (var pin in pins)
                {
                    output.Write(System.Guid.NewGuid().ToByteArray());
                    output.Write(pin.Owner);
                    output.Write(pin.Name);
                    output.Write(pin.X); output.Write(0f); output.Write(pin.Z);
                    output.Write((byte)Minimap.PinType.Icon0);
                    output.Write(false);
                }
            }
            return memory.ToArray();
        }

        /// <summary>
        /// One pixel covers 48 m, and the origin maps to column and row 256. For (-2400, 0) the
        /// column is -50 + 256 = 206 and the row is 256, so the index is 256 × 512 + 206 = 131278.
        /// </summary>
        static int Pixel(float x, float z) => (Mathf.RoundToInt(z / 48f) + 256) * 512 + Mathf.RoundToInt(x / 48f) + 256;

        [Fact]
        public void TheServerFallsBackFromACorruptBoardImportsServerSideMapOnceAndDeletesOthersPinsOnlyWhenAllowed()
        {
            // Four server runs share one save folder. The current board is unreadable, so the .bak
            // copy is used: one explored pixel at (-2400, 0) and the pin Cave, owned by Steam_1. A
            // legacy ServerSideMap file adds an explored pixel at (2400, 0) and the pin Old. Each
            // run's input also removes the pin at (1200, 0), which is Cave.
            string root = Shared(Fixture.NewRoot()), port = FreePort().ToString();
            string saves = System.IO.Path.Combine(root, "saves"), worlds = System.IO.Path.Combine(saves, "worlds_local");
            string board = System.IO.Path.Combine(saves, "ValreFen", "SharedMaps", $"{WorldUid:x16}.fqlmap");
            System.IO.Directory.CreateDirectory(worlds);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(board));
            // World meta: the uid, the name "world" and an int; the server finds the legacy file
            // by this name.
            using (var meta = new System.IO.BinaryWriter(System.IO.File.Create(System.IO.Path.Combine(worlds, "world.fwl"))))
            { meta.Write(WorldUid); meta.Write("world"); meta.Write(7); }
            System.IO.File.WriteAllBytes(board, new byte[] { 1, 2, 3 });
            System.IO.File.WriteAllBytes(board + ".bak", MapFile(Pixel(-2400f, 0f), ("Steam_1", "Cave", 1200f, 0f)));
            using (var legacy = new System.IO.BinaryWriter(System.IO.File.Create(System.IO.Path.Combine(worlds, "world.mod.serversidemap.explored"))))
            {
                legacy.Write(3); legacy.Write(512);
                // Unlike the board, the legacy file stores one byte per pixel.
                var pixels = new byte[512 * 512];
                pixels[Pixel(2400f, 0f)] = 1;
                legacy.Write(pixels);
                legacy.Write(1);
                legacy.Write("Old"); legacy.Write(-1200f); legacy.Write(0f); legacy.Write(0f); legacy.Write(0); legacy.Write(false);
            }
            string[] input = Wait("pins", "explored 2400 0", "explored -2400 0", "explored 0 2400", "unpin 1200 0");

            string first = Fixture.Run(root, input, "--server", port);
            Assert.Contains($"Could not read shared map {WorldUid:x16}.fqlmap.", first);
            Assert.Contains($"Loaded shared map for world {WorldUid:x16} (512×512, 1 pins).", first);
            Assert.Contains("Imported ServerSideMap exploration and 1 legacy pins from world.mod.serversidemap.explored.", first);
            Assert.Contains("pin Icon0 \"Cave\" at 1200 0 shared", first);
            Assert.Contains("pin Icon0 \"Old\" at -1200 0 shared", first);
            Assert.Contains("map at 2400 0: explored by others", first);
            Assert.Contains("map at -2400 0: explored by others", first);
            Assert.Contains("map at 0 2400: unexplored", first);

            // Cave belongs to another player: the host's removal counted only once anyone may delete.
            string second = Fixture.Run(root, input, "--server", port);
            // Cave survives because the host may not delete another player's pin, and Old was
            // saved with it. The legacy file is not imported a second time.
            Assert.Contains($"Loaded shared map for world {WorldUid:x16} (512×512, 2 pins).", second);
            Assert.DoesNotContain("Imported ServerSideMap", second);
            string config = System.IO.Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
            // Switches the setting in the saved config text between runs, so the next run may
            // delete Cave.
            System.IO.File.WriteAllText(config, System.IO.File.ReadAllText(config).Replace("AllowAnyoneToDeleteSharedPins = false", "AllowAnyoneToDeleteSharedPins = true"));
            Assert.Contains($"Loaded shared map for world {WorldUid:x16} (512×512, 2 pins).", Fixture.Run(root, input, "--server", port));
            // A run with no input shows that the previous run's deletion of Cave was saved.
            Assert.Contains($"Loaded shared map for world {WorldUid:x16} (512×512, 1 pins).", Fixture.Run(root, new string[0], "--server", port));
        }

        [Fact]
        public void ClientsShareFogAndPinsThroughTheServersBoardWhichOnlyTheOwnerMayDeleteFromAndWhichIsSaved()
        {
            string port = FreePort().ToString(), world = Fixture.NewRoot();
            string server;
            // The server's LandRadius of 1000 is what the clients explore with once joined.
            using (var s = new Peer(Shared(world, ("Exploration", "LandRadius", "1000")), new string[0], "--server", port))
            // Pins made before the board is joined stay personal until uploaded.
            using (var a = new Peer(Shared(Fixture.NewRoot(), ("SharedMap.Hotkeys", "UploadPins", "F8")), new[] { "pin 500 500 Early" }, "--connect", "127.0.0.1:" + port))
            using (var b = new Peer(Shared(Fixture.NewRoot()), new[] { "pin -500 -500 Before" }, "--connect", "127.0.0.1:" + port))
            {
                // Six seconds of paced frames let both clients connect and join the board.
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
                // B queues its pin made before joining; A's Early is uploaded by F8 now that the
                // map is open.
                Assert.Equal("Queued 1 personal pins to share.", b.Ask("convertpins"));
                Play(5f, s, a, b);
                // A's fog, explored with the server's LandRadius, reached B through the server.
                Assert.Equal("map at 3000 3700: explored", a.Ask("explored 3000 3700"));
                Assert.Equal("map at 3000 3700: explored by others", b.Ask("explored 3000 3700"));
                string seen = b.Ask("pins");
                Assert.Contains("\"Camp\" at 3000 3000 shared", seen);
                Assert.Contains("\"Early\" at 500 500 shared", seen);
                // Each client sees the other's uploaded pin as shared, while its own stays listed
                // as saved.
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
                // These counts are what A reports after the pin exchange above.
                Assert.Equal("Removed 2 personal pins.", a.Ask("deletealllocalpins"));
                a.Quit(); b.Quit();
                server = s.Quit();
            }
            Assert.Contains("Shared map joined with All at 512×512.", server);
            string restart = Fixture.Run(world, new[] { "" }, "--server", port);
            // After Camp's removal the board keeps Early and Before, so the restarted server loads
            // 2 pins.
            Assert.Matches(@"Loaded shared map for world [0-9a-f]{16} \(512×512, 2 pins\)", restart);
        }
    }
}
