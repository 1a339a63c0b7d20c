/*
 * Translates the mod's German text into the player's selected game language. Install loads a
 * German-to-English phrase catalog and a six-column world-language catalog from embedded
 * resources, then builds one regex over every German phrase. It uses Harmony to patch the native
 * Localize and SetLanguage, the mod's hover texts, status-effect and item tooltips, and every mod
 * OnGUI. Patched string results pass through L, which first tries a whole-string lookup and
 * otherwise rewrites each German phrase to English and then to the target language. A language
 * change, caught by hook or by the once-a-second Update poll, clears the cache, rewrites
 * registered raven texts and refreshes the CJK font that the OnGUI hooks swap into the GUI skin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Only one instance is added, by Install, and it exists only to poll the language in Update;
    /// all other state is static.
    /// </summary>
    internal sealed class JormungandrLocalization : MonoBehaviour
    {
        /// <summary>
        /// Maps German phrase to English text, including generated upper-case variants. Its keys
        /// form the regex alternation, so a phrase missing here is never replaced inside longer
        /// text.
        /// </summary>
        internal static readonly Dictionary<string, string> English =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Memo of L results keyed by input text, valid for the current effective language only; it
        /// is cleared on a language change and whenever it reaches 512 entries.
        /// </summary>
        private static readonly Dictionary<string, string> cache =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static Regex matcher;
        private static Harmony hooks;
        /// <summary>
        /// Upper-case keys created automatically by Add. A later catalog row with the same key
        /// removes it from this set and may then overwrite it without being treated as a conflict.
        /// </summary>
        private static readonly HashSet<string> generatedUpper = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> nativeTexts = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per native key, memoizes whether its localized result belongs to the mod. It must be
        /// cleared when nativeTexts grows, because an earlier false answer could become true.
        /// </summary>
        private static readonly Dictionary<string, bool> nativeOwnership = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static Type nativeType;
        private static MethodInfo selectedLanguage;
        private static PropertyInfo nativeInstance;
        private static FieldInfo nativeInstanceField;
        /// <summary>
        /// Target language to (English text to translated text), filled only for French, Spanish,
        /// Japanese, Chinese and Portuguese. English and German have no table, so Target returns
        /// its input for them.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> World =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static string effectiveLanguage = "English";
        /// <summary>
        /// Raw language string as reported by the game; effectiveLanguage holds the supported
        /// language it resolves to.
        /// </summary>
        private static string language = "English";
        internal static string EffectiveLanguage { get { return effectiveLanguage; } }
        /// <summary>
        /// Normalizes hyphens to underscores and lower case, then matches names, native names and
        /// code prefixes. For example, "de-DE" becomes "de_de" and gives German, and "pt-BR" gives
        /// Portuguese. "zh-TW" matches none of the Chinese forms, and null or an unknown name also
        /// falls back to English.
        /// </summary>
        internal static string ResolveLanguage(string selected)
        {
            string value = (selected ?? "").Replace('-', '_').ToLowerInvariant();
            if (value == "german" || value == "deutsch" || value == "de" || value.StartsWith("de_", StringComparison.Ordinal))
                return "German";
            if (value == "french" || value == "français" || value == "fr" || value.StartsWith("fr_", StringComparison.Ordinal))
                return "French";
            if (value == "spanish" || value.StartsWith("spanish_", StringComparison.Ordinal) || value == "español" || value == "es" || value.StartsWith("es_", StringComparison.Ordinal))
                return "Spanish";
            if (value == "japanese" || value == "日本語" || value == "ja" || value.StartsWith("ja_", StringComparison.Ordinal))
                return "Japanese";
            if (value == "chinese" || value == "chinese_simplified" || value == "简体中文" || value == "zh" || value == "zh_cn" || value.StartsWith("zh_hans", StringComparison.Ordinal))
                return "Chinese";
            if (value == "portuguese" || value.StartsWith("portuguese_", StringComparison.Ordinal) || value == "português" || value == "pt" || value.StartsWith("pt_", StringComparison.Ordinal))
                return "Portuguese";
            return "English";
        }
        private static readonly List<RavenWords> ravens = new List<RavenWords>();
        /// <summary>
        /// Keeps a raven topic's original texts next to a weak reference to it, so each refresh
        /// translates from the source strings and registration does not keep the topic alive.
        /// </summary>
        private sealed class RavenWords
        {
            internal WeakReference<Raven.RavenText> Target;
            internal string Topic;
            internal string Label;
            internal string Text;
        }
        /// <summary>
        /// Reads rows of English text followed by one column per entry of languages, in that order,
        /// with literal \n turned into newlines. Each English key also gets an upper-cased key with
        /// an upper-cased translation unless that key already exists. An empty cell, a wrong column
        /// count or a real duplicate throws, aborting Install.
        /// </summary>
        private static void LoadWorld()
        {
            string[] languages = { "French", "Spanish", "Japanese", "Chinese", "Portuguese" };
            HashSet<string>[] generated = languages.Select(_ => new HashSet<string>(StringComparer.Ordinal)).ToArray();
            foreach (string tongue in languages)
                World[tongue] = new Dictionary<string, string>(StringComparer.Ordinal);
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("Jormungandr.Localization.World"))
            using (StreamReader reader = new StreamReader(stream
                ?? throw new InvalidDataException("Missing world-language catalog")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] cells = line.Split('\t');
                    if (cells.Length != 6)
                        throw new InvalidDataException("World-language column mismatch");
                    for (int index = 0; index < languages.Length; index++)
                    {
                        string english = cells[0].Replace("\\n", "\n").Trim();
                        string target = cells[index + 1].Replace("\\n", "\n").Trim();
                        if (english.Length == 0 || target.Length == 0)
                            throw new InvalidDataException("Empty world-language entry");
                        if (World[languages[index]].ContainsKey(english) && !generated[index].Remove(english))
                            throw new InvalidDataException("Duplicate world-language entry: " + english);
                        World[languages[index]][english] = target;
                        string upper = english.ToUpperInvariant();
                        if (!World[languages[index]].ContainsKey(upper) && generated[index].Add(upper))
                            World[languages[index]][upper] = target.ToUpperInvariant();
                    }
                }
            }
        }
        /// <summary>
        /// Whole-string lookup in the effective language's table; it returns the input when the
        /// language or the text is absent.
        /// </summary>
        private static string Target(string english)
        {
            Dictionary<string, string> words;
            string translated;
            return World.TryGetValue(EffectiveLanguage, out words)
                && words.TryGetValue(english, out translated) ? translated : english;
        }
        internal static string Language { get { return language; } }
        internal static bool German { get { return EffectiveLanguage == "German"; } }
        /// <summary>
        /// Guarded by hooks, which is assigned only after both catalogs load. If loading throws, a
        /// later call tries again instead of running half-installed.
        /// </summary>
        internal static void Install(GameObject host)
        {
            if (hooks != null) return;
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(
                "Jormungandr.Localization.DeEn"))
            using (StreamReader reader = new StreamReader(stream
                ?? throw new InvalidDataException("Missing Jormungandr localization catalog")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    int split = line.IndexOf('\t');
                    // A row with no tab gives -1, and a leading tab gives 0. Both, along with a
                    // tab as the last character, would leave one side empty.
                    if (split <= 0 || split == line.Length - 1)
                        throw new InvalidDataException("Invalid Jormungandr translation row");
                    Add(line.Substring(0, split).Replace("\\n", "\n"), line.Substring(split + 1).Replace("\\n", "\n"));
                }
            }
            LoadWorld();
            // Longer phrases come first so the longest match wins over a phrase that is its
            // prefix, and the ordinal tie-break keeps the pattern stable. The lookarounds stop
            // matches inside words. For example, "Schuppenbund" inside "Schuppenbundes" is not
            // replaced, and a phrase directly after '$' is skipped.
            string pattern = "(?<![\\p{L}\\p{N}_$])(?:"
                + String.Join("|", English.Keys.OrderByDescending(k => k.Length).ThenBy(k => k, StringComparer.Ordinal)
                    .Select(Regex.Escape))
                + ")(?![\\p{L}\\p{N}_])";
            // Matching is case-sensitive, which is why Add and LoadWorld generate upper-case
            // variants.
            matcher = new Regex(pattern, RegexOptions.CultureInvariant);
            hooks = new Harmony("custom.jormungandr.worldserpent.localization190");
            // If the game has no type by this name, the native hooks are skipped and the language
            // comes only from PlayerPrefs in RefreshLanguage.
            nativeType = AccessTools.TypeByName("Localization");
            if (nativeType != null)
            {
                selectedLanguage = AccessTools.Method(nativeType, "GetSelectedLanguage", Type.EmptyTypes);
                nativeInstance = AccessTools.Property(nativeType, "instance");
                nativeInstanceField = AccessTools.Field(nativeType, "instance") ?? AccessTools.Field(nativeType, "m_instance");
                foreach (MethodInfo method in nativeType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // Every overload named Localize that returns string and takes a string first
                    // is patched; the postfix reads that first argument as __0.
                    if (method.Name == "Localize" && method.ReturnType == typeof(string)
                        && parameters.Length != 0 && parameters[0].ParameterType == typeof(string))
                        hooks.Patch(method, postfix: new HarmonyMethod(
                            typeof(JormungandrLocalization), nameof(NativeLocalized)));
                    if (method.Name == "SetLanguage" && parameters.Length != 0
                        && parameters[0].ParameterType == typeof(string))
                        hooks.Patch(method, postfix: new HarmonyMethod(
                            typeof(JormungandrLocalization), nameof(LanguageChanged)));
                }
            }
            // Only the mod's own types are scanned here, so hover text from other assemblies is
            // left alone.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if ((method.Name == "GetHoverText" || method.Name == "GetHoverName")
                    && method.ReturnType == typeof(string) && method.GetParameters().Length == 0)
                    hooks.Patch(method, postfix: new HarmonyMethod(
                        typeof(JormungandrLocalization), nameof(HoverLocalized)));
            // DeclaredOnly keeps SE_Stats's inherited methods from being patched twice.
            // EffectTooltip then limits translation to effects named with the mod's prefixes.
            foreach (MethodInfo method in new[] { typeof(StatusEffect), typeof(SE_Stats) }
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                if (method.Name == "GetTooltip" && method.ReturnType == typeof(string))
                    hooks.Patch(method, postfix: new HarmonyMethod(
                        typeof(JormungandrLocalization), nameof(EffectTooltip)));
            foreach (MethodInfo method in typeof(ItemDrop.ItemData).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if ((method.Name == "GetTooltip" || method.Name == "GetName")
                    && method.ReturnType == typeof(string))
                    hooks.Patch(method, postfix: new HarmonyMethod(
                        typeof(JormungandrLocalization), nameof(ItemTooltip)));
            // These German names are marked as mod-owned, so NativeLocalized translates native
            // results for keys that equal or contain them.
            string[] nativeOwnedTexts =
            {
                "Weltenschmiede", "Die Esse der Weltenschlange.",
                "Schlangenboot steuern", "Hass-Schlange steuern", "Mitfahren",
                "Schuppenbund", "Erbe der Weltenschlange", "Panzer der Weltenschlange",
                "Trunk des Jörmungandr", "Segen des Jörmungandr", "Trotz des Jörmungandr",
                "Zuneigung des Jörmungandr", "Ruhe des Jörmungandr",
                "Freuden des Jörmungandr"
            };
            foreach (string nativeOwnedText in nativeOwnedTexts)
                RegisterNative(nativeOwnedText);
            // The finalizer runs even when OnGUI throws, so the fonts swapped in by BeginGuiFont
            // are always put back.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly))
                    if (method.Name == "OnGUI" && method.GetParameters().Length == 0)
                        hooks.Patch(method, prefix: new HarmonyMethod(
                            typeof(JormungandrLocalization), nameof(BeginGuiFont)),
                            finalizer: new HarmonyMethod(typeof(JormungandrLocalization),
                                nameof(EndGuiFont)));
            // The language must be resolved before the font refresh, because RefreshCjkFont
            // depends on EffectiveLanguage.
            RefreshLanguage(); RefreshCjkFont(); host.AddComponent<JormungandrLocalization>();
            JormungandrDiagnostics.Event("LOCALIZATION_READY", "language=" + language
                + " supported=German,English,French,Spanish,Japanese,Chinese,Portuguese fallback=English"
                + " phrases=" + English.Count);
        }
        /// <summary>
        /// Trims both sides and rejects empties. Repeating a German key with the same English text
        /// is accepted, and a different English text throws unless the key was only a generated
        /// upper-case variant.
        /// </summary>
        private static void Add(string german, string english)
        {
            german = german.Trim();
            english = english.Trim();
            if (german.Length == 0 || english.Length == 0)
                throw new InvalidDataException("Empty Jormungandr translation");
            string existing;
            if (English.TryGetValue(german, out existing) && !generatedUpper.Remove(german) && existing != english)
                throw new InvalidDataException("Conflicting Jormungandr translation: " + german);
            English[german] = english;
            string upper = german.ToUpperInvariant();
            if (!English.ContainsKey(upper) && generatedUpper.Add(upper)) English[upper] = english.ToUpperInvariant();
        }
        internal static void RegisterNative(string text)
        {
            // The ownership memo is cleared only when the text is new, so re-registering items
            // costs nothing.
            if (!String.IsNullOrEmpty(text) && nativeTexts.Add(text)) nativeOwnership.Clear();
        }
        internal static void RegisterItem(ItemDrop item)
        {
            if (item == null) return; ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            RegisterNative(shared.m_name); RegisterNative(shared.m_description); RegisterNative(shared.m_setName);
            foreach (StatusEffect effect in new[] { shared.m_equipStatusEffect, shared.m_setStatusEffect,
                shared.m_attackStatusEffect, shared.m_perfectBlockStatusEffect })
                if (effect != null) { RegisterNative(effect.m_name); RegisterNative(effect.m_tooltip); }
        }
        /// <summary>
        /// Skipped in German, for empty key or result, and for unrelated keys. A key counts as
        /// related if it is registered, or if it contains a space or newline and includes a
        /// registered text of at least 8 characters. The answer is cached per key, and the cache is
        /// cleared at 512 entries.
        /// </summary>
        private static void NativeLocalized(string __0, ref string __result)
        {
            if (German || String.IsNullOrEmpty(__0) || String.IsNullOrEmpty(__result)) return;
            bool related;
            if (!nativeOwnership.TryGetValue(__0, out related))
            {
                related = nativeTexts.Contains(__0);
                if (!related && (__0.IndexOf(' ') >= 0 || __0.IndexOf('\n') >= 0))
                    foreach (string text in nativeTexts)
                        if (text.Length >= 8 && __0.IndexOf(text, StringComparison.Ordinal) >= 0) { related = true; break; }
                if (nativeOwnership.Count >= 512) nativeOwnership.Clear();
                nativeOwnership[__0] = related;
            }
            if (related) __result = L(__result);
        }
        /// <summary>
        /// Applied to every patched hover method, which are all in the mod's own types.
        /// </summary>
        private static void HoverLocalized(ref string __result) { __result = L(__result); }
        private static void EffectTooltip(StatusEffect __instance, ref string __result)
        {
            if (__instance != null && (__instance.name.StartsWith("JRM_", StringComparison.Ordinal)
                || __instance.name.StartsWith("Jormungandr_", StringComparison.Ordinal)))
                __result = L(__result);
        }
        private static void ItemTooltip(ItemDrop.ItemData __instance, ref string __result)
        {
            // Null item data or a missing drop prefab leaves the result untouched.
            string prefab = __instance?.m_dropPrefab?.name;
            if (prefab != null && JormungandrPolishRules.OwnItem(prefab)) __result = L(__result);
        }
        internal static void RegisterRaven(Raven.RavenText topic)
        {
            // Drops entries whose topic has been collected before adding the new one, so the list
            // does not grow with dead references.
            ravens.RemoveAll(r => !r.Target.TryGetTarget(out Raven.RavenText stale));
            ravens.Add(new RavenWords { Target = new WeakReference<Raven.RavenText>(topic),
                Topic = topic.m_topic, Label = topic.m_label, Text = topic.m_text });
            RefreshRavens();
        }
        private static void RefreshRavens()
        {
            foreach (RavenWords words in ravens)
                if (words.Target.TryGetTarget(out Raven.RavenText topic))
                { topic.m_topic = L(words.Topic); topic.m_label = L(words.Label);
                    topic.m_text = L(words.Text); }
        }
        private static void LanguageChanged(string __0) { SelectLanguage(__0); }
        /// <summary>
        /// Null or blank input means English. An identical raw string returns early, so the
        /// once-a-second poll is cheap. fontWarning is reset so a missing font is reported again
        /// after each change.
        /// </summary>
        internal static void SelectLanguage(string selected)
        {
            selected = String.IsNullOrWhiteSpace(selected) ? "English" : selected;
            if (String.Equals(language, selected, StringComparison.Ordinal)) return;
            language = selected; effectiveLanguage = ResolveLanguage(selected); fontWarning = false;
            cache.Clear(); RefreshRavens(); RefreshCjkFont();
            JormungandrDiagnostics.Event("LOCALIZATION_LANGUAGE", "selected=" + selected
                + " effective=" + EffectiveLanguage);
        }
        /// <summary>
        /// Gets the native instance from a property or a field and invokes GetSelectedLanguage,
        /// statically if it is static. A failed or unavailable call falls back to the PlayerPrefs
        /// "language" key, defaulting to English.
        /// </summary>
        private static void RefreshLanguage()
        {
            string selected = null;
            try
            {
                object value = nativeInstance?.GetValue(null) ?? nativeInstanceField?.GetValue(null);
                if (selectedLanguage != null && (selectedLanguage.IsStatic || value != null))
                    selected = selectedLanguage.Invoke(
                        selectedLanguage.IsStatic ? null : value, null) as string;
            }
            catch (TargetInvocationException)
            {
                // Native initialization can be temporarily unavailable during early menus.
            }
            SelectLanguage(selected ?? PlayerPrefs.GetString("language", "English"));
        }
        private float nextLanguage;
        /// <summary>
        /// Unscaled time keeps polling while the game is paused with a time scale of zero. While
        /// Japanese or Chinese is selected and no font was found, it retries the font search each
        /// second.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextLanguage) return;
            nextLanguage = Time.unscaledTime + 1f; RefreshLanguage();
            if ((EffectiveLanguage == "Japanese" || EffectiveLanguage == "Chinese") && cjkFont == null)
                RefreshCjkFont();
        }
        /// <summary>
        /// German returns the text unchanged because the catalogs translate from German. Otherwise
        /// a whole-string world translation wins; failing that, each German phrase becomes English
        /// and then its target form. For example, in French "Trunk des Jörmungandr" becomes its
        /// English row, then the French entry for that English, or stays English if there is none.
        /// </summary>
        internal static string L(string text)
        {
            if (German || String.IsNullOrEmpty(text) || matcher == null) return text;
            string result; if (cache.TryGetValue(text, out result)) return result;
            result = Target(text);
            if (result == text) result = matcher.Replace(text, m => Target(English[m.Value]));
            if (cache.Count >= 512) cache.Clear(); cache[text] = result; return result;
        }
        private static Font cjkFont;
        /// <summary>
        /// True only for a font created from an OS font here; fonts found among loaded resources
        /// are not owned and are never destroyed.
        /// </summary>
        private static bool ownCjkFont;
        private static bool fontWarning;
        /// <summary>
        /// Does nothing on headless runs. For a non-CJK language it releases any owned font.
        /// Otherwise it keeps the current font if it has the kana or hanzi probe plus '界'. If not,
        /// it searches loaded fonts, then installed OS families in preference order at size 18,
        /// destroying rejected candidates, and it warns once when nothing fits.
        /// </summary>
        private static void RefreshCjkFont()
        {
            if (JormungandrNetworkSession.Headless) return;
            if (EffectiveLanguage != "Japanese" && EffectiveLanguage != "Chinese")
            {
                if (ownCjkFont && cjkFont != null) Destroy(cjkFont);
                cjkFont = null;
                ownCjkFont = false;
                fontWarning = false;
                return;
            }
            char probe = EffectiveLanguage == "Japanese" ? 'あ' : '汉';
            if (cjkFont != null && cjkFont.HasCharacter(probe) && cjkFont.HasCharacter('界')) return;
            if (ownCjkFont && cjkFont != null) Destroy(cjkFont);
            cjkFont = null;
            ownCjkFont = false;
            foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (font != null && font.HasCharacter(probe) && font.HasCharacter('界'))
                {
                    cjkFont = font;
                    break;
                }
            }
            if (cjkFont == null)
            {
                HashSet<string> installed =
                    new HashSet<string>(Font.GetOSInstalledFontNames(), StringComparer.OrdinalIgnoreCase);
                string[] families = EffectiveLanguage == "Japanese"
                    ? new[] { "Yu Gothic", "Meiryo", "MS Gothic", "Noto Sans CJK JP", "Noto Sans JP",
                              "Microsoft YaHei", "Arial Unicode MS" }
                    : new[] { "Microsoft YaHei", "SimHei", "SimSun", "Noto Sans CJK SC", "Noto Sans SC",
                              "Yu Gothic", "Arial Unicode MS" };
                foreach (string family in families)
                {
                    if (!installed.Contains(family)) continue;
                    Font candidate = Font.CreateDynamicFontFromOSFont(family, 18);
                    if (candidate != null && candidate.HasCharacter(probe) && candidate.HasCharacter('界'))
                    {
                        cjkFont = candidate;
                        ownCjkFont = true;
                        break;
                    }
                    if (candidate != null) Destroy(candidate);
                }
            }
            if (cjkFont != null)
                JormungandrDiagnostics.Event("LOCALIZATION_FONT", "language=" + EffectiveLanguage
                    + " font=" + cjkFont.name + " glyphs=verified");
            else if (!fontWarning)
            {
                fontWarning = true;
                JormungandrDiagnostics.Event("LOCALIZATION_FONT", "language=" + EffectiveLanguage
                    + " font=native_fallback missing_cjk_font=true");
            }
        }
        /// <summary>
        /// Per OnGUI owner type, the GUIStyle fields found by reflection, so each type is scanned
        /// only once.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> guiStyleFields =
            new Dictionary<Type, FieldInfo[]>();
        private static readonly Stack<GuiFonts> guiFontPool = new Stack<GuiFonts>();
        /// <summary>
        /// Records the skin and its original fonts for one OnGUI call. Save skips a style already
        /// recorded, so the original font is not lost by saving the replaced one.
        /// </summary>
        private sealed class GuiFonts
        {
            internal GUISkin Skin;
            internal Font Font;
            internal readonly List<(GUIStyle Style, Font Font)> Styles = new List<(GUIStyle, Font)>(6);
            internal void Save(GUIStyle style)
            {
                if (style == null) return;
                foreach ((GUIStyle existing, Font _) in Styles)
                    if (ReferenceEquals(existing, style)) return;
                Styles.Add((style, style.font));
                style.font = JormungandrLocalization.cjkFont;
            }
        }
        /// <summary>
        /// Every GUIStyle field of the OnGUI owner is set to the CJK font, or to the skin's label
        /// font or skin font when there is none, and these are not restored. With a CJK font, the
        /// skin and six standard styles are swapped, and their originals are kept in a pooled
        /// GuiFonts passed to EndGuiFont.
        /// </summary>
        private static void BeginGuiFont(object __instance, out GuiFonts __state)
        {
            __state = null; GUISkin skin = GUI.skin; if (skin == null) return;
            Font baseFont = cjkFont == null
                ? (skin.label.font ?? skin.font) : cjkFont;
            if (__instance != null)
            {
                Type ownerType = __instance.GetType();
                if (!guiStyleFields.TryGetValue(ownerType, out FieldInfo[] fields))
                    guiStyleFields[ownerType] = fields = ownerType.GetFields(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(GUIStyle)).ToArray();
                foreach (FieldInfo field in fields)
                    if (field.GetValue(__instance) is GUIStyle style) style.font = baseFont;
            }
            if (cjkFont == null) return;
            GuiFonts saved = guiFontPool.Count > 0 ? guiFontPool.Pop() : new GuiFonts();
            saved.Skin = skin; saved.Font = skin.font; skin.font = cjkFont;
            saved.Save(skin.label); saved.Save(skin.box); saved.Save(skin.button);
            saved.Save(skin.toggle); saved.Save(skin.window); saved.Save(skin.textField);
            __state = saved;
        }
        /// <summary>
        /// Restores each saved style and the skin font, resets the holder and returns it to a pool
        /// of at most 16. The exception is passed back unchanged, so it still propagates.
        /// </summary>
        private static Exception EndGuiFont(Exception __exception, GuiFonts __state)
        {
            if (__state != null)
            {
                foreach ((GUIStyle style, Font font) in __state.Styles) style.font = font;
                if (__state.Skin != null) __state.Skin.font = __state.Font;
                __state.Styles.Clear();
                __state.Skin = null;
                __state.Font = null;
                if (guiFontPool.Count < 16) guiFontPool.Push(__state);
            }
            return __exception;
        }
        /// <summary>
        /// Returns null for null input; otherwise it returns a new array with each element passed
        /// through L.
        /// </summary>
        internal static string[] Labels(string[] values)
        { return values == null ? null : Array.ConvertAll(values, L); }
    }
}
