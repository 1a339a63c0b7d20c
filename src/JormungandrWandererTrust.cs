/*
 * Tracks a local player's trust with the Wanderer and paces conversations with it. The state is
 * kept as one pipe-separated string in the player's custom data and is reloaded and rewritten on
 * every call, so nothing is cached between calls. Speak moves each question through three answer
 * variants. It grants trust for answers whose cooldown has lapsed and imposes a pause once too
 * many questions come close together. It also decides when to queue a gift. Trust maps to tiers 0
 * to 4, and the tier sets the greeting, the refusal text, the question limit, the pause length and
 * the gift odds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrWandererTrust
    {
        /// <summary>
        /// All times in this state are Unix seconds, and zero means unset. NextAnswer holds one
        /// cooldown expiry per question and variant pair, indexed question * Variants + variant.
        /// Cursor holds the next variant index, from 0 to 2, for each question.
        /// </summary>
        private sealed class State
        {
            internal long Trust;
            internal long Count;
            internal long LastTalk;
            internal long PauseUntil;
            internal long NextGift;
            internal readonly long[] NextAnswer = new long[AnswerCount];
            internal readonly int[] Cursor = new int[QuestionCount];
        }

        /// <summary>
        /// Data under this key is read only when the current key is absent, and the first Save
        /// removes it.
        /// </summary>
        private const string LegacyKey = "jorm_wanderer_trust_v1";
        private const string Key = "jorm_wanderer_trust_v2";
        private const int MaxTrust = 350;
        private const int QuestionCount = 32;
        private const int Variants = 3;
        private const int AnswerCount = QuestionCount * Variants;
        /// <summary>
        /// There are five scalar fields, then 96 answer cooldowns, then 32 cursors, which makes 133
        /// stored values.
        /// </summary>
        private const int FieldCount = 5 + AnswerCount + QuestionCount;
        private const int AnswerCooldown = 3600;
        private static readonly System.Random giftRandom = new System.Random();
        /// <summary>
        /// When this is set, this player's next gift-eligible answer skips both the gift timer and
        /// the random roll.
        /// </summary>
        private static Player forceTestGift;

        private static long Now
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        /// <summary>
        /// Only the local player with custom data counts. For anyone else, Load returns a default
        /// state and Save does nothing.
        /// </summary>
        private static bool Valid(Player p)
        {
            return p && p == Player.m_localPlayer && p.m_customData != null;
        }

        /// <summary>
        /// The count of fields must match exactly. NumberStyles.None rejects signs, spaces and
        /// separators, so any malformed field makes the whole string fail. Callers then fall back
        /// to the default state.
        /// </summary>
        private static bool Parse(string raw, int length, out long[] values)
        {
            values = new long[length];
            string[] parts = raw.Split('|');
            if (parts.Length != length)
            {
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (!long.TryParse(
                        parts[i],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out values[i]) ||
                    values[i] < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A stored string that fails to parse yields an all-default state, which means trust is
        /// reset to zero rather than partly restored.
        /// </summary>
        private static State Load(Player p)
        {
            State state = new State();
            if (!Valid(p))
            {
                return state;
            }

            string raw;
            if (p.m_customData.TryGetValue(Key, out raw))
            {
                long[] values;
                if (!Parse(raw, FieldCount, out values))
                {
                    return state;
                }

                // Trust and Count are clamped on load, so edited values cannot go beyond the top
                // tier or beyond the highest question limit, which is 14 at tier 4.
                state.Trust = Math.Min(MaxTrust, values[0]);
                state.Count = Math.Min(14, values[1]);
                state.LastTalk = values[2];
                state.PauseUntil = values[3];
                state.NextGift = values[4];
                Array.Copy(values, 5, state.NextAnswer, 0, AnswerCount);
                for (int i = 0; i < QuestionCount; i++)
                {
                    // The modulo keeps each cursor within the three variants, even if the stored
                    // value is larger.
                    state.Cursor[i] = (int)(values[5 + AnswerCount + i] % Variants);
                }
            }
            else if (p.m_customData.TryGetValue(LegacyKey, out raw))
            {
                long[] legacy;
                if (Parse(raw, 7, out legacy))
                {
                    // The legacy format used a different scale. Values of 200 or more map directly
                    // to maximum trust, and anything lower is doubled but capped at 349. For
                    // example, 60 becomes 120, which is tier 2. Legacy fields 2 and 4 are not
                    // read.
                    state.Trust = legacy[0] >= 200
                        ? MaxTrust
                        : Math.Min(349, legacy[0] * 2);
                    state.Count = Math.Min(14, legacy[1]);
                    state.LastTalk = legacy[3];
                    state.PauseUntil = legacy[5];
                    state.NextGift = legacy[6];
                }
            }

            // The clamps below guard against clock jumps or edited data. A last talk in the future
            // clears the question count. No pause, gift timer or answer cooldown can reach further
            // ahead than its normal length, which is 90, 3600 and 3600 seconds.
            long now = Now;
            if (state.LastTalk > now)
            {
                state.Count = 0;
                state.LastTalk = 0;
            }
            if (state.PauseUntil > now + 90)
            {
                state.PauseUntil = now + 90;
            }
            if (state.NextGift > now + 3600)
            {
                state.NextGift = now + 3600;
            }
            for (int i = 0; i < AnswerCount; i++)
            {
                if (state.NextAnswer[i] > now + AnswerCooldown)
                {
                    state.NextAnswer[i] = now + AnswerCooldown;
                }
            }
            return state;
        }

        /// <summary>
        /// The full state is rewritten each time, and removing the legacy key finishes the
        /// migration.
        /// </summary>
        private static void Save(Player p, State s)
        {
            if (!Valid(p))
            {
                return;
            }

            long[] values = new long[FieldCount];
            values[0] = s.Trust;
            values[1] = s.Count;
            values[2] = s.LastTalk;
            values[3] = s.PauseUntil;
            values[4] = s.NextGift;
            Array.Copy(s.NextAnswer, 0, values, 5, AnswerCount);
            for (int i = 0; i < QuestionCount; i++)
            {
                values[5 + AnswerCount + i] = s.Cursor[i];
            }
            p.m_customData[Key] = string.Join("|", SelectInvariant(values));
            p.m_customData.Remove(LegacyKey);
        }

        private static string[] SelectInvariant(long[] values)
        {
            string[] result = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = values[i].ToString(CultureInfo.InvariantCulture);
            }
            return result;
        }

        /// <summary>
        /// Tier thresholds: 0 to 39 gives tier 0, 40 to 99 gives 1, 100 to 199 gives 2, 200 to 349
        /// gives 3, and 350 gives 4.
        /// </summary>
        internal static int CurrentTier(Player p)
        {
            return Tier(Load(p).Trust);
        }

        internal static void RewardEvent(Player p)
        {
            if (!Valid(p))
            {
                return;
            }

            State s = Load(p);
            s.Trust = Math.Min(MaxTrust, s.Trust + 2);
            Save(p, s);
            // Called after trust changes so that a tier-dependent special gift can be set up as
            // soon as a threshold is crossed.
            JormungandrWandererGifts.EnsureSpecial(
                p,
                Tier(s.Trust));
            Debug.Log(
                "[Jormungandr/Wanderer] ATTENTION_TRUST: trust=" +
                s.Trust);
        }

        internal static void RewardFavor(Player p, int amount)
        {
            if (!Valid(p))
            {
                return;
            }

            State s = Load(p);
            s.Trust = Math.Min(MaxTrust, s.Trust + amount);
            Save(p, s);
            JormungandrWandererGifts.EnsureSpecial(
                p,
                Tier(s.Trust));
        }

        /// <summary>
        /// Accepting a gift pushes the next regular gift a full hour away.
        /// </summary>
        internal static void GiftAccepted(Player p)
        {
            if (!Valid(p))
            {
                return;
            }

            State s = Load(p);
            s.NextGift = Now + 3600;
            Save(p, s);
        }

        private static int Tier(long score)
        {
            if (score >= MaxTrust)
            {
                return 4;
            }
            if (score >= 200)
            {
                return 3;
            }
            if (score >= 100)
            {
                return 2;
            }
            return score >= 40 ? 1 : 0;
        }

        /// <summary>
        /// The questions allowed before a pause go from 6 at tier 0 up to 14 at tier 4.
        /// </summary>
        private static int Limit(int tier)
        {
            return 6 + 2 * tier;
        }

        /// <summary>
        /// The pause length drops from 90 seconds at tier 0 to 30 seconds at tier 4.
        /// </summary>
        private static int Pause(int tier)
        {
            return 90 - 15 * tier;
        }

        internal static bool IsPaused(Player p)
        {
            return Load(p).PauseUntil > Now;
        }

        internal static string Greeting(Player p)
        {
            switch (Tier(Load(p).Trust))
            {
                case 1:
                    return JormungandrWanderer.T("Deine Schritte sind mir inzwischen vertraut.", "Your footsteps have become familiar to me.");
                case 2:
                    return JormungandrWanderer.T("Deine Anwesenheit ist mir weniger fremd, als ich erwartet hatte.", "Your presence is less foreign to me than I expected.");
                case 3:
                    return JormungandrWanderer.T("Du bist zurück. Es ist gut, eine vertraute Stimme zu hören.", "You have returned. It is good to hear a familiar voice.");
                case 4:
                    return JormungandrWanderer.T("Seltsam … Seit Zeitaltern habe ich niemanden erwartet. Und doch habe ich auf deine Rückkehr gehofft.", "Strange … For ages I have awaited no one. And yet I hoped for your return.");
                default:
                    return JormungandrWanderer.T("Ah. Diese Welt existiert also noch.", "Ah. This world still exists.");
            }
        }

        internal static string Refusal(Player p)
        {
            switch (Tier(Load(p).Trust))
            {
                case 0:
                    return JormungandrWanderer.T("Genug der Worte, Sterblicher. Lass mich allein mit meinen Schatten. Kehre später zurück.", "Enough words, mortal. Leave me alone with my shadows. Return later.");
                case 1:
                    return JormungandrWanderer.T("Du hast viele Fragen. Auch das Schweigen kennt Antworten. Komm später wieder.", "You have many questions. Silence knows answers too. Return later.");
                case 2:
                    return JormungandrWanderer.T("Lass uns eine Weile schweigen. Unsere Unterhaltung ist nicht zu Ende.", "Let us be silent a while. Our conversation is not over.");
                case 3:
                    return JormungandrWanderer.T("Vergib mir. Manche Erinnerungen wiegen schwer. Gib mir einen Moment.", "Forgive me. Some memories weigh heavily. Give me a moment.");
                default:
                    return JormungandrWanderer.T("Mein Freund … gönne einem alten Schatten ein wenig Ruhe. Ich werde hier sein.", "My friend … grant an old shadow a little rest. I will be here.");
            }
        }

        /// <summary>
        /// Returns false without changing anything when the player, shrine or question index is
        /// invalid, or while a pause is active. Otherwise it picks the next variant for the
        /// question, updates the count, trust and gift timers, and saves. The variant comes back as
        /// a value from 1 to 3, and notice is filled in when a gift is pending.
        /// </summary>
        internal static bool Speak(
            JormungandrWandererShrine shrine,
            Player p,
            int question,
            out int variant,
            out string notice)
        {
            notice = null;
            variant = 0;
            if (!Valid(p) || !shrine || !shrine.Ready || !shrine.InRange(p) ||
                question < 0 || question >= QuestionCount)
            {
                return false;
            }

            State s = Load(p);
            long now = Now;
            if (s.PauseUntil > now)
            {
                return false;
            }
            // A pause that has already expired, or 180 seconds of silence, starts a fresh
            // conversation. Without this, the count would trigger a new pause straight away.
            if (s.PauseUntil != 0 || now - s.LastTalk >= 180)
            {
                s.PauseUntil = 0;
                s.Count = 0;
            }

            int tier = Tier(s.Trust);
            int cursor = s.Cursor[question];
            // Example: question 5 with cursor 2 gives answer slot 17, the cursor wraps to 0, and
            // variant 3 is returned.
            int answer = question * Variants + cursor;
            s.Cursor[question] = (cursor + 1) % Variants;
            variant = cursor + 1;
            s.Count++;
            s.LastTalk = now;
            // Trust grows only when this exact variant has not been given within the last hour, so
            // asking the same question again and again earns nothing.
            bool firstAnswer = now >= s.NextAnswer[answer];
            if (firstAnswer)
            {
                s.NextAnswer[answer] = now + AnswerCooldown;
                s.Trust = Math.Min(MaxTrust, s.Trust + 2);
            }
            // Example: at tier 0, the sixth question in one conversation sets a 90-second pause.
            // The answer is still given, and the pause applies to the next call.
            if (s.Count >= Limit(tier))
            {
                s.PauseUntil = now + Pause(tier);
            }

            // The tier is recomputed after the trust gain, so a threshold crossed by this answer
            // already affects the special gift and the gift odds.
            tier = Tier(s.Trust);
            JormungandrWandererGifts.EnsureSpecial(p, tier);
            bool force = forceTestGift == p;
            // A gift can only come from an answer that earned trust, at tier 1 or above, with no
            // gift already pending, and once the gift timer has run out, unless the gift is
            // forced.
            bool giftDue = firstAnswer && tier > 0 &&
                           !JormungandrWandererGifts.Pending(p) &&
                           (force || now >= s.NextGift);
            bool regularGiftRoll = giftDue &&
                                   (force ||
                                    giftRandom.NextDouble() <
                                    (tier == 4 ? 0.35 : 0.2));
            // Any due check, whether or not the roll succeeds, pushes the next attempt at least 10
            // minutes away. A gift that is actually queued pushes it a full hour away.
            if (giftDue)
            {
                s.NextGift = now + 600;
            }
            if (regularGiftRoll &&
                JormungandrWandererGifts.QueueRegular(p, tier, giftRandom))
            {
                s.NextGift = now + 3600;
            }
            // The forced gift is used up on the first due check, even if QueueRegular does not
            // queue anything.
            if (force && giftDue)
            {
                forceTestGift = null;
            }

            Save(p, s);
            // The pending check runs after Save and covers a special gift set up by EnsureSpecial
            // as well as a regular gift queued above.
            if (JormungandrWandererGifts.Pending(p))
            {
                notice = JormungandrWanderer.T("Der Wanderer möchte mit dir sprechen.", "The Wanderer wishes to speak with you.");
            }
            if (s.PauseUntil > now)
            {
                Debug.Log(
                    "[Jormungandr/Wanderer] " +
                    "WANDERER_CONVERSATION: pause=" +
                    (s.PauseUntil - now) +
                    " questions=" + s.Count);
            }
            return true;
        }

        internal static string TestStatus(Player p)
        {
            if (!Valid(p))
            {
                return "Wanderer trust unavailable.";
            }

            State s = Load(p);
            long now = Now;
            int cooling = 0;
            // Counts the answer variants whose cooldown still lies in the future.
            for (int i = 0; i < AnswerCount; i++)
            {
                if (s.NextAnswer[i] > now)
                {
                    cooling++;
                }
            }

            return "Wanderer trust=" + s.Trust + "/" + MaxTrust +
                   " tier=" + Tier(s.Trust) +
                   " answersCooling=" + cooling + "/" + AnswerCount +
                   " questions=" + s.Count +
                   " pauseSeconds=" + Math.Max(0, s.PauseUntil - now) +
                   " giftSeconds=" + Math.Max(0, s.NextGift - now) +
                   " " + JormungandrWandererGifts.TestStatus(p);
        }

        internal static int TestCycle(Player p)
        {
            if (!Valid(p))
            {
                return -1;
            }

            // Each call moves to the next tier and wraps from 4 back to 0. The whole state is
            // replaced with defaults and only trust is set, at the tier's lower threshold, so
            // cooldowns, cursors, pause and gift timers are all cleared.
            int nextTier = (Tier(Load(p).Trust) + 1) % 5;
            State s;
            s = new State();
            s.Trust = new long[] { 0, 40, 100, 200, MaxTrust }[nextTier];
            Save(p, s);
            // Arms a forced gift for tiers 1 to 4, so the next answer that earns trust will test
            // gift delivery. Tier 0 clears it, because gifts are never due at that tier.
            forceTestGift = nextTier > 0 ? p : null;
            return (int)s.Trust;
        }
    }
}
