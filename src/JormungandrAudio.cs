/*
 * Plays the mod's sound bank on the local client. At install, a tab-separated bank maps keys to
 * entries; effect clips are decoded from WAV files into cached AudioClips, and OGG music is
 * streamed in through Unity's web-request audio module. One-shots go through Play, which applies
 * distance culling, per-key cooldowns and a 24-voice cap; looping beds go through Loop and must be
 * refreshed every frame or they fade out. Each frame, Update refreshes voice volumes, derives
 * Ragnarok storm or boss-encounter cues and a wanted track, then TickMusic crossfades two music
 * sources and blocks the game's music while it holds the claim. Emit and PlayerSound also forward
 * cues to co-op peers, and Receive replays those cues locally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Single instance added to the plugin root by Install. Every static entry point goes through
    /// the instance field and does nothing, or returns null, when Install stopped early on a
    /// headless server or after a bank error.
    /// </summary>
    internal sealed class JormungandrAudio : MonoBehaviour
    {
        /// <summary>
        /// Set only by Install; cleared by Shutdown, a bank load failure or OnDestroy.
        /// </summary>
        private static JormungandrAudio instance;
        /// <summary>
        /// Reflection handles to non-public members of the game's music and audio managers. Each
        /// use below checks for null or uses a null-conditional call, so a member that cannot be
        /// found degrades to a fallback instead of throwing here.
        /// </summary>
        private static readonly FieldInfo MusicMixer = AccessTools.Field(typeof(MusicMan), "m_musicMixer");
        private static readonly FieldInfo AmbientMixer = AccessTools.Field(typeof(AudioMan), "m_ambientMixer");
        private static readonly FieldInfo MasterMusic = AccessTools.Field(typeof(MusicMan), "m_masterMusicVolume");
        private static readonly MethodInfo SfxVolume = AccessTools.Method(typeof(AudioMan), "GetSFXVolume");
        private static readonly MethodInfo StopMusic = AccessTools.Method(typeof(MusicMan), "StopMusic");
        /// <summary>
        /// Bound in Install before the headless check, so they exist on servers too; until Install
        /// runs they are null, which is why the accessors below fall back to defaults.
        /// </summary>
        private static ConfigEntry<float> effectsVolume;
        private static ConfigEntry<float> musicVolume;
        private static ConfigEntry<float> ambienceVolume;
        private static ConfigEntry<float> hornVolume;
        private static ConfigEntry<bool> audioEnabled;
        private static ConfigEntry<bool> alternateMusic;

        /// <summary>
        /// One playing sound. Gain is the caller's 0..1 request before bus scaling. End is an
        /// unscaled-time deadline: clip length over pitch plus 0.25 s for one-shots, and pushed 0.4
        /// s ahead on every Loop call for loops.
        /// </summary>
        private sealed class Voice
        {
            public AudioSource Source;
            public JormAudioEntry Entry;
            public float Gain;
            public float End;
            public bool LocalRelic;
        }

        /// <summary>
        /// bank maps entry ids to entries, and clips caches decoded clips under the same ids; bank
        /// keys are the only source of clips keys.
        /// </summary>
        private readonly Dictionary<string, JormAudioEntry> bank = new Dictionary<string, JormAudioEntry>();
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// loading holds music keys with a request in flight, so repeated Get calls start only one
        /// coroutine. A key in failed is never retried while this component lives.
        /// </summary>
        private readonly HashSet<string> loading = new HashSet<string>();
        private readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Web requests that are still open, kept so OnDestroy can dispose them if their coroutine
        /// never resumes.
        /// </summary>
        private readonly HashSet<IDisposable> requests = new HashSet<IDisposable>();
        /// <summary>
        /// Deadlines checked by Emit and PlayerSound (the latter under a "player_" prefix). They
        /// are separate from the cooldowns that Play checks, so an emitted cue is rate limited both
        /// before network forwarding and again at playback.
        /// </summary>
        private readonly Dictionary<string, float> emitted = new Dictionary<string, float>();
        private readonly Dictionary<string, float> cooldowns = new Dictionary<string, float>();
        private readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Keyed by caller token rather than sound key: one token can switch sounds, and several
        /// tokens can play the same sound at once.
        /// </summary>
        private readonly Dictionary<string, Voice> loops = new Dictionary<string, Voice>();
        private string runeMask = "";
        private string directory;
        private string musicKey;
        /// <summary>
        /// The two music sources alternate. aCurrent names the one holding the current track, fade
        /// runs 0..1 over a crossfade, and claimed stays true while these sources own the music.
        /// </summary>
        private AudioSource musicA;
        private AudioSource musicB;
        private bool aCurrent = true;
        private float fade = 1f;
        private bool claimed;
        /// <summary>
        /// rangeGain scales music: storm strength during Ragnarok, distance falloff near the boss,
        /// and 1 for previews. Until duckUntil, music plays at 55%.
        /// </summary>
        private float rangeGain;
        private float duckUntil;
        private string previewMusic;
        private float previewUntil;
        private float nextAmbience;
        private readonly HashSet<JormRunningAction> impacts = new HashSet<JormRunningAction>();
        private float nextHorizon;
        /// <summary>
        /// Last seen boss state. A change in mood, aggro, death or rune mask fires one cue; the
        /// snapshot taken on a new encounter stops the first frame from firing any.
        /// </summary>
        private int mood = -1;
        private bool debugOpen;
        private int debugIndex;
        private AudioSource previewVoice;
        /// <summary>
        /// A far-negative sentinel, so the first storm frame never looks like a continuation of an
        /// earlier age.
        /// </summary>
        private float previousAge = -1000f;
        /// <summary>
        /// The last seen ZNet. When it changes (a world is joined or left), Update calls
        /// ResetScene.
        /// </summary>
        private ZNet session;
        private JormungandrRagnarok storm;
        private JormungandrWorldBoss encounter;
        private bool aggro;
        private bool dead;
        private Harmony patches;

        /// <summary>
        /// Binds the settings, then builds the client component only when not headless. Any
        /// exception while reading or parsing bank.tsv removes the component and leaves instance
        /// null, which silences all audio. This includes a duplicate key, since Dictionary.Add
        /// throws on one.
        /// </summary>
        internal static void Install(ConfigFile config, GameObject root)
        {
            audioEnabled = config.Bind("Audio", "Enabled", true, "Enable the complete Jormungandr sound bank.");
            effectsVolume = config.Bind("Audio", "EffectsVolume", 1f, "Effects multiplier (0..1), also respects CombatCueVolume and Valheim SFX settings.");
            hornVolume = config.Bind("Audio", "HornVolume", 1f, "Local summoning horn volume (0..1). Respects Audio Enabled, EffectsVolume, master volume and Valheim SFX, independent of CombatCueVolume.");
            musicVolume = config.Bind("Audio", "MusicVolume", 1f, "Boss/Ragnarok music multiplier (0..1), respects Valheim music volume.");
            ambienceVolume = config.Bind("Audio", "AmbienceVolume", 1f, "Environmental sound multiplier (0..1), respects Valheim SFX volume.");
            alternateMusic = config.Bind("Audio", "UseAlternateBossTrack", false, "Use the second submitted boss track. Default uses the explicitly preferred track.");
            if (JormungandrNetworkSession.Headless)
            {
                return;
            }
            JormungandrAudioSettings.Install(root);
            instance = root.AddComponent<JormungandrAudio>();
            // Sound files are read from an "audio" folder beside the plugin assembly.
            instance.directory = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "audio");
            try
            {
                foreach (KeyValuePair<string, JormAudioEntry> entry in JormAudioBank.Parse(File.ReadAllText(Path.Combine(instance.directory, "bank.tsv"))))
                {
                    instance.bank.Add(entry.Key, entry.Value);
                }
            }
            catch (Exception failure)
            {
                Debug.LogWarning("[Jormungandr/Audio] AUDIO_BANK_ERROR: " + failure.Message);
                JormungandrDiagnostics.Event("AUDIO_BANK_ERROR", failure.Message);
                Destroy(instance);
                instance = null;
                return;
            }
            // Created without an entry, so both sources are 2D, use priority 100 and route to the
            // music mixer group.
            instance.musicA = instance.NewSource("Jorm music A", null);
            instance.musicB = instance.NewSource("Jorm music B", null);
            instance.musicA.loop = instance.musicB.loop = true;
            instance.patches = new Harmony("custom.jormungandr.worldserpent.audio_music");
            // Every StartMusic overload, public or not, gets the prefix. A Harmony prefix that
            // returns false skips the original, so the game cannot start its own music while
            // claimed.
            foreach (MethodInfo method in typeof(MusicMan).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name == "StartMusic")
                {
                    instance.patches.Patch(method, prefix: new HarmonyMethod(typeof(JormungandrAudio), "AllowVanillaMusic"));
                }
            }
            Debug.Log("[Jormungandr/Audio] AUDIO_BANK_READY: entries=" + instance.bank.Count + " horn=" + File.Exists(Path.Combine(instance.directory, "horn_call.wav")));
            // Runs only after the bank has loaded, because Preload iterates bank.
            instance.StartCoroutine(instance.Preload());
            JormungandrDiagnostics.Event("AUDIO_BANK_READY", "entries=" + instance.bank.Count + " ogg=Unity-native effects=PCM24k");
        }

        /// <summary>
        /// Lets the game's StartMusic run unless this component currently owns the music.
        /// </summary>
        private static bool AllowVanillaMusic()
        {
            return instance == null || !instance.claimed;
        }

        internal static void Shutdown()
        {
            if (instance != null)
            {
                Destroy(instance);
            }
            instance = null;
        }

        /// <summary>
        /// Warms the clip cache for every non-music entry and yields a frame after every fourth
        /// key, so WAV decoding is spread out. For example, ten entries yield after the fourth and
        /// eighth, finishing on the third frame. Failures land in failed through Get.
        /// </summary>
        private IEnumerator Preload()
        {
            int budget = 0;
            foreach (JormAudioEntry entry in bank.Values)
            {
                if (entry.Bus == "music") continue;
                Get(entry.Id);
                if (++budget % 4 == 0) yield return null;
            }
        }

        internal static bool Ready { get { return instance != null; } }

        /// <summary>
        /// Plays at the listener: the local player, else the main camera, else the origin. Because
        /// the sound starts where the ear is, it is never distance culled, and forcing spatialBlend
        /// to 0 makes it heard at full level.
        /// </summary>
        internal static AudioSource Global(string key, float gain = 1f, float pitch = 1f)
        {
            Vector3 point = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position :
                (Camera.main != null ? Camera.main.transform.position : Vector3.zero);
            AudioSource source = Play(key, point, gain, pitch);
            if (source != null) source.spatialBlend = 0f;
            return source;
        }

        /// <summary>
        /// The water splash plays at once. The thunder follows after distance / 343, clamped to
        /// 0.15..2.5 s, plus growth; for example, 686 m gives a 2 s delay. With no local player, 80
        /// m is assumed, about 0.23 s.
        /// </summary>
        internal static void Thunder(Vector3 point, bool water, float gain = 1f, float growth = 0f)
        {
            if (instance == null) return;
            if (water) Play("water_strike", point, gain);
            float distance = Player.m_localPlayer != null ? Vector3.Distance(Player.m_localPlayer.transform.position, point) : 80f;
            instance.StartCoroutine(instance.DelayedThunder(point, Mathf.Clamp(distance / 343f, 0.15f, 2.5f) + growth, gain, water));
        }

        /// <summary>
        /// Captures the current world so the delayed thunder is dropped if the session changes or
        /// ends during the wait. Water thunder stays positional at 65% gain; land thunder is global
        /// and 2D. Both pick one of three variants.
        /// </summary>
        private IEnumerator DelayedThunder(Vector3 point, float delay, float gain, bool water)
        {
            ZNet world = ZNet.instance;
            yield return new WaitForSecondsRealtime(delay);
            if (world != ZNet.instance || world == null) yield break;
            if (water) Play("thunder_" + UnityEngine.Random.Range(0, 3), point, gain * 0.65f);
            else Global("thunder_" + UnityEngine.Random.Range(0, 3), gain);
        }

        /// <summary>
        /// Picks a warning cue from substrings of the lowercased action id. Poison words take
        /// precedence; next, a head action without a bite word gives a short roar, then a bite word
        /// gives the inhale, else the tail windup or body tension. The cue sounds at body sample 76
        /// for the tail, 0 for the head and 40 otherwise.
        /// </summary>
        internal static void Telegraph(string id, JormBodyResource resource, JormungandrWorldBoss boss)
        {
            string value = id.ToLowerInvariant();
            bool poison = value.Contains("gift") || value.Contains("spuck") || value.Contains("salve");
            bool bite = value.Contains("biss") || value.Contains("schnapp") || value.Contains("bite");
            Emit(poison ? "poison_charge" : (!bite && resource == JormBodyResource.Head) ? "roar_short" :
                bite ? "bite_inhale" : (resource == JormBodyResource.Tail ? "tail_windup" : "body_tension"),
                boss.Point(resource == JormBodyResource.Tail ? 76 : (resource == JormBodyResource.Head ? 0 : 40)), 0.65f, 1f);
        }

        /// <summary>
        /// Returns null while a music clip is still loading, for unknown or failed keys, and when
        /// audio is not installed.
        /// </summary>
        internal static AudioClip Clip(string key) { return instance != null ? instance.Get(key) : null; }

        /// <summary>
        /// Destroys only clips the cache does not own, so callers can pass any clip without
        /// destroying a shared cached one.
        /// </summary>
        internal static void DestroyTemporary(AudioClip clip)
        {
            if (clip == null) return;
            if (instance != null)
            {
                foreach (AudioClip owned in instance.clips.Values) if (owned == clip) return;
            }
            Destroy(clip);
        }

        /// <summary>
        /// Cache first; Unity compares a destroyed clip equal to null, so such an entry is loaded
        /// again. Unknown or failed keys return null. OGG entries start an async load and return
        /// null for now, so callers must ask again on a later frame, as TickMusic does each frame.
        /// WAV entries decode synchronously.
        /// </summary>
        private AudioClip Get(string key)
        {
            AudioClip cached;
            if (clips.TryGetValue(key, out cached) && cached != null) return cached;
            JormAudioEntry entry;
            if (!bank.TryGetValue(key, out entry) || failed.Contains(key)) return null;
            if (entry.File.EndsWith(".ogg", StringComparison.Ordinal))
            {
                if (loading.Add(key)) StartCoroutine(LoadMusic(entry));
                return null;
            }
            try
            {
                float[] samples; int channels; int rate;
                (samples, channels, rate) = JormAudioBank.Wave(File.ReadAllBytes(Path.Combine(directory, entry.File)));
                // Samples are interleaved, so the frame count is samples over channels; for
                // example, 48000 stereo samples make 24000 frames.
                AudioClip created = AudioClip.Create("Jorm144_" + key, samples.Length / channels, channels, rate, false);
                if (!created.SetData(samples, 0)) { Destroy(created); throw new InvalidDataException("AudioClip.SetData failed"); }
                clips[key] = created; return created;
            }
            catch (Exception failure)
            {
                failed.Add(key); Debug.LogWarning("[Jormungandr/Audio] AUDIO_CLIP_ERROR: " + key + ":" + failure.Message);
                JormungandrDiagnostics.Event("AUDIO_CLIP_ERROR", key + ":" + failure.Message); return null;
            }
        }

        /// <summary>
        /// Resolves the audio web-request module by name at run time. A setup failure marks the key
        /// failed at once. After the request completes, an error string or a null clip marks it
        /// failed too. The finally block always disposes the request and clears loading.
        /// </summary>
        private IEnumerator LoadMusic(JormAudioEntry entry)
        {
            object request = null;
            IDisposable disposable = null;
            AsyncOperation operation = null;
            Exception prepare = null;
            try
            {
                Type multimedia = Type.GetType("UnityEngine.Networking.UnityWebRequestMultimedia, UnityEngine.UnityWebRequestAudioModule", true);
                MethodInfo factory = JormAudioBank.Decoder(multimedia, typeof(AudioType));
                // The file path is turned into an absolute file URI for the web request.
                string uri = new Uri(Path.GetFullPath(Path.Combine(directory, entry.File))).AbsoluteUri;
                request = factory.Invoke(null, new object[] { uri, AudioType.OGGVORBIS });
                disposable = request as IDisposable;
                if (disposable != null) requests.Add(disposable);
                operation = request.GetType().GetMethod("SendWebRequest", Type.EmptyTypes).Invoke(request, null) as AsyncOperation;
                if (operation == null) throw new InvalidOperationException("Unity audio request did not return AsyncOperation");
            }
            catch (Exception failure) { prepare = failure; }
            if (prepare != null)
            {
                if (disposable != null) { disposable.Dispose(); requests.Remove(disposable); }
                loading.Remove(entry.Id); failed.Add(entry.Id);
                JormungandrDiagnostics.Event("AUDIO_CODEC_ERROR", prepare.GetBaseException().Message);
                yield break;
            }
            // Kept outside the try blocks because C# does not allow yield return inside a try that
            // has a catch clause.
            yield return operation;
            try
            {
                string error = request.GetType().GetProperty("error").GetValue(request, null) as string;
                if (!string.IsNullOrEmpty(error)) throw new IOException(error);
                Type handler = Type.GetType("UnityEngine.Networking.DownloadHandlerAudioClip, UnityEngine.UnityWebRequestAudioModule", true);
                AudioClip created = handler.GetMethod("GetContent", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { request }) as AudioClip;
                if (created == null) throw new InvalidDataException("Unity returned no audio clip");
                created.name = "Jorm144_" + entry.Id; clips[entry.Id] = created;
                TrimMusicCache(entry.Id);
                JormungandrDiagnostics.Event("AUDIO_MUSIC_READY", entry.Id + " seconds=" + created.length.ToString());
            }
            catch (Exception failure) { failed.Add(entry.Id); JormungandrDiagnostics.Event("AUDIO_MUSIC_ERROR", entry.Id + ":" + failure.GetBaseException().Message); }
            finally { if (disposable != null) { disposable.Dispose(); requests.Remove(disposable); } loading.Remove(entry.Id); }
        }

        /// <summary>
        /// Counts cached music clips, including the one just added. It evicts those not on either
        /// music source, not the current key and allowed by the policy, stopping once three remain.
        /// For example, with five cached and three evictable, two are destroyed.
        /// </summary>
        private void TrimMusicCache(string incoming)
        {
            List<string> remove = new List<string>();
            int cached = 0;
            foreach (KeyValuePair<string, AudioClip> candidate in clips)
            {
                if (bank[candidate.Key].Bus != "music") continue;
                ++cached;
                if (candidate.Value != musicA.clip && candidate.Value != musicB.clip && candidate.Key != musicKey && JormungandrPolishRules.EvictMusic(candidate.Key, incoming)) remove.Add(candidate.Key);
            }
            foreach (string key in remove)
            {
                if (cached <= 3) return;
                Destroy(clips[key]); clips.Remove(key); --cached;
            }
        }

        /// <summary>
        /// Sources start silent and parented under this component. An entry with Far &gt; 0 makes
        /// the source 3D with linear rolloff from Near to Far; otherwise it is 2D. Priority is 160
        /// for ambient, 48 for effects and 100 with no entry (lower is more important in Unity).
        /// Music or no entry routes to the music group, ambient to the ambient group, and the rest
        /// to effects.
        /// </summary>
        private AudioSource NewSource(string name, JormAudioEntry entry)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(transform, false);
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false; source.volume = 0f; source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.spatialBlend = entry != null && entry.Far > 0f ? 1f : 0f;
            source.minDistance = entry != null ? entry.Near : 1f;
            source.maxDistance = entry != null && entry.Far > 0f ? entry.Far : 1f;
            source.priority = (entry != null && entry.Bus == "ambient") ? 160 : (entry == null ? 100 : 48);
            source.outputAudioMixerGroup = Mixer(entry != null && entry.Bus == "music" || entry == null,
                entry != null && entry.Bus == "ambient");
            return source;
        }

        private static AudioMixerGroup ambientGroup;
        private static AudioMixerGroup effectsGroup;
        private static AudioMan mixerOwner;

        /// <summary>
        /// The music group is read fresh on each call. The ambient and effects groups are cached
        /// per AudioMan instance and cleared while none exists. On an exception, music gets null
        /// and the others get whatever ambient group is cached.
        /// </summary>
        private static AudioMixerGroup Mixer(bool music, bool ambient = false)
        {
            try
            {
                if (music) return MusicMan.instance == null ? null : MusicMixer?.GetValue(MusicMan.instance) as AudioMixerGroup;
                AudioMan audio = AudioMan.instance;
                if (audio == null) { mixerOwner = null; effectsGroup = ambientGroup = null; return null; }
                if (mixerOwner != audio || ambientGroup == null)
                {
                    // Cached per AudioMan. effectsGroup is the "SFX" child of the ambient
                    // mixer when present, so non-ambient cues follow the SFX slider.
                    mixerOwner = audio;
                    ambientGroup = AmbientMixer?.GetValue(audio) as AudioMixerGroup;
                    effectsGroup = ambientGroup;
                    if (ambientGroup != null)
                        foreach (AudioMixerGroup group in ambientGroup.audioMixer.FindMatchingGroups(""))
                            if (string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase)) { effectsGroup = group; break; }
                }
                return ambient ? ambientGroup : effectsGroup;
            }
            catch (Exception) { return music ? null : ambientGroup; }
        }

        /// <summary>
        /// Before Install these report audio on and the default track.
        /// </summary>
        internal static bool LocalEnabled { get { return audioEnabled != null ? audioEnabled.Value : true; } }
        internal static bool AlternateTrack { get { return alternateMusic != null ? alternateMusic.Value : false; } }
        internal static void ToggleLocalEnabled() { if (audioEnabled != null) audioEnabled.Value = !audioEnabled.Value; }
        internal static void ToggleAlternateTrack() { if (alternateMusic != null) alternateMusic.Value = !alternateMusic.Value; }
        /// <summary>
        /// Index 0 is music, 1 effects, 2 ambience and 3 horn; any other index, which Bus and
        /// ApplyLegacy pass as 4, returns the plugin's combat cue volume.
        /// </summary>
        private static ConfigEntry<float> LocalEntry(int index)
        {
            switch (index) { case 0: return musicVolume; case 1: return effectsVolume; case 2: return ambienceVolume; case 3: return hornVolume; default: return Plugin.CombatCueVolume; }
        }
        /// <summary>
        /// A missing entry reads as full volume; values are clamped to 0..1 both on read and on
        /// write.
        /// </summary>
        internal static float GetLocalVolume(int index) { ConfigEntry<float> entry = LocalEntry(index); return Mathf.Clamp01(entry != null ? entry.Value : 1f); }
        internal static void SetLocalVolume(int index, float value) { ConfigEntry<float> entry = LocalEntry(index); if (entry != null) entry.Value = Mathf.Clamp01(value); }
        /// <summary>
        /// Calls the game's SFX getter on the instance or statically, as its signature requires. If
        /// the getter is missing or fails, it falls back to the saved SfxVolume × MasterVolume,
        /// each defaulting to 1; for example, 0.8 × 0.5 = 0.4.
        /// </summary>
        private static float NativeSfx()
        {
            try { if (SfxVolume != null && AudioMan.instance != null) return Mathf.Clamp01(Convert.ToSingle(SfxVolume.Invoke(SfxVolume.IsStatic ? null : AudioMan.instance, null))); }
            catch (Exception) { }
            return Mathf.Clamp01(PlayerPrefs.GetFloat("SfxVolume", 1f) * PlayerPrefs.GetFloat("MasterVolume", 1f));
        }
        /// <summary>
        /// Same pattern for music: the game's master music field when readable, else the saved
        /// MusicVolume × MasterVolume.
        /// </summary>
        private static float NativeMusic()
        {
            try { if (MasterMusic != null && (MasterMusic.IsStatic || MusicMan.instance != null)) return Mathf.Clamp01(Convert.ToSingle(MasterMusic.GetValue(MasterMusic.IsStatic ? null : MusicMan.instance))); }
            catch (Exception) { }
            return Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f) * PlayerPrefs.GetFloat("MasterVolume", 1f));
        }
        /// <summary>
        /// With a mixer group, the game's SFX level is left to the group (see the mixer comment),
        /// so only a mute gate of 0 or 1 applies. Without a group, the native level is multiplied
        /// in directly.
        /// </summary>
        private static float SfxGain(AudioMixerGroup group) { float native = NativeSfx(); return group == null ? native : (native > 0f ? 1f : 0f); }
        /// <summary>
        /// Ambient entries use the ambience setting. Others use effects × (1 for relic cues, horn
        /// volume for horn_call, combat cue volume otherwise), then the SFX gain and the entry
        /// gain, clamped. For example, effects 0.8, combat 0.5, a live group and entry gain 0.9
        /// give 0.36.
        /// </summary>
        private float Bus(JormAudioEntry entry, bool localRelic = false)
        {
            if (!LocalEnabled) return 0f;
            bool horn = entry.Id == "horn_call";
            float local = entry.Bus == "ambient" ? GetLocalVolume(2)
                : GetLocalVolume(1) * (localRelic ? 1f : (horn ? GetLocalVolume(3) : GetLocalVolume(4)));
            return Mathf.Clamp01(local * SfxGain(Mixer(false, entry.Bus == "ambient")) * entry.Gain);
        }

        /// <summary>
        /// Each call adds another tracker component; SetLegacyGain updates only the first tracker
        /// that matches the source.
        /// </summary>
        internal static void TrackLegacy(AudioSource source, float gain, bool ambient = false, bool combat = false)
        {
            if (source == null) return;
            JormungandrLegacyAudioGain tracker = source.gameObject.AddComponent<JormungandrLegacyAudioGain>();
            tracker.Configure(source, gain, ambient, combat);
        }

        internal static void SetLegacyGain(AudioSource source, float gain)
        {
            if (source == null) return;
            foreach (JormungandrLegacyAudioGain tracker in source.GetComponents<JormungandrLegacyAudioGain>())
            {
                if (!tracker.Matches(source)) continue;
                tracker.SetGain(gain); return;
            }
        }

        /// <summary>
        /// Applies the same slider chain as Bus to sources created elsewhere, without an entry
        /// gain; combat adds the combat cue volume.
        /// </summary>
        internal static void ApplyLegacy(AudioSource source, float gain, bool ambient, bool combat)
        {
            if (source == null) return;
            AudioMixerGroup group = Mixer(false, ambient);
            source.outputAudioMixerGroup = group;
            source.volume = LocalEnabled
                ? Mathf.Clamp01(gain * (ambient ? GetLocalVolume(2) : GetLocalVolume(1))
                    * (combat ? GetLocalVolume(4) : 1f) * SfxGain(group))
                : 0f;
        }

        /// <summary>
        /// Returns null unless audio is installed and enabled, a world exists, the key is a known
        /// non-music entry, and position, gain and pitch are finite. Local horn and relic cues skip
        /// distance culling and have their own cooldown tokens, so a world copy of the same key
        /// cannot block them.
        /// </summary>
        internal static AudioSource Play(string key, Vector3 at, float gain = 1f, float pitch = 1f, Transform follow = null, bool localHorn = false, bool localRelic = false)
        {
            JormungandrAudio audio = instance;
            JormAudioEntry entry;
            if (audio == null || audioEnabled == null || !audioEnabled.Value || ZNet.instance == null ||
                !audio.bank.TryGetValue(key, out entry) || entry.Bus == "music") return null;
            if (!Finite(at) || float.IsNaN(gain) || float.IsInfinity(gain) || float.IsNaN(pitch) || float.IsInfinity(pitch)) return null;
            Vector3 ear = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Camera.main != null ? Camera.main.transform.position : at);
            if (!localHorn && !localRelic && entry.Far > 0f && (ear - at).sqrMagnitude > entry.Far * entry.Far) return null;
            float now = Time.unscaledTime;
            string cooldown = localRelic ? "local_relic_" + key : (localHorn ? "local_horn_call" : key); float until;
            if (audio.cooldowns.TryGetValue(cooldown, out until) && until > now) return null;
            // The cooldown is stored only after a clip is available, so a miss while loading does
            // not use it up.
            AudioClip clip = audio.Get(key); if (clip == null) return null;
            audio.cooldowns[cooldown] = now + entry.Cooldown;
            // Caps one-shots at 24: the oldest, at the front of the list, is destroyed first.
            if (audio.voices.Count >= 24) { Voice old = audio.voices[0]; if (old.Source != null) Destroy(old.Source.gameObject); audio.voices.RemoveAt(0); }
            AudioSource source = audio.NewSource("Jorm sound " + key, entry);
            source.transform.position = at;
            if (follow != null) source.transform.SetParent(follow, true);
            // Local cues are heard flat and at high priority regardless of where they were placed.
            if (localHorn || localRelic) { source.spatialBlend = 0f; source.priority = 16; }
            // Pitch is clamped to 0.5..1.5 and End uses the clamped value; a 3 s clip at pitch 1.5
            // ends after 2 s plus 0.25 s.
            source.clip = clip; source.pitch = Mathf.Clamp(pitch, 0.5f, 1.5f); source.volume = audio.Bus(entry, localRelic) * Mathf.Clamp01(gain); source.Play();
            audio.voices.Add(new Voice { Source = source, Entry = entry, Gain = Mathf.Clamp01(gain), End = now + clip.length / source.pitch + 0.25f, LocalRelic = localRelic });
            // Big cues duck music for the clip's length, at most 4 s.
            if ((key.StartsWith("roar_", StringComparison.Ordinal) || key == "ragnarok_boom" || key == "boss_death"))
                audio.duckUntil = now + Mathf.Min(4f, clip.length);
            return source;
        }

        /// <summary>
        /// Replicas never originate cues; they receive them through Receive. Unknown keys skip the
        /// emit cooldown and reach Play, which returns null for them, but a remote controller still
        /// publishes them.
        /// </summary>
        internal static void Emit(string key, Vector3 point, float gain = 1f, float pitch = 1f)
        {
            if (JormungandrNetworkSession.IsReplica)
                return;
            JormAudioEntry entry;
            if (instance != null && instance.bank.TryGetValue(key, out entry))
            {
                float until; if (instance.emitted.TryGetValue(key, out until) && Time.unscaledTime < until) return;
                instance.emitted[key] = Time.unscaledTime + entry.Cooldown;
            }
            Play(key, point, gain, pitch);
            if (!JormungandrNetworkSession.RemoteController) return;
            JormungandrCoopProtocol.Input input = JormungandrCoopRuntime.NewInput("audio");
            input.Player = 0; input.Key = key;
            // Five pipe-separated floats in the order Receive expects: x, y, z, gain, pitch.
            input.Data = string.Join("|", new string[] { F(point.x), F(point.y), F(point.z), F(gain), F(pitch) });
            JormungandrNetworkSession.PublishEvent(input);
        }

        /// <summary>
        /// Only these seven keys are accepted. They play as local relic cues: 2D, priority 16, a
        /// relic-only volume path and their own cooldown. Both outcomes are logged.
        /// </summary>
        internal static void RelicSound(string key, Vector3 point, float gain = 1f, float pitch = 1f)
        {
            if (key != "rune_activate" && key != "rune_hit" && key != "armor_break" && key != "equipment_power" &&
                key != "relic_stillness" && key != "relic_silence" && key != "relic_solitude") return;
            AudioSource source = Play(key, point, gain, pitch, localRelic: true);
            if (source != null) Debug.Log("[Jormungandr/Audio] RELIC_AUDIO " + key + " playing=" + source.isPlaying + " volume=" + source.volume.ToString("F3", CultureInfo.InvariantCulture) + " spatial=" + source.spatialBlend + " listener=" + AudioListener.volume.ToString("F3", CultureInfo.InvariantCulture));
            else Debug.Log("[Jormungandr/Audio] RELIC_AUDIO unavailable " + key + " ready=" + Ready + " enabled=" + LocalEnabled);
        }

        /// <summary>
        /// Only keys that JormAudioBank.PlayerCue accepts. A "player_" cooldown guards before
        /// playback. The horn plays as a local horn, and a remote participant submits the cue as
        /// input rather than publishing it.
        /// </summary>
        internal static void PlayerSound(string key, Vector3 point, float gain = 1f, float pitch = 1f)
        {
            if (!JormAudioBank.PlayerCue(key)) return;
            JormAudioEntry entry;
            if (instance != null && instance.bank.TryGetValue(key, out entry))
            {
                string tokenName = "player_" + key; float until;
                if (instance.emitted.TryGetValue(tokenName, out until) && Time.unscaledTime < until) { if (key == "horn_call") Debug.Log("[Jormungandr/Audio] HORN_AUDIO cooldown"); return; }
                instance.emitted[tokenName] = Time.unscaledTime + entry.Cooldown;
            }
            bool horn = key == "horn_call";
            AudioSource source = Play(key, point, gain, pitch, localHorn: horn);
            if (horn)
            {
                if (source != null) Debug.Log("[Jormungandr/Audio] HORN_AUDIO played=" + source.isPlaying + " volume="
                    + source.volume.ToString("F3", CultureInfo.InvariantCulture) + " spatial=" + source.spatialBlend
                    + " seconds=" + source.clip.length.ToString("F2", CultureInfo.InvariantCulture)
                    + " remaster=248"
                    + " listenerVolume=" + AudioListener.volume.ToString("F3", CultureInfo.InvariantCulture)
                    + " listenerPaused=" + AudioListener.pause);
                else Debug.LogWarning("[Jormungandr/Audio] HORN_AUDIO unavailable: bankReady=" + Ready + " enabled=" + (audioEnabled != null && audioEnabled.Value) + " world=" + (ZNet.instance != null));
            }
            if (!JormungandrNetworkSession.RemoteParticipant) return;
            JormungandrCoopProtocol.Input input = JormungandrCoopRuntime.NewInput("playerAudio");
            input.Key = key;
            input.Data = string.Join("|", new string[] { F(point.x), F(point.y), F(point.z), F(gain), F(pitch) });
            JormungandrNetworkSession.SubmitInput(input);
        }

        /// <summary>
        /// Round-trip format with the invariant culture, so the receiver parses the exact float
        /// whatever its locale.
        /// </summary>
        private static string F(float n) { return n.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Rejects null or over-256-character data, requires exactly five fields that all parse,
        /// and bounds |x| and |z| to 15000 and |y| to 2000. Gain and pitch are not bounded here;
        /// Play rejects NaN and infinity and clamps them.
        /// </summary>
        internal static void Receive(string key, string raw)
        {
            if (raw == null || raw.Length > 256) return; string[] parts = raw.Split('|'); if (parts.Length != 5) return;
            float x, y, z, g, p;
            if (JormAudioBank.Number(parts[0], out x) && JormAudioBank.Number(parts[1], out y) && JormAudioBank.Number(parts[2], out z) &&
                JormAudioBank.Number(parts[3], out g) && JormAudioBank.Number(parts[4], out p) && Math.Abs(x) <= 15000f &&
                Math.Abs(y) <= 2000f && Math.Abs(z) <= 15000f) Play(key, new Vector3(x, y, z), g, p);
        }

        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }

        /// <summary>
        /// A keep-alive: each call pushes End 0.4 s ahead, and once calls stop, Update fades the
        /// loop out and removes it. Without a local player, the ear falls back to the emitter
        /// position, so there is no culling.
        /// </summary>
        internal static void Loop(string token, string key, Vector3 at, float gain = 0.5f, float phase = -1f)
        {
            JormungandrAudio audio = instance; JormAudioEntry entry;
            if (audio == null || audioEnabled == null || !audioEnabled.Value || ZNet.instance == null || !audio.bank.TryGetValue(key, out entry)) return;
            Vector3 ear = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : at;
            if (entry.Far > 0f && (ear - at).sqrMagnitude > entry.Far * entry.Far) return;
            Voice voice; audio.loops.TryGetValue(token, out voice);
            // When a token switches to a different key, the old source is destroyed and a new one
            // is built.
            if (voice != null && voice.Entry.Id != key)
            {
                if (voice.Source != null) Destroy(voice.Source.gameObject);
                audio.loops.Remove(token);
                voice = null;
            }
            if (voice == null || voice.Source == null)
            {
                // New loops beyond 18 are ignored. A loop whose clip is still loading is retried
                // on the next call.
                if (audio.loops.Count >= 18) return; AudioClip clip = audio.Get(key); if (clip == null) return;
                voice = new Voice { Source = audio.NewSource("Jorm loop " + token, entry), Entry = entry }; audio.loops[token] = voice;
                voice.Source.clip = clip; voice.Source.loop = true;
                // phase is wrapped into the clip length; for example, phase 130 on a 60 s clip
                // starts at 10 s.
                if (phase >= 0f) voice.Source.time = Mathf.Min(clip.length - 0.001f, Mathf.Repeat(phase, clip.length));
                voice.Source.Play();
            }
            // Position and gain update on every call, so moving emitters are tracked.
            voice.Source.transform.position = at; voice.Gain = Mathf.Clamp01(gain); voice.End = Time.unscaledTime + .4f;
        }

        /// <summary>
        /// The order matters: the session reset first clears stale voices, then one-shots are
        /// refreshed, game state picks the track and cues, loops fade, and music is ticked last
        /// with the chosen track.
        /// </summary>
        private void Update()
        {
            if (session != ZNet.instance) { ResetScene(); session = ZNet.instance; }
            bool world = audioEnabled.Value && ZNet.instance != null;
            // dt is capped at 0.1 s so a long hitch does not jump a fade.
            float now = Time.unscaledTime, dt = Mathf.Min(Time.unscaledDeltaTime, .1f);
            // Walks backwards so RemoveAt does not skip entries. Volumes are recomputed each frame
            // so slider changes apply mid-sound; disabling audio or leaving the world ends every
            // one-shot.
            for (int i = voices.Count - 1; i >= 0; --i)
            {
                Voice voice = voices[i];
                if (voice.Source == null || voice.End < now || !world)
                {
                    if (voice.Source != null) Destroy(voice.Source.gameObject);
                    voices.RemoveAt(i);
                }
                else
                {
                    voice.Source.outputAudioMixerGroup = Mixer(false, voice.Entry.Bus == "ambient");
                    voice.Source.volume = Bus(voice.Entry, voice.LocalRelic) * voice.Gain;
                }
            }
            string track = null;
            float clock = 0f;
            if (world && Player.m_localPlayer != null)
            {
                // An active Ragnarok takes precedence over any boss encounter.
                JormungandrRagnarok active = JormungandrRagnarok.Active;
                if (active != null)
                {
                    bool newStorm = storm != active; storm = active;
                    float age = active.AudioAge;
                    // A host resync makes the old stopwatch jump backwards/forwards.  Allow the new
                    // clock to start the complete music and one-shot timeline from its first tick.
                    if (!newStorm && Mathf.Abs(age - previousAge) > 5f)
                    {
                        musicKey = null;
                        foreach (KeyValuePair<string, Voice> loop in loops)
                            if (loop.Key.StartsWith("apocalypse_", StringComparison.Ordinal) &&
                                loop.Value.Source != null && loop.Value.Source.clip != null)
                                loop.Value.Source.time = Mathf.Min(loop.Value.Source.clip.length - 0.001f,
                                    Mathf.Repeat(Mathf.Max(0f, age), loop.Value.Source.clip.length));
                    }
                    // Handed to TickMusic so a newly started track begins at the storm's age.
                    clock = Mathf.Max(0f, age);
                    // While the storm runs, music follows its strength; otherwise it plays at full
                    // level.
                    rangeGain = active.Running ? Mathf.Clamp01(active.Strength) : 1f;
                    track = JormAudioPolicy.Music(true, age, false, false);
                    if (JormAudioPolicy.Intro(age, previousAge, newStorm)) { Play("ragnarok_boom", Vector3.zero); Play("rift_tear", Vector3.zero, 0.65f); }
                    // After a jump of more than 5 s, the next horizon voice moves to the next
                    // multiple of 37 s; age 100 gives 111.
                    if (!newStorm && Mathf.Abs(age - previousAge) > 5f) { musicKey = null; nextHorizon = (Mathf.Floor(age / 37f) + 1f) * 37f; }
                    previousAge = age;
                    // Loops, horizon voices and music preloads start only once age is
                    // non-negative.
                    if (age >= 0f)
                    {
                        float strength = active.Strength;
                        // Age is passed as phase, so a freshly built loop starts in step with the
                        // storm clock.
                        Loop("apocalypse_ash", "ash_loop", Vector3.zero, 0.65f * strength, age);
                        Loop("apocalypse_rift", "rift_loop", Vector3.zero, 0.55f * strength, age);
                        Loop("apocalypse_deep", "deep_pulse", Vector3.zero, 0.65f * strength, age);
                        // On a new storm, the next horizon voice is scheduled at the next multiple
                        // of 37 s after the current age.
                        if (newStorm || Mathf.Abs(age - previousAge) > 5f) nextHorizon = (Mathf.Floor(age / 37f) + 1f) * 37f;
                        if (age >= nextHorizon)
                        {
                            // One voice per 37 s: count cycles five variants, and the angle grows
                            // by 2.39996 rad per voice at 350 m from the player. For example, age
                            // 74 gives count 2, variant 2 and a next horizon of 111.
                            int count = Mathf.FloorToInt(age / 37f); nextHorizon = (count + 1) * 37;
                            float angle = count * 2.39996f;
                            Vector3 offset = new Vector3(Mathf.Cos(angle), .2f, Mathf.Sin(angle)) * 350f;
                            Play("horizon_voice_" + (count % 5), Player.m_localPlayer.transform.position + offset, 0.6f, 0.85f);
                        }
                        // Two later tracks are loaded ahead of time; entries missing from the bank are ignored.
                        if (age > 85f && age < 120f) Get("music_ragnarok_pressure");
                        if (age > 385f && age < 420f) Get("music_ragnarok_dread");
                    }
                }
                else
                {
                    // The aftermath tone plays once, when a storm that was seen has ended, even when
                    // the storm has already destroyed its own object.
                    if ((object)storm != null) { Play("aftermath_tone", Vector3.zero, 0.5f); storm = null; previousAge = -1000f; }
                    JormungandrWorldBoss boss = Plugin.Instance != null ? Plugin.Instance.ActiveBoss : null;
                    if (boss != null && boss.Ready)
                    {
                        // On a new encounter, the boss state is snapshotted so no edge cue fires
                        // on the first frame, and the first ambient roar is 12 s away.
                        if (encounter != boss) { impacts.Clear(); encounter = boss; mood = boss.Combat != null ? boss.Combat.Mood : 1; aggro = boss.Aggro; dead = boss.SharedHealth != null && boss.SharedHealth.Dead; runeMask = boss.AudioRuneMask; nextAmbience = Time.time + 12f; }
                        float nearest = float.PositiveInfinity;
                        Vector3 nearestPoint = boss.Point(0f);
                        Vector3 ear = Player.m_localPlayer.transform.position;
                        // Samples every fourth body point from 0 to 80 (21 samples) to find the
                        // one nearest the listener.
                        for (int i = 0; i < 82; i += 4)
                        {
                            Vector3 point = boss.Point(i);
                            float distance = (point - ear).sqrMagnitude;
                            if (distance < nearest) { nearest = distance; nearestPoint = point; }
                        }
                        // Full volume within 350 m, falling linearly to zero at 950 m; 650 m gives
                        // 0.5.
                        rangeGain = 1f - Mathf.InverseLerp(350f, 950f, Mathf.Sqrt(nearest));
                        if (boss.SharedHealth == null || !boss.SharedHealth.Dead)
                        {
                            // Only the authority side derives impact cues; replicas get them
                            // through Emit's network path.
                            if (!JormungandrNetworkSession.IsReplica)
                            {
                                JormungandrActionScheduler scheduler = boss.Combat != null ? boss.Combat.Scheduler : null;
                                if (scheduler != null)
                                {
                                    // Each running action emits one impact when it leaves Prepare.
                                    // Actions no longer running are pruned, so the set tracks only
                                    // live ones.
                                    HashSet<JormRunningAction> live = new HashSet<JormRunningAction>();
                                    foreach (JormRunningAction running in scheduler.Running)
                                    {
                                        live.Add(running);
                                        if (running.Phase != JormActionPhase.Prepare && impacts.Add(running))
                                        {
                                            string key = JormAudioPolicy.Impact(running.Definition.Id, (int)running.Definition.Resources);
                                            if (key.Length > 0) Emit(key, boss.Point(running.Definition.Resources == JormBodyResource.Tail ? 76 : (running.Definition.Resources == JormBodyResource.Head ? 0 : 40)), 0.7f);
                                        }
                                    }
                                    impacts.RemoveWhere(delegate(JormRunningAction action) { return !live.Contains(action); });
                                }
                            }
                            // Boss music is wanted only while rangeGain exceeds 0.01, about 944 m.
                            track = rangeGain > .01f ? JormAudioPolicy.Music(false, 0f, boss.Aggro, alternateMusic.Value) : null;
                            // Edge cues: aggro switching on gives roar_call, and a mood change
                            // while aggro gives roar_phase.
                            if (boss.Aggro && !aggro) Emit("roar_call", boss.Point(0f));
                            int current = boss.Combat != null ? boss.Combat.Mood : 1;
                            if (current != mood && boss.Aggro) Emit("roar_phase", boss.Point(0f));
                            mood = current; aggro = boss.Aggro;
                            if (Time.time >= nextAmbience)
                            {
                                // The integer Range excludes its maximum, so the next ambient roar
                                // comes 18 to 29 s later: idle a or b at 0.35, or attack a to d at
                                // 0.55 when aggro.
                                nextAmbience = Time.time + UnityEngine.Random.Range(18, 30);
                                Emit(!boss.Aggro ? (UnityEngine.Random.value < .5f ? "roar_idle_a" : "roar_idle_b") : ("roar_attack_" + (char)('a' + UnityEngine.Random.Range(0, 4))), boss.Point(0f), boss.Aggro ? .55f : .35f);
                            }
                            // Compares squared distance, so the wake loop runs only within 260 m
                            // of the nearest body point.
                            if (nearest < 260f * 260f) Loop("serpent_wake", mood % 2 == 0 ? "sea_move_b" : "sea_move_a", nearestPoint, boss.Aggro ? .35f : .18f);
                            string masks = boss.AudioRuneMask;
                            // Plays a rune cue when the mask string changes and contains a '1'.
                            if (masks != runeMask) { if (masks.IndexOf('1') >= 0) Play("rune_activate", nearestPoint, 0.45f); runeMask = masks; }
                            (float, float)? crests = boss.Combat?.FinaleCrestHealth;
                            if (crests != null)
                            {
                                var heads = crests.Value;
                                // Each crest side's poison loop is refreshed while that side's
                                // health is above zero and fades out after it reaches zero.
                                if (heads.Item1 > 0f) Loop("crest_right", "poison_loop", boss.Combat.CrestAudioPoint(true), .7f);
                                if (heads.Item2 > 0f) Loop("crest_left", "poison_loop", boss.Combat.CrestAudioPoint(false), .7f);
                            }
                        }
                        else if (!dead) { dead = true; Emit("boss_death", boss.Point(0f)); }
                    }
                    else encounter = null;
                }
            }
            // Loop volumes move toward the bus target at 0.8 per second, and a lapsed loop's
            // target is 0. Leaving the world, a zero ambience slider for ambient loops, or a zero
            // native SFX cuts volume to 0 before that step.
            foreach (KeyValuePair<string, Voice> item in loops)
            {
                Voice voice = item.Value; if (voice.Source == null) continue;
                float target = world && voice.End >= now ? Bus(voice.Entry) * voice.Gain : 0f;
                if (!world || (GetLocalVolume(2) <= 0f && voice.Entry.Bus == "ambient") || NativeSfx() <= 0f) voice.Source.volume = 0f;
                voice.Source.volume = Mathf.MoveTowards(voice.Source.volume, target, dt * .8f);
                voice.Source.outputAudioMixerGroup = Mixer(false, voice.Entry.Bus == "ambient");
            }
            List<string> remove = new List<string>();
            // A loop is removed once its source is gone, or once it has lapsed and faded below
            // 0.001.
            foreach (KeyValuePair<string, Voice> item in loops) if (item.Value.Source == null || (item.Value.End < now && item.Value.Source.volume <= .001f)) remove.Add(item.Key);
            foreach (string key in remove) { if (loops[key].Source != null) Destroy(loops[key].Source.gameObject); loops.Remove(key); }
            // A debug preview overrides any game track for 25 s, starting at 0 with full range
            // gain.
            if (previewMusic != null)
            {
                if (world && now < previewUntil) { track = previewMusic; clock = 0f; rangeGain = 1f; }
                else previewMusic = null;
            }
            TickMusic(track, clock, dt);
        }

        /// <summary>
        /// A wanted track that is still loading is asked for again each frame while the old one
        /// keeps playing. On a switch, the idle source starts at the clock position, silent, and
        /// becomes current. The first switch also stops the game's own music.
        /// </summary>
        private void TickMusic(string wanted, float clock, float dt)
        {
            if (!LocalEnabled || GetLocalVolume(0) <= 0f || NativeMusic() <= 0f) wanted = null;
            if (wanted != null && wanted != musicKey)
            {
                AudioClip clip = Get(wanted);
                if (clip != null)
                {
                    AudioSource target = aCurrent ? musicB : musicA; target.Stop(); target.clip = clip;
                    target.time = Mathf.Min(clip.length - .001f, Mathf.Repeat(clock, clip.length)); target.volume = 0f; target.Play();
                    aCurrent = !aCurrent; musicKey = wanted; fade = 0f;
                    if (!claimed) { claimed = true; if (MusicMan.instance != null) StopMusic?.Invoke(MusicMan.instance, null); }
                }
            }
            AudioSource current = aCurrent ? musicA : musicB, previous = aCurrent ? musicB : musicA;
            musicA.outputAudioMixerGroup = musicB.outputAudioMixerGroup = Mixer(true, false);
            // With no track, both sources fade at 0.25 per second, so full volume takes 4 s. Muted
            // settings cut to zero at once. The sources stop and the claim is released, letting
            // StartMusic run again.
            if (wanted == null)
            {
                if (!LocalEnabled || GetLocalVolume(0) <= 0f || NativeMusic() <= 0f) musicA.volume = musicB.volume = 0f;
                musicKey = null;
                musicA.volume = Mathf.MoveTowards(musicA.volume, 0f, dt * .25f); musicB.volume = Mathf.MoveTowards(musicB.volume, 0f, dt * .25f);
                if (musicA.volume <= .001f && musicB.volume <= .001f) { musicA.Stop(); musicB.Stop(); claimed = false; }
                return;
            }
            // Nothing to fade in while the first wanted track is still loading.
            if (musicKey == null) return;
            fade = Mathf.Clamp01(fade + dt / 4f);
            float nativeMusic = NativeMusic();
            // For example: music 1 × native 0.6 × range 0.5 × duck 0.55 × entry 1 = 0.165.
            float gain = Mathf.Clamp01(musicVolume.Value) * nativeMusic * rangeGain * (Time.unscaledTime < duckUntil ? .55f : 1f) * bank[musicKey].Gain;
            // Sine and cosine give an equal-power crossfade over 4 s; at fade 0.5 both sources sit
            // near 0.707 of gain.
            current.volume = gain * Mathf.Sin(fade * Mathf.PI * .5f); previous.volume = gain * Mathf.Cos(fade * Mathf.PI * .5f);
            if (fade >= 1f && previous.isPlaying) previous.Stop();
        }

        /// <summary>
        /// IMGUI sound test that steps through bank keys in dictionary order with wrapping arrows.
        /// Music keys preview through Update for 25 s; other keys play through Global, stopping the
        /// previous preview voice first.
        /// </summary>
        internal static void DrawDebug()
        {
            JormungandrAudio audio = instance;
            if (audio == null) { GUILayout.Label(JormungandrLocalization.L("Audio: Bank nicht geladen (AUDIO_BANK_ERROR im Log prüfen).")); return; }
            if (GUILayout.Button(JormungandrLocalization.L("Audio · " + audio.bank.Count + " Einträge · Soundtest " + (audio.debugOpen ? "schließen" : "öffnen")))) audio.debugOpen = !audio.debugOpen;
            if (!audio.debugOpen) return;
            List<string> keys = new List<string>(audio.bank.Keys);
            audio.debugIndex = Mathf.Clamp(audio.debugIndex, 0, keys.Count - 1);
            GUILayout.Label(JormungandrLocalization.L((audio.debugIndex + 1) + " / " + keys.Count + " · " + keys[audio.debugIndex]));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(JormungandrLocalization.L("←"))) audio.debugIndex = (audio.debugIndex + keys.Count - 1) % keys.Count;
            if (GUILayout.Button(JormungandrLocalization.L("Anhören (lokal)"))) { string key = keys[audio.debugIndex]; if (audio.bank[key].Bus == "music") { audio.previewMusic = key; audio.previewUntil = Time.unscaledTime + 25f; } else { if (audio.previewVoice != null) audio.previewVoice.Stop(); audio.previewVoice = Global(key); } }
            if (GUILayout.Button(JormungandrLocalization.L("Stop"))) { audio.previewMusic = null; if (audio.previewVoice != null) audio.previewVoice.Stop(); }
            if (GUILayout.Button(JormungandrLocalization.L("→"))) audio.debugIndex = (audio.debugIndex + 1) % keys.Count;
            GUILayout.EndHorizontal();
            GUILayout.Label(JormungandrLocalization.L("Audio: Einstellungen > Audio > Jormungandr. Musiktest endet nach 25 s."));
        }

        /// <summary>
        /// Clears everything tied to a session but keeps cached clips. Music stops at once, and the
        /// claim is released.
        /// </summary>
        private void ResetScene()
        {
            foreach (Voice voice in voices) if (voice.Source != null) Destroy(voice.Source.gameObject); voices.Clear();
            foreach (Voice voice in loops.Values) if (voice.Source != null) Destroy(voice.Source.gameObject); loops.Clear();
            cooldowns.Clear(); emitted.Clear();
            if (musicA != null) musicA.Stop(); if (musicB != null) musicB.Stop();
            musicKey = null; previewMusic = null; previewVoice = null; claimed = false;
            impacts.Clear(); storm = null; encounter = null; previousAge = -1000f;
        }

        /// <summary>
        /// Unpatches first so the game's music is no longer blocked, disposes open requests, then
        /// destroys every cached clip and both music objects.
        /// </summary>
        private void OnDestroy()
        {
            if (patches != null) patches.UnpatchSelf();
            foreach (IDisposable request in requests) request.Dispose(); requests.Clear();
            ResetScene();
            foreach (AudioClip clip in clips.Values) if (clip != null) Destroy(clip);
            clips.Clear();
            if (musicA != null) Destroy(musicA.gameObject);
            if (musicB != null) Destroy(musicB.gameObject);
            if (instance == this) instance = null;
        }
    }
}
