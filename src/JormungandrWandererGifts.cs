/*
 * Keeps at most one pending gift from the Wanderer for the local player, stored in m_customData as
 * "claimed|kind|amount". Regular gifts are queued by trust tier with random kind and amount, and a
 * unique world-memory gift is queued once at tier 4 while the world memory is ready. Accept hands
 * the pending item over through the shrine exchange, clears the slot only on success, credits
 * trust, and then re-checks the unique gift. The claimed flag outlives the slot, so the unique
 * gift can be claimed at most once.
 */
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
    internal static class JormungandrWandererGifts
    {
        private const string Key = "jorm_wanderer_gift_v1";
        /// <summary>
        /// Kind 7 is the unique gift, and it is always stored with amount 1.
        /// </summary>
        private const int Special = 7;
        /// <summary>
        /// A static guard that makes a nested or repeated Accept return "busy" while a handover is
        /// running. It is reset in finally.
        /// </summary>
        private static bool accepting;
        private static bool Valid(Player p)
        {
            return p != null && p == Player.m_localPlayer && p.m_customData != null;
        }
        /// <summary>
        /// Kind 0 means no pending gift. Claimed records that the unique gift was already taken and
        /// is kept across later gifts.
        /// </summary>
        private struct Offer
        {
            internal int Kind;
            internal int Amount;
            internal bool Claimed;
        }
        /// <summary>
        /// On any parse failure the offer is empty, but Claimed is still taken from the first field
        /// whenever there are three parts. For example, "1|7|1" loads as Claimed with Kind 0, so a
        /// claimed unique gift can never come back.
        /// </summary>
        private static Offer Load(Player p)
        {
            Offer result = new Offer();
            string stored;
            if (!Valid(p) || !p.m_customData.TryGetValue(Key, out stored)) return result;
            string[] parts = stored.Split('|');
            int kind, amount;
            if (parts.Length != 3) return result;
            result.Claimed = parts[0] == "1";
            // A kind and amount are kept only when kind is 1 to 7 and amount is 1 to 10; the
            // unique kind also needs unclaimed and amount 1. Anything else leaves the slot empty.
            if (int.TryParse(parts[1], out kind) && int.TryParse(parts[2], out amount) &&
                kind >= 1 && kind <= Special && amount >= 1 && amount <= 10 &&
                (kind != Special || (!result.Claimed && amount == 1)))
            {
                result.Kind = kind; result.Amount = amount;
            }
            return result;
        }
        private static void Save(Player p, Offer o)
        {
            if (Valid(p)) p.m_customData[Key] = (o.Claimed ? "1" : "0") + "|" + o.Kind + "|" + o.Amount;
        }
        internal static bool Pending(Player p)
        {
            return Load(p).Kind != 0;
        }
        /// <summary>
        /// Queues the unique gift only at tier exactly 4, when the world memory is ready, not yet
        /// claimed, and the slot is free. A regular gift already waiting blocks it until accepted.
        /// </summary>
        internal static void EnsureSpecial(Player p, int tier)
        {
            if (!Valid(p) || tier != 4 || !JormungandrWandererWorldMemory.Ready) return;
            Offer o = Load(p); if (o.Claimed || o.Kind != 0) return;
            o.Kind = Special; o.Amount = 1; Save(p, o);
            Debug.Log("[Jormungandr/Wanderer] WANDERER_GIFT_PENDING: unique=True amount=1");
        }
        /// <summary>
        /// Returns false, leaving the slot unchanged, for a tier outside 1 to 4 or when a gift is
        /// already pending. The kind is drawn before the amount from the same Random.
        /// </summary>
        internal static bool QueueRegular(Player p, int tier, System.Random random)
        {
            if (!Valid(p) || tier < 1 || tier > 4) return false;
            Offer o = Load(p); if (o.Kind != 0) return false;
            // Each tier draws one of two kinds: tier 1 gives 1 or 2, tier 2 gives 3 or 4, and
            // tiers 3 and 4 give 5 or 6.
            int offset = tier == 2 ? 3 : tier == 1 ? 1 : 5;
            o.Kind = offset + random.Next(2);
            // Upper bounds of Random.Next are exclusive: tier 3 gives 1 to 2, tier 2 gives 1 to 3,
            // tier 1 gives 5 to 10, and tier 4 gives 2 to 4. All fit the 1 to 10 range that Load
            // accepts.
            int count = tier == 3 ? random.Next(1, 3) : tier == 2 ? random.Next(1, 4) : tier == 1 ? random.Next(5, 11) : random.Next(2, 5);
            o.Amount = count; Save(p, o);
            Debug.Log("[Jormungandr/Wanderer] WANDERER_GIFT_PENDING: kind=" + o.Kind + " amount=" + o.Amount);
            return true;
        }
        private static string Id(int kind)
        {
            switch (kind)
            {
                case 1: return "Softtissue";
                case 2: return "Eitr";
                case 3: return "Jormungandr_WandererScaleFragment";
                case 4: return "Jormungandr_WandererOreLump";
                case 5: return "Jormungandr_Schuppe";
                case 6: return "Jormungandr_Schlangenerz";
                case Special: return "Jormungandr_WorldMemoryFragment";
                default: return null;
            }
        }
        /// <summary>
        /// Reads the stored offer, so it returns "" once the slot is cleared. Only the scale kind
        /// switches between singular and plural.
        /// </summary>
        internal static string Label(Player p)
        {
            Offer o = Load(p);
            string name;
            switch (o.Kind)
            {
                case 1: name = JormungandrWanderer.T("Weiches Gewebe", "Soft tissue"); break;
                case 2: name = JormungandrWanderer.T("Veredeltes Eitr", "Refined eitr"); break;
                case 3: name = JormungandrWandererTrade.MaterialName(false); break;
                case 4: name = JormungandrWandererTrade.MaterialName(true); break;
                case 5: name = JormungandrWanderer.T(o.Amount == 1 ? "Schuppe" : "Schuppen", o.Amount == 1 ? "Scale" : "Scales"); break;
                case 6: name = JormungandrWanderer.T("Schlangenerz", "Serpent ore"); break;
                case Special: name = JormungandrWanderer.T("Erinnerung an eine verlorene Welt", "Memory of a Lost World"); break;
                default: return "";
            }
            return o.Amount + " × " + name;
        }
        internal static string Speech(Player p)
        {
            switch (Load(p).Kind)
            {
                case 1: return JormungandrWanderer.T("Im Nebel fand ich etwas, das dir eines Tages nützlich sein mag. Ich habe keinen Bedarf daran. Nimm es.", "In the mist I found something that may be useful to you one day. I have no need of it. Take it.");
                case 2: return JormungandrWanderer.T("Ein Rest jener Kraft, die in den Nebeln ruht. Vielleicht wirst du einst verstehen, was sie vermag. Für heute genügt es, dass du sie bewahrst.", "A remnant of the power that rests in the mists. Perhaps one day you will understand what it can do. For today, it is enough that you keep it.");
                case 3: return JormungandrWanderer.T("Ein kleines Stück der Grenze, das die Zeiten überdauerte. Nicht jeder Schatz muss mit Blut bezahlt werden.", "A small piece of the boundary that endured the ages. Not every treasure must be paid for in blood.");
                case 4: return JormungandrWanderer.T("Ich habe diese Bruchstücke auf einer meiner Reisen gesammelt. Vielleicht kannst du ihnen eine neue Form geben.", "I gathered these fragments on one of my journeys. Perhaps you can give them a new form.");
                case 5: return JormungandrWanderer.T("Manche Dinge gibt man nur jenen, deren Schritte man wiedererkennt. Nimm diese Schuppen. Sie erinnern mich daran, dass selbst die Ewigkeit nicht unveränderlich ist.", "Some things are given only to those whose footsteps one recognizes. Take these scales. They remind me that even eternity is not unchanging.");
                case 6: return JormungandrWanderer.T("Die Tiefe hat mir dies überlassen. Ich wünsche mir, dass daraus etwas entsteht, das länger bleibt als unsere Worte.", "The deep left this with me. I hope something will come of it that endures longer than our words.");
                case Special: return JormungandrWanderer.T("Lange glaubte ich, dass Erinnerungen das Einzige seien, was mir geblieben ist. Doch du hast mich eines Besseren belehrt. Nimm dieses Fragment meiner Vergangenheit. Möge es in deiner Welt einen Platz finden, so wie du einen in meiner gefunden hast.", "For a long time I believed memories were all that remained to me. Yet you have shown me otherwise. Take this fragment of my past. May it find a place in your world, as you have found one in mine.");
            }
            return "";
        }
        /// <summary>
        /// Status strings are "busy", "unavailable", "reward", the exchange's own non-ok result, or
        /// "ok".
        /// </summary>
        internal static string Accept(JormungandrWandererShrine shrine, Player p)
        {
            if (!Valid(p) || accepting) return "busy";
            Offer o = Load(p); if (o.Kind == 0) return "unavailable";
            // The unique gift waits with state unchanged while the world memory is not ready.
            if (o.Kind == Special && !JormungandrWandererWorldMemory.Ready) return "reward";
            accepting = true;
            try
            {
                // The label is captured before the slot is cleared, because Label re-reads the
                // stored offer and would return "" afterwards.
                string bareId = Id(o.Kind), label = Label(p);
                string result = JormungandrWandererTrade.GiveGift(
                    shrine, p, bareId, o.Amount,
                    o.Kind == Special ? "Jormungandr_LostWorldMemory" : null);
                // A failed handover keeps the offer saved, so the same gift is offered again.
                if (result != "ok") { Debug.Log("[Jormungandr/Wanderer] WANDERER_GIFT: deferred=" + result); return result; }
                if (o.Kind == Special) o.Claimed = true;
                int amount = o.Amount;
                // Kind and amount are cleared but Claimed is kept, so the unique gift stays
                // blocked after it has been taken.
                o.Kind = 0; o.Amount = 0; Save(p, o);
                JormungandrWandererTrust.GiftAccepted(p);
                // Claimed stays true for every gift accepted after the unique one, so this refresh
                // runs on each of them as well.
                if (o.Claimed) JormungandrWandererBuildingKnowledge.Refresh(p);
                Debug.Log("[Jormungandr/Wanderer] WANDERER_GIFT: item=" + bareId + " amount=" + amount + " status=ok uniqueClaimed=" + o.Claimed);
                p.Message(MessageHud.MessageType.Center, JormungandrWanderer.T("Ein Geschenk des Wanderers: ", "A gift from the Wanderer: ") + label);
                // Once the slot is free, a tier-4 player may get the unique gift queued at once.
                EnsureSpecial(p, JormungandrWandererTrust.CurrentTier(p));
                return "ok";
            }
            catch (System.Exception ex)
            {
                // Any exception during the handover becomes "unavailable"; the saved offer stays
                // whatever it was when the throw occurred.
                Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_GIFT: unavailable " + ex.Message);
                return "unavailable";
            }
            finally { accepting = false; }
        }
        /// <summary>
        /// Reports the raw stored state, including a slot that Load rejected as empty.
        /// </summary>
        internal static string TestStatus(Player p)
        {
            Offer o = Load(p); return "pendingKind=" + o.Kind + " pendingAmount=" + o.Amount + " uniqueClaimed=" + o.Claimed;
        }
    }
}
