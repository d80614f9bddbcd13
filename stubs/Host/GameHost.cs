// The example host: does what BepInEx's chainloader and the game do at start, then runs frames and
// passes console lines to the game. Tests start the plug-ins through this class too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace StandIn.Host
{
    public sealed class GameHost
    {
        public const string PluginAssembly = "Zaldarex.dll";
        /// <summary>Every line the log, Unity's Debug and the console printed, in order.</summary>
        public readonly List<string> Output = new List<string>();
        public readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        readonly Action<string> echo;

        GameHost(Action<string> echo) { this.echo = echo; }

        void Print(string line)
        {
            lock (Output) Output.Add(line);
            echo?.Invoke(line);
        }

        /// <summary>Loads the plug-ins and starts the game stand-in in the given mode.</summary>
        public static GameHost Start(string root, int serverPort = 0, string connect = null, Action<string> echo = null)
        {
            var host = new GameHost(echo);
            Directory.CreateDirectory(root);
            Paths.GameRootPath = Path.GetFullPath(root);
            BepInEx.Logging.Logger.LineWritten += host.Print;
            UnityEngine.Debug.Sink = host.Print;
            host.LoadPlugins(Path.Combine(AppContext.BaseDirectory, PluginAssembly));
            host.StartGame(serverPort, connect);
            return host;
        }

        void LoadPlugins(string path)
        {
            Chainloader.PluginInfos.Clear();
            var jotunn = new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.30.3");
            Chainloader.PluginInfos[jotunn.GUID] = new PluginInfo { Metadata = jotunn, Location = path };
            Assembly assembly = Assembly.LoadFrom(path);
            var found = new Dictionary<string, Type>();
            foreach (Type type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                    found[meta.GUID] = type;
            Print($"[Info   :   BepInEx] {found.Count} plugins to load");
            var loaded = new HashSet<string>(Chainloader.PluginInfos.Keys);
            var visiting = new HashSet<string>();
            void Load(string guid)
            {
                if (loaded.Contains(guid) || !visiting.Add(guid)) return;
                Type type = found[guid];
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
                foreach (BepInDependency d in dependencies)
                    if (found.ContainsKey(d.DependencyGUID)) Load(d.DependencyGUID);
                string[] missing = dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Print($"[Error  :   BepInEx] Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    return;
                }
                Print($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = meta, Dependencies = dependencies, Location = path, TypeName = type.FullName };
                try
                {
                    Plugins.Add((BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type));
                    loaded.Add(guid);
                }
                catch (Exception e)
                {
                    Chainloader.PluginInfos.Remove(guid);
                    Print($"[Error  :   BepInEx] Error loading [{meta.Name} {meta.Version}]: {e.InnerException ?? e}");
                }
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid);
        }

        void StartGame(int serverPort, string connect)
        {
            Terminal.Printed = Print;
            var main = new GameObject("_GameMain");
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZNetScene>();
            Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
            foreach (Type ui in new[] { typeof(GameCamera), typeof(Hud), typeof(MessageHud), typeof(InventoryGui), typeof(StoreGui),
                typeof(Console), typeof(Chat), typeof(Menu), typeof(TextInput), typeof(Minimap), typeof(EnemyHud), typeof(UnityEngine.EventSystems.EventSystem) })
                new GameObject(ui.Name).AddComponent(ui);
            Game.SetProfile("player", FileHelpers.FileSource.Local);
            main.AddComponent<Game>();
            StartSession(serverPort, connect);
            Print("[Message:   BepInEx] Chainloader startup complete");
        }

        GameObject session;

        /// <summary>Starts a world session as the game's menu does: single player, a server, or a client of 127.0.0.1:PORT.</summary>
        void StartSession(int serverPort, string connect)
        {
            if (connect != null)
            {
                string[] address = connect.Split(':');
                ZNet.Connect(address[0], int.Parse(address[1]));
            }
            else if (serverPort > 0) ZNet.StartServer(serverPort, "world");
            else ZNet.StartSinglePlayer("world");
            session = new GameObject("_Session");
            session.AddComponent<ZNet>();
            session.AddComponent<ZoneSystem>();
            session.AddComponent<EnvMan>();
            session.AddComponent<RandEventSystem>();
            Jotunn.Managers.ZoneManager.RaiseVanillaLocationsAvailable();
            Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f), Quaternion.identity).GetComponent<Player>();
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
            player.SetLocalPlayer();
            profile.LoadPlayerData(player);
            Scheduler.Frame();
        }

        /// <summary>Logs out as the game does: saves, then ends the world session and its objects.</summary>
        void EndSession()
        {
            if (ZNet.instance) ZNet.instance.Save(true);
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>()) UnityEngine.Object.Destroy(view.gameObject);
            UnityEngine.Object.Destroy(session);
            Scheduler.Frame();
        }

        /// <summary>Leaves this world and joins the server at 127.0.0.1:PORT as a client.</summary>
        public void Join(string address) { EndSession(); StartSession(0, address); }

        /// <summary>Leaves the server and goes back to the single player world.</summary>
        public void Leave() { EndSession(); StartSession(0, null); }

        /// <summary>Runs frames of 20 ms for the given game time.</summary>
        public void Run(float seconds) => Scheduler.Run(seconds);

        /// <summary>Types a line into the open text input, else into the game's console, and runs a frame.</summary>
        public void Command(string line)
        {
            Print("> " + line);
            if (TextInput.IsVisible()) TextInput.instance.OnEnter(line);
            else global::Console.instance.TryRunCommand(line);
            Scheduler.Frame();
        }

        /// <summary>Saves and quits, as the game does when it closes.</summary>
        public void Quit()
        {
            EndSession();
            BepInEx.Logging.Logger.LineWritten -= Print;
            UnityEngine.Debug.Sink = System.Console.WriteLine;
        }
    }
}
