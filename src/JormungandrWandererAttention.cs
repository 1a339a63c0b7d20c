/*
 * Tracks which of twenty Wanderer conversation topics the local player has unlocked and read. Each
 * topic's state is stored as a string in the player's m_customData under a versioned key prefix.
 * Tick polls once per second of unscaled time, checks game conditions (crafting station, relics,
 * boss distance, chronicle, echo, trust, victories) and calls Record to move a topic from absent
 * to "pending". Next and Level pick the most urgent pending topic, Title and Speech supply its
 * text, and Complete marks it "read" with a one-time trust reward. A centre-screen notice appears
 * when topics are newly pending and repeats every three minutes while any remain.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
namespace JormungandrWorldSerpent;
internal static class JormungandrWandererAttention
{
    /// <summary>
    /// Every key this class writes starts with this prefix; changing it would leave already saved
    /// topic states unread.
    /// </summary>
    private const string Prefix = "jorm_wanderer_attention_v1_";
    /// <summary>
    /// Topic indices: each value is the position of the matching entry in Id, Priority, DeTitle,
    /// EnTitle, De and En, so all six arrays must keep the same order and length.
    /// </summary>
    internal const int Intro = 0, Forge = 1, Relic = 2, Relics = 3, Encounter = 4, Hatred = 5, Meteors = 6, Darkness = 7, Dawn = 8, Bond = 9;
    internal const int Weapon = 10, RuneUsed = 11, Collection = 12, ChronicleFirst = 13, ChronicleAll = 14, EchoAll = 15, TrustClose = 16, TrustMax = 17, BothVictories = 18, ThreeVictories = 19;
    private static readonly string[] Id = {"intro", "forge", "relic", "relics", "encounter", "hatred", "meteors", "darkness", "dawn", "bond", "weapon", "rune_used", "collection", "chronicle_first", "chronicle_all", "echo_all", "trust_close", "trust_max", "both_victories", "victories_three"};
    /// <summary>
    /// Urgency per topic, from 1 to 3; Next prefers the highest, so Hatred, Meteors and Darkness
    /// (3) outrank every other topic.
    /// </summary>
    private static readonly int[] Priority = {1,1,1,1,2,3,3,3,2,1,1,2,2,1,2,2,1,2,2,2};
    /// <summary>
    /// Titles and texts are handed to JormungandrWanderer.T as German/English pairs with the same
    /// index.
    /// </summary>
    private static readonly string[] DeTitle = {"Eine neue Begegnung", "Die Weltenschmiede", "Ein fremdes Relikt", "Last der Erinnerungen", "Der Wächter der Tiefe", "Hass-Ragnarök", "Der zerbrechende Himmel", "Die große Dunkelheit", "Das Licht kehrt zurück", "Ein Band zwischen Welten", "Stahl, der sich erinnert", "Ein Zeichen für das Meer", "Bewahrer der Erinnerungen", "Die erste Spur", "Was zwischen den Zeilen bleibt", "Eine geteilte Erinnerung", "Eine vertraute Stimme", "Mein Freund", "Zwei Gesichter des Endes", "Wiederkehr der Schlange"};
    private static readonly string[] EnTitle = {"A new meeting", "The World Forge", "A strange relic", "The weight of memories", "The guardian of the depths", "Ragnarok of Hatred", "The breaking sky", "The Great Darkness", "The light returns", "A bond between worlds", "Steel that remembers", "A sign for the sea", "Keeper of memories", "The first trace", "What lies between the lines", "A shared memory", "A familiar voice", "My friend", "Two faces of the end", "Return of the serpent"};
    private static readonly string[] De = {"Du hast einen Weg zu mir gefunden. Seltsam, wie nah sich zwei Welten sein können, ohne voneinander zu wissen. Wenn sich der Himmel verändert oder du etwas findest, das nicht in diese Welt gehört, komm zu mir. Vielleicht erkenne ich es wieder.", "Du hast vor der Weltenschmiede gestanden. Ihr Feuer kennt keine gewöhnliche Kohle. Es vereint Überreste, die längst hätten vergessen sein sollen. Was du dort erschaffst, kann mehr als nur Stahl sein.", "Ich erkenne den Gegenstand, den du bei dir trägst. Ein Rest einer anderen Welt. Hüte dich davor, seine Macht mit seinem Wesen zu verwechseln. Manche Erinnerungen tragen einen Preis.", "Mehrere Erinnerungen haben ihren Weg zu dir gefunden. Einst glaubte ich, man könne eine verlorene Welt Stück für Stück zurückholen. Ich irrte mich. Doch vielleicht kannst du aus ihren Resten etwas Neues schaffen.", "Du hast die Weltenschlange gesehen. Das Meer ist ihre Grenze, nicht ihr Gefängnis. Wenn du sie herausforderst, denke daran: Nicht jedes Ende ist ein Sieg.", "Dieser Himmel … ich erkenne ihn. Das ist kein bloßer Schatten des Ragnarök mehr. Der Zorn der Tiefe hat sich in Hass verwandelt. Ich habe gehofft, dieses Licht nie wieder sehen zu müssen.", "Die Sterne haben ihre Ruhe verloren. Glühende Trümmer ziehen ihre Bahnen über uns. Was der Himmel in seiner Wut noch von sich werfen wird, vermag ich nicht vorherzusagen. Beobachte ihn genau.", "Hörst du es? Nein? Genau das beunruhigt mich. Selbst die dunkelste Nacht hat eine Stimme. Doch diese Stille gehört nicht zu unserer Welt. Verwechsle sie nicht mit Frieden.", "Das Licht hat einen Weg zurückgefunden. Ich hätte nicht gewagt, darauf zu hoffen. Die Welt lebt noch. Doch ich werde mich lange an diese Stille erinnern.", "Vertrauen ist ein seltsames Gut. Es lässt sich weder schmieden noch mit Gold erkaufen. Doch mit jedem Gespräch, jeder geteilten Erinnerung und jeder überstandenen Prüfung wächst das Band zwischen uns. Vielleicht werde ich eines Tages bereit sein, dir Dinge anzuvertrauen, die ich seit Zeitaltern für mich behalte.", "Die Waffe, die du bei dir trägst, stammt nicht allein aus dieser Welt. In ihr ruht der Zorn der Tiefe. Mögest du bestimmen, wohin er sich richtet, und nicht er deinen Weg.", "Du hast dem Meer ein Zeichen des Hasses anvertraut, und die Tiefe hat geantwortet. Ein Schiff kann dich über viele Grenzen tragen. Vergiss aber nicht, woher sein Holz seine Kraft bezieht.", "Du hast die Relikte, deren Macht in dieser Welt erwacht ist, zusammengetragen. Einst bewahrte ich solche Dinge, weil ich glaubte, die Vergangenheit festhalten zu können. Du erinnerst mich daran, dass Bewahren auch Hoffnung bedeuten kann.", "Nun kennst du die erste Zeile jener Geschichte, die man aus euren Liedern getilgt hat. Lies weiter, wenn du bereit bist. Nicht jede Antwort wird dir gefallen.", "Du hast alle fünf Fragmente entschlüsselt. Und doch ist die Chronik nicht das Ende der Geschichte. Vielleicht bist du derjenige, der ihre nächste Zeile schreibt.", "Du hast meine Erinnerungen gehört, auch jene, die ich lieber vergessen hätte. Ich weiß nicht, ob du mich nun besser verstehst. Aber zum ersten Mal seit langer Zeit trage ich sie nicht mehr ganz allein.", "Früher zählte ich die Welten, die ich verlor. Heute ertappe ich mich dabei, auf deine Schritte zu lauschen. Seltsam, was selbst einem alten Schatten noch etwas bedeuten kann.", "Ich habe lange geglaubt, dass alles, was mir etwas bedeutet, eines Tages verschwindet. Vielleicht hatte ich recht. Doch es war ein Irrtum, deshalb niemandem mehr nahe sein zu wollen. Danke, mein Freund.", "Du hast die Schlange in beiden Gestalten bezwungen. Ihr Zorn und ihr Hass sind dir keine fremden Geschichten mehr. Ich hoffe, du vergisst nicht, dass die Welt noch immer mehr ist als das, was sie zu zerstören droht.", "Mehr als einmal hat die Tiefe dich geprüft. Und immer wieder kehrst du zurück. Vielleicht ist es nicht der Sieg, der dich auszeichnet, sondern deine Entscheidung, danach weiterzuleben."};
    private static readonly string[] En = {"You found a way to me. Strange how close two worlds can be without knowing one another. If the sky changes, or you find something that does not belong here, come to me. Perhaps I will recognise it.", "You have stood before the World Forge. Its fire knows no ordinary coal. It reunites remnants that should long have been forgotten. What you forge there may be more than steel.", "I recognise what you carry. A remnant of another world. Beware of mistaking its power for its nature. Some memories carry a price.", "Several memories have found their way to you. Once I believed a lost world could be rebuilt piece by piece. I was wrong. Yet perhaps you can make something new from its remains.", "You have seen the World Serpent. The sea is its boundary, not its prison. If you challenge it, remember: not every ending is a victory.", "This sky … I recognise it. This is no mere shadow of Ragnarok. The wrath of the depths has turned to hatred. I had hoped never to see this light again.", "The stars have lost their rest. Burning fragments trace paths above us. What else the heavens will cast off in their fury, I cannot foresee. Watch them closely.", "Do you hear it? No? That is precisely what troubles me. Even the darkest night has a voice. This silence does not belong to our world. Do not mistake it for peace.", "The light has found its way back. I scarcely dared hope for it. The world still lives. Yet I will remember that silence for a long time.", "Trust is a strange thing. It can neither be forged nor bought with gold. Yet with every conversation, every shared memory and every trial endured, the bond between us grows. Perhaps one day I will entrust you with things I have kept to myself for ages.", "The weapon you carry is not solely of this world. The wrath of the depths lies within it. May you decide where that wrath is directed, rather than letting it choose your path.", "You entrusted a sign of hatred to the sea, and the depths answered. A vessel may carry you across many boundaries. Do not forget where its timbers draw their strength.", "You have gathered the relics whose power has awakened in this world. I once preserved such things because I believed I could hold on to the past. You remind me that preservation may also mean hope.", "Now you know the first line of the story erased from your songs. Read on when you are ready. You will not like every answer.", "You have deciphered all five fragments. Yet the chronicle is not the end of the story. Perhaps you will be the one who writes its next line.", "You have heard my memories, even those I would rather forget. I do not know whether you understand me better now. But for the first time in a long while, I no longer carry them entirely alone.", "I once counted the worlds I lost. Now I find myself listening for your footsteps. Strange what can still matter to an old shadow.", "I long believed that everything dear to me would someday disappear. Perhaps I was right. But I was wrong to let that keep me from growing close to anyone. Thank you, my friend.", "You have vanquished the serpent in both forms. Its wrath and hatred are no longer distant stories to you. I hope you remember that the world is still more than the things that threaten to destroy it.", "The depths have tested you more than once. And still you return. Perhaps what sets you apart is not victory, but the choice to keep living afterwards."};
    /// <summary>
    /// Base names of weapon drop prefabs; HasWeapon matches them as "JRM_" + name, with or without
    /// a "_Hass" suffix.
    /// </summary>
    private static readonly string[] WeaponIds = {"Einhandschwert", "Zweihandschwert", "Dolchpaar", "Einhandaxt", "Streitaxt", "Streitkolben", "Kriegshammer", "Speer", "Atgeir", "Bogen", "Armbrust", "Faustklingen", "Giftstab", "Sturmstab"};
    /// <summary>
    /// Times in Time.unscaledTime seconds; both are reset to zero when the local player or the ZNet
    /// instance changes.
    /// </summary>
    private static float nextPoll;
    private static float nextReminder;
    private static Player lastPlayer;
    private static ZNet lastWorld;
    /// <summary>
    /// Only the local player with an existing custom-data map passes, so every reader and writer
    /// here does nothing for other players.
    /// </summary>
    private static bool Valid(Player p) => p && p == Player.m_localPlayer && p.m_customData != null;
    private static string Key(int i) => Prefix + Id[i];
    /// <summary>
    /// Exact string comparison; a missing key or any other value gives false.
    /// </summary>
    private static bool Has(Player p, string key, string value) => Valid(p) && p.m_customData.TryGetValue(key, out string v) && v == value;
    /// <summary>
    /// Sets a topic to "pending". A topic that already has any state, pending or read, is left
    /// alone, so each topic unlocks at most once and a read topic never comes back. retrospective
    /// adds a "_past" flag, which Speech uses for the Hatred topic.
    /// </summary>
    internal static void Record(Player p, int i, bool retrospective = false)
    {
        if (!Valid(p) || i < 0 || i >= Id.Length || p.m_customData.ContainsKey(Key(i))) return;
        if (retrospective) p.m_customData[Key(i) + "_past"] = "1";
        p.m_customData[Key(i)] = "pending"; UnityEngine.Debug.Log($"[Jormungandr/Wanderer] ATTENTION_UNLOCK: {Id[i]}");
    }
    /// <summary>
    /// Turns a pending topic into "read"; calls for topics in any other state are ignored. The
    /// separate "_trust" flag lets JormungandrWandererTrust.RewardEvent run at most once per topic,
    /// even if the state key is cleared and recorded again, as the test command does.
    /// </summary>
    internal static void Complete(Player p, int i)
    {
        if (!Has(p, Key(i), "pending")) return; p.m_customData[Key(i)] = "read";
        if (!Has(p, Key(i) + "_trust", "1")) { p.m_customData[Key(i) + "_trust"] = "1"; JormungandrWandererTrust.RewardEvent(p); }
        UnityEngine.Debug.Log($"[Jormungandr/Wanderer] ATTENTION_READ: {Id[i]}");
    }
    /// <summary>
    /// Returns the pending topic with the highest Priority, or -1 if none. The strict greater-than
    /// keeps the lowest index on ties: with Relic (1), Hatred (3) and Meteors (3) pending, Hatred
    /// (5) is returned.
    /// </summary>
    internal static int Next(Player p)
    {
        int best = -1;
        for (int i = 0; i < Id.Length; i++) if (Has(p, Key(i), "pending") && (best < 0 || Priority[i] > Priority[best])) best = i;
        return best;
    }
    /// <summary>
    /// Urgency for the attention notice: the priority of Next's topic, 0 if nothing is pending,
    /// raised to at least 2 while either JormungandrWandererEvents event kind (false or true) is
    /// pending.
    /// </summary>
    internal static int Level(Player p)
    {
        if (!Valid(p)) return 0;
        int next = Next(p);
        int level = next < 0 ? 0 : Priority[next];
        if (JormungandrWandererEvents.Pending(p, false) || JormungandrWandererEvents.Pending(p, true)) level = Mathf.Max(level, 2);
        return level;
    }
    /// <summary>
    /// Title and Speech index the arrays without a range check, so callers must pass 0 to
    /// TopicCount - 1; Read checks its range itself.
    /// </summary>
    internal static string Title(int i) => JormungandrWanderer.T(DeTitle[i], EnTitle[i]);
    internal static int TopicCount => Id.Length;
    internal static bool Read(Player p, int i) => i >= 0 && i < Id.Length && Has(p, Key(i), "read");
    internal static int ReadCount(Player p) { int count = 0; for (int i = 0; i < Id.Length; i++) if (Read(p, i)) count++; return count; }
    internal static string Speech(Player p, int i)
    {
        // Topic 5 is Hatred; when it was recorded retrospectively, this past-tense text replaces
        // the normal one.
        if (i == 5 && Has(p, Key(i) + "_past", "1")) return JormungandrWanderer.T("Du hast den Zorn des Meeres bereits überstanden. Damals veränderte sich der Himmel. Es war kein bloßer Schatten des Ragnarök mehr. Der Zorn der Tiefe war zu Hass geworden. Ich hatte gehofft, dieses Licht nie wieder sehen zu müssen.", "You have already faced the wrath of the sea. The sky changed then. It was no mere shadow of Ragnarok. The wrath of the depths had turned to hatred. I had hoped never to see that light again.");
        return JormungandrWanderer.T(De[i], En[i]);
    }
    /// <summary>
    /// Checks each inventory item's drop prefab name; null items and items without a prefab name
    /// are skipped, so a weapon counts only while it is in the inventory.
    /// </summary>
    private static bool HasWeapon(Player p)
    {
        Inventory inv = p.GetInventory(); if (inv == null) return false;
        foreach (ItemDrop.ItemData item in inv.GetAllItems()) { string name = item?.m_dropPrefab?.name; if (!string.IsNullOrEmpty(name)) foreach (string id in WeaponIds) if (name == "JRM_" + id || name == "JRM_" + id + "_Hass") return true; }
        return false;
    }
    /// <summary>
    /// Derives topics from state kept by other classes. Encounter, Hatred, BothVictories and the
    /// chronicle and echo topics are recorded as retrospective. Hatred waits until
    /// JormungandrRagnarok.Active is null.
    /// </summary>
    private static void Progress(Player p)
    {
        bool jorm = JormungandrWandererEvents.Known(p, false), hatred = JormungandrWandererEvents.Known(p, true);
        if (jorm || hatred) Record(p, Encounter, true);
        if (hatred && JormungandrRagnarok.Active == null) Record(p, Hatred, true);
        if (jorm && hatred) Record(p, BothVictories, true);
        // Bond unlocks once the Intro key exists in any state, the trust tier is above zero, or at
        // least one chronicle fragment is known.
        if (p.m_customData.ContainsKey(Key(Intro)) || JormungandrWandererTrust.CurrentTier(p) > 0 || JormungandrWandererChronicle.CountKnown(p) > 0) Record(p, Bond);
        // The key check skips the inventory scan once Weapon has any state.
        if (!p.m_customData.ContainsKey(Key(Weapon)) && HasWeapon(p)) Record(p, Weapon);
        int chron = JormungandrWandererChronicle.CountKnown(p);
        if (chron > 0) Record(p, ChronicleFirst, true);
        // Exact counts: ChronicleAll needs exactly five known fragments and EchoAll exactly four
        // completed echoes.
        if (chron == 5) Record(p, ChronicleAll, true);
        if (JormungandrWandererEcho.Completed(p) == 4) Record(p, EchoAll, true);
        int tier = JormungandrWandererTrust.CurrentTier(p);
        // Tier 2 unlocks TrustClose and tier 4 TrustMax; a jump from tier 1 to tier 4 unlocks both
        // in the same poll.
        if (tier >= 2) Record(p, TrustClose); if (tier >= 4) Record(p, TrustMax);
        if (JormungandrWandererEvents.Victories(p) >= 3) Record(p, ThreeVictories);
    }
    /// <summary>
    /// Meant to be called repeatedly; work runs at most once per second of unscaled time, so its
    /// pace does not depend on Time.timeScale.
    /// </summary>
    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        // Switching character or world zeroes both timers, so the new session polls at once and,
        // if anything is pending, shows the notice right away.
        if (p != lastPlayer || ZNet.instance != lastWorld) { lastPlayer = p; lastWorld = ZNet.instance; nextPoll = 0f; nextReminder = 0f; }
        if (!Valid(p) || !ZNet.instance || p.IsDead() || Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 1f;
        CraftingStation st = p.GetCurrentCraftingStation();
        // StartsWith lets instance names carrying a suffix, such as Unity's "(Clone)", still
        // match.
        if (st && st.gameObject.name.StartsWith("Jormungandr_Weltenschmiede_Rebuilt", StringComparison.Ordinal)) Record(p, Forge);
        int known = 0, total = 0;
        // total counts enabled relics and known counts enabled relics the player has ever held;
        // disabled relics count for neither.
        for (int i = 0; i < JormungandrChronicleRelics.All.Length; i++)
        {
            JormungandrChronicleRelics.Relic relic = JormungandrChronicleRelics.All[i]; if (!relic.Enabled) continue; total++;
            string rememberedKey = Prefix + "collected_" + relic.Id;
            // The remembered flag is never cleared here, so known does not drop when
            // JormungandrChronicleRelics.Has later returns false.
            if (JormungandrChronicleRelics.Has(p, i)) p.m_customData[rememberedKey] = "1"; // preserve after local relic consumption
            if (Has(p, rememberedKey, "1")) known++;
        }
        // Example: with four enabled relics, one held unlocks Relic, three unlock Relics and all
        // four unlock Collection; Collection never unlocks with fewer than three enabled relics.
        if (known > 0) Record(p, Relic); if (known >= 3) Record(p, Relics);
        if (total >= 3 && known == total) Record(p, Collection);
        Progress(p);
        Plugin plugin = Plugin.Instance;
        // Being within 180 units of the active boss during a regular encounter records Encounter
        // without the past flag. Progress runs first, so if an event is already known, Encounter
        // is already set and this call does nothing.
        if (plugin != null && plugin.RegularEncounter && plugin.ActiveBoss && Vector3.Distance(p.transform.position, plugin.ActiveBoss.transform.position) < 180f) Record(p, Encounter);
        bool changed = false;
        // Marks each newly pending topic as announced; changed forces an immediate message instead
        // of waiting for the reminder interval.
        for (int i = 0; i < Id.Length; i++) if (Has(p, Key(i), "pending") && !Has(p, Key(i) + "_notice", "1")) { p.m_customData[Key(i) + "_notice"] = "1"; changed = true; }
        // The same one-time announcement for the two pending JormungandrWandererEvents kinds, h 0
        // for false and 1 for true; the literal key equals Prefix plus "legacy_notice_".
        for (int h = 0; h < 2; h++) if (JormungandrWandererEvents.Pending(p, h == 1) && !Has(p, "jorm_wanderer_attention_v1_legacy_notice_" + h, "1")) { p.m_customData["jorm_wanderer_attention_v1_legacy_notice_" + h] = "1"; changed = true; }
        // Nothing is shown at Level 0. Otherwise the message repeats every 180 seconds and
        // restarts that interval whenever something new is announced.
        if (Level(p) > 0 && (changed || Time.unscaledTime >= nextReminder))
        {
            nextReminder = Time.unscaledTime + 180f;
            p.Message(MessageHud.MessageType.Center, JormungandrWanderer.T("Der Wanderer möchte mit dir sprechen.", "The Wanderer wants to speak with you."));
            JormungandrDiagnostics.Event("WANDERER_ATTENTION_NOTICE", "pending=true new=" + changed);
        }
    }
    /// <summary>
    /// Registers a developer console command only when development tools are enabled. It acts only
    /// with cheats on, on a non-dedicated host with exactly one player, then clears each topic's
    /// state and notice flags and records all twenty as pending. The _past and _trust flags stay,
    /// so topics already rewarded give no more trust when completed again.
    /// </summary>
    internal static void InstallTest()
    {
        if (!Plugin.DevelopmentToolsEnabled) return;
        new Terminal.ConsoleCommand("jrm_wanderer_attention_test", "Queue all new Wanderer topics on a test character (solo devcommands).", (Terminal.ConsoleEventArgs args) =>
        {
            if (!args.Context.IsCheatsEnabled() || !ZNet.instance || !ZNet.instance.IsServer() || ZNet.instance.IsDedicated() || ZNet.instance.GetNrOfPlayers() != 1 || !Player.m_localPlayer) return;
            for (int i = 0; i < Id.Length; i++) { Player.m_localPlayer.m_customData.Remove(Key(i)); Player.m_localPlayer.m_customData.Remove(Key(i) + "_notice"); Record(Player.m_localPlayer, i); }
            args.Context.AddString("Wanderer: all " + Id.Length + " attention topics queued. Use a disposable test character.");
        }, true, false, false, false, false, true, null, false, false, false);
    }
}
