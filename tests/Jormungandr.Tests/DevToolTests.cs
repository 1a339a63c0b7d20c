/*
 * Drives the full host with scripted keys, menu clicks and console commands, then checks the
 * output log, the config and the diagnostics folder. The constants are config sections combined
 * per test: Dev unlocks the development keys, F6 the combat controller menu, and Capture the
 * diagnostic log files. Serpent spawns a roaming serpent at sea before the test's own steps, and
 * WithSerpent appends those steps and a final quit.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Jormungandr.Tests.HostRun;

namespace Jormungandr.Tests
{
    // The development keys, menus, diagnostics and console commands, run from the start.
    public class DevToolTests
    {
        /// <summary>
        /// Config sections are plain text joined per test. Each ends in a newline, so any of them
        /// can follow another.
        /// </summary>
        const string Dev = "[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n";
        const string F6 = "[Development - Combat Controller]\nEnableF6Menu = true\n";
        const string Capture = "[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\n";

        /// <summary>
        /// Diagnostic part files and exports live under the save folder.
        /// </summary>
        static string Diagnostics(HostRun run) => Path.Combine(run.SaveFolder, "Diagnostics");

        /// <summary>
        /// Same sea spawn as the key tests: two F8 presses 30 s apart, then 20 s for the emergence.
        /// </summary>
        static readonly string[] Serpent = { "wait 1", "goto -1100 0", "wait 2", "key F8", "wait 30", "key F8", "wait 20" };
        static string[] WithSerpent(params string[] lines) => Serpent.Concat(lines).Append("quit").ToArray();

        [Fact]
        public void J09_F11ShowsAllFourArmourPiecesUntilPressedAgain()
        {
            // Three presses toggle on, off and on, so the fitting message appears exactly twice.
            HostRun run = With(Dev).Run("wait 1", "key F11", "wait 1", "key F11", "wait 1", "key F11", "wait 1", "quit");
            // All four armour pieces bind.
            Assert.True(run.Logged("[Jormungandr] Anprobe-Bindung: 4/4; fehlende Knochen: "), run.Output);
            Assert.Equal(2, run.Output.Split('\n').Count(l => l.Contains("[Jormungandr] Rüstungsanprobe: 4 gebundene Meshes.")));
        }

        [Fact]
        public void J11_J89_F6ButtonsRunTheRealAttackAndTheQueuedDiveOnTheSerpent()
        {
            // Moves close, raises stats and provokes with F9, cancels queued actions and bites. It
            // then queues the full dive demo and finally switches on automatic combat.
            HostRun run = With(Dev + F6 + Capture).Run(WithSerpent("goto -1060 0", "key F7", "key F9", "key F6", "click Aktionen abbrechen",
                "wait 6", "click Biss", "wait 5", "key F6", "click Dive", "click Dive-Komplettdemo", "wait 20", "key F6", "click Automatischer Kampf", "wait 1"));
            Assert.True(run.Logged("| F6_REAL_ATTACK | id=Head_Biss started=True"), run.Output);
            // The provoked serpent starts the boss track from the shipped bank (J89).
            Assert.True(run.Logged("| AUDIO_MUSIC_READY | music_boss"), run.Output);
            Assert.True(run.Logged("| F6_QUEUE_START | name=Dive-Komplettdemo kind=Dive damage=True"), run.Output);
            Assert.True(run.Logged("| F6_QUEUE_END | name=Dive-Komplettdemo started=true"), run.Output);
            Assert.True(run.Logged("| DIVE_SKILL_START | skill=HeadBurst"), run.Output);
            // Automatic combat is on while the menu is still open, outside a hatred fight.
            Assert.True(run.Logged("| COMBAT_AUTO_STATE | enabled=True hatred=False menuOpen=True"), run.Output);
        }

        [Fact]
        public void J12_F6WorldButtons()
        {
            // With no serpent present, the hatred Ragnarök preview is started. The two seek
            // buttons then jump to 9:55 and 11:53, which are 595 s and 713 s, as the seek lines
            // confirm.
            HostRun preview = With(Dev + F6 + Capture).Run("wait 1", "key F6", "click Werkzeuge", "click Hass-Ragnarök auslösen", "wait 2",
                "click Supernova · 9:55", "wait 1", "click Letzte Sekunden · 11:53", "wait 10", "click Diagnose", "click Extremaufnahme · 90 s",
                "wait 1", "quit");
            Assert.True(preview.Logged("| RAGNAROK_F6_START | hatred=True preview=true rewards=false"), preview.Output);
            Assert.True(preview.Logged("| RAGNAROK_DEBUG_SEEK | seconds=595.0") && preview.Logged("| RAGNAROK_DEBUG_SEEK | seconds=713.0"), preview.Output);
            Assert.True(preview.Logged("| HASS_GREAT_DARKNESS | state=start"), preview.Output);
            Assert.True(preview.Logged("| EXTREME_TRACE_START | seconds=90"), preview.Output);
            // A second run, with a serpent present, resets the blessing and respawn state, spawns
            // a ranged blob, plays a bank entry from the sound test and kills the boss.
            HostRun run = With(Dev + F6 + Capture).Run(WithSerpent("key F6", "click Werkzeuge", "click Segen-Testfreigabe zurücksetzen",
                "click Fernkampf-Beule erzeugen", "click Audio · 86 Einträge · Soundtest öffnen", "click ←", "click Anhören (lokal)",
                "click Boss sofort töten · Ragnarök testen", "wait 5", "key F6", "click Werkzeuge",
                "click Boss-Respawn-Cooldown zurücksetzen", "wait 1"));
            Assert.True(run.Logged("| DEBUG_BLESSING_RESET |"), run.Output);
            Assert.True(run.Logged("| RANGED_BLOB_DEBUG_SPAWN |"), run.Output);
            // The local listen in the sound test plays music_ragnarok_pressure.
            Assert.True(run.Logged("| AUDIO_MUSIC_READY | music_ragnarok_pressure"), run.Output);
            // The instant kill leads to a normal, non-preview Ragnarök.
            Assert.True(run.Logged("| RAGNAROK_DEBUG_KILL |") && run.Logged("| RAGNAROK_START | variant=normal preview=False"), run.Output);
            Assert.True(run.Logged("| RESPAWN_DEBUG_RESET | scope=local"), run.Output);
        }

        [Fact]
        public void J05_F7RaisesHealthStaminaAndEitrAndRestoresThem()
        {
            // Two presses: on, then off.
            HostRun run = With(Dev).Run("wait 1", "key F7", "wait 1", "key F7", "wait 1", "quit");
            // Defaults are 10000 HP and 3000 stamina and Eitr. Switching off restores 25, 50 and
            // 0.
            Assert.True(run.Logged("F7 ON: HP max=10000 | stamina max=3000 | Eitr max=3000"), run.Output);
            Assert.True(run.Logged("F7 HP initialized: current=10000 max=10000"), run.Output);
            Assert.True(run.Logged("F7 Eitr initialized: current=3000 max=3000"), run.Output);
            Assert.True(run.Logged("F7 OFF: HP max=25 | stamina max=50 | Eitr max=0"), run.Output);
        }

        [Fact]
        public void J92_CaptureWritesJormdiagLinesAndAPartFile()
        {
            // Capture is on without the development keys. Six seconds are enough for the boot line
            // and a boss sample.
            HostRun run = With(Capture).Run("wait 6", "quit");
            Assert.True(run.Logged("[JORMDIAG]") && run.Logged("| BOOT | diagnostics=enabled"), run.Output);
            // Single also proves that only one first part file was written. The wildcard covers
            // the varying middle of the name.
            string part = Directory.GetFiles(Diagnostics(run), "Jormungandr_0.13.513_client_*_part01.log").Single();
            string text = File.ReadAllText(part);
            Assert.Contains("| BOSS | absent", text);
            Assert.Contains("| SHUTDOWN |", text);
        }

        [Fact]
        public void J92_AnIoErrorStopsOnlyTheFileOutput()
        {
            HostRun run = With(Capture);
            // A plain file sits where the Diagnostics folder should go, so creating the folder
            // fails with an IO error.
            Directory.CreateDirectory(run.SaveFolder);
            File.WriteAllText(Diagnostics(run), "not a folder");
            run.Run("wait 6", "quit");
            // File output stops, but console capture goes on to log the shutdown.
            Assert.True(run.Logged("[JORMDIAG] File logging disabled after IO error"), run.Output);
            Assert.True(run.Logged("| SHUTDOWN | diagnostics closed"), run.Output);
        }

        [Fact]
        public void J93_F12MenuSwitchesCaptureOnMarksTracesAndExportsAZip()
        {
            // Only EnableDiagnosticMenu is set, so capture is switched on from the F12 menu, not
            // from the config.
            HostRun run = With("[Diagnostics]\nEnableDiagnosticMenu = true\n").Run("wait 1", "key F12", "click Enable capture", "wait 1",
                "click Place log marker", "click 90 second extreme trace", "wait 1", "click Export logs as ZIP", "key F12", "quit");
            Assert.True(run.Logged("| LIVE_CAPTURE_START | local=true"), run.Output);
            Assert.True(run.Logged("| USER_MARKER | number=001"), run.Output);
            Assert.True(run.Logged("| EXTREME_TRACE_START | seconds=90"), run.Output);
            // The export writes exactly one zip into Diagnostics/Exports.
            Assert.Single(Directory.GetFiles(Path.Combine(Diagnostics(run), "Exports"), "*.zip"));
        }

        [Fact]
        public void J93_F12WithoutTheMenuSettingOpensNothing()
        {
            // With the default config, F12 and the click do nothing and no Diagnostics folder
            // appears.
            HostRun run = new HostRun().Run("wait 1", "key F12", "click Enable capture", "wait 1", "quit");
            Assert.False(run.Logged("LIVE_CAPTURE_START"), run.Output);
            Assert.False(Directory.Exists(Diagnostics(run)));
        }

        [Fact]
        public void J94_to_J98_ConsoleCommands()
        {
            // Order matters. jrm_wanderer_reset is tried before devcommands and refused. After
            // devcommands the trust test runs twice, followed by the status, attention and memory
            // finale commands and a final reset.
            HostRun run = With(Dev).Run("wait 1", "console jrm_net_motion_test", "console jrm_wanderer_reset", "console devcommands",
                "console jrm_wanderer_trust_test", "console jrm_wanderer_trust_test", "console jrm_wanderer_trust_status",
                "console jrm_wanderer_attention_test", "console jrm_wanderer_memory_finale", "console jrm_wanderer_reset", "wait 1", "quit");
            Assert.True(run.Logged("[Jormungandr] NET_MOTION_TEST PASS samples="), run.Output);
            Assert.True(run.Logged("Command requires devcommands: jrm_wanderer_reset"), run.Output);
            // The two trust-test runs log 40, then 100.
            Assert.True(run.Logged("Wanderer test trust: 40.") && run.Logged("Wanderer test trust: 100."), run.Output);
            // The status after the second run reads 100 of 350, tier 2.
            Assert.True(run.Logged("WANDERER_TRUST_TEST: Wanderer trust=100/350 tier=2"), run.Output);
            Assert.True(run.Logged("Wanderer: all 20 attention topics queued. Use a disposable test character."), run.Output);
            Assert.True(run.Logged("Memory miniature: original age 570/720; supernova in 15 seconds."), run.Output);
            // The last reset clears the chronicle back to 0 of 5.
            Assert.True(run.Logged("WANDERER_CHRONICLE_RESET:") && run.Logged("Wanderer: 0/5. Character chronicle"), run.Output);
        }

        [Fact]
        public void J10_F6MenuOpensBlocksInputAndClosesAltF6MarksAltShiftF6ExportsAZip()
        {
            // Opens and closes F6, marks with Alt+F6 and exports with Alt+Shift+F6. It then holds
            // W for 6 s, first with the menu open and then with it closed.
            HostRun run = With(Dev + F6 + Capture).Run("wait 1", "key F6", "wait 1", "key F6", "wait 1", "key LeftAlt+F6",
                "key LeftAlt+LeftShift+F6", "wait 1", "key F6", "hold W 6", "key F6", "hold W 6", "quit");
            Assert.True(run.Logged("| COMBAT_UI | open=true"), run.Output);
            Assert.True(run.Logged("| COMBAT_UI | open=false reason=menu_closed"), run.Output);
            Assert.True(run.Logged("MessageHud: [Center] Logmarke #001"), run.Output);
            Assert.True(run.Logged("MessageHud: [Center] Testlogs gesichert:"), run.Output);
            Assert.Single(Directory.GetFiles(Path.Combine(Diagnostics(run), "Exports"), "*.zip"));
            // W walks the player only while the menu is closed (samples every 5 s).
            string[] log = File.ReadAllLines(Directory.GetFiles(Diagnostics(run), "*_part01.log").Single())
                .Where(l => l.Contains("| COMBAT_UI | open=") || l.Contains("| PLAYER |")).ToArray();
            // Tracks the last open state seen. Player samples before the first menu line count as
            // closed and are not checked.
            bool open = false;
            foreach (string line in log)
                if (line.Contains("| COMBAT_UI |")) open = line.Contains("open=true");
                else if (open) Assert.Contains("pos=(0.000,55.000,0.000)", line);
            // The last kept line comes after walking with the menu closed and must not show that
            // position.
            Assert.DoesNotContain("pos=(0.000,55.000,0.000)", log.Last());
        }

        [Fact]
        public void J13_ShieldProbeDamageRunOverAllProfilesAndProfileProbe()
        {
            // F7 comes first because the damage run needs its raised caps. Then comes a shield
            // probe of 80 blunt damage over 3 s, and the all-profile damage run with 440 s to
            // finish.
            HostRun run = With(Dev + F6 + Capture).Run("wait 1", "key F7", "wait 1", "key F6", "click Werkzeuge", "click Schadensproben",
                "click Schildprobe · 80 Wuchtschaden in 3 s", "wait 4", "key F6", "click Werkzeuge", "click Schadensproben",
                "click DMG-Lauf · alle Profile", "wait 440", "quit");
            Assert.True(run.Logged("| F6_SHIELD_PROBE | rawDamage=80 channel=Blunt"), run.Output);
            // All 113 expected profiles complete.
            Assert.True(run.Logged("status=COMPLETE completed=113 expected=113 hpLoss=113"), run.Output);
            // A second run near the serpent probes a single zone instead of running every profile.
            HostRun probe = With(Dev + F6 + Capture).Run(WithSerpent("goto -1060 0", "key F7", "key F6", "click Werkzeuge", "click Schadensproben",
                "click Fight_Zone_Heckwasser · 48", "wait 4"));
            Assert.True(probe.Logged("| F6_DAMAGE_PROBE | source=Fight_Zone_Heckwasser sample=16"), probe.Output);
            // 10000 − 9928 = 72 HP taken from the F7-raised 10000.
            Assert.True(probe.Logged("| DAMAGE_RESULT | source=Fight_Zone_Heckwasser before=10000.000 after=9928.000"), probe.Output);
        }

        [Fact]
        public void J13_TheDamageRunNeedsTheF7CapAndF7OnlyStopsIt()
        {
            // The first run click comes before F7 and must not begin. After F7 a second click
            // begins a run, and the later F7 press aborts it.
            HostRun run = With(Dev + F6 + Capture).Run("wait 1", "key F6", "click Werkzeuge", "click Schadensproben",
                "click DMG-Lauf · alle Profile", "key F6", "key F7", "wait 1", "key F6", "click Werkzeuge", "click Schadensproben",
                "click DMG-Lauf · alle Profile", "wait 5", "key F7", "wait 1", "quit");
            // Only one BEGIN line appears, because the click without the F7 cap was refused.
            Assert.Single(run.Output.Split('\n'), l => l.Contains("F6_DMG_RUN_BEGIN"));
            Assert.True(run.Logged("status=ABORTED") && run.Logged("reason=F7_cancel_cap_retained"), run.Output);
            // Only the output before network shutdown is searched, so the F7 press that stopped
            // the run must not have switched the caps off.
            Assert.DoesNotContain("F7 OFF", run.Output.Substring(0, run.Output.IndexOf("ZNet: shutdown")));
        }

        [Fact]
        public void F7CapsAreClampedToTheirRanges()
        {
            // The caps are out of range: health 50 is too low, and stamina 50000 and Eitr 99999
            // are too high.
            HostRun run = With(Dev + "[Development - Health Test]\nMaximumHealth = 50\nMaximumStamina = 50000\nMaximumEitr = 99999\n")
                .Run("wait 1", "key F7", "wait 1", "quit");
            // Health rises to 100 and stamina and Eitr drop to 20000, and the current values fill
            // to the clamped maxima.
            Assert.True(run.Logged("F7 ON: HP max=100 | stamina max=20000 | Eitr max=20000"), run.Output);
            Assert.True(run.Logged("F7 status: HP 100/100 | stamina 20000/20000 | Eitr 20000/20000"), run.Output);
        }

        [Fact]
        public void DeepLoggingWithoutTheCaptureOptInWritesNothing()
        {
            // Deep logging is set, but AllowDiagnosticCapture is not.
            HostRun run = With("[Diagnostics]\nEnableDeepLogging = true\n").Run("wait 6", "quit");
            Assert.False(run.Logged("[JORMDIAG]"), run.Output);
            Assert.False(Directory.Exists(Diagnostics(run)));
        }

        [Fact]
        public void WithoutDevelopmentToolsOnlyTheWandererResetIsRegistered()
        {
            // Even after devcommands, the development commands are unknown; only
            // jrm_wanderer_reset runs.
            HostRun run = new HostRun().Run("wait 1", "console devcommands", "console jrm_net_motion_test", "console jrm_wanderer_trust_test",
                "console jrm_wanderer_attention_test", "console jrm_wanderer_reset", "quit");
            Assert.True(run.Logged("Unknown command: jrm_net_motion_test") && run.Logged("Unknown command: jrm_wanderer_trust_test"), run.Output);
            Assert.True(run.Logged("Unknown command: jrm_wanderer_attention_test"), run.Output);
            Assert.True(run.Logged("Wanderer: 0/5. Character chronicle"), run.Output);
        }
    }
}
