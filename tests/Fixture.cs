using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using StandIn.Host;
using UnityEngine;
using Xunit;

[assembly: Zaldarex.Tests.ResetHost]

namespace Zaldarex.Tests
{
    /// <summary>
    /// The plug-ins keep static state, as under BepInEx, so one test process starts them once: every
    /// in-process test shares that host. A test that needs another start (other config, a second
    /// peer) runs the example host as a process of its own.
    /// </summary>
    internal static class Fixture
    {
        static GameHost shared;

        static readonly Dictionary<ConfigEntryBase, object> startConfig = new Dictionary<ConfigEntryBase, object>();
        static readonly HashSet<GameObject> startWorld = new HashSet<GameObject>();
        static List<string> startKeys;

        /// <summary>The started host that all in-process tests share.</summary>
        internal static GameHost Start() => shared ?? Reset();

        /// <summary>
        /// Puts the shared host back as it was started: its config, a world holding only what the start
        /// placed, the zones' controls and the local player, its global keys, no raid, and the player alive, rested, with an
        /// empty bag and nothing known, standing at the world's centre.
        /// </summary>
        internal static GameHost Reset()
        {
            if (shared == null)
            {
                shared = StartShared();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                    if (info.Instance) foreach (ConfigDefinition key in info.Instance.Config.Keys) startConfig[info.Instance.Config[key]] = info.Instance.Config[key].BoxedValue;
                foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>()) startWorld.Add(view.gameObject);
                startKeys = ZoneSystem.instance.GetGlobalKeys();
            }
            foreach (var entry in startConfig) if (!Equals(entry.Key.BoxedValue, entry.Value)) entry.Key.BoxedValue = entry.Value;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                if (view.gameObject != Player.m_localPlayer?.gameObject && !startWorld.Contains(view.gameObject) && !view.GetComponent<SpawnSystem>())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
            foreach (string key in ZoneSystem.instance.GetGlobalKeys().Except(startKeys)) ZoneSystem.instance.RemoveGlobalKey(key);
            foreach (string key in startKeys.Except(ZoneSystem.instance.GetGlobalKeys())) ZoneSystem.instance.GlobalKeyAdd(key);
            RandEventSystem.instance.ResetRandomEvent();
            EnvMan.instance.SetForceEnvironment("");
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
                Scheduler.Frame();
            }
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead())
            {
                Game.instance.CancelInvoke();
                Game.instance.RequestRespawn(0f);
                Scheduler.Frame();
            }
            Player me = Player.m_localPlayer;
            foreach (ItemDrop.ItemData item in me.GetInventory().GetAllItems().ToList()) if (item.m_equipped) me.UnequipItem(item, false);
            me.GetInventory().RemoveAll();
            ((HashSet<string>)HarmonyLib.AccessTools.Field(typeof(Player), "m_knownMaterial").GetValue(me)).Clear();
            me.SetHealth(me.GetMaxHealth());
            me.AddStamina(me.GetMaxStamina());
            me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            Scheduler.Frame();
            return shared;
        }

        /// <summary>Hauling is off by default and installs only when on at start: the shared host starts with it on
        /// so its test can turn it on at runtime, then turns it off as the default has it.</summary>
        static GameHost StartShared()
        {
            string root = NewRoot();
            WriteConfig(root, "com.quabebex.valrefen", ("Hauling", "Enabled", "true"));
            GameHost host = GameHost.Start(root);
            Chainloader.PluginInfos["com.quabebex.valrefen"].Instance.Config[new ConfigDefinition("Hauling", "Enabled")].BoxedValue = false;
            return host;
        }

        /// <summary>Puts the local player on the ground at (x, z), facing +z: a teleport, so no fall.</summary>
        internal static void Stand(GameHost host, float x, float z)
        {
            Player me = Player.m_localPlayer;
            me.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
            me.transform.rotation = Quaternion.identity;
            me.Jump(true);
            host.Run(1f);
        }

        internal static string NewRoot() => Path.Combine(Path.GetTempPath(), "zaldarex-tests", Guid.NewGuid().ToString("N"));

        /// <summary>Writes a plug-in's config file before a start: (section, key, value) lines.</summary>
        internal static void WriteConfig(string root, string guid, params (string Section, string Key, string Value)[] entries)
        {
            string dir = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(dir);
            var lines = new List<string>();
            foreach (var (section, key, value) in entries) { lines.Add($"[{section}]"); lines.Add($"{key} = {value}"); }
            File.AppendAllLines(Path.Combine(dir, guid + ".cfg"), lines);
        }

        /// <summary>Starts the example host as a process; returns it with standard input open.</summary>
        internal static Process Launch(string root, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            info.ArgumentList.Add("--root");
            info.ArgumentList.Add(root);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        /// <summary>Runs the example host to the end of the given input and returns what it printed.</summary>
        internal static string Run(string root, string[] input, params string[] args)
        {
            using Process host = Launch(root, args);
            foreach (string line in input) host.StandardInput.WriteLine(line);
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }
    }

    /// <summary>Before each test the shared host is put back as it was started.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResetHostAttribute : Xunit.Sdk.BeforeAfterTestAttribute
    {
        public override void Before(System.Reflection.MethodInfo methodUnderTest) => Fixture.Reset();
    }

    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }
}
