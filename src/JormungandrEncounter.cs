/*
 * Tracks each local player's progress with the Wanderer and supplies his localized text, with all
 * progress kept as strings in Player.m_customData. One part handles the two serpent-victory
 * variants, normal and hatred: a victory sets a per-variant triggered flag and bumps a victory
 * counter capped at 3, and finishing the intro sets a second flag, so a variant moves from unknown
 * to pending to read. The other part handles favor quests: a stored counter runs from 0 to 4, and
 * each step is gated by the trust tier and paid through a personal exchange at a shrine. A shared
 * guard accepts only the local player with custom data; otherwise stored values read as false or
 * zero and writes are skipped.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Each variant has two "1" flags, triggered and intro. Trust is granted only on the
    /// pending-to-read step, so it fires at most once per variant.
    /// </summary>
    internal static class JormungandrWandererEvents
    {
        private const string Prefix = "jorm_wanderer_ragnarok_v1_";
        /// <summary>
        /// This key shares the prefix but ends in "victories", not "_intro" or "_triggered", so it
        /// never collides with a flag key built by Key.
        /// </summary>
        private const string VictoriesKey = "jorm_wanderer_ragnarok_v1_victories";
        /// <summary>
        /// Remote players and players without custom data fail this check, so every query below
        /// answers false or zero and every write returns early.
        /// </summary>
        private static bool Valid(Player p)
        {
            return p != null && p == Player.m_localPlayer && p.m_customData != null;
        }
        /// <summary>
        /// For example, Key(true, false) gives the prefix plus "hate_triggered", and Key(false,
        /// true) gives the prefix plus "normal_intro".
        /// </summary>
        private static string Key(bool hatred, bool intro)
        {
            return Prefix + (hatred ? "hate" : "normal") + (intro ? "_intro" : "_triggered");
        }
        private static bool Has(Player p, bool hatred, bool intro)
        {
            string value;
            // Only the exact string "1" counts as set; a missing key or any other stored value
            // reads as unset.
            return Valid(p) && p.m_customData.TryGetValue(Key(hatred, intro), out value) && value == "1";
        }
        internal static bool Known(Player p, bool hatred)
        {
            return Has(p, hatred, false);
        }
        /// <summary>
        /// Pending means the victory is recorded but its intro dialogue has not been completed yet.
        /// </summary>
        internal static bool Pending(Player p, bool hatred)
        {
            return Known(p, hatred) && !Has(p, hatred, true);
        }
        internal static bool Any(Player p)
        {
            return Known(p, false) || Known(p, true);
        }
        /// <summary>
        /// The result is the larger of the number of known variants and the stored counter clamped
        /// to 3. If the counter is missing or unparsable, the number of known variants is used. For
        /// example, with both variants known and "1" stored, the result is max(2, 1) = 2.
        /// </summary>
        internal static int Victories(Player p)
        {
            if (!Valid(p))
            {
                return 0;
            }
            int known = (Known(p, false) ? 1 : 0) + (Known(p, true) ? 1 : 0);
            string stored;
            int parsed;
            if (!p.m_customData.TryGetValue(VictoriesKey, out stored) || !int.TryParse(stored, out parsed))
            {
                return known;
            }
            return Math.Max(known, Math.Min(3, parsed));
        }
        /// <summary>
        /// Read holds only when both the triggered and the intro flag are set for the variant.
        /// </summary>
        internal static bool Read(Player p, bool hatred)
        {
            return Known(p, hatred) && !Pending(p, hatred);
        }
        /// <summary>
        /// The counter grows on every call, even for a variant that is already known. The triggered
        /// flag and its log line happen only the first time.
        /// </summary>
        internal static void Record(Player p, bool hatred)
        {
            if (!Valid(p))
            {
                return;
            }
            // The new value builds on Victories, not on the raw string, so it never drops below
            // the known-variant count. For example, with 2 known it stores 3, and any later call
            // keeps it at min(3, 4) = 3.
            p.m_customData[VictoriesKey] = Math.Min(3, Victories(p) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (Known(p, hatred))
            {
                return;
            }
            p.m_customData[Key(hatred, false)] = "1";
            Debug.Log("[Jormungandr/Wanderer] RAGNAROK_CHARACTER_UNLOCK: variant=" + (hatred ? "hate" : "normal"));
        }
        /// <summary>
        /// Does nothing unless the variant is pending. Setting the intro flag first ends the
        /// pending state, so RewardEvent cannot run twice for the same variant.
        /// </summary>
        internal static void CompleteIntro(Player p, bool hatred)
        {
            if (!Pending(p, hatred))
            {
                return;
            }
            p.m_customData[Key(hatred, true)] = "1";
            JormungandrWandererTrust.RewardEvent(p);
            Debug.Log("[Jormungandr/Wanderer] RAGNAROK_DIALOG_COMPLETE: variant=" + (hatred ? "hate" : "normal"));
        }
        internal static string Title(bool hatred)
        {
            return hatred
                ? JormungandrWanderer.T("Der Zorn des Meeres", "The wrath of the sea")
                : JormungandrWanderer.T("Das falsche Ragnarök", "The false Ragnarok");
        }
        internal static string Intro(bool hatred)
        {
            return hatred
                ? JormungandrWanderer.T("Du bist zurück. Diesmal erkannte ich den Himmel. Das Meer trug denselben Zorn wie damals. Du hast etwas bezwungen, das ich nie wieder erwachen sehen wollte. Doch selbst jetzt wage ich nicht zu sagen, dass es vorbei ist.", "You have returned. This time I recognised the sky. The sea bore the same wrath as it did then. You have vanquished something I never wished to see awaken again. Yet even now I dare not say it is over.")
                : JormungandrWanderer.T("Du lebst noch? Verzeih mir. Ich hatte nicht erwartet, dich wiederzusehen. Du hast tatsächlich die Weltenschlange bezwungen.\n\nIch sah, wie der Himmel aufbrach. Ich spürte, wie das Meer erzitterte. Doch etwas stimmt nicht. Das ist nicht das Ragnarök, an das ich mich erinnere.", "You are alive? Forgive me. I had not expected to see you again. You truly vanquished the World Serpent.\n\nI saw the sky split open. I felt the sea tremble. Yet something is wrong. This is not the Ragnarok I remember.");
        }
        /// <summary>
        /// Question and answer arrays are parallel per variant and per language: index i of a
        /// question matches index i of its answer, and the German and English arrays have equal
        /// lengths.
        /// </summary>
        private static readonly string[] NormalQDe = { "Du hast Ragnarök schon einmal erlebt?", "Was war damals anders?", "Habe ich Jormungandr nicht getötet?", "Was hat es mit der Hass-Rune auf sich?", "Kann Ragnarök erneut beginnen?" };
        private static readonly string[] NormalQEn = { "Have you witnessed Ragnarok before?", "What was different then?", "Did I not kill Jormungandr?", "What is the Rune of Hatred?", "Can Ragnarok begin again?" };
        private static readonly string[] NormalADe = {
            "Ich erinnere mich an den letzten Himmel einer anderen Welt. Nicht an ein Lied darüber, sondern an sein Licht, als es erlosch. Was du gesehen hast, trägt nur einen Teil dieser Erinnerung.",
            "Damals schwieg das Meer nicht, als die Schlange fiel. Es brüllte, als hätte es selbst eine Wunde davongetragen. Der Himmel, den du gesehen hast, war nur ein Schatten davon.",
            "Ihr Leib ist gefallen. Daran zweifle ich nicht. Doch nicht alles, was in ihr wohnte, muss mit ihr gestorben sein. Es gibt Dinge, die selbst der Tod nicht zur Ruhe bringt.",
            "Manche Zeichen sind keine Schlüssel, sondern Erinnerungen an einen Zorn. Wenn du dieses Zeichen dem Meer anvertraust, wähle den Ort mit Bedacht. Die Tiefe könnte antworten.",
            "Vielleicht. Nicht jedes Ende ist das letzte. Solltest du das Meer erneut herausfordern, erwarte nicht dieselbe Antwort wie zuvor." };
        private static readonly string[] NormalAEn = {
            "I remember the last sky of another world. Not a song about it, but its light as it faded. What you saw carries only part of that memory.",
            "The sea did not fall silent when the serpent fell then. It roared as if it had been wounded itself. The sky you saw was merely a shadow of that day.",
            "Its body has fallen. Of that I have no doubt. But not everything that dwelt within it need have died with it. Some things even death cannot lay to rest.",
            "Some signs are not keys but memories of wrath. If you entrust that sign to the sea, choose your place carefully. The depths may answer.",
            "Perhaps. Not every ending is the last. Should you challenge the sea again, do not expect the same answer as before." };
        private static readonly string[] HateQDe = { "War das diesmal dein Ragnarök?", "Was bleibt nach dem Zorn?", "Ist die Gefahr vorüber?" };
        private static readonly string[] HateQEn = { "Was this the Ragnarok you remembered?", "What remains after the wrath?", "Is the danger over?" };
        private static readonly string[] HateADe = {
            "Ich erkannte vieles wieder. Doch die Welten sind keine Spiegel, die einander vollkommen gleichen. Dein Ende ist noch nicht geschrieben.",
            "Eine Stille, die ich nicht zu deuten wage. Früher hielt ich Stille für Frieden. Heute lausche ich ihr.",
            "Du hast der Welt Zeit geschenkt. Ob sie diese zu nutzen weiß, liegt nicht mehr allein in deiner Hand." };
        private static readonly string[] HateAEn = {
            "I recognised much of it. Yet worlds are not perfect mirrors of one another. Your ending has not been written.",
            "A silence I dare not interpret. Once I mistook silence for peace. Now I listen to it.",
            "You have granted the world time. Whether it knows how to use it is no longer yours alone to decide." };
        /// <summary>
        /// The count comes from the German question array, and callers index all four arrays of the
        /// variant with it. That gives 5 for normal and 3 for hatred.
        /// </summary>
        internal static int Count(bool hatred)
        {
            return hatred ? HateQDe.Length : NormalQDe.Length;
        }
        /// <summary>
        /// i must be below Count(hatred); a larger index throws IndexOutOfRangeException on the
        /// array access.
        /// </summary>
        internal static string Question(bool hatred, int i)
        {
            return hatred
                ? JormungandrWanderer.T(HateQDe[i], HateQEn[i])
                : JormungandrWanderer.T(NormalQDe[i], NormalQEn[i]);
        }
        internal static string Answer(bool hatred, int i)
        {
            return hatred
                ? JormungandrWanderer.T(HateADe[i], HateAEn[i])
                : JormungandrWanderer.T(NormalADe[i], NormalAEn[i]);
        }
    }

    /// <summary>
    /// Favors are done strictly in order. The stored counter is both the number completed and the
    /// index of the next favor, so no favor can be skipped or repeated.
    /// </summary>
    internal static class JormungandrWandererFavors
    {
        private const string Key = "jorm_wanderer_favors_v1";
        internal const int Total = 4;
        /// <summary>
        /// These arrays are parallel and indexed by favor number. For example, favor 1 pays 3
        /// AmberPearl for 60 Coins and adds 12 trust.
        /// </summary>
        private static readonly string[] Payment = { "FineWood", "AmberPearl", "Crystal", "BlackCore" };
        private static readonly string[] Reward = { "Amber", "Coins", "Coins", "Coins" };
        private static readonly int[] Price = { 10, 3, 5, 1 };
        private static readonly int[] Amount = { 2, 60, 90, 120 };
        private static readonly int[] Trust = { 8, 12, 16, 20 };
        /// <summary>
        /// The minimum trust tier for each favor; favor i needs tier i.
        /// </summary>
        private static readonly int[] Tier = { 0, 1, 2, 3 };
        private static readonly string[] TitlesDe = { "Ein Stück Heimat", "Licht aus der Tiefe", "Ein Fenster zur Erinnerung", "Ein Funke der alten Welt" };
        private static readonly string[] TitlesEn = { "A piece of home", "Light from the depths", "A window into memory", "A spark of the old world" };
        private static readonly string[] TextDe = {
            "Das Holz dieser Welt riecht nach etwas, das ich beinahe vergessen habe. Bring mir zehn Stück Edelholz.",
            "Manchmal bewahrt das Meer ein Licht, das selbst die Zeit nicht verschlingt. Drei Bernsteinperlen würden mir genügen.",
            "In einem Kristall kann ich für einen Augenblick den Himmel meiner alten Heimat erkennen. Bring mir fünf davon.",
            "Ein schwarzer Kern birgt ein schwaches Echo jener Macht, die ich einst kannte. Würdest du mir einen anvertrauen?"
        };
        private static readonly string[] TextEn = {
            "The wood of this world smells of something I nearly forgot. Bring me ten fine wood.",
            "Sometimes the sea preserves a light that even time cannot swallow. Three amber pearls would suffice.",
            "In a crystal I can glimpse the sky of my old home. Bring me five.",
            "A black core holds a faint echo of the power I once knew. Would you entrust one to me?"
        };
        private static bool Valid(Player p)
        {
            return p != null && p == Player.m_localPlayer && p.m_customData != null;
        }
        /// <summary>
        /// An unparsable or missing value gives 0, and stored values outside the range are clamped
        /// to 0..Total. For example, "7" reads as 4, which means all favors are done.
        /// </summary>
        internal static int Count(Player p)
        {
            int value;
            string stored;
            return Valid(p) && p.m_customData.TryGetValue(Key, out stored) && int.TryParse(stored, out value)
                ? Mathf.Clamp(value, 0, Total) : 0;
        }
        /// <summary>
        /// The next favor is offered only while some remain and the current trust tier reaches that
        /// favor's Tier entry. For example, with 2 completed, tier 2 is required.
        /// </summary>
        internal static bool Available(Player p)
        {
            int next = Count(p);
            return next < Total && JormungandrWandererTrust.CurrentTier(p) >= Tier[next];
        }
        internal static string Title(int i)
        {
            return JormungandrWanderer.T(TitlesDe[i], TitlesEn[i]);
        }
        internal static string Speech(int i)
        {
            return JormungandrWanderer.T(TextDe[i], TextEn[i]);
        }
        internal static string ItemName(string id)
        {
            switch (id)
            {
                case "FineWood": return JormungandrWanderer.T("Edelholz", "Fine wood");
                case "AmberPearl": return JormungandrWanderer.T("Bernsteinperle", "Amber pearl");
                case "Crystal": return JormungandrWanderer.T("Kristall", "Crystal");
                case "BlackCore": return JormungandrWanderer.T("Schwarzer Kern", "Black core");
                case "Amber": return JormungandrWanderer.T("Bernstein", "Amber");
                case "Coins": return JormungandrWanderer.T("Münzen", "Coins");
                default: return id;
            }
        }
        /// <summary>
        /// Shows the player's current amount of the payment item against the price, for example "4
        /// / 10" followed by the item name.
        /// </summary>
        internal static string Requirement(Player p, int i)
        {
            return JormungandrWandererTrade.Count(p, Payment[i]) + " / " + Price[i] + " " + ItemName(Payment[i]);
        }
        internal static string PaymentText(int i)
        {
            return Price[i] + " " + ItemName(Payment[i]);
        }
        internal static string RewardText(int i)
        {
            return Amount[i] + " " + ItemName(Reward[i]);
        }
        /// <summary>
        /// The index is not used; every favor gets the same button label.
        /// </summary>
        internal static string OfferLabel(int i)
        {
            return JormungandrWanderer.T("Überreichen", "Offer");
        }
        /// <summary>
        /// Returns "unavailable" without touching the exchange when the guard or the tier gate
        /// fails. Otherwise it returns the exchange result as is.
        /// </summary>
        internal static string Complete(JormungandrWandererShrine shrine, Player p)
        {
            if (!Valid(p) || !Available(p))
            {
                return "unavailable";
            }
            int next = Count(p);
            string result = JormungandrWandererTrade.PersonalExchange(shrine, p, Reward[next], Payment[next], Price[next], Amount[next]);
            if (result == "ok")
            {
                // The counter advances and trust is granted only on "ok", so a failed exchange
                // leaves the same favor offered.
                p.m_customData[Key] = (next + 1).ToString();
                JormungandrWandererTrust.RewardFavor(p, Trust[next]);
            }
            return result;
        }
        /// <summary>
        /// Trading needs at least two completed favors and trust tier 2 or higher.
        /// </summary>
        internal static bool TradeUnlocked(Player p)
        {
            return Count(p) >= 2 && JormungandrWandererTrust.CurrentTier(p) >= 2;
        }
        /// <summary>
        /// The arguments follow the same order Complete uses (reward item, payment item, price,
        /// amount), so 35 Eitr buy one ore lump and 35 Softtissue buy one scale fragment.
        /// </summary>
        internal static string Trade(JormungandrWandererShrine shrine, Player p, bool ore)
        {
            return !TradeUnlocked(p) ? "unavailable"
                : JormungandrWandererTrade.PersonalExchange(
                    shrine, p,
                    ore ? "Jormungandr_WandererOreLump" : "Jormungandr_WandererScaleFragment",
                    ore ? "Eitr" : "Softtissue", 35, 1);
        }
        /// <summary>
        /// Variant 0 hands over to the trust greeting. Any other variant picks a line by tier: 3 or
        /// more, then 1 or more, else the stranger line.
        /// </summary>
        internal static string Greeting(Player p, int variant)
        {
            if (variant == 0) return JormungandrWandererTrust.Greeting(p);
            int tier = JormungandrWandererTrust.CurrentTier(p);
            return tier >= 3
                ? JormungandrWanderer.T("Komm näher, mein Freund. Die Schatten sind heute still.", "Come closer, my friend. The shadows are quiet today.")
                : tier >= 1
                    ? JormungandrWanderer.T("Wieder kreuzen sich unsere Wege. Vielleicht ist das kein Zufall.", "Our paths cross again. Perhaps it is no coincidence.")
                    : JormungandrWanderer.T("Ein Reisender. Was führt dich zu einem alten Schatten?", "A traveler. What brings you to an old shadow?");
        }
    }
}
