using System.Globalization;
using System.Linq;
using System.Reflection;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;
using static Jormungandr.Tests.HostRun;

namespace Jormungandr.Tests
{
    // The Hatred of the Sea (J55-J59): the Sturmhorn at the serpent, the hatred fight and look, the hate rune and the forge.
    public class HatredTests
    {
        const string Capture = "[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\n";
        internal static readonly string[] Forge = { "wait 1", "give Stone 40", "give Iron 16", "give Bronze 6", "give BoneFragments 12", "give Wood 10",
            "give Coal 8", "build Jormungandr_Weltenschmiede_Rebuilt", "wait 1" };

        static float Combat(HostRun run, string prefab)
        {
            string line = run.Output.Split('\n').First(l => l.Contains("EQUIPMENT_BALANCE | prefab=" + prefab + " "));
            string value = line.Substring(line.IndexOf("baseCombat=") + 11).Split(' ')[0];
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        // At sea, the development serpent spawned with F8 (the first press starts the sea-course search).
        static readonly string[] Serpent = { "goto -1100 0", "wait 2", "key F8", "wait 12", "key F8", "wait 20" };
        const string Dev = "[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n";
        const string HatredFight = Dev + "SimulatedHitDamage = 12000\n" + Capture;
        // The hatred fight up to the 25 % floor: the Sturmhorn at the serpent, a rune hit that wakes Wundenzorn, six F9 hits.
        static readonly string[] ToRage = new[] { "key F7", "give Jormungandr_Sturmhorn 1" }.Concat(Serpent).Concat(new[] { "use Jormungandr_Sturmhorn",
            "wait 1", "hit Originalschuppenrune Critical 50", "wait 3" }).Concat(Enumerable.Repeat(new[] { "key F9", "wait 1" }, 6).SelectMany(l => l)).ToArray();

        [Fact]
        public void J55_TheSturmhornAwakensTheHatredOnceAndOnlyWithTheSerpentNear()
        {
            HostRun run = With(Dev + Capture).Run(new[] { "give Jormungandr_Sturmhorn 3", "use Jormungandr_Sturmhorn" }.Concat(Serpent)
                .Concat(new[] { "use Jormungandr_Sturmhorn", "wait 3", "use Jormungandr_Sturmhorn", "wait 1", "quit" }).ToArray());
            Assert.True(run.Logged("[Center] No living Jörmungandr within call."), run.Output);
            Assert.True(run.Logged("[Center] <size=38><b>Hatred of the Sea awakened</b></size>"), run.Output);
            Assert.True(run.Logged("STORM_HATRED_AWAKENED"), run.Output);
            Assert.True(run.Logged("[Center] The Hatred of the Sea has already awakened."), run.Output);
            Assert.True(run.Logged("ARENA_VISIBLE | center=(-1435.00, 28.80, 0.00) inner=520 wall=570 escape=670 hatred=True"), run.Output);
        }

        // A rune hit wakes Wundenzorn; six hits of 7560 bring rage (<= 60 %) and the 25 % floor. Each floor runs its special,
        // then the Breaking Crown until both horns are broken; the next hit reaches the next floor. During the Last Maw's
        // charge the player strikes its core (the weak point), which thins the orb rain. The fifth crown leads to the death
        // and the hatred storm's loot: the hatred trophy and 50 scales.
        [Fact]
        public void J56_TheHatredFightRunsItsSpecialsInOrderAndEndsWithFiftyScales()
        {
            string[] crown = { "hit Jörmungandrs rechtes Stirnhorn 1000", "hit Jörmungandrs linkes Stirnhorn 1000", "wait 3", "key F9" };
            var script = ToRage.Concat(new[] { "wait 36.5", "screen", "wait 3.5" }).Concat(crown).Concat(new[] { "wait 4", "screen", "wait 76" }).Concat(crown).Concat(new[] { "wait 42" }).Concat(crown)
                .Concat(new[] { "wait 20" }).Concat(crown).Concat(new[] { "wait 9", "hit Jorm_Schlund_Ladekugel 2400", "wait 52" }).Concat(crown)
                .Concat(new[] { "wait 30", "quit" });
            HostRun run = With(HatredFight).Run(script.ToArray());
            string o = run.Output;
            int at = 0;
            // The queued wound starts Wundenzorn at the next hatred decision, which may come before or after rage.
            Assert.True(o.IndexOf("HASS_SKILL_START | id=Wundenzorn") > o.IndexOf("HASS_WOUND_QUEUED") && o.Contains("HASS_WOUND_QUEUED"), o);
            foreach (string step in new[] { "FIGHT_RAGE | permanent=true",
                "HASS_SEQUENCE_START | round=0", "[Center] EIGHT FANGS", "HASS_BARRIER_START | round=0", "HASS_CROWN_WARNING", "ACHTZAEHNE_BARRIER_END",
                "HASS_SEQUENCE_START | round=1", "[Center] WORLD GRIP", "HASS_WELTENGRIFF_LANDING | state=~HATE166=1,1,0", "HASS_BARRIER_START | round=1",
                "HASS_SKILL_START | id=Meeresgift", "HASS_BARRIER_START | round=2", "HASS_SKILL_START | id=Haeutung", "HASS_MOLTING | requested=22 actual=22",
                "HASS_BARRIER_START | round=3", "HASS_SKILL_START | id=LetzterSchlund", "HASS_MAW_WEAKEN | damage=1200 weakening=1",
                "HASS_MAW_FIRE | weakening=1 orbs=24", "HASS_MAW_OCEAN_SWEEP", "HASS_BARRIER_START | round=4", "BOSS_DEATH",
                "RAGNAROK_LOOT | item=Jormungandr_HassKopftrophaee", "RAGNAROK_LOOT | item=Schuppen count=50" })
            {
                int next = o.IndexOf(step, at);
                Assert.True(next > at, step + "\n" + o);
                at = next;
            }
            Assert.True(run.Logged("HASS_CROWN_IMPACT"), o);
            // The skills' notices read in the English game, as do the first crown's and the first World Grip breaker's on screen.
            foreach (string notice in new[] { "Wound Wrath", "Sea Venom", "Molting", "The Last Maw" })
                Assert.True(run.Logged("[Center] " + notice + "\n"), notice + "\n" + o);
            foreach (string notice in new[] { "Breaking Crown", "World Grip · 1/4" })
                Assert.True(run.Logged("\n  " + notice + "\n"), notice + "\n" + o);
        }

        // Saved while the first Breaking Crown stands (~CREST after ~HATE166), the serpent comes back at the crown with its step.
        [Fact]
        public void J56_ASerpentSavedDuringTheBreakingCrownComesBackAtTheCrown()
        {
            HostRun run = With(HatredFight);
            run.Run(ToRage.Concat(new[] { "wait 36.5", "quit" }).ToArray());
            Assert.True(run.Logged("ACHTZAEHNE_CREST_OPEN | side=1 hp=1000"), run.Output);
            run.Run("goto -1100 0", "wait 2", "key F8", "wait 1", "quit");
            Assert.True(run.Logged("HASS_SEQUENCE_RESTORE | state=~HATE166=0,1,0 barrier=True"), run.Output);
        }

        [Fact]
        public void J58_TheHateRuneDroppedIntoDeepSeaBecomesTheHatredBoatButNotOnLand()
        {
            HostRun run = With(Capture).Run("wait 1", "give Jormungandr_HassRune 1", "drop Jormungandr_HassRune", "wait 2", "console on land",
                "goto -1100 0", "give Jormungandr_HassRune 1", "drop Jormungandr_HassRune", "wait 2", "quit");
            int land = run.Output.IndexOf("> on land"), vessel = run.Output.IndexOf("HATE_RUNE_VESSEL | created=true consumed=1");
            Assert.True(land > 0 && vessel > land, run.Output);
            Assert.Equal(vessel, run.Output.LastIndexOf("HATE_RUNE_VESSEL"));
            Assert.True(run.Logged("ATTENTION_UNLOCK: rune_used"), run.Output);
        }

        [Fact]
        public void J59_TheForgeMakesTheWineRedSwordOnlyOnceTheHateRuneIsKnown()
        {
            HostRun run = With(Capture).Run(Forge.Concat(new[] { "give JRM_Einhandschwert 1", "craft JRM_Einhandschwert_Hass",
                "give Jormungandr_HassRune 1", "wait 2", "craft JRM_Einhandschwert_Hass", "quit" }).ToArray());
            Assert.True(run.Logged("Host: JRM_Einhandschwert_Hass is not craftable here"), run.Output);
            Assert.True(run.Logged("InventoryGui: crafted JRM_Einhandschwert_Hass x1"), run.Output);
            Assert.Equal(1.3f, Combat(run, "JRM_Einhandschwert_Hass") / Combat(run, "JRM_Einhandschwert"), 2);
        }
    }

    [Collection("in-process world")]
    public class HatredRuleTests
    {
        [Fact]
        public void TheCallIsRefusedOnceTheFightHasBegunOrOutsideTheArena()
        {
            Assert.Null(JormungandrSecretRules.HatredFailure(true, true, false, false, false));
            Assert.Equal("Der Ruf muss vor Kampfbeginn erklingen.", JormungandrSecretRules.HatredFailure(true, true, true, false, false));
            Assert.Equal("Du bist außerhalb von Jörmungandrs Aktionsradius.", JormungandrSecretRules.HatredFailure(true, false, true, false, false));
        }

        // The serpent of the shared world is used if one swims; it is removed with F10 at the end, as F8 needs none.
        [Fact]
        public void J57_TheAwakenedSerpentTurnsRedSpeedsItsClockWearsTheHatredFrameAndRegrowsCovers()
        {
            Host.Run("goto -1100 0");
            if (Plugin.Instance.ActiveBoss == null) foreach (string line in new[] { "key F8", "wait 12", "key F8", "wait 20" }) Host.Run(line);
            JormungandrWorldBoss boss = Plugin.Instance.ActiveBoss;
            Assert.NotNull(boss);
            // 16 of the serpent's 51 dorsal covers stand (DORSAL_COVER_INIT): only the hatred regrows the broken ones at once,
            // 22 at a time (Häutung's molting, HASS_MOLTING in J56).
            JormungandrBreakableArmor[] covers = boss.GetComponentsInChildren<JormungandrBreakableArmor>(true);
            int intact = covers.Count(c => c.Intact);
            Assert.Equal(0, boss.RegrowHatredCovers(22));
            Host.Run("give Jormungandr_Sturmhorn 1");
            Host.Run("use Jormungandr_Sturmhorn");
            Host.Wait(1f);
            Assert.True(boss.Emotes.SeaHatred);
            Assert.Equal(1.75f, JormungandrCombatClock.Rate);
            Assert.Equal(22, boss.RegrowHatredCovers(22));
            Assert.Equal(intact + 22, covers.Count(c => c.Intact));
            Assert.Contains(boss.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.sharedMaterials),
                m => m && m.name.StartsWith("Jorm146_HatredHide_JOR_v30_"));
            var frame = (Texture2D)typeof(JormungandrCombatController).GetField("hateFrame", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("HassBossrahmen", frame?.name);
            Host.Run("key F10");
            Host.Wait(1f);
            Assert.Null(Plugin.Instance.ActiveBoss);
        }

        [Fact]
        public void TheHatredCopyKeepsTheQualityAndCrafterOfTheSwordItReplaces()
        {
            Host.Run("goto 300 300");
            foreach (string line in HatredTests.Forge.Concat(new[] { "give JRM_Einhandschwert 1", "give Jormungandr_HassRune 1", "wait 2" })) Host.Run(line);
            Inventory inventory = Player.m_localPlayer.GetInventory();
            ItemDrop.ItemData sword = inventory.GetAllItems().First(i => i.m_dropPrefab.name == "JRM_Einhandschwert");
            sword.m_quality = 3; sword.m_crafterName = "Sigrun";
            Host.Run("craft JRM_Einhandschwert_Hass");
            ItemDrop.ItemData red = inventory.GetAllItems().First(i => i.m_dropPrefab.name == "JRM_Einhandschwert_Hass");
            Assert.Equal(3, red.m_quality);
            Assert.Equal("Sigrun", red.m_crafterName);
            Assert.DoesNotContain(sword, inventory.GetAllItems());
        }
    }
}
