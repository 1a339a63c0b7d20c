/*
 * Starts the host with default settings and then with the world open to others, and checks the
 * start log, the sound bank report, the settings file with its sections and a clean shutdown. A
 * second closed run shows that the singleplayer warning comes only from an open world, and only
 * once.
 */
using System.IO;
using Xunit;

namespace Jormungandr.Tests
{
    public class StartTests
    {
        [Fact]
        public void J01_J02_J03_PluginLoadsWritesItsSettingsAndSavesOnExit()
        {
            HostRun run = new HostRun().Run("wait 1", "quit");
            Assert.True(run.Logged("Jormungandr 0.13.513 / FinalSolo loaded"), run.Output);
            // The shipped sound bank (J88): every row read, every placeholder clip decoded.
            Assert.True(run.Logged("AUDIO_BANK_READY: entries=86 horn=True"), run.Output);
            Assert.DoesNotContain("AUDIO_CLIP_ERROR", run.Output);
            string config = File.ReadAllText(run.ConfigFile);
            Assert.Contains("[Development]", config);
            Assert.Contains("[Boss]", config);
            Assert.DoesNotContain("Jormungandr subsystem", run.Output);
            Assert.True(run.Logged("ZNet: shutdown"), run.Output);
        }

        [Fact]
        public void J04_AWorldOpenToOthersGetsTheSingleplayerWarningOnce()
        {
            HostRun run = new HostRun { Open = true }.Run("wait 3", "quit");
            string warning = "Jormungandr: SINGLEPLAYER ONLY — start a local world without a server.";
            // Split by line so that Single counts lines: the warning shows exactly once in the
            // three open seconds.
            Assert.Single(run.Output.Split('\n'), l => l.Contains(warning));
            Assert.DoesNotContain(warning, new HostRun().Run("wait 3", "quit").Output);
        }
    }
}
