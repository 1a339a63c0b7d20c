/*
 * Tracks which of five chronicle chapters the local player has learned, as a bitmask saved in the
 * player's custom data under one key as an invariant-culture integer string, and serves bilingual
 * titles, unlock hints, lore texts and per-chapter questions and answers. Chapters unlock strictly
 * in order: Available requires every lower bit to be set, Grant adds one bit, and Known tests a
 * bit. Every read of progress goes through Mask, which yields 0 unless the player is the local
 * player with usable custom data. ResetLocal removes the key and resets building knowledge. The
 * lore class shows answers only for known chapters and picks one of three answer depths from the
 * trust tier.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Chapter indices are zero-based, 0 to 4. Most accessors index the arrays directly without a
    /// range check, so callers must test Valid first or risk an IndexOutOfRangeException.
    /// </summary>
    internal static class JormungandrWandererChronicle
    {
        /// <summary>
        /// Must equal the length of every per-chapter array below and fit within the bits of All;
        /// raising it without extending those arrays breaks every accessor.
        /// </summary>
        internal const int ChapterCount = 5;
        static readonly string[] Roman = { "I","II","III","IV","V" };
        /// <summary>
        /// Price per chapter, returned as-is by Cost. Chapter 0 costs 0, which matches its "first
        /// step is a gift" hint.
        /// </summary>
        static readonly int[] Prices = { 0, 1, 12, 1, 20 };
        /// <summary>
        /// Chapter subtitles. De and En are parallel arrays, so both need an entry for every
        /// chapter.
        /// </summary>
        static readonly string[] De = { "Die erste Grenze","Die vergessenen Götter","Das gebrochene Siegel","Der namenlose Zeuge","Der wahre Feind" };
        static readonly string[] En = { "The First Boundary","The Forgotten Gods","The Broken Seal","The Nameless Witness","The True Enemy" };
        /// <summary>
        /// German lore texts, one per chapter, paired by index with LoreEn in Text.
        /// </summary>
        static readonly string[] LoreDe = {
            "Einst legten die Götter der Schlange eine Grenze auf. So steht es in ihren Liedern. Doch die älteste Inschrift zeigt die Schlange nicht innerhalb eines Kreises, sondern um ihn herum. Was sie umschließt, wurde aus dem Stein getilgt.",
            "Die ältesten Götter gaben der Tiefe keinen Namen. Sie trugen Steine an den Rand der Welt und baten die Schlange, dort zu wachen. Ihre Nachfolger nannten diese Bitte eine Fessel. So wurde aus einem Bund eine Legende von Gefangenschaft.",
            "Als das erste Siegel brach, regnete Asche aus einem wolkenlosen Himmel. Die Schlange wand sich nicht gegen die Welt, sondern gegen das, was durch den Riss drang. Spätere Lieder machten aus ihrem Kampf den Anfang vom Ende.",
            "Eine Gestalt stand am Ufer, als das Meer seinen Namen vergaß. Sie trug kein Zeichen eines Gottes. Auf ihrer Tafel standen die Namen von Welten, die niemand mehr kannte. Einer dieser Namen wurde sorgfältig ausgelöscht.",
            "Die Schlange ist nicht unschuldig. Doch ihr Zorn hält etwas fern, das weder Tod noch Erinnerung kennt. Wenn ihre letzte Grenze fällt, wird die Leere nicht schweigen. Vielleicht war Ragnarök nie das Ende, sondern eine Warnung."
        };
        /// <summary>
        /// English lore texts. These must stay in the same order as LoreDe because Text picks both
        /// by the same index.
        /// </summary>
        static readonly string[] LoreEn = {
            "Once the gods bound the serpent with a boundary. So their songs claim. Yet the oldest inscription shows the serpent not inside a circle, but around it. Whatever it encircles has been erased from the stone.",
            "The oldest gods gave the depths no name. They carried stones to the edge of the world and asked the serpent to stand watch. Their successors called this request a chain. A covenant became a legend of captivity.",
            "When the first seal broke, ash fell from a cloudless sky. The serpent writhed not against the world, but against what entered through the rift. Later songs made its struggle the beginning of the end.",
            "A figure stood on the shore when the sea forgot its name. It bore no mark of a god. Its tablet held the names of worlds no one remembered. One name had been carefully erased.",
            "The serpent is not innocent. Yet its wrath keeps away something that knows neither death nor memory. When its final boundary falls, the void will not be silent. Perhaps Ragnarok was never the end, but a warning."
        };
        /// <summary>
        /// The custom-data key that holds the mask. If it changes, progress saved under the old key
        /// is no longer read and every player appears to know nothing.
        /// </summary>
        static readonly string Key = "jorm_wanderer_chronicle_v1";
        /// <summary>
        /// 31 is binary 11111, one bit per chapter. Masking with it drops any higher bits from a
        /// stored value.
        /// </summary>
        const int All = 31;

        internal static bool Valid(int chapter)
        {
            // The one range check; Known, Available, Grant and LegacyAvailable all depend on it.
            return chapter >= 0 && chapter < ChapterCount;
        }

        internal static string Id(int chapter)
        {
            // Builds a 1-based, two-digit id, so chapter 0 becomes
            // "Jormungandr_ChronicleFragment01" and chapter 4 becomes "…05". The invariant culture
            // keeps the digits stable across locales.
            return "Jormungandr_ChronicleFragment" + (chapter + 1).ToString("00", CultureInfo.InvariantCulture);
        }

        internal static int Cost(int chapter)
        {
            // No bounds check: chapter 5 or -1 throws.
            return Prices[chapter];
        }

        internal static string TitleDe(int chapter)
        {
            // German item-style title with the "Chronikfragment" prefix. For chapter 2 it gives
            // "Chronikfragment III – Das gebrochene Siegel".
            return "Chronikfragment " + Roman[chapter] + " – " + De[chapter];
        }

        internal static string TitleEn(int chapter)
        {
            return "Chronicle Fragment " + Roman[chapter] + " – " + En[chapter];
        }

        /// <summary>
        /// Shorter "Chronik"/"Chronicle" title, with the language chosen by JormungandrWanderer.T.
        /// This is the form to show once a chapter is known.
        /// </summary>
        internal static string Title(int chapter)
        {
            return JormungandrWanderer.T("Chronik " + Roman[chapter] + " – " + De[chapter], "Chronicle " + Roman[chapter] + " – " + En[chapter]);
        }

        internal static string Unknown(int chapter)
        {
            // Placeholder for a chapter that is not yet known: it keeps the numeral but hides the
            // subtitle, for example "Chronicle IV – ???".
            return JormungandrWanderer.T("Chronik ", "Chronicle ") + Roman[chapter] + " – ???";
        }

        /// <summary>
        /// Returns German only. Chapter 0 has its own inscription text, and every other index,
        /// out-of-range ones included, gets the shared fragment description.
        /// </summary>
        internal static string DescriptionDe(int chapter)
        {
            if (chapter == 0)
            {
                return "Eine alte Inschrift: Nicht jede Kette hält etwas gefangen. Manche halten etwas fern.";
            }
            return "Ein Fragment der vergessenen Chronik. Der Namenlose Wanderer kann es entziffern.";
        }

        /// <summary>
        /// Describes what learning each chapter unlocks. Unlike the other accessors, an unknown
        /// index falls through to an empty string rather than throwing.
        /// </summary>
        internal static string UnlockHint(int chapter)
        {
            switch (chapter)
            {
                case 0:
                    return JormungandrWanderer.T(
                        "Der erste Schritt ist ein Geschenk.",
                        "The first step is a gift.");
                case 1:
                    return JormungandrWanderer.T(
                        "Schuppensplitter und Schlangenerzklumpen freigeschaltet.",
                        "Scale fragments and serpent ore lumps unlocked.");
                case 2:
                    // The count of eight in this text is matched by the decor_recipes=8 log in
                    // NotifyUnlocked, so both need updating together.
                    return JormungandrWanderer.T(
                        "Acht Dekorationsrezepte sind beim Wanderer gegen Schuppen oder Schlangenmetall erhältlich. Einmal gelernt, dauerhaft baubar.",
                        "Eight decoration recipes are available from the Wanderer for scales or serpent metal. Learn once, build forever.");
                case 3:
                    return JormungandrWanderer.T(
                        "Tauschhandel mit vollständigen Schuppen und Schlangenerz freigeschaltet.",
                        "Barter for whole scales and serpent ore unlocked.");
                case 4:
                    return JormungandrWanderer.T("Relikte vergessener Welten im Handel verfügbar.", "Relics of forgotten worlds available in trade.");
            }
            // Reached for any chapter outside 0 to 4.
            return "";
        }

        /// <summary>
        /// Not range-checked, so callers pass only valid chapters.
        /// </summary>
        internal static string Text(int chapter) { return JormungandrWanderer.T(LoreDe[chapter], LoreEn[chapter]); }

        /// <summary>
        /// Reads the saved bitmask. It returns 0 for any player other than the local one, for
        /// missing custom data, a missing key, a value that does not parse, or a negative value.
        /// NumberStyles.None rejects signs and surrounding whitespace, so " 3" or "+3" reads as 0.
        /// For example, a stored "35" gives 35 &amp; 31 = 3, meaning chapters 0 and 1 are known.
        /// </summary>
        internal static int Mask(Player player)
        {
            // The negated Unity object check treats destroyed players as missing, not only null
            // references.
            if (!(player) || !Player.m_localPlayer || player != Player.m_localPlayer || player.m_customData == null) return 0;
            string raw;
            int value;
            if (!player.m_customData.TryGetValue(Key, out raw) || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 0) return 0;
            return value & All;
        }

        internal static bool Known(Player player, int chapter)
        {
            // Tests one bit: chapter 2 checks 1 << 2 = 4. Because Mask returns 0 for non-local
            // players, this is false for anyone else.
            return Valid(chapter) && (Mask(player) & (1 << chapter)) != 0;
        }

        internal static bool Available(Player player, int chapter)
        {
            // Chapter 0 is available whenever it is valid. Any other chapter needs every lower bit
            // set: for chapter 3 the test is (mask & 7) == 7, so chapters 0 to 2 must all be
            // known. This does not exclude chapters that are already known; Grant checks that
            // separately.
            return Valid(chapter) && (chapter == 0 || (Mask(player) & ((1 << chapter) - 1)) == (1 << chapter) - 1);
        }

        internal static int CountKnown(Player player)
        {
            // Counts set bits among the five chapter bits. Mask 21 (binary 10101) gives 3.
            int m = Mask(player), c = 0;
            for (int i = 0; i < ChapterCount; i++) if ((m & (1 << i)) != 0) c++;
            return c;
        }

        internal static bool CanRead(Player player, int chapter)
        {
            // Reading is allowed exactly when the chapter is known; nothing else gates it here.
            return Known(player, chapter);
        }

        internal static bool LegacyAvailable(Player player, int chapter)
        {
            // True only for a valid, in-order, not-yet-known chapter other than chapter 3, when
            // JormungandrWandererTrade.Count reports more than zero for that chapter's fragment
            // id. For chapter 1 with only chapter 0 known, that means a positive count for
            // "Jormungandr_ChronicleFragment02".
            return Valid(chapter) && chapter != 3 && Available(player, chapter) && !Known(player, chapter) && JormungandrWandererTrade.Count(player, Id(chapter)) > 0;
        }

        internal static bool ResetLocal(Player player)
        {
            // Limited to the local player with custom data, the same guard Mask uses, so it cannot
            // clear another player's entry.
            if (!player || !Player.m_localPlayer || player != Player.m_localPlayer || player.m_customData == null) return false;
            // Captured before the key is removed, because afterward Mask reads 0 and the log could
            // no longer show what was lost.
            int previous = Mask(player);
            player.m_customData.Remove(Key);
            // Clear runs before Refresh so the refresh works from the emptied knowledge rather
            // than from the old state.
            JormungandrWandererBuildingKnowledge.Clear(player);
            JormungandrWandererBuildingKnowledge.Refresh(player);
            Debug.Log("[Jormungandr/Wanderer] WANDERER_CHRONICLE_RESET: previousMask=" + previous + " mask=" + Mask(player) + " known=" + CountKnown(player));
            // Success means the mask now reads 0, which follows from removing the key whenever the
            // guard passed.
            return Mask(player) == 0;
        }

        /// <summary>
        /// Only a permission check; it changes no state. It returns true when the shrine exists and
        /// is ready, the player is in range and is the local player with custom data, and the
        /// chapter is already known.
        /// </summary>
        internal static bool Read(JormungandrWandererShrine shrine, Player player, int chapter)
        {
            // The shrine null check comes first so that Ready and InRange are never called on a
            // missing shrine.
            if (!shrine || !shrine.Ready || !shrine.InRange(player) || player != Player.m_localPlayer || player.m_customData == null || !CanRead(player, chapter)) return false;
            return true;
        }

        /// <summary>
        /// Learns a chapter. It refuses when the chapter is out of order or already known, so
        /// repeated calls return false and leave the mask unchanged.
        /// </summary>
        internal static bool Grant(Player player, int chapter)
        {
            if (!player || !Player.m_localPlayer || player != Player.m_localPlayer || player.m_customData == null || !Available(player, chapter) || Known(player, chapter)) return false;
            // ORs the new bit into the current mask. With mask 3 and chapter 2 this gives 3 | 4 =
            // 7.
            int value = Mask(player) | (1 << chapter);
            // Written as an invariant-culture integer string so that Mask's NumberStyles.None
            // parse reads it back; writing it with any other format would make Mask return 0.
            player.m_customData[Key] = value.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Performs no validity or ownership checks, so it belongs after a successful Grant; then
        /// the logged mask and count already include the new chapter. The log shows chapter + 1, so
        /// chapter 1 appears as 2.
        /// </summary>
        internal static void NotifyUnlocked(Player player, int chapter)
        {
            Debug.Log("[Jormungandr/Wanderer] WANDERER_CHRONICLE_LEARN: chapter=" + (chapter + 1) + " mask=" + Mask(player) + " known=" + CountKnown(player));
            // Only chapters 1, 2 and 3 show a centre message. Chapters 0 and 4 are only logged.
            if (chapter == 1)
            {
                player.Message(MessageHud.MessageType.Center, JormungandrWanderer.T("Neue Handelsangebote freigeschaltet!", "New trade offers unlocked!"));
                Debug.Log("[Jormungandr/Wanderer] WANDERER_SHOP_UNLOCK: chapter=2 materials=scale_fragment,ore_lump");
            }
            // The building-recipes message and log appear only when
            // JormungandrWandererRelics.Ready is true; otherwise learning chapter 2 shows nothing.
            if (chapter == 2 && JormungandrWandererRelics.Ready)
            {
                player.Message(MessageHud.MessageType.Center, JormungandrWanderer.T("Neue Baurezepte im Handel verfügbar!", "New building recipes available!"));
                Debug.Log("[Jormungandr/Wanderer] WANDERER_SHOP_UNLOCK: chapter=3 decor_recipes=8");
            }
            if (chapter == 3)
            {
                player.Message(MessageHud.MessageType.Center, JormungandrWanderer.T("Tauschhandel freigeschaltet!", "Barter unlocked!"));
                Debug.Log("[Jormungandr/Wanderer] WANDERER_SHOP_UNLOCK: chapter=4 whole_material_barter=true");
            }
        }
    }

    /// <summary>
    /// Questions and answers per chapter. Questions are laid out as [chapter, question] and answers
    /// as [chapter, question, depth], with depth 0 to 2.
    /// </summary>
    internal static class JormungandrWandererChronicleLore
    {
        /// <summary>
        /// Takes its value from the chronicle so the array dimensions and the chapter count stay
        /// tied together.
        /// </summary>
        internal const int Chapters = JormungandrWandererChronicle.ChapterCount;
        /// <summary>
        /// Sets the second dimension of every question and answer array; each row must contain
        /// exactly this many entries.
        /// </summary>
        internal const int QuestionsPerChapter = 6;
        /// <summary>
        /// Repeats the range check before delegating. Answer relies on this to reject bad chapter
        /// indices instead of indexing the arrays out of range.
        /// </summary>
        internal static bool Known(Player p,int c){return c>=0&&c<JormungandrWandererChronicle.ChapterCount&&JormungandrWandererChronicle.Known(p,c);}
        /// <summary>
        /// Unlike Answer, this is not gated on Known and not range-checked, so invalid indices
        /// throw.
        /// </summary>
        internal static string Question(int c,int q){return JormungandrWanderer.T(QuestionsDe[c,q],QuestionsEn[c,q]);}
        internal static string Answer(Player p,int c,int q)
        {
            // An unknown chapter or an out-of-range question yields an empty string, not an
            // exception.
            if(!Known(p,c)||q<0||q>=QuestionsPerChapter)return "";
            // Maps the trust tier to an answer depth: tiers 3 and above give 2, tiers 1 and 2 give
            // 1, and 0 or below gives 0. A tier of 2 therefore selects the middle answer.
            int x=JormungandrWandererTrust.CurrentTier(p);int tier=x>=3?2:(x>=1?1:0);
            return JormungandrWanderer.T(AnswersDe[c,q,tier],AnswersEn[c,q,tier]);
        }

        /// <summary>
        /// German questions, five rows of six in chapter order. Each question pairs with the same
        /// [c,q] entry in QuestionsEn and the answer arrays.
        /// </summary>
        static readonly string[,] QuestionsDe={
            {"Warum liegt die Schlange um den Kreis?","Wer hat die Inschrift geschaffen?","Was wurde aus dem Stein getilgt?","Warum erzählen die Götter andere Geschichten?","War die Grenze schon immer dort?","Warum hast du mir diese Chronik geschenkt?"},
            {"Warum hatten die Tiefen keinen Namen?","War die Schlange einst eine Wächterin?","Wozu dienten die Steine am Weltenrand?","Warum wurde aus dem Bund eine Fessel?","Was ist mit den ältesten Göttern geschehen?","Warum handelst du mit Bruchstücken?"},
            {"Was war das erste Siegel?","Warum fiel Asche ohne Wolken?","Wogegen kämpfte die Schlange damals?","Warum machten die Lieder daraus ein Ende?","Was bedeuten deine Dekorationen?","Kann ein gelerntes Baurezept verloren gehen?"},
            {"Wer war der namenlose Zeuge?","Wie kann ein Meer seinen Namen vergessen?","Wozu diente die Tafel des Zeugen?","Welcher Name wurde ausgelöscht?","Warum verlangst du ein Schlangenherz?","Warum tauschst du nun ganze Materialien?"},
            {"Warum fürchtest du die Leere?","War es ein Fehler, die Schlange zu töten?","Woher stammen deine Relikte?","Was geschieht mit einer vergessenen Welt?","Haben die Götter uns belogen?","Warum hilfst du mir?"}
        };
        /// <summary>
        /// English questions with the same shape and order as QuestionsDe.
        /// </summary>
        static readonly string[,] QuestionsEn={
            {"Why is the serpent around the circle?","Who made the inscription?","What was erased from the stone?","Why do the gods tell different stories?","Was the boundary always there?","Why did you give me this chronicle?"},
            {"Why did the depths have no name?","Was the serpent once a guardian?","What were the stones at the edge for?","Why did the covenant become a chain?","What happened to the oldest gods?","Why do you trade in fragments?"},
            {"What was the first seal?","Why did ash fall without clouds?","What did the serpent fight then?","Why did the songs turn it into an ending?","What do your decorations mean?","Can learned building knowledge be lost?"},
            {"Who was the nameless witness?","How can a sea forget its name?","What was the witness’s tablet for?","Which name was erased?","Why do you ask for a Serpent Heart?","Why do you now barter whole materials?"},
            {"Why do you fear the void?","Was it a mistake to kill the serpent?","Where do your relics come from?","What happens to a forgotten world?","Did the gods lie to us?","Why do you help me?"}
        };
        /// <summary>
        /// German answers as five chapters of six questions of three depths. Depth 0 is the
        /// shortest reply and depth 2 the most personal; the depth is picked from trust in Answer.
        /// </summary>
        static readonly string[,,] AnswersDe={
            {{"Die älteste Inschrift zeigt es so. Mehr sagt der Stein nicht.","Vielleicht wurde die Grenze nicht für die Schlange gezogen. Vielleicht war sie selbst die Grenze.","Ich habe gelernt, zwischen einer Fessel und einem Schutzwall zu unterscheiden. Von außen können beide gleich aussehen."},{"Der Name ihres Schöpfers ist verloren.","Die Schrift ist älter als manche Lieder der Götter. Ihren Urheber kenne ich nicht.","Ich wünschte, ich könnte dir einen Namen nennen. Manche Zeugnisse überleben selbst jene, die sie hinterließen."},{"Das lässt sich nicht mehr lesen.","Die Auslöschung war kein Zufall. Jemand wollte, dass dort nichts zu erkennen bleibt.","Die leere Stelle beschäftigt mich mehr als die übrigen Zeichen. Schweigen kann ebenso absichtlich sein wie eine Lüge."},{"Lieder und Steine bewahren nicht dasselbe.","Eine Geschichte verändert sich mit jedem, der sie weitererzählt. Macht beschleunigt diesen Wandel.","Hüte dich vor einer Geschichte, in der ihr Erzähler niemals irrt. Auch Götter haben Gründe, sich anders zu erinnern."},{"Die Chronik spricht nur von ihrer Errichtung.","Ein Kreis auf einem Stein verrät nicht, wann die Welt begann.","Ich misstraue dem Wort ewig. Zu oft habe ich erlebt, wie Dinge enden, die so genannt wurden."},{"Eine Frage kostet weniger als eine falsche Gewissheit.","Ich wollte, dass du die Inschrift selbst beurteilst, bevor du den Liedern glaubst.","Ich kann nicht für dich entscheiden, was du glaubst. Doch ich kann dir zeigen, wo meine eigenen Zweifel begannen."}},
            {{"Die ältesten Götter nannten sie nicht.","Vielleicht verstanden sie, dass ein Name kein Besitzrecht verleiht.","Es gibt Dinge, vor denen ich lieber schweige, als ihnen einen Namen zu geben. Nicht alles muss uns gehören."},{"Die Chronik nennt es eine Bitte, zu wachen.","Ein Wächter ist nicht dasselbe wie ein Gefangener. Die älteren Worte machen diesen Unterschied.","Ich kann dir nicht sagen, was die Schlange damals wollte. Doch ihre Aufgabe wurde später anders beschrieben, als sie ihr einst angetragen wurde."},{"Sie gehörten zu dem alten Bund.","Ihre genaue Anordnung ist verloren. Die Chronik nennt nur ihren Ort und die Bitte der Götter.","Ich würde sie nicht leichtfertig versetzen. Ein Stein kann Teil eines Versprechens sein, dessen Worte längst fehlen."},{"Die Nachfolger erzählten den Bund anders.","Aus einer freiwilligen Wacht wurde in ihren Liedern eine Strafe. Weshalb, lässt die Chronik offen.","Ein Versprechen bindet beide Seiten. Wer nur noch von einer Fessel spricht, muss sich an seine eigene Verpflichtung nicht erinnern."},{"Die Inschrift erzählt nichts von ihrem Ende.","Ihre Nachfolger blieben in den Liedern. Das bedeutet nicht, dass wir das Schicksal der Älteren kennen.","Ich habe zu viele Namen verschwinden sehen, um aus ihrem Fehlen auf ihren Tod zu schließen. Mehr weiß ich hier nicht."},{"Auch ein Bruchstück hat seinen Wert.","Acht Schuppensplitter oder sieben Erzklumpen lassen sich mit Kohle an der Weltenschmiede verbinden.","Ein Ganzes zu bewahren ist schwerer, als seine Teile zu sammeln. Die Weltenschmiede gibt ihnen ihre Form zurück; ihre Geschichte behalten sie."}},
            {{"Eine Grenze, die einst brach.","Die Chronik beschreibt seinen Bruch, nicht seine Gestalt. Hüte dich vor vorschnellen Bildern.","Ich habe keine vollständige Zeichnung davon. Vielleicht ist es besser, erst seine Aufgabe zu verstehen, bevor man nach seiner Form sucht."},{"Die Chronik nennt es ein Zeichen des Bruchs.","Es war kein gewöhnlicher Wetterwechsel. Die Inschrift verbindet die Asche mit dem Riss.","Wenn der Himmel sich anders verhält, als er sollte, höre ich genauer hin. Die Asche ist eine Warnung, keine Antwort."},{"Gegen das, was durch den Riss drang.","Die Chronik nennt keinen Namen. Sie sagt nur, wohin sich die Schlange wandte.","Ich möchte dir keinen Namen geben, den ich nicht belegen kann. Entscheidend ist, dass ihr Kampf nicht gegen die Welt gerichtet war."},{"So erinnern sich die späteren Lieder.","Wer nur die Zerstörung sah, mochte die Ursache mit dem Kampf verwechseln.","Man kann einen Untergang wahrheitsgemäß beschreiben und dennoch verbergen, wer ihn verursacht hat. Lies die Chronik noch einmal mit diesem Gedanken."},{"Sie bewahren Formen alter Erinnerungen.","Ihre Formen erinnern an das, was die Chronik nur in Worten bewahrt. Nicht jedes Zeichen hat eine eindeutige Deutung.","Wenn du eines dieser Stücke baust, gibst du einer Erinnerung einen Platz. Das genügt mir, auch wenn ihre ursprüngliche Bedeutung verloren ist."},{"Was du gelernt hast, bleibt dir.","Du brauchst die Zeichnung nicht erneut zu kaufen. Die Baurezepte bleiben in deiner Erinnerung.","Baue sie, sooft du möchtest. Ich verlange keinen zweiten Preis für Wissen, das bereits dir gehört."}},
            {{"Eine Gestalt ohne Zeichen eines Gottes.","Die Chronik verrät weder ihren Namen noch ihre Herkunft. Vielleicht ist gerade das bedeutsam.","Ich verstehe, weshalb du mich fragst. Aber aus einer Ähnlichkeit wird noch kein Beweis. Lass mir diese Frage eine Weile."},{"So steht es in der Chronik.","Vielleicht beschreibt es mehr als den Verlust eines Wortes. Die Inschrift bleibt rätselhaft.","Stell dir vor, du kehrst an ein Ufer zurück, das du kennst, und nichts daran erkennt dich wieder. Mehr vermag ich dir darüber nicht zu sagen."},{"Sie trug die Namen vergessener Welten.","Eine Tafel kann ein Verzeichnis sein, aber auch ein Gedächtnis. Die Chronik unterscheidet nicht.","Wer Namen bewahrt, bewahrt vielleicht auch die Frage, was mit ihnen geschah. Nicht jede Antwort ist schon aufgeschrieben."},{"Er ist nicht mehr lesbar.","Die Inschrift betont, wie sorgfältig er entfernt wurde. Das war kein gewöhnlicher Verfall.","Ich werde keinen Namen an seine Stelle setzen. Eine Lücke mit einer Vermutung zu füllen, wäre eine zweite Auslöschung."},{"Es ist der Preis für diese Chronik.","Manches Wissen gebe ich erst gegen ein Zeichen, das nicht aus gewöhnlichem Handel stammt.","Ein Herz ist kein gewöhnlicher Rohstoff. Ich verlange es nicht, um dir eine Waffe vorzuenthalten, sondern um diesem Wissen ein besonderes Gewicht zu geben."},{"Schuppen gegen Erz. Erz gegen Schuppen.","Ein gleichwertiger Tausch genügt. Die Bruchstücke bleiben weiterhin erhältlich.","Du sollst nicht an einem Mangel an Schuppen oder Erz scheitern, wenn du vom anderen genug besitzt. Ich verlange dafür keinen Aufpreis."}},
            {{"Weil sie nichts zurückgibt.","Der Tod lässt Gräber zurück. Die Leere lässt nicht einmal die Gewissheit, dass jemand dort begraben lag.","Ich habe einmal einen Namen gesprochen und gewartet, dass mir jemand antwortet. Erst viel später begriff ich, dass ich nicht einmal mehr wusste, wessen Namen ich gerufen hatte."},{"Du hast getan, was du für notwendig hieltst.","Ein Wächter kann zur Gefahr werden, ohne dass das, was er bewacht, ungefährlich wird.","Ich werde dich nicht für einen Sieg verurteilen, dessen Preis dir niemand genannt hat. Doch nun kennst du die Frage, die nach ihm bleibt."},{"Aus Orten, die keine Karte mehr kennt.","Ihre Schöpfer sind vergangen. Manche Stücke bewahren noch einen Teil ihrer einstigen Aufgabe.","Einst hielt ich manche ihrer Besitzer für unbedeutend. Heute würde ich vieles dafür geben, auch nur eine ihrer Stimmen wiederzuhören."},{"Vielleicht bleibt nur das zurück, was jemand bewahrt.","Erinnerung ist kein Beweis, dass eine Welt noch besteht. Aber ohne sie gibt es nicht einmal einen Zeugen.","Wenn du eines dieser Relikte trägst, bewahrst du etwas, das ich allein nicht für immer tragen kann. Mehr verlange ich nicht."},{"Die Lieder erzählen nur einen Teil.","Auch Wahrheit kann zur Täuschung werden, wenn man ihre andere Hälfte verschweigt.","Ich habe geschwiegen, als ich hätte sprechen sollen. Darum fällt es mir schwer, andere für ihr Schweigen zu richten."},{"Weil du wiedergekehrt bist.","Du hast nicht aufgehört zu fragen, als dir die ersten Antworten gefielen. Das ist seltener, als du glaubst.","Ich suche keinen Helden, der meine Geschichte bestätigt. Ich suche jemanden, der den Mut hat, sie zu widerlegen."}}
        };
        /// <summary>
        /// English answers, parallel to AnswersDe in every dimension. A missing or reordered entry
        /// would pair the wrong English and German texts in T.
        /// </summary>
        static readonly string[,,] AnswersEn={
            {{"That is how the oldest inscription depicts it. The stone says no more.","Perhaps the boundary was not drawn for the serpent. Perhaps she was the boundary herself.","I have learned to distinguish a chain from a bulwark. From outside, they can look alike."},{"Its maker’s name is lost.","The script is older than some songs of the gods. I do not know its author.","I wish I could give you a name. Some records outlive even those who left them behind."},{"It can no longer be read.","The erasure was no accident. Someone wanted nothing to remain legible there.","That empty space troubles me more than the other marks. Silence can be as deliberate as a lie."},{"Songs and stones do not preserve the same things.","A tale changes with each teller. Power hastens that change.","Beware a tale in which its teller is never mistaken. Even gods have reasons to remember differently."},{"The chronicle speaks only of its creation.","A circle on a stone does not reveal when the world began.","I distrust the word eternal. Too often have I seen things bearing that name come to an end."},{"A question costs less than a false certainty.","I wanted you to judge the inscription yourself before believing the songs.","I cannot decide what you believe. But I can show you where my own doubts began."}},
            {{"The oldest gods did not name them.","Perhaps they understood that a name grants no right of ownership.","There are things I would rather meet with silence than give a name. Not everything must belong to us."},{"The chronicle calls it a request to stand watch.","A guardian is not the same as a prisoner. The older words make that distinction.","I cannot tell you what the serpent wanted then. But her task was later described differently from how it was first offered."},{"They belonged to the old covenant.","Their precise arrangement is lost. The chronicle names only their place and the gods’ request.","I would not move them lightly. A stone can be part of a promise whose words are long gone."},{"The successors told the covenant differently.","In their songs, a willing vigil became a punishment. The chronicle does not say why.","A promise binds both sides. Those who speak only of a chain need not remember their own obligation."},{"The inscription tells nothing of their end.","Their successors remained in the songs. That does not mean we know the fate of the older ones.","I have seen too many names disappear to infer death from their absence. I know no more here."},{"Even a fragment has its value.","Eight scale fragments or seven ore lumps can be joined with coal at the World Forge.","Preserving a whole is harder than gathering its parts. The World Forge restores their shape; they keep their history."}},
            {{"A boundary that once broke.","The chronicle describes its breaking, not its shape. Beware hasty conclusions.","I have no complete drawing of it. Perhaps it is better to understand its purpose before seeking its shape."},{"The chronicle names it a sign of the breaking.","It was no ordinary change in weather. The inscription connects the ash with the rift.","When the sky behaves unlike itself, I listen more closely. The ash is a warning, not an answer."},{"Against what came through the rift.","The chronicle gives no name. It only tells where the serpent turned.","I will not give you a name I cannot substantiate. What matters is that her struggle was not directed against the world."},{"That is how the later songs remember it.","Those who saw only destruction might have mistaken the struggle for its cause.","One can describe a downfall truthfully and still hide who caused it. Read the chronicle again with that thought."},{"They preserve the shapes of old memories.","Their shapes recall what the chronicle preserves only in words. Not every sign has one clear meaning.","When you build one of those pieces, you give a memory a place. That is enough for me, even if its original meaning is lost."},{"What you have learned remains yours.","You need not buy the drawing again. The building recipes remain in your memory.","Build them as often as you wish. I ask no second price for knowledge already yours."}},
            {{"A figure without the mark of a god.","The chronicle reveals neither name nor origin. Perhaps that is what matters.","I understand why you ask me. But resemblance is not proof. Leave me that question a little longer."},{"That is what the chronicle says.","Perhaps it describes more than the loss of a word. The inscription remains enigmatic.","Imagine returning to a shore you know, and nothing there recognizes you. I can tell you no more of it."},{"It held the names of forgotten worlds.","A tablet may be a record, but also a memory. The chronicle does not distinguish them.","Those who preserve names may also preserve the question of what happened to them. Not every answer has already been written."},{"It is no longer legible.","The inscription stresses how carefully it was removed. That was no ordinary decay.","I will put no name in its place. Filling a gap with conjecture would be a second erasure."},{"It is the price of this chronicle.","Some knowledge I give only for a token that does not come from ordinary trade.","A heart is no ordinary resource. I ask for it not to deny you a weapon, but to give this knowledge a particular weight."},{"Scales for ore. Ore for scales.","An equal exchange will suffice. The fragments remain available.","You should not be held back by a shortage of scales or ore when you have enough of the other. I ask no surcharge."}},
            {{"Because it returns nothing.","Death leaves graves. The void does not even leave the certainty that anyone lay buried there.","Once I spoke a name and waited for an answer. Only much later did I realize I no longer knew whose name I had called."},{"You did what you believed necessary.","A guardian may become a danger without making the thing it guards harmless.","I will not condemn you for a victory whose price no one told you. But now you know the question it leaves behind."},{"From places no map remembers.","Their makers are gone. Some pieces still preserve part of their former purpose.","Once I considered some of their owners insignificant. Today I would give much to hear even one of their voices again."},{"Perhaps only what someone preserves remains.","Memory is no proof that a world still exists. But without it there is not even a witness.","When you carry one of these relics, you preserve something I cannot carry alone forever. I ask no more."},{"The songs tell only part of the tale.","Even truth can deceive when its other half is withheld.","I have kept silent when I should have spoken. That is why I find it difficult to judge others for their silence."},{"Because you returned.","You did not stop asking questions when the first answers pleased you. That is rarer than you think.","I seek no hero to confirm my story. I seek someone with the courage to prove it wrong."}}
        };
    }
}
