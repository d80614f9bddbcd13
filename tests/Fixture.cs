using System;
using System.IO;
using StandIn.Host;
using Xunit;

namespace Zaldarex.Tests
{
    /// <summary>Starts the plug-ins through the example host in a fresh root folder.</summary>
    internal static class Fixture
    {
        internal static GameHost Start()
        {
            string root = Path.Combine(Path.GetTempPath(), "zaldarex-tests", Guid.NewGuid().ToString("N"));
            return GameHost.Start(root);
        }
    }

    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }
}
