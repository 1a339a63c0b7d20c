/*
 * Plays whole scripted host runs and checks their logs and save files. SummonRuns is the xUnit
 * class fixture: its constructor plays both starts once on one HostRun and keeps the two outputs
 * and the encounter and home records read between them, and every SummonTests fact only reads
 * them. The file checks in SummonTests therefore see the save folder as the restart left it.
 * SummonStateTests starts its own runs and calls the lifecycle, reward, patrol and respawn rules
 * directly with worked numbers.
 */
using System;
using System.IO;
using System.Text;
using JormungandrWorldSerpent;
using UnityEngine;
using Xunit;

namespace Jormungandr.Tests
{
    // One world played twice: the horn is crafted and blown (first start), then the host restarts on the same folder,
    // the saved serpent comes back, is killed from the F6 menu, and its storm runs to the end and the epilogue. The player
    // waits 10 m from the death point while the depth scale rises there, and takes it with E.
    public sealed class SummonRuns
    {
        /// <summary>
        /// One configured run serves both starts, so the restart opens the save folder the first
        /// start wrote.
        /// </summary>
        internal readonly HostRun Run = Config(new HostRun());
        internal readonly string First, Restart, Encounter, Home;

        /// <summary>
        /// The development text goes inside the [Development] section, before the next section
        /// header, so callers add keys there such as SimulatedHitDamage; each added key must end in
        /// a line break.
        /// </summary>
        internal static HostRun Config(HostRun run, string development = "") =>
            run.Configured("[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n" + development +
                "[Development - Combat Controller]\nEnableF6Menu = true\n[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\n");

        /// <summary>
        /// Opens the F6 menu on its Werkzeuge tab; scripts splice it in with the collection spread.
        /// </summary>
        internal static readonly string[] Menu = { "key F6", "wait 1", "click Werkzeuge", "wait 1" };

        public SummonRuns()
        {
            // Gathers the forge materials, builds, crafts and blows the horn, waits 35 s for the
            // rise, moves to -1100 0 and blows again after 25 s, so that the second use meets the
            // already-in-the-world refusal.
            First = Run.Run("give Stone 40", "give Iron 16", "give Bronze 8", "give BoneFragments 20", "give Wood 10", "give Coal 8",
                "build Jormungandr_Weltenschmiede_Rebuilt", "craft Jormungandr_HornDerTiefe", "use Jormungandr_HornDerTiefe", "wait 35",
                "goto -1100 0", "wait 25", "use Jormungandr_HornDerTiefe", "wait 1", "quit").Output;
            // Both records are read between the runs, because the restart kills the serpent and
            // the encounter record no longer exists afterwards.
            Encounter = File.ReadAllText(Path.Combine(Run.SaveFolder, "encounter_1.txt"));
            Home = File.ReadAllText(Path.Combine(Run.SaveFolder, "worldhome_1.txt"));
            // Goes near, then to 500 0 long enough for the serpent to be unloaded, and back so it
            // resumes twice. It then kills it from F6 and blows a fresh horn into the cooldown,
            // waits 10 m from the head trophy, and skips the storm clock with the Falscher Morgen
            // entry. Last it closes the menu, walks up to the depth scale and takes it with E.
            Restart = Run.Run([ "goto -1100 0", "wait 5", "goto 500 0", "wait 12", "goto -300 0", "wait 2", "goto -1100 0", "wait 25", .. Menu, "click Boss sofort töten · Ragnarök testen", "wait 10",
                "give Jormungandr_HornDerTiefe", "use Jormungandr_HornDerTiefe", "goto Jormungandr_Kopftrophaee 10", "wait 55", .. Menu, "click Falscher Morgen · 10:49", "wait 75", "key F6", "wait 1",
                "goto Jormungandr_Tiefenschuppe 15.5", "wait 9", "goto Jormungandr_Tiefenschuppe", "wait 12", "interact Jormungandr_Tiefenschuppe", "goto -600 0", "wait 6", "quit" ]).Output;
        }
    }

    public class SummonTests : IClassFixture<SummonRuns>
    {
        private readonly SummonRuns w;
        public SummonTests(SummonRuns runs) { w = runs; }

        private static void Has(string output, params string[] lines)
        {
            // Ordinal comparison keeps the umlauts and the '·' exact; a failure message carries
            // the whole output.
            foreach (string line in lines) Assert.True(output.Contains(line, StringComparison.Ordinal), line + "\n" + output);
        }

        private static int At(string output, string line)
        {
            // Returns the first occurrence and fails when the line is missing, so order checks
            // compare first occurrences.
            int i = output.IndexOf(line, StringComparison.Ordinal);
            Assert.True(i >= 0, line + "\n" + output);
            return i;
        }

        [Fact]
        public void J14_TheHornCraftedAtTheForgeSummonsAndMarksTheSerpent()
        {
            Has(w.First, "InventoryGui: crafted Jormungandr_HornDerTiefe x1", "HORN_INPUT route=native_use", "HORN_AUDIO played=True",
                "HORN OF THE DEEP - BOSS SUMMONED: Distance 1035 m · to the west", "HORN_ENCOUNTER_CREATED",
                "Minimap: pin Boss 'Jormungandr - Boss'");
            Assert.StartsWith("JORM4|", w.Encounter);
        }

        [Fact]
        public void TheHornIsRefusedWhileASerpentIsTrackedAndDuringTheCooldown()
        {
            // The refusal follows the summon, so it comes from the second horn use in the first
            // start.
            Assert.True(At(w.First, "JÖRMUNGANDR - ALREADY IN THE WORLD") > At(w.First, "BOSS SUMMONED"));
            Has(w.Restart, "HORN OF THE DEEP: Jörmungandr only returns 0", "HORN_INPUT rejected (see HUD)");
        }

        [Fact]
        public void J15_TheWorldHomeIsASafeDeepSeaCircleStoredForTheWorld()
        {
            Has(w.First, "[Jormungandr/v31.24 LOOP] Raster 1:", "BESTER KREIS GESPEICHERT: world=1 center=(-1435.0, 30.0, 0.0) radius=400m");
            // The home starts at -1035 0 because the circle's center x of -1435 plus its 400 m
            // radius gives -1035, the same first patrol point as in
            // ThePatrolCourseHeadsAlongItsCircleAndRebasesWithoutAJump.
            Assert.StartsWith("JORMHOME2|1|-1035|0|", w.Home);
        }

        [Fact]
        public void J17_TheSerpentIsBuiltAndRisesBeforeItsContactsTurnOn()
        {
            Has(w.First, "82-bone rig, 320 skinned renderers, 41 nonblocking hit triggers", "| BOSS_INIT |",
                "82 bones ascend over 15 seconds", "| EMERGENCE_END |");
            Assert.True(At(w.First, "EMERGENCE] COMPLETE") > At(w.First, "EMERGENCE_BEGIN"));
        }

        [Fact]
        public void J18_TheSaveHoldsTheCourseAndAFarIdleSerpentIsUnloaded()
        {
            // Field 10 of the record is Base64 text in UTF-8 holding the brain state, where the
            // patrol and stagger entries must appear.
            string state = Encoding.UTF8.GetString(Convert.FromBase64String(w.Encounter.Split('|')[10]));
            Assert.Contains("~PATROL445=", state);
            Assert.Contains("~STAGGER=", state);
            Has(w.First, "preserving saved encounter");
            // The unload comes from the restart's leg to 500 0.
            Has(w.Restart, "[Jormungandr/v31.10 REMOTE] 3D-Boss ausgeladen, Position und HP bleiben gespeichert.");
        }

        [Fact]
        public void J16_TheSavedSerpentComesBackAfterARestart()
        {
            int back = At(w.Restart, "[Jormungandr] Resumed saved natural encounter near the player.");
            Assert.True(back < At(w.Restart, "3D-Boss ausgeladen"));
            // The search starts past the first resume, so this finds a second resume after the
            // unload; IndexOf returns -1 when absent, which fails the check.
            Assert.True(w.Restart.IndexOf("Resumed saved natural encounter", back + 10, StringComparison.Ordinal) > 0);
        }

        [Fact]
        public void J19_TheSerpentHasItsMapPinAndFarWaterSign()
        {
            Has(w.First, "[Jormungandr/v31.10 MAP] Marker erstellt: Jormungandr - Boss", "[Jormungandr/v31.19 FERNZEICHEN] BOSS");
            Has(w.Restart, "[Jormungandr/v31.10 MAP] Marker erstellt: Tiefenschuppe");
            string sign = "FERNZEICHEN] BOSS Oberflaechenbewegung sichtbar bei ";
            // Searching from the unload reads the far sign of the unloaded serpent; the number
            // runs up to the next 'm' and must lie within 651 to 1000 m.
            int far = w.Restart.IndexOf(sign, At(w.Restart, "3D-Boss ausgeladen"), StringComparison.Ordinal) + sign.Length;
            Assert.InRange(int.Parse(w.Restart.Substring(far, w.Restart.IndexOf('m', far) - far)), 651, 1000);
        }

        [Fact]
        public void J35_AnF6KillStartsTheCooldownAndKeepsTheReward()
        {
            // 14400 s is the four-hour cooldown that
            // TheRespawnCooldownIsFourHoursAndARepeatKillKeepsItsDeadline computes.
            Has(w.Restart, "RESPAWN_STARTED | seconds=14400", "[Jormungandr] Boss besiegt. Todessequenz gestartet.", "RAGNAROK_REWARD_PENDING | stored=true");
            Assert.True(File.Exists(Path.Combine(w.Run.SaveFolder, "respawn_1.txt")));
            Assert.False(File.Exists(Path.Combine(w.Run.SaveFolder, "encounter_1.txt")));
        }

        [Fact]
        public void J51_J52_TheStormRisesWithItsLootAndTheDepthScaleAtOneMinute()
        {
            Has(w.Restart, "RAGNAROK_START | variant=normal preview=False seconds=720", "EnvMan: environment Jormungandr_Ragnarok_",
                "RAGNAROK_LOOT | item=Jormungandr_Kopftrophaee count=1", "RAGNAROK_LOOT | item=Schuppen count=20",
                "RAGNAROK_LOOT | item=Sturmsaat count=1", "RAGNAROK_VORTEX_MOVE", "RAGNAROK_HIDDEN_SCALE | early=true seconds=60",
                "DEEP SCALE: From the depths of the sea a scale came to light.", "Minimap: pin Icon3 'Deep scale'");
        }

        [Fact]
        public void J53_TheStormEndsClearsTheRewardAndTheEpilogueFollows()
        {
            // The clear weather must come after the false dawn at age 650, so the storm ended
            // through its own clock.
            Assert.True(w.Restart.IndexOf("EnvMan: environment Clear", At(w.Restart, "RAGNAROK_FALSE_DAWN | age=650"), StringComparison.Ordinal) > 0);
            Has(w.Restart, "RAGNAROK_END", "ItemDrop: picked up Tiefenschuppe x1", "Huginn: That one is fresh.", "Huginn: I have seen that one before.",
                "RAGNAROK_SHORE_SOUND");
            // The reward record is gone only once everything owed has been issued.
            Assert.False(File.Exists(Path.Combine(w.Run.SaveFolder, "reward_1.txt")));
        }
    }

    public class SummonStateTests
    {
        // F9 takes the serpent down to its floor, the Achtzaehne follows, both opened crests are broken, and F9 kills it.
        [Fact]
        public void J35_J51_ARealKillOwesTheHeartAndItsStormResumesAfterARestart()
        {
            HostRun run = SummonRuns.Config(new HostRun(), "SimulatedHitDamage = 56000\n");
            // F7 and F9 take the serpent to its floor, the 70 s wait covers the Achtzaehne, the
            // two crest hits end its barrier and a second F9 kills.
            string kill = run.Run("give Jormungandr_HornDerTiefe", "goto -1100 0", "use Jormungandr_HornDerTiefe", "wait 55", "key F7", "key F9",
                "wait 70", "hit Jörmungandrs rechtes Stirnhorn 1000", "wait 1", "hit Jörmungandrs linkes Stirnhorn 1000", "wait 3", "key F9",
                "wait 25", "quit").Output;
            foreach (string line in new[] { "ACHTZAEHNE_BARRIER_END | source=both_crests", "BOSS_DEATH_SEQUENCE | duration=14",
                "[Jormungandr] Boss besiegt.", "RAGNAROK_CHARACTER_UNLOCK: variant=normal", "SERPENT_HEART_DROP count=1" })
                Assert.Contains(line, kill);
            // The storm must start only after the heart has dropped.
            Assert.True(kill.IndexOf("RAGNAROK_START", StringComparison.Ordinal) > kill.IndexOf("SERPENT_HEART_DROP", StringComparison.Ordinal));
            // A second run on the same HostRun reopens the same save folder, so the pending reward
            // resumes.
            string again = run.Run("wait 5", "quit").Output;
            // 32 is the length of "RAGNAROK_REWARD_RESUME | issued=", so the rest of that line is
            // the issued number.
            string issued = again.Substring(again.IndexOf("RAGNAROK_REWARD_RESUME | issued=", StringComparison.Ordinal) + 32).Split('\n')[0];
            // Masking with 199 (128+64+4+2+1) requires those five bits and ignores the rest;
            // because they stay issued, the resumed storm logs no loot and no heart again.
            Assert.Equal(128 | 64 | 4 | 2 | 1, int.Parse(issued.Trim()) & (128 | 64 | 4 | 2 | 1));
            Assert.Contains("RAGNAROK_START | variant=normal preview=False", again);
            Assert.DoesNotContain("RAGNAROK_LOOT", again);
            Assert.DoesNotContain("SERPENT_HEART_DROP", again);
        }

        [Fact]
        public void J54_AHatredStormEndsInTheGreatDarkness()
        {
            string output = SummonRuns.Config(new HostRun()).Run([.. SummonRuns.Menu, "click Hass-Ragnarök auslösen", "wait 5",
                "click Letzte Sekunden · 11:53", "wait 10", "quit"]).Output;
            Assert.Contains("RAGNAROK_START | variant=hatred preview=True", output);
            Assert.Contains("[Jormungandr/CosmicNight] Sky handoff reused=True", output);
            Assert.Contains("HASS_GREAT_DARKNESS | state=start seconds=1800", output);
        }

        [Fact]
        public void AHandEditedRespawnRecordStopsTheHornWithItsOwnMessage()
        {
            var run = new HostRun();
            // The folder is made before the run so that the hand-written record is already there
            // at start.
            Directory.CreateDirectory(run.SaveFolder);
            File.WriteAllText(Path.Combine(run.SaveFolder, "respawn_1.txt"), "in 2 hours");
            string output = run.Run("give Jormungandr_HornDerTiefe", "use Jormungandr_HornDerTiefe", "wait 1", "quit").Output;
            Assert.Contains("HORN OF THE DEEP: The saved respawn state could not be read.", output);
            Assert.DoesNotContain("BOSS SUMMONED", output);
        }

        [Fact]
        public void ARewardRecordReadsBackAndImpossibleProgressIsRejected()
        {
            string token = Guid.NewGuid().ToString("N");
            // A record built by Reward reads back as the same token, issued bits, scales and
            // start.
            Assert.True(JormungandrLifecycleRules.TryReward(JormungandrLifecycleRules.Reward(token, 31, 20, 1797353903d),
                out string back, out int issued, out int scales, out double start));
            Assert.Equal((token, 31, 20, 1797353903d), (back, issued, scales, start));
            // Hand-written records are refused: issued values 16 and 256, and a token that is not
            // 32 hex digits.
            Assert.False(JormungandrLifecycleRules.TryReward(token + ":16:20", out _, out _, out _, out _));
            Assert.False(JormungandrLifecycleRules.TryReward(token + ":256:20:5", out _, out _, out _, out _));
            Assert.False(JormungandrLifecycleRules.TryReward("not-a-token:1:20", out _, out _, out _, out _));
            // With a start of 100 and a time of 103 the age is 3; a start of 0 gives minus the
            // third argument, here -14.
            Assert.Equal(3d, JormungandrLifecycleRules.ResumeAge(100d, 103d, 14d));
            Assert.Equal(-14d, JormungandrLifecycleRules.ResumeAge(0d, 103d, 14d));
        }

        [Fact]
        public void TheStormEndsOnlyOnceEveryOwedRewardIsOut()
        {
            // The third argument is taken from bit 16 of the flags; the last one requires both the
            // scales and the heart to be complete.
            bool Ends(int scales, int flags) => JormRagnarokArtRules.CanFinish(false, false, (flags & 16) != 0, flags,
                JormungandrPolishRules.RewardComplete(scales, flags) && JormungandrLifecycleRules.HeartComplete(flags));
            Assert.True(Ends(20, 31));
            // Flags 15 lack bit 16, so the storm does not end.
            Assert.False(Ends(20, 15));
            // Bit 128 without 64 keeps the storm going; with 64 it may end.
            Assert.False(Ends(20, 31 | 128));
            Assert.True(Ends(20, 31 | 128 | 64));
            // With 60 scales, flags 23 lack bit 8 and do not end the storm, while 31 does.
            Assert.False(Ends(60, 23));
            Assert.True(Ends(60, 31));
            // A true first argument ends the storm without any reward.
            Assert.True(JormRagnarokArtRules.CanFinish(true, false, false, 0, false));
        }

        [Fact]
        public void ThePatrolCourseHeadsAlongItsCircleAndRebasesWithoutAJump()
        {
            var course = OceanPatrolLoop.Make(new Vector3(-1435f, 30f, 0f), 400f, -1, 0f);
            // Distance 0 is the center plus the radius along +x, so (-1035, 30, 0).
            Assert.Equal(new Vector3(-1035f, 30f, 0f), course.Position(0f));
            foreach (float t in new[] { 0f, 300f, 1900f })
            {
                // A finite difference over half a unit must match Forward, so Forward is the rate
                // of Position per unit of t.
                Vector3 step = (course.Position(t + .5f) - course.Position(t)) / .5f;
                Assert.True((step - course.Forward(t)).magnitude < .01f, t + ": " + step + " vs " + course.Forward(t));
                // Rebasing at t makes the new course start where the old one was, without a jump.
                Assert.True((course.Rebase(t).Position(0f) - course.Position(t)).magnitude < .01f);
            }
            // A full circumference of 2π·400 ≈ 2513 units returns to the start, so t is a distance
            // along the circle.
            Assert.True((course.Position(2f * Mathf.PI * 400f) - course.Position(0f)).magnitude < .05f);
            // A sign of 0 becomes 1.
            Assert.Equal(1, OceanPatrolLoop.Make(Vector3.zero, 400f, 0, 0f).Sign);
        }

        [Fact]
        public void TheRespawnCooldownIsFourHoursAndARepeatKillKeepsItsDeadline()
        {
            // With no deadline a death at 1000 sets 15400; an existing deadline of 5000 is kept
            // even for a death at 9000.
            Assert.Equal(1000L + 14400L, JormungandrRespawnState.AfterDeath(0L, false, 1000L));
            Assert.Equal(5000L, JormungandrRespawnState.AfterDeath(5000L, true, 9000L));
            // 15400 - 1000 leaves 14400 s, shown as 04:00:00.
            Assert.Equal("04:00:00", JormungandrRespawnState.Format(JormungandrRespawnState.Remaining(15400L, 1000L)));
            // A fraction of a second shows as a full second.
            Assert.Equal("00:00:01", JormungandrRespawnState.Format(.2));
            Assert.False(JormungandrRespawnState.ValidDeadline(-1L));
        }
    }
}
