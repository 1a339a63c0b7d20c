/*
 * Checks the sound bank reader. JormAudioBank.Parse turns tab-separated bank text into keyed
 * entries and names a bad row by its line number. Wave decodes a 16-bit PCM WAV into float
 * samples, and Point reads a pipe-separated five-number position. Two scenarios go further: one
 * launches the full host from a copied program folder whose bank is broken, and the other drives
 * the shared in-process world to a storm's end and polls for its closing tone.
 */
using System;
using System.IO;
using System.Linq;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;
using Object = UnityEngine.Object;

namespace Jormungandr.Tests
{
    // The sound bank's rows and WAV files as JormAudioBank reads them from the audio folder, and a bad bank (J88).
    public class AudioTests
    {
        [Fact]
        public void TheBankFileAndItsWavAreReadAndBadRowsNamed()
        {
            // A fresh GUID-named folder per run keeps parallel runs from sharing the bank and WAV
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "jorm-audio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Seven tab fields per row: key, bus, file, near, far, gain, cooldown. The leading #
            // line and the blank line must both be skipped, which the two-key assertion below
            // proves.
            File.WriteAllText(Path.Combine(folder, "bank.tsv"), "# key bus file near far gain cooldown\nhorn_call\teffects\thorn_call.wav\t0\t0\t1\t2\n\nmusic_boss\tmusic\tboss.ogg\t0\t0\t0.8\t0\n");
            // ToDictionary would also throw on a duplicate key, so the two rows must carry
            // different keys.
            var bank = JormAudioBank.Parse(File.ReadAllText(Path.Combine(folder, "bank.tsv"))).ToDictionary(e => e.Key, e => e.Value);
            Assert.Equal(new[] { "horn_call", "music_boss" }, bank.Keys);
            Assert.Equal("music", bank["music_boss"].Bus);
            Assert.Equal(2f, bank["horn_call"].Cooldown);
            // ToList forces the whole sequence, so the error surfaces inside the lambda even if
            // Parse reads lazily. The first row is valid, so the message must name the second row,
            // counting from 1.
            var escape = Assert.Throws<InvalidDataException>(() => JormAudioBank.Parse("a\teffects\tok.wav\t0\t0\t1\t0\nb\teffects\t../x.wav\t0\t0\t1\t0").ToList());
            Assert.Contains("line 2", escape.Message);
            // A negative gain is refused in the same way.
            Assert.Throws<InvalidDataException>(() => JormAudioBank.Parse("a\teffects\ta.wav\t0\t0\t-1\t0").ToList());

            using (var wav = new BinaryWriter(File.Create(Path.Combine(folder, "horn_call.wav"))))
            {
                // The RIFF size is 36 + 4, covering everything after the first 8 bytes: 36 header
                // bytes plus 4 data bytes. The fmt chunk is 16 bytes long.
                wav.Write("RIFF".ToCharArray()); wav.Write(36 + 4); wav.Write("WAVEfmt ".ToCharArray()); wav.Write(16);
                // The format is PCM (1), 2 channels, 22050 Hz and 16 bits. The byte rate is 22050
                // × 4 and the block align is 4, because each frame holds two 2-byte samples.
                wav.Write((short)1); wav.Write((short)2); wav.Write(22050); wav.Write(22050 * 4); wav.Write((short)4); wav.Write((short)16);
                // One stereo frame of 4 data bytes: 16384 and -32768.
                wav.Write("data".ToCharArray()); wav.Write(4); wav.Write((short)16384); wav.Write((short)-32768);
            }
            var (samples, channels, rate) = JormAudioBank.Wave(File.ReadAllBytes(Path.Combine(folder, "horn_call.wav")));
            // Samples come out scaled by 1/32768: 16384 gives 0.5 and -32768 gives -1, in stored
            // order.
            Assert.Equal(new[] { 0.5f, -1f }, samples);
            Assert.Equal((2, 22050), (channels, rate));
            // Three bytes cannot hold a header, so decoding throws rather than returning nothing.
            Assert.Throws<InvalidDataException>(() => JormAudioBank.Wave(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void AnAudioPointNeedsFiveFiniteNumbers()
        {
            // Fields in order: x, y, z, gain, pitch.
            Assert.True(JormAudioBank.Point("1|2.5|-3|0.8|1", out float x, out float y, out float z, out float gain, out float pitch));
            Assert.Equal((1f, 2.5f, -3f, 0.8f, 1f), (x, y, z, gain, pitch));
            // A NaN field and a four-field point both make Point return false.
            Assert.False(JormAudioBank.Point("1|2|3|NaN|1", out _, out _, out _, out _, out _));
            Assert.False(JormAudioBank.Point("1|2|3|4", out _, out _, out _, out _, out _));
        }

        // The plug-in reads audio/bank.tsv beside its DLL, so this run plays from a copy of the program whose bank has a bad row:
        // the whole sound service stays off and the fight plays its synthesized cues.
        [Fact]
        public void J88_ABadBankSilencesTheServiceAndTheFightPlaysItsSynthesizedCues()
        {
            // Bin is pointed at a private folder under the run's root, so the broken bank below
            // never touches the test output folder.
            var run = new HostRun();
            run.Bin = Path.Combine(run.Root, "bin");
            // File.Copy throws on an existing target, so the bin folder must start empty. Relative
            // paths keep subfolders such as audio in place.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(run.Bin, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            File.WriteAllText(Path.Combine(run.Bin, "audio", "bank.tsv"), "horn_call\teffects\thorn_call.wav\t0\t0\t1\n");
            run.Configured("[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n[Development - Combat Controller]\nEnableF6Menu = true\n" +
                "[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\n");
            // Spawns the serpent at sea with two F8 presses 30 s apart, then moves close, raises
            // the player's stats with F7 and hits with F9. Finally it opens F6, cancels running
            // actions and triggers the bite.
            run.Run("wait 1", "goto -1100 0", "wait 2", "key F8", "wait 30", "key F8", "wait 20", "goto -1060 0", "key F7", "key F9", "wait 3",
                "key F6", "click Aktionen abbrechen", "wait 8", "click Biss", "wait 5", "quit");
            Assert.True(run.Logged("AUDIO_BANK_ERROR: bank.tsv line 1 is malformed"), run.Output);
            // The bite's cue still reaches the combat log although the sound service is off.
            Assert.True(run.Logged("| COMBAT_CUE | cue=BiteInhale"), run.Output);
            // Even with audio off, the volume and track settings are written to the config.
            string config = File.ReadAllText(run.ConfigFile);
            foreach (string key in new[] { "EffectsVolume", "HornVolume", "MusicVolume", "AmbienceVolume", "UseAlternateBossTrack" })
                Assert.Contains(key + " = ", config);
        }
    }

    // The storm's soundscape read in the shared in-process world (J89).
    [Collection("in-process world")]
    public class AudioStateTests
    {
        // A storm started and moved to its last seconds as the F6 buttons do: it ends and destroys itself, and the
        // aftermath tone still sounds once.
        [Fact]
        public void J89_TheAftermathTonePlaysOnceTheStormHasEnded()
        {
            // Starts the storm as the F6 button does. One second lets it run before the jump.
            JormungandrRagnarok.DebugBegin(false);
            Host.Wait(1f);
            // 713 s is 11:53, the same point the F6 last-seconds button seeks to.
            JormungandrRagnarok.Active.DebugSeek(713f);
            AudioSource tone = null;
            // Polls one frame at a time, for up to 750 frames, and stops as soon as the tone's
            // AudioSource exists.
            for (int frame = 0; frame < 750 && tone == null; frame++)
            {
                Host.Frames(1);
                tone = Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.name == "Jorm sound aftermath_tone");
            }
            // Active is null once the storm has ended and destroyed itself.
            Assert.Null(JormungandrRagnarok.Active);
            Assert.NotNull(tone);
        }
    }
}
