/*
 * Calls the rule types directly, with no host run, and checks each one's results on normal, edge
 * and invalid inputs. Every fact builds its own objects, so the facts share no state and need no
 * order. The two pool facts show the order a boss fight relies on: damage stops at a floor,
 * CompleteAchtzaehne releases it, and the next hit goes on to the next floor or to death.
 */
using JormungandrWorldSerpent;
using UnityEngine;
using Xunit;

namespace Jormungandr.Tests
{
    // The rules the boss jobs rest on, called directly.
    public class RuleTests
    {
        [Fact]
        public void EncounterSaveRoundTripsAndRejectsADamagedRecord()
        {
            // The record is '|'-separated (SummonTests checks its JORM4| prefix and splits it on
            // '|'), so a BrainState holding '|' shows that a field's own separator survives the
            // round trip.
            var saved = new EncounterSnapshot { Position = new Vector3(1200f, 28.8f, -5f), Forward = Vector3.forward, Health = 31000f, Maximum = 57400f, Aggro = true, BrainState = "a|b" };
            string record = EncounterPersistence.Encode(saved);
            Assert.True(EncounterPersistence.TryDecode(record, out EncounterSnapshot back));
            Assert.Equal(saved.Position, back.Position);
            Assert.Equal(31000f, back.Health);
            Assert.True(back.Aggro);
            Assert.Equal("a|b", back.BrainState);
            // Changing one digit of the health keeps the record's shape but must still fail, so
            // decoding checks the content and does not only parse it.
            Assert.False(EncounterPersistence.TryDecode(record.Replace("31000", "31001"), out _));
            // A record cut short by two characters must fail too.
            Assert.False(EncounterPersistence.TryDecode(record.Substring(0, record.Length - 2), out _));
        }

        [Fact]
        public void BossHealthScalesByPlayerCountWithinItsClamps()
        {
            Assert.Equal(57400f, BossBalance.ForPlayers(57400f, 1));
            // Two players give CoopHealth, compared after rounding to whole numbers.
            Assert.Equal(BossBalance.CoopHealth, BossBalance.ForPlayers(57400f, 2), 0);
            // A NaN base with zero players falls back to 57400 and does not pass NaN on.
            Assert.Equal(57400f, BossBalance.ForPlayers(float.NaN, 0));
            // 256 and 999 players give the same health, so the count stops growing at or below
            // 256.
            Assert.Equal(BossBalance.ForPlayers(57400f, 256), BossBalance.ForPlayers(57400f, 999));
        }

        [Fact]
        public void OnlyAClosedNonDedicatedHostWithOnePlayerIsSolo()
        {
            // Each false case changes one argument of this only true combination: the first must
            // be true, the second and third false, and the count exactly 1.
            Assert.True(JormungandrAuthorityRules.LocalSolo(true, false, false, 1));
            Assert.False(JormungandrAuthorityRules.LocalSolo(true, false, true, 1));
            Assert.False(JormungandrAuthorityRules.LocalSolo(true, true, false, 1));
            Assert.False(JormungandrAuthorityRules.LocalSolo(true, false, false, 2));
            Assert.False(JormungandrAuthorityRules.LocalSolo(false, false, false, 1));
        }

        [Fact]
        public void HealthPoolHoldsItsFloorUntilTheAchtzaehneEndsThenDiesOnce()
        {
            var pool = new SerpentHealthPool(1000f) { RequiresAchtzaehne = true };
            int deaths = 0; pool.Died += () => deaths++;
            // A 5000 hit on a 1000 pool reports success but leaves 30 and protection on, and the
            // pool does not die.
            Assert.True(pool.TryDamage(1, 5000f));
            Assert.Equal(30f, pool.Current, 1);
            Assert.True(pool.AchtzaehneProtected);
            Assert.False(pool.TryDamage(2, 10f));
            // While protection holds, every hit is refused, whatever its strike number.
            Assert.False(pool.TryDamage(2, 10f) || pool.TryDamage(1, 10f));
            pool.CompleteAchtzaehne();
            // Once the Achtzaehne is completed, 100 damage takes the 30 left to death; a later hit
            // is refused and Died fired exactly once.
            Assert.True(pool.TryDamage(3, 100f));
            Assert.True(pool.Dead);
            Assert.False(pool.TryDamage(4, 100f));
            Assert.Equal(1, deaths);
        }

        [Fact]
        public void HatredPoolStepsDownItsFiveFloorsBeforeDeath()
        {
            var pool = new SerpentHealthPool(1000f) { RequiresAchtzaehne = true };
            // With ConfigureHatred(0) the single floor becomes five: each 5000 hit stops at the
            // next of 250, 200, 150, 100, 50, and only the sixth hit kills.
            pool.ConfigureHatred(0);
            float[] floors = { 250f, 200f, 150f, 100f, 50f };
            long strike = 0;
            foreach (float floor in floors)
            {
                pool.TryDamage(++strike, 5000f);
                Assert.Equal(floor, pool.Current, 1);
                Assert.False(pool.Dead);
                pool.CompleteAchtzaehne();
            }
            pool.TryDamage(++strike, 5000f);
            Assert.True(pool.Dead);
        }

        [Fact]
        public void TargetQualifiersMatchEveryoneOnlyAsAllOrBareRandom()
        {
            Assert.True(JormTargetRules.MatchesPlayer(JormTarget.All, JormTarget.OnBoat));
            Assert.True(JormTargetRules.MatchesPlayer(JormTarget.Random, JormTarget.InWater));
            // Adding OnHead to Random narrows it, so it no longer matches a player who is only
            // InWater.
            Assert.False(JormTargetRules.MatchesPlayer(JormTarget.Random | JormTarget.OnHead, JormTarget.InWater));
            // Two combined qualifiers match when they share one flag with the player, here OnBody.
            Assert.True(JormTargetRules.MatchesPlayer(JormTarget.OnHead | JormTarget.OnBody, JormTarget.OnBody | JormTarget.PlayerNear));
            Assert.False(JormTargetRules.MatchesPlayer(JormTarget.None, JormTarget.OnBody));
            Assert.False(JormTargetRules.CanCounter(JormTarget.OnBody | JormTarget.Climbing, false));
        }
    }
}
