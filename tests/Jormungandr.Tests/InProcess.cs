using System;
using System.IO;
using ValheimHost;
using Xunit;

namespace Jormungandr.Tests
{
    // One world started in this process by the host's own start, for tests that read the game's state.
    public sealed class InProcessWorld
    {
        // The development keys are on, as a tester sets them in the config file.
        public InProcessWorld()
        {
            string root = Path.Combine(Path.GetTempPath(), "jorm-inproc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "custom.jormungandr.worldserpent.cfg"),
                "[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n");
            Host.Start(root);
        }
    }

    [CollectionDefinition("in-process world")]
    public sealed class InProcessCollection : ICollectionFixture<InProcessWorld> { }
}
