using System.IO;
using System.Linq;
using StandIn.Host;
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
            string[] loading = host.Output.Where(l => l.Contains("] Loading [")).ToArray();
            Assert.Equal(3, loading.Length);
            Assert.Contains("ZALDAREX Tweaks 1.5.13", loading[0]);
            Assert.Contains("ZALDAREX Tweaks (Jalmefen QoL) 0.9.4", loading[1]);
            Assert.Contains("Dvergr Banker", loading[2]);
            Assert.DoesNotContain(host.Output, l => l.Contains("could not be enabled") || l.StartsWith("[Error"));
            foreach (string module in new[] { "Roads", "RoadCarry", "SafeStamina", "SprintStamina", "FallDamage", "WildDifficulty", "DedicatedInventory", "StationFill" })
                Assert.Contains(host.Output, l => l.EndsWith("] " + module + " ready."));
        }
    }
}
