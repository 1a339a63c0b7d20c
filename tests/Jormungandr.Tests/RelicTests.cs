/*
 * Drives the relic items in two ways. RelicTests starts a fresh host run for every test, feeding
 * it console lines such as give, use, goto, screen and key, and then asserts on the captured
 * output. RelicRuleTests instead calls straight into the shared in-process world: it spawns
 * Greydwarfs, reads the relic vision's private state by reflection, and compares health, hit
 * damage or status effects. Tests in the second class share one world and one player, so each
 * first moves to its own spot and destroys what it spawned.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;

namespace Jormungandr.Tests
{
    // The relic items given and used as a hotbar key does (J60-J64), near a spawned Greydwarf or carrot sprout.
    public class RelicTests
    {
        /// <summary>
        /// Every script starts by waiting a second and enabling dev commands, and always ends with
        /// quit so the host run can finish. The caller's lines run in order between these.
        /// </summary>
        static HostRun Play(params string[] lines) => new HostRun().Run(new[] { "wait 1", "console devcommands" }.Concat(lines).Append("quit").ToArray());

        /// <summary>
        /// Packs one give line per id into a single script entry, joined by newlines. For example,
        /// Give("Eye", "Home") gives one Jormungandr_Relic_Eye and one Jormungandr_Relic_Home.
        /// </summary>
        static string Give(params string[] ids) => string.Join("\n", ids.Select(id => "give Jormungandr_Relic_" + id + " 1"));

        /// <summary>
        /// Counts how many output lines contain the text, so a duplicated log line makes the
        /// exact-count assertions fail.
        /// </summary>
        static int Count(HostRun run, string text) => run.Output.Split('\n').Count(l => l.Contains(text));

        [Fact]
        public void J60_ARelicWorksOnceAndIsRefusedWhileItsCooldownRuns()
        {
            // The second use comes one second later, inside the 120 s cooldown. So only one
            // RELIC_USE line may appear, and the refusal message reads 02:00.
            HostRun run = Play("give Jormungandr_Relic_Eye 1", "use Jormungandr_Relic_Eye", "wait 1", "use Jormungandr_Relic_Eye");
            // Fifteen relic registrations are logged at startup, one line each; adding or removing
            // a relic changes this number.
            Assert.Equal(15, Count(run, "RELIC_REGISTER Jormungandr_Relic_"));
            Assert.True(run.Logged("[Center] Eye of the Deep activated"), run.Output);
            Assert.Equal(1, Count(run, "RELIC_USE Jormungandr_Relic_Eye cooldown=120"));
            Assert.True(run.Logged("[Center] Relic ready in 02:00"), run.Output);
        }

        [Fact]
        public void J61_PassiveRelicsActWhileCarriedAndTheFlameToggles()
        {
            // The Flame is on as soon as it is carried, so using it toggles it off. Using the
            // Anchor, a purely passive relic, only brings up the carry-it message.
            HostRun run = Play(Give("Tides", "Flame", "Hand", "Feather", "Anchor"), "wait 1", "use Jormungandr_Relic_Flame", "wait 1",
                "use Jormungandr_Relic_Anchor");
            foreach (string id in new[] { "Tides", "Flame", "Hand", "Feather", "Anchor" })
                Assert.True(run.Logged("RELIC_PASSIVE_ON Jormungandr_Relic_" + id), run.Output);
            Assert.True(run.Logged("RELIC_PASSIVE_OFF Jormungandr_Relic_Flame"), run.Output);
            Assert.True(run.Logged("[Center] This relic works while you carry it."), run.Output);
        }

        [Fact]
        public void J62_TheEyeWaveFindsTheGreydwarfAndHomeBindsThenCallsBack()
        {
            // The screen capture after the Eye wave holds the labels matched below. Moving to 60
            // 60 after binding Home means the second Home use asks to teleport back.
            HostRun run = Play("console spawn Greydwarf", Give("Eye", "Home"), "use Jormungandr_Relic_Eye", "screen", "use Jormungandr_Relic_Home",
                "goto 60 60", "wait 1", "use Jormungandr_Relic_Home", "wait 1");
            Assert.True(run.Logged("RELIC_EYE_WAVE begin"), run.Output);
            // An Eye label shows up in the output as an indented line with the creature name and a
            // whole-metre distance.
            Assert.Matches("\n  Greydwarf · [0-9]+ m\n", run.Output);
            Assert.True(run.Logged("[Center] Return point bound."), run.Output);
            Assert.True(run.Logged("RELIC_HOME_TELEPORT_REQUEST world=1"), run.Output);
            Assert.True(run.Logged("RELIC_USE Jormungandr_Relic_Home cooldown=600"), run.Output);
        }

        [Fact]
        public void J63_SilenceCrownBarrierAndSlowActOnTheGreydwarf()
        {
            // The player steps 18 m away; the Slow relic is used just before the silence ends, so the Greydwarf then comes on at 40 %
            // of its 7 m/s run, about 5.6 m in 2 s (read from the Eye's labels), and strikes into the barrier; the crown then holds
            // off the natural spawn due at 300 s.
            HostRun run = Play("console spawn Greydwarf", Give("Silence", "Crown", "Barrier", "Slow", "Eye"), "use Jormungandr_Relic_Silence",
                "use Jormungandr_Relic_Crown", "use Jormungandr_Relic_Barrier", "goto 0 -16", "wait 28", "use Jormungandr_Relic_Slow",
                "use Jormungandr_Relic_Eye", "wait 4", "screen", "wait 2", "screen", "wait 6", "hit Greydwarf 100", "wait 270");
            Assert.True(run.Logged("RELIC_HEART_TARGET_CLEARED count=1"), run.Output);
            Assert.True(run.Logged("RELIC_PEACE_BEGIN crown duration=600 radius=100"), run.Output);
            Assert.True(run.Logged("RELIC_BARRIER_ACTIVE pool=300"), run.Output);
            Assert.True(run.Logged("RELIC_SLOW_APPLIED targets=1 duration=20 radius=25 factor=0.4"), run.Output);
            // Reads the distances from the two screen captures taken 2 s apart. For example, 18
            // then 13 gives 5, inside the 5 to 6 m window that 40 % of a 7 m/s run (5.6 m) allows.
            int[] apart = Regex.Matches(run.Output, "\n  Greydwarf · ([0-9]+) m\n").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.True(apart.Length == 2 && apart[0] - apart[1] >= 5 && apart[0] - apart[1] <= 6, string.Join(" → ", apart) + "\n" + run.Output);
            // The Greydwarf's 10 damage hit leaves 290 of the 300 point barrier pool.
            Assert.True(run.Logged("RELIC_BARRIER_ABSORB raw=10 left=290"), run.Output);
            // The crown's end line may give any lower-case reason but must report at least one
            // blocked spawn.
            Assert.Matches("RELIC_CROWN_END reason=[a-z ]+ blocked=[1-9]", run.Output);
        }

        [Fact]
        public void J64_TheSeedGrowsTheCarrotSproutButNotAnEmptyField()
        {
            // Then Eikthyr's power, started with F, is refused while it cools down, as the Time relic's job meets it.
            HostRun run = Play(Give("Seed"), "use Jormungandr_Relic_Seed", "console spawn sapling_carrot", "wait 1", "use Jormungandr_Relic_Seed",
                "key F", "key F");
            // The first Seed use comes before the sapling exists, so it is refused and must not
            // start the cooldown; that is why exactly one RELIC_USE line is expected.
            Assert.True(run.Logged("[Center] No healthy plants in range."), run.Output);
            Assert.True(run.Logged("RELIC_SEED_GROWN sapling_carrot(Clone) -> Pickable_Carrot(Clone)"), run.Output);
            Assert.Equal(1, Count(run, "RELIC_USE Jormungandr_Relic_Seed cooldown=900"));
            // The first F starts the guardian power and the second is refused while it cools down.
            Assert.True(run.Logged("[Center] Power not ready"), run.Output);
        }
    }

    // The relic rules read in the shared in-process world, where a serpent may already swim.
    [Collection("in-process world")]
    public class RelicRuleTests
    {
        /// <summary>
        /// Instantiates the Greydwarf prefab straight from the scene's prefab table, without the
        /// console, and returns its Character so the test can place it, look for it and destroy it.
        /// </summary>
        static Character Greydwarf(Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>
        /// Gives one copy of the relic and uses it at once through host commands.
        /// </summary>
        static void Use(string id)
        {
            Host.Run("give Jormungandr_Relic_" + id + " 1");
            Host.Run("use Jormungandr_Relic_" + id);
        }

        [Fact]
        public void TheEyeLabelsEnemiesWithin60MetresOnlyAndItsTooltipCountsDown()
        {
            Host.Run("goto 200 200");
            Player p = Player.m_localPlayer;
            // One Greydwarf stands 40 m ahead and one 70 m ahead, on either side of the Eye's 60 m
            // reach.
            Character near = Greydwarf(p.transform.position + Vector3.forward * 40f), far = Greydwarf(p.transform.position + Vector3.forward * 70f);
            Use("Eye");
            // Reads JormungandrRelicVision's private static targets list by reflection and unwraps
            // each entry's private Creature field. Renaming either field breaks this test at run
            // time, not at compile time.
            var targets = (IList)typeof(JormungandrChronicleRelics).Assembly.GetType("JormungandrWorldSerpent.JormungandrRelicVision")
                .GetField("targets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var seen = targets.Cast<object>().Select(t => (Character)t.GetType().GetField("Creature", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(t)).ToList();
            ItemDrop.ItemData eye = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Jormungandr_Relic_Eye");
            // Right after use, the tooltip shows the cooldown as 01:xx or 02:xx, in English or
            // German, directly followed by the next tag's opening bracket.
            Assert.Matches("(Relic cooldown|Relikt-Abklingzeit): 0[12]:[0-5][0-9]<", eye.GetTooltip());
            Assert.Contains(near, seen);
            Assert.DoesNotContain(far, seen);
            Object.Destroy(near.gameObject); Object.Destroy(far.gameObject);
        }

        [Fact]
        public void TheBarrierSwallowsEnemyHitsUntil300AreSpentThenPassesTheRest()
        {
            Host.Run("goto 260 200");
            Player p = Player.m_localPlayer;
            // The hits below carry this enemy as their attacker, because the barrier is checked
            // against enemy hits; it stands 3 m ahead.
            Character enemy = Greydwarf(p.transform.position + Vector3.forward * 3f);
            Use("Barrier");
            float before = p.GetHealth();
            HitData Hit(float slash) { var h = new HitData(); h.m_damage.m_slash = slash; h.SetAttacker(enemy); return h; }
            // A 280 hit fits inside the 300 pool, so health must not change. The next 30 exceeds
            // the remaining 20 by 10.
            p.Damage(Hit(280f));
            Assert.Equal(before, p.GetHealth());
            HitData second = Hit(30f);
            p.Damage(second);
            // The hit object itself is cut down in place to the 10 the pool could not take,
            // compared here to three decimal places.
            Assert.Equal(10f, second.m_damage.m_slash, 3);
            // Heals back the 10 that got through, so later tests in the shared world start from
            // the same health.
            p.Heal(10f);
            Object.Destroy(enemy.gameObject);
        }

        [Fact]
        public void TimeResetsTheGuardianPowerAndCleanseRefusesWhileASerpentLives()
        {
            Player p = Player.m_localPlayer;
            // Pressing F starts the guardian power, so its cooldown is running and a direct start
            // is then refused.
            Host.Run("key F");
            Assert.False(p.StartGuardianPower());
            Use("Time");
            Assert.True(p.StartGuardianPower());
            // Two seconds at 800 0 must leave the player Wet, which the check after the return
            // requires.
            Host.Run("goto 800 0");
            Host.Wait(2f);
            Host.Run("goto 260 200");
            Assert.True(p.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode()));
            Use("Cleanse");
            // Cleanse must leave Wet in place while a serpent is active and remove it when none
            // is.
            Assert.Equal(Plugin.Instance.ActiveBoss != null, p.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode()));
        }
    }
}
