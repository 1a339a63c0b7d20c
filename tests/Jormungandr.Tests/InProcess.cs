using System;
using System.IO;
using ValheimHost;
using Xunit;

namespace Jormungandr.Tests
{
    // One world started in this process by the host's own start, for tests that read the game's state.
    public sealed class InProcessWorld
    {
        public InProcessWorld() { Host.Start(Path.Combine(Path.GetTempPath(), "jorm-inproc-" + Guid.NewGuid().ToString("N"))); }
    }

    [CollectionDefinition("in-process world")]
    public sealed class InProcessCollection : ICollectionFixture<InProcessWorld> { }
}
