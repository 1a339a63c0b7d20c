using System;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// The boss's one health pool, shared by every hit path. Until Achtzaehne is completed, health
    /// stops at a floor and further damage is refused while it sits there: 3 % of the maximum in
    /// the normal fight, and in the hatred fight 25, 20, 15, 10 and 5 % for rounds 0 to 4, with no
    /// floor once five rounds are done. Damaged reports (current, maximum) after every accepted
    /// hit; Died fires once, when health reaches 0.
    /// </summary>
    public sealed class SerpentHealthPool
    {
        private const float NormalFloor = 0.03f;
        private static readonly float[] HatredFloors = { 0.25f, 0.20f, 0.15f, 0.10f, 0.05f };
        private bool completed, hatred;
        private long lastStrike = long.MinValue;

        public SerpentHealthPool(float maximum)
        {
            Maximum = maximum > 0f && !float.IsInfinity(maximum) ? maximum : BossBalance.DefaultHealth;
            Current = Maximum;
        }

        public event Action<float, float> Damaged;
        public event Action Died;
        public bool RequiresAchtzaehne { get; set; }
        public float IncomingDamageMultiplier { get; set; } = 1f;
        public float Current { get; private set; }
        public float Maximum { get; private set; }
        public bool Dead { get; private set; }
        public int HatredRounds { get; private set; }
        public bool PartyLocked { get; private set; }
        public int PartyPlayers { get; private set; }
        public bool AchtzaehneCompleted { get { return hatred ? HatredRounds >= HatredFloors.Length : completed; } }

        /// <summary>
        /// True while health sits on the current floor (with 0.01 HP of slack for rescaled pools).
        /// </summary>
        public bool AchtzaehneProtected { get { return !Dead && Floor > 0f && Current <= Floor * Maximum + 0.01f; } }

        private float Floor
        {
            get
            {
                if (!RequiresAchtzaehne) return 0f;
                if (hatred) return HatredRounds < HatredFloors.Length ? HatredFloors[HatredRounds] : 0f;
                return completed ? 0f : NormalFloor;
            }
        }

        public void ConfigureHatred(int rounds) { hatred = true; HatredRounds = Math.Max(0, Math.Min(rounds, HatredFloors.Length)); }

        /// <summary>Ends the current floor: the normal fight loses it, the hatred fight moves on a round.</summary>
        public void CompleteAchtzaehne()
        {
            if (hatred) HatredRounds = Math.Min(HatredRounds + 1, HatredFloors.Length);
            else completed = true;
        }

        public void DebugCompleteAllAchtzaehne() { completed = true; if (hatred) HatredRounds = HatredFloors.Length; }

        public bool TryDamage(long strike, float amount) { return Apply(strike, amount * IncomingDamageMultiplier, false); }
        public bool TryFixedDamage(long strike, float amount) { return Apply(strike, amount, false); }
        public bool DebugDefeat(long strike) { return Apply(strike, Current, true); }

        /// <summary>
        /// Rescales the pool to the party's maximum once per fight, keeping the health fraction:
        /// 28700 of 57400 locked for two players at 78638 becomes 39319. False when already locked
        /// or dead.
        /// </summary>
        public bool LockParty(float max, int players)
        {
            if (PartyLocked || Dead || !(max > 0f) || float.IsInfinity(max)) return false;
            float fraction = Current / Maximum;
            Maximum = max; Current = Math.Min(max, fraction * max);
            PartyLocked = true; PartyPlayers = Math.Max(1, players);
            return true;
        }

        public void RestoreParty(int players, bool locked) { PartyLocked = locked; PartyPlayers = locked ? Math.Max(1, players) : 0; }

        public void RestoreHealth(float current, float max)
        {
            if (max > 0f && !float.IsInfinity(max)) Maximum = max;
            Current = float.IsNaN(current) ? Maximum : Math.Max(0f, Math.Min(current, Maximum));
            Dead = Current <= 0f;
        }

        /// <summary>A replica takes the owner's numbers as they are; Died still fires once on its death.</summary>
        public void ApplyReplica(float health, float max, bool crestsCompleted)
        {
            bool wasDead = Dead;
            RestoreHealth(health, max);
            completed = crestsCompleted;
            if (Dead && !wasDead) Died?.Invoke();
        }

        /// <summary>
        /// Refuses repeated or older strike numbers, non-positive or non-finite amounts, a dead pool
        /// and, unless forced, a pool resting on its floor. Otherwise health drops, never below the
        /// floor unless forced.
        /// </summary>
        private bool Apply(long strike, float amount, bool force)
        {
            if (Dead || strike <= lastStrike || !(amount > 0f) || float.IsInfinity(amount)) return false;
            lastStrike = strike;
            float floor = force ? 0f : Floor * Maximum;
            if (!force && AchtzaehneProtected) return false;
            Current = Math.Max(floor, Current - amount);
            if (Current <= 0f) { Current = 0f; Dead = true; }
            Damaged?.Invoke(Current, Maximum);
            if (Dead) Died?.Invoke();
            return true;
        }
    }
}
