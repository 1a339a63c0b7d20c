// Stand-in for Valheim's services (Localization, AudioMan, MusicMan, Settings, ZInput, string hashing): only the members the mod calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

public static partial class StringExtensionMethods
{
    /// <summary>
    /// Hashes every character of the string, whereas the game's version stops at the first '\0'
    /// character; strings without one hash alike in both.
    /// </summary>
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
    // The game's English words for the vanilla keys the host's prefabs carry and for the game's message the relics meet.
    private static readonly Dictionary<string, string> s_vanillaWords = new Dictionary<string, string>
    {
        { "enemy_greydwarf", "Greydwarf" }, { "hud_powernotready", "Power not ready" },
        { "item_wood", "Wood" }, { "item_finewood", "Fine wood" }, { "item_stone", "Stone" }, { "item_resin", "Resin" }, { "item_coal", "Coal" },
        { "item_bronze", "Bronze" }, { "item_iron", "Iron" }, { "item_copper", "Copper" }, { "item_copperore", "Copper ore" },
        { "item_bonefragments", "Bone fragments" }, { "item_leatherscraps", "Leather scraps" }, { "item_linenthread", "Linen thread" },
        { "item_eitr", "Refined eitr" }, { "item_softtissue", "Soft tissue" }, { "item_amberpearl", "Amber pearl" }, { "item_amber", "Amber" },
        { "item_crystal", "Crystal" }, { "item_blackcore", "Black core" }, { "item_coins", "Coins" }, { "item_serpentscale", "Serpent scale" },
        { "item_flint", "Flint" }, { "item_surtlingcore", "Surtling core" }, { "item_feathers", "Feathers" }, { "item_chain", "Chain" },
        { "item_greydwarfeye", "Greydwarf eye" }, { "item_dragontear", "Dragon tear" }, { "item_ruby", "Ruby" }, { "item_jutered", "Red jute" },
        { "item_carrotseeds", "Carrot seeds" }, { "item_roundlog", "Core wood" }, { "item_trophyserpent", "Serpent trophy" },
        { "item_fishraw", "Raw fish" }, { "item_fish1", "Perch" }, { "item_fish2", "Pike" }, { "item_serpentmeat", "Raw serpent meat" },
        { "item_meadhealthmedium", "Medium healing mead" }, { "item_meadstaminamedium", "Medium stamina mead" }, { "item_hammer", "Hammer" },
        { "item_hoe", "Hoe" }, { "item_cultivator", "Cultivator" }, { "item_pickaxeiron", "Iron pickaxe" }, { "item_swordiron", "Iron sword" },
        { "item_swordbronze", "Bronze sword" }, { "item_thswordkrom", "Krom" }, { "item_knifeskollandhati", "Skoll and Hati" },
        { "item_axeiron", "Iron axe" }, { "item_axebronze", "Bronze axe" }, { "item_battleaxe", "Battleaxe" }, { "item_maceiron", "Iron mace" },
        { "item_sledgeiron", "Iron sledge" }, { "item_spearbronze", "Bronze spear" }, { "item_atgeiriron", "Iron atgeir" }, { "item_bow", "Crude bow" },
        { "item_bowfinewood", "Finewood bow" }, { "item_crossbowarbalest", "Arbalest" }, { "item_fistfenrirclaw", "Flesh rippers" },
        { "item_stafffireball", "Staff of embers" }, { "item_stafflightning", "Dundr" }, { "item_shieldbanded", "Banded shield" },
        { "item_shieldirontower", "Iron tower shield" }, { "item_arrowwood", "Wood arrow" }, { "item_arrowflint", "Flint arrow" },
        { "item_boltbone", "Bone bolt" }, { "item_boltiron", "Iron bolt" }, { "item_helmetiron", "Iron helmet" },
        { "item_armorironchest", "Iron scale mail" }, { "item_armorironlegs", "Iron greaves" }, { "item_capewolf", "Wolf fur cape" },
        { "piece_workbench", "Workbench" }, { "piece_forge", "Forge" }, { "piece_stone_floor", "Stone floor" }, { "piece_table", "Table" },
        { "piece_chest_wood", "Chest" }, { "piece_rug_deer", "Deer rug" }, { "piece_throne01", "Raven throne" }
    };
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(s_vanillaWords);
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
            // The game shows an unknown key inside square brackets, unlike this stub.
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
    /// <summary>
    /// StartMusic only records the name and logs it; no music plays, unlike the game's MusicMan.
    /// </summary>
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
