/*
 * Starts the shared host and checks its console output: the three plugins load in dependency
 * order, none fails, and every listed module reports ready. A second run in a fresh root shows
 * that a module turned off in config stands down alone while the others still start.
 */
using System.Linq;
using Xunit;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class StartTests
    {
        [Fact]
        public void HostLoadsThePluginsInDependencyOrderAndTheirModulesAreReady()
        {
            var host = Fixture.Start();
            // Only loader lines that contain "] Loading [" are kept, so the indexes below follow
            // the order in which the loader printed them.
            string[] loading = host.Output.Where(l => l.Contains("] Loading [")).ToArray();
            Assert.Equal(3, loading.Length);
            Assert.Contains("ZALDAREX Tweaks 1.5.13", loading[0]);
            Assert.Contains("ZALDAREX Tweaks (Jalmefen QoL) 0.9.4", loading[1]);
            Assert.Contains("Dvergr Banker", loading[2]);
            Assert.DoesNotContain(host.Output, l => l.Contains("could not be enabled") || l.StartsWith("[Error"));
            foreach (string module in new[] { "Roads", "RoadCarry", "SafeStamina", "SprintStamina", "FallDamage", "WildDifficulty",
                "WildDifficultyState", "Exploration", "ReplacementSync", "SharedMap", "Swimming", "QuickSlots", "EquipmentSlots",
                "EquipmentPanel", "DedicatedInventory", "StationFill", "StorageGridLayout", "Wisp", "Farming", "MagnetTrinket",
                "StorageRune", "RaidRune" })
                Assert.Contains(host.Output, l => l.EndsWith("] " + module + " ready."));
        }

        [Fact]
        public void AModuleTurnedOffInConfigStandsDownAtStart()
        {
            // A fresh root keeps this config edit away from the shared host's files.
            string root = Fixture.NewRoot();
            Fixture.WriteConfig(root, "com.quabebex.valrefen", ("FallDamage", "Enabled", "false"));
            string output = Fixture.Run(root, new string[0]);
            Assert.Contains("FallDamage disabled in config.", output);
            Assert.Contains("Roads ready.", output);
        }
    }
}
