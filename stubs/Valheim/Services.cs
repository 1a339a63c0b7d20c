// Stand-in for Valheim's services (Localization, AudioMan, MusicMan, Settings, ZInput, string hashing): only the members the mod calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = 5381;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length) h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public partial class ZInput
{
    // The host has no mouse wheel.
    public static float GetMouseScrollWheel() => 0f;
}

public partial class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = PlayerPrefs.GetString("language", "English");
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
    }

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    // Replaces each $token by its translation; unknown tokens keep their name without the '$'.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string key = text.Substring(i + 1, j - i - 1);
            if (key.Length == 0) { sb.Append('$'); i++; continue; }
            sb.Append(m_translations.TryGetValue(key, out string word) ? word : key);
            i = j;
        }
        return sb.ToString();
    }
}

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    private AudioMixerGroup m_ambientMixer;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static float GetSFXVolume() => PlayerPrefs.GetFloat("SfxVolume", 1f);
}

public partial class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    private AudioMixerGroup m_musicMixer;
    private string m_currentMusic;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMusic(string name) { m_currentMusic = name; Debug.Log("MusicMan: start " + name); }
    public void StopMusic() { if (m_currentMusic != null) Debug.Log("MusicMan: stop " + m_currentMusic); m_currentMusic = null; }
}

public partial class Settings : MonoBehaviour
{
    public static Settings instance;
    public GameObject m_settingsPanel;
    public UnityEngine.UI.Button m_okButton;
    private bool m_navigationBlocked;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void BlockNavigation(bool block) { m_navigationBlocked = block; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_navigationBlocked && Input.GetKeyDown(KeyCode.Escape)) gameObject.SetActive(false);
    }
}

namespace Valheim.SettingsGui
{
    public partial class AudioSettings : MonoBehaviour
    {
        public UnityEngine.UI.Slider m_musicVolumeSlider;
        public UnityEngine.UI.Slider m_sfxVolumeSlider;
    }
}
