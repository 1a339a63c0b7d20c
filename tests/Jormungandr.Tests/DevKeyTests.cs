/*
 * Launches the host with development settings, moves the player to sea, presses function keys and
 * checks the log and the save folder. Dev builds the config and can place a replacement head
 * bundle into the plug-in's local test folder. Script wraps the test's keys between the sea move
 * and a final quit.
 */
using System.IO;
using Xunit;

namespace Jormungandr.Tests
{
    // The development keys F8, F9, F10 (J06, J07) and F3 (J08), played at sea far from the world centre.
    public class DevKeyTests
    {
        // The first key press starts the world's deep-sea search, the second one, 30 s later, acts.
        private static readonly string[] AtSea = { "goto -1100 0", "wait 2" };

        /// <summary>
        /// visualTest sets EnableLocalVisualTest. A non-null bundle text is written as
        /// jormungandr_head_preview in the local test plug-in folder for that run only.
        /// </summary>
        private static HostRun Dev(bool visualTest = true, string bundle = null)
        {
            HostRun run = HostRun.With("[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = " + (visualTest ? "true" : "false") + "\n");
            if (bundle != null)
            {
                string folder = Path.Combine(run.Root, "BepInEx", "plugins", "Jormungandr_LOCAL_TEST");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "jormungandr_head_preview"), bundle);
            }
            return run;
        }

        /// <summary>
        /// Every script starts at sea and ends with quit, so every run shuts the host down.
        /// </summary>
        private static string[] Script(params string[] keys) => [.. AtSea, .. keys, "quit"];

        [Fact]
        public void J06_F8SpawnsTheRoamingSerpentFromTheBundleAndSavesIt()
        {
            // The 20 s after the second press let the emergence finish before the log is read.
            HostRun run = Dev().Run(Script("key F8", "wait 30", "key F8", "wait 20"));
            Assert.True(run.Logged("F8: Spawned peaceful roaming Jormungandr (damage provokes)."), run.Output);
            Assert.True(run.Logged("ONE imported 82-bone rig, 320 skinned renderers, 41 nonblocking hit triggers"), run.Output);
            Assert.True(run.Logged("EMERGENCE] COMPLETE"), run.Output);
            // A spawned serpent is saved as preview_1.txt in the save folder.
            Assert.True(File.Exists(Path.Combine(run.SaveFolder, "preview_1.txt")), run.Output);
        }

        [Fact]
        public void J07_F9HitsForTheSimulatedDamageAndF10RemovesSerpentAndSave()
        {
            HostRun run = Dev().Run(Script("key F8", "wait 30", "key F8", "wait 20", "key F9", "wait 1", "key F10", "wait 1"));
            // 57400 − 56400 = 1000, the simulated hit that F9 deals.
            Assert.True(run.Logged("[Jormungandr/v31.34 F9] NEW boss HP 56400/57400"), run.Output);
            Assert.True(run.Logged("F10: Active local Jormungandr removed; corresponding save cleared."), run.Output);
            // F10 cleared the save, so the file is gone and shutdown has no encounter left to
            // preserve.
            Assert.False(File.Exists(Path.Combine(run.SaveFolder, "preview_1.txt")), run.Output);
            Assert.DoesNotContain("Jormungandr plugin shutdown: preserving saved encounter", run.Output);
        }

        [Fact]
        public void J08_F3StartsTheSwimPreviewAndRemovesItAgain()
        {
            // The 30 s between presses give the preview time to surface before the second F3
            // removes it.
            HostRun run = Dev().Run(Script("key F3", "wait 30", "key F3", "wait 1"));
            Assert.True(run.Logged("TRAIL START: 82 independent bones; length=405.00m"), run.Output);
            Assert.True(run.Logged("F3 spawned head v1.1 at SAFE DEEP OCEAN spawn"), run.Output);
            Assert.True(run.Logged("[Jormungandr/Spawn] F3 TEST - AUFTAUCHEN"), run.Output);
            Assert.True(run.Logged("[HeadPreview/v31.22 EMERGENCE] COMPLETE"), run.Output);
            Assert.True(run.Logged("F3 removed head v1.1 size preview."), run.Output);
        }

        [Fact]
        public void F8WithoutLocalVisualTestSpawnsNothing()
        {
            // With EnableLocalVisualTest off, the plug-in still loads, but neither press spawns
            // anything.
            HostRun run = Dev(visualTest: false).Run(Script("key F8", "wait 30", "key F8", "wait 2"));
            Assert.True(run.Logged("Jormungandr 0.13.513 / FinalSolo loaded"), run.Output);
            Assert.False(run.Logged("F8: Spawned"), run.Output);
            Assert.False(run.Logged("NEW BOSS"), run.Output);
        }

        [Fact]
        public void A_BundleWhoseJawIsNotUnderTheHeadIsRefused()
        {
            // Moves JAW_CTRL from under HEAD_CTRL to directly under RIG in the shipped bundle
            // text.
            string bundle = File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "jormungandr_head_preview"))
                .Replace("go RIG/HEAD_CTRL/JAW_CTRL", "go RIG/JAW_CTRL");
            HostRun run = Dev(bundle: bundle).Run(Script("key F8", "wait 30", "key F8", "wait 2"));
            Assert.True(run.Logged("JAW_CTRL fehlt oder hat eine unerwartete Rig-Hierarchie"), run.Output);
            // The spawn fails outright, and no other rig takes its place.
            Assert.True(run.Logged("[Jormungandr/v31.34 F8] New rig spawn failed. No fallback is enabled."), run.Output);
            Assert.False(run.Logged("F8: Spawned"), run.Output);
        }
    }
}
