/*
 * Plays the serpent boss fight in a scripted host and checks it by the log lines and screen text
 * it writes, by live objects in the world running inside the test process, and by direct calls to
 * the fight's rule classes. FightTests builds each scenario as a Lazy HostRun from the shared
 * spawn script, the scenario's own lines and "quit". The first fact that reads a scenario's Value
 * plays the whole script, and every later fact searches the same output. FightStateTests drives
 * the in-process world through Host.Run and reuses whatever serpent an earlier test in the same
 * collection left behind. FightRuleTests feeds fixed numbers to the rule methods.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;
using Object = UnityEngine.Object;

namespace Jormungandr.Tests
{
    // The boss fight (J20-J34, J36-J38), played from the start in the host: the serpent spawned with F8, hit with `hit`,
    // the F6 laboratory, the player moved with `goto`. Each run is shared by the facts that read it.
    public class FightTests
    {
        /// <summary>
        /// Config text handed to every scenario run: it turns on the development tools and F6 menu
        /// the scripts press keys and click buttons in, and the deep diagnostic and per-hit logging
        /// whose lines the facts search for.
        /// </summary>
        const string Settings = "[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n" +
            "[Development - Combat Controller]\nEnableF6Menu = true\n" +
            "[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\nLogAllHitDecisions = true\n";
        /// <summary>
        /// The prefix of every scenario: out to sea at x -1100, then F7 and F8 pressed with waits
        /// of 12 and 20 seconds, so the serpent is up before the scenario's own lines start.
        /// </summary>
        static readonly string[] Serpent = { "goto -1100 0", "key F7", "key F8", "wait 12", "key F8", "wait 20" };

        /// <summary>
        /// Lazy defers the run until a fact first reads Value, so a scenario is played once however
        /// many facts check it; the collection expression joins the spawn prefix, the given lines
        /// and a closing "quit".
        /// </summary>
        static Lazy<HostRun> Play(params string[] lines) => new Lazy<HostRun>(() => HostRun.With(Settings).Run([.. Serpent, .. lines, "quit"]));

        // The 16 standing dorsal covers let a fifth of a body hit through (J31): the hits whose loss is read below are five
        // times that loss. Hit once and read the screen, swim away into the arena, then leave it and hit again; then, back to
        // a player's health (F7), swim up to the head, die and come back from the start point.
        static readonly Lazy<HostRun> Fight = Play("hit Jormungandr_HitTrigger_040 2500", "screen", "wait 15", "goto -1350 0", "wait 15",
            "goto -2200 0", "wait 1", "hit Jormungandr_HitTrigger_040 2500", "wait 1",
            "key F7", "goto Jormungandr_HitTrigger_000 40", "wait 45", "goto Jormungandr_HitTrigger_000 40", "wait 8");
        /// <summary>
        /// A 500 hit first makes the roaming serpent hostile; the F6 menu then starts the coil
        /// demo, and 55 seconds leave room for its warnings and impacts.
        /// </summary>
        static readonly Lazy<HostRun> Coil = Play("hit Jormungandr_HitTrigger_040 500", "wait 3", "key F6", "click Drohhaltung", "click Komplettdemo", "wait 55");
        /// <summary>
        /// Two dive demos run back to back from the F6 menu; J21, J37 and J38 all read this one
        /// run.
        /// </summary>
        static readonly Lazy<HostRun> Dive = Play("hit Jormungandr_HitTrigger_040 500", "wait 3", "key F6", "click Dive", "click Weltenbrecher", "wait 50",
            "key F6", "click Dive", "click Dive-Komplettdemo", "wait 30");
        // Down to rage, then to the last hit points: the eight breaches (the first one's warning read on screen), then the two crests, then the breaches again and the finale.
        static readonly Lazy<HostRun> Finale = Play("hit Jormungandr_HitTrigger_040 265000", "wait 25", "hit Jormungandr_HitTrigger_040 15000",
            "wait 5", "screen", "wait 65", "hit Jormungandr_HitTrigger_040 5000",
            "hit Jörmungandrs rechtes Stirnhorn 3000", "hit Jörmungandrs linkes Stirnhorn 3000", "wait 1", "hit Jormungandr_HitTrigger_040 5000", "wait 55");
        /// <summary>
        /// After a small opening hit, 4000 on bone 20 is meant to fill the stagger bar, and the 500
        /// on bone 30 lands while the serpent is down; J26 reads that last hit.
        /// </summary>
        static readonly Lazy<HostRun> Stagger = Play("hit Jormungandr_HitTrigger_040 500", "wait 2", "hit Jormungandr_HitTrigger_020 4000", "wait 2",
            "hit Jormungandr_HitTrigger_030 500", "wait 1");

        /// <summary>
        /// Forces the run if it has not played yet, then asserts that each text was logged; the
        /// whole output goes into the failure message so a missing line can be found.
        /// </summary>
        static void Saw(Lazy<HostRun> run, params string[] texts)
        {
            foreach (string text in texts) Assert.True(run.Value.Logged(text), text + "\n" + run.Value.Output);
        }

        [Fact]
        public void J20_TheSerpentTurnsToASwimmerFarOffAndRoutesAfterHim()
        {
            // The "goto -2200 0" in the Fight script takes the player far out of the arena, which
            // is what starts the rescue path.
            Saw(Fight, "| WATER_RESCUE_START | player=", "| ARENA_PATH_ACCEPT | kind=rescue ", "| SWIM_RECONTACT_REQUEST |");
        }

        [Fact]
        public void J21_TheBodyPushesThePlayerOutOfItsSkin()
        {
            Saw(Dive, "| BODY_CONTACT_RELEASE | bone=");
        }

        [Fact]
        public void J22_DamageTurnsTheRoamingSerpentHostileAndLeavingTheArenaSuspendsTheFight()
        {
            // IndexOf finds first occurrences. If no HIT_ACCEPT was logged, it returns -1 and the
            // first comparison fails, so the ordering also proves the hit happened.
            Saw(Fight, "| COMBAT_STATE | state=Emerging", "| COMBAT_STATE | state=Roaming", "| COMBAT_STATE | state=Engaged", "| COMBAT_STATE | state=Suspended");
            Assert.True(Fight.Value.Output.IndexOf("state=Roaming") < Fight.Value.Output.IndexOf("| HIT_ACCEPT |"), Fight.Value.Output);
            Assert.True(Fight.Value.Output.IndexOf("| HIT_ACCEPT |") < Fight.Value.Output.IndexOf("state=Engaged"), Fight.Value.Output);
        }

        [Fact]
        public void J22_APlayerKilledByTheSerpentIsBittenOnHisReturn()
        {
            // The death comes from the swim to the head with F7 on, and the warning must follow
            // it, which the next line checks.
            Saw(Fight, "| PLAYER_DEATH | source=Fight_", "| FIGHT_RETURN_WAIT | reason=player_death", "| FIGHT_RETURN_WARNING | origin=", "| FIGHT_RETURN_END | inside=");
            Assert.True(Fight.Value.Output.IndexOf("| PLAYER_DEATH |") < Fight.Value.Output.IndexOf("| FIGHT_RETURN_WARNING |"), Fight.Value.Output);
        }

        [Fact]
        public void J24_TheCoilStanceRearsAndFiresItsThreatShots()
        {
            Saw(Coil, "| FIGHT_STANCE | kind=Coil", "| POSTURE_SEQUENCE | stage=Halten", "| THREAT_WARNING |", "| THREAT_IMPACT |", "| FIGHT_HIT | id=Fight_Coil_Spit");
        }

        [Fact]
        public void J25_ClassicAndZoneAttacksWarnAndStrike()
        {
            Saw(Finale, "| FIGHT_START | phase=P5", "| FIGHT_CLASSIC_WARNING |", "| FIGHT_SITUATION_MOVE | phase=P5", "| FIGHT_SITUATION_RESULT |");
        }

        [Fact]
        public void J26_AFullStaggerBarCollapsesTheSerpent()
        {
            // Single throws unless exactly one accepted hit on bone 30 was logged. Its 500 damage
            // must show hpDelta=200, two fifths of 500, where an unstaggered body hit passes a
            // fifth.
            Saw(Stagger, "| BOSS_STAGGER | phase=P1 hold=12", "| HIT_ACCEPT | bone=30 strike=3 damage=500 ");
            Assert.Contains("hpDelta=200 ", Stagger.Value.Output.Split('\n').Single(l => l.Contains("| HIT_ACCEPT | bone=30 ")));
        }

        [Fact]
        public void J27_AtTheLastHitPointsTheSerpentRagesAndBreachesEightTimes()
        {
            // The last text is a whole screen line, with newlines on both sides and two leading
            // spaces; it comes from the "screen" command taken five seconds after the 15000 hit.
            Saw(Finale, "| FIGHT_RAGE | permanent=true", "| FIGHT_RAGE_BREACH_START | count=8", "| ACHTZAEHNE_WARNING | index=1 seconds=3",
                "| FIGHT_RAGE_BREACH | index=8 ", "\n  Eight Fangs 1/8 · Leave the impact zone\n");
        }

        [Fact]
        public void J28_AfterTheBreachesTheCrestsShieldTheLastHitPointsUntilBroken()
        {
            // Traced: the barrier holds the serpent at 1722; both crests open with 1000 each, the
            // left one is broken to 0, and the barrier ends with 1722 intact. The final 5000 body
            // hit then removes a fifth, 1000, leaving 722.
            Saw(Finale, "[Jormungandr/v31.34 HP] 1722/57400", "| ACHTZAEHNE_CREST_OPEN | side=1 hp=1000", "| ACHTZAEHNE_CREST_OPEN | side=-1 hp=1000",
                "| ACHTZAEHNE_CREST_HIT | side=-1 damage=1000 hp=0", "| ACHTZAEHNE_BARRIER_END | source=both_crests remainingHp=1722", "[Jormungandr/v31.34 HP] 722/57400");
            // 722 must first appear only after the barrier ends, so the 5000 hit landed before the
            // crests were struck took nothing off.
            Assert.True(Finale.Value.Output.IndexOf("HP] 722/57400") > Finale.Value.Output.IndexOf("| ACHTZAEHNE_BARRIER_END |"), "the hit before the crests broke did nothing");
            Assert.True(Finale.Value.Output.IndexOf("| FIGHT_FINALE_BRANCH | branch=") > Finale.Value.Output.IndexOf("| ACHTZAEHNE_BARRIER_END |"), Finale.Value.Output);
        }

        [Fact]
        public void J29_AHitInsideTheArenaCountsAndOneFromOutsideIsRefused()
        {
            // The 2500 hit passes a fifth, 500, so 57400 becomes 56900. The second hit, made from
            // x -2200 outside the arena, must be refused, so 56400, another 500 lower, never
            // appears.
            Saw(Fight, "| HIT_ACCEPT | bone=40 strike=1 damage=2500", "[Jormungandr/v31.34 HP] 56900/57400", "| ARENA_HIT_REJECT | player=");
            Assert.DoesNotContain("[Jormungandr/v31.34 HP] 56400/57400", Fight.Value.Output);
        }

        [Fact]
        public void J30_TheSerpentHurtsThePlayerOnlyAfterAVisibleWarning()
        {
            Saw(Coil, "| DAMAGE_DISPATCH | source=Fight_Coil_Spit", "| DAMAGE_ARMOR | source=Fight_Coil_Spit", "| FIGHT_HIT | id=Fight_Coil_Spit");
            // Everything after "warningAgeSeconds=" (18 characters) up to the line end is parsed
            // with the invariant culture, so that field must be the last on each FIGHT_HIT line;
            // every hit needs a warning at least 1.2 seconds old.
            foreach (string age in Coil.Value.Output.Split('\n').Where(l => l.Contains("| FIGHT_HIT |"))
                .Select(l => l.Substring(l.IndexOf("warningAgeSeconds=") + 18).Trim()))
                Assert.True(float.Parse(age, System.Globalization.CultureInfo.InvariantCulture) >= 1.2f, age);
        }

        // 16 of the 51 dorsal covers stand, one of them on bone 21, where HitTrigger_020 sits. Struck by its own name it
        // breaks; the next body hit is cut by 15 covers, not 16, and the broken cover is saved and broken after a restart.
        [Fact]
        public void J31_ABrokenDorsalCoverLetsMoreDamageThroughAndStaysBrokenAfterARestart()
        {
            // One HostRun is reused for both runs, so the second run starts from the same save
            // folder and picks up the broken cover.
            HostRun run = HostRun.With(Settings);
            string[] bodyHit = { "goto Jormungandr_HitTrigger_020", "hit Jormungandr_HitTrigger_020 500", "wait 1", "quit" };
            // Standing at bone 20, the cover is hit by its own name for 100, then the body is hit
            // for 500 as in the second run.
            string first = run.Run([.. Serpent, "goto Jormungandr_HitTrigger_020", "hit Rückenstachelhülle 100", .. bodyHit]).Output;
            // Field 10 of the pipe-separated preview save is base64 text holding UTF-8, decoded
            // here so the armour state can be searched.
            string saved = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Path.Combine(run.SaveFolder, "preview_1.txt")).Split('|')[10]));
            string second = run.Run([.. Serpent, .. bodyHit]).Output;
            Assert.Contains("| DORSAL_COVER_INIT | active=16 slots=51", first);
            Assert.Contains("| DORSAL_COVER_LOST | id=d11 active=15", first);
            // With 15 covers standing the multiplier reads 0.25, where the 16 of an untouched
            // serpent pass the fifth used elsewhere; the second run must show the same 0.25.
            Assert.Contains("activeCovers=15 coverMultiplier=0.25", first);
            Assert.Contains("~ARMOR=v3,d11:0", saved);
            Assert.Contains("F8: Resumed saved Jormungandr encounter.", second);
            Assert.Contains("activeCovers=15 coverMultiplier=0.25", second);
        }

        [Fact]
        public void J34_TheBossBarShowsHealthStaggerAndPhaseInTheArena()
        {
            // The screen dump is the text after the first "Host: on screen" marker, up to the next
            // line that begins with "["; indexing [1] throws if the marker is missing.
            string screen = Fight.Value.Output.Split("Host: on screen")[1].Split("\n[")[0];
            // 56900 is the health after the one accepted 2500 hit. N0 adds the current culture's
            // group separators, for example 56,900 under an English culture.
            Assert.Contains(56900f.ToString("N0") + " / " + 57400f.ToString("N0") + " HP", screen);
            Assert.Contains("STAGGER · ", screen);
            Assert.Contains("P1 · Watchful", screen);
        }

        [Fact]
        public void J37_TheWeltenbrecherDivesLeapsAndLands()
        {
            Saw(Dive, "| DIVE_PHASE | phase=Diving", "| DIVE_PHASE | phase=Warning", "| DIVE_PHASE | phase=Jump",
                "| DIVE_EXIT_IMPACT | baseDamage=60", "| DIVE_ENTRY_IMPACT | baseDamage=64", "| DIVE_CURRENT_OPEN |", "| DIVE_END | completed=True");
        }

        [Fact]
        public void J38_HiddenUnderwaterTheSerpentStrikesFromBelow()
        {
            // HeadBurst and Spit are the skills the serpent uses while hidden under water during
            // the dive run.
            Saw(Dive, "| DIVE_SKILL_START | skill=HeadBurst", "| DIVE_SKILL_IMPACT | skill=HeadBurst", "| DIVE_SKILL_START | skill=Spit");
        }
    }
}

namespace Jormungandr.Tests
{
    // Fight results that are state rather than log lines, read from the world started in the test process.
    [Collection("in-process world")]
    public class FightStateTests
    {
        static Player Me => Host.LocalPlayer;

        // The serpent spawned with F8 and provoked by a hit, the player back at sea inside the arena.
        static JormungandrWorldBoss HostileSerpent()
        {
            // The in-process world is shared, so a serpent left by an earlier test is reused; F8
            // is pressed only when no boss is active, with the same waits as the scripted runs.
            Host.Run("goto -1100 0");
            if (Plugin.Instance.ActiveBoss == null) { Host.Run("key F8"); Host.Wait(12f); Host.Run("key F8"); Host.Wait(20f); }
            JormungandrWorldBoss boss = Plugin.Instance.ActiveBoss;
            Assert.NotNull(boss);
            // A 100 hit is made only if the serpent is still calm, and half a second is given for
            // it to turn hostile before Aggro is checked.
            if (!boss.Aggro) { Host.Run("hit Jormungandr_HitTrigger_040 100"); Host.Wait(.5f); }
            Assert.True(boss.Aggro);
            return boss;
        }

        // Weapons are taken up on land: a swimmer cannot draw one.
        static void Equip(string item)
        {
            Host.Run("give " + item + " 1");
            Host.Run("goto 0 0");
            Host.Wait(.2f);
            Host.Run("use " + item);
            // The null-conditional chain yields null when nothing is in hand, so an unequipped
            // weapon fails the assertion instead of throwing.
            Assert.Equal(item, Me.GetCurrentWeapon()?.m_dropPrefab?.name);
        }

        static void HitAt(Component target, float damage)
        {
            // The player is moved onto the target first, so the hit by name is made from where the
            // target stands, inside the arena.
            Me.transform.position = target.transform.position;
            Host.Run("hit " + target.name + " " + damage);
        }

        [Fact]
        public void J31_ALitHealingRuneHealsTheStrikerByFourPercent()
        {
            JormungandrWorldBoss boss = HostileSerpent();
            JormungandrBoneHitbox rune = Object.FindObjectsOfType<JormungandrBoneHitbox>().FirstOrDefault(h => h.Rune == JormRune.Healing);
            // If no healing rune is lit yet, the test waits 30 seconds once; First then throws if
            // there is still none.
            if (rune == null) { Host.Wait(30f); rune = Object.FindObjectsOfType<JormungandrBoneHitbox>().First(h => h.Rune == JormRune.Healing); }
            Equip("SwordIron");
            // At half health the heal has room to show: the rise must be 4 % of max health, within
            // 3.9 % to 4.1 %.
            Me.SetHealth(Me.GetMaxHealth() / 2f);
            float health = Me.GetHealth(), serpent = boss.SharedHealth.Current;
            HitAt(rune, 50f);
            // Back at sea for the tests that follow in this shared world.
            Host.Run("goto -1100 0");
            Assert.InRange(Me.GetHealth() - health, Me.GetMaxHealth() * .039f, Me.GetMaxHealth() * .041f);
            Assert.True(boss.SharedHealth.Current < serpent);
        }

        // A rider on the back beside a lit Resource scale (the highest one) looks down at it and swings, then shoots at it: the
        // swing's hit comes from inside the attack and the arrow's from the shot, so the rune refunds stamina for both.
        [Fact]
        public void J31_ALitResourceRuneRefundsStaminaForARealSwingAndArrow()
        {
            HostileSerpent();
            // These two entries are bound and set to true in the running plugin's config, so the
            // deep log lines searched below are written.
            Plugin.Instance.Config.Bind("Diagnostics", "AllowDiagnosticCapture", false).Value = true;
            Plugin.Instance.Config.Bind("Diagnostics", "EnableDeepLogging", false).Value = true;
            // The bow is given now and only drawn after the swing; Equip first takes the player to
            // land at 0 0, since a swimmer cannot draw.
            Host.Run("give JRM_Bogen 1");
            Equip("JRM_Einhandschwert");
            JormungandrBoneHitbox rune = null;
            // Polls up to 40 times, a second apart, for a lit Resource rune, and takes the highest
            // one.
            for (int i = 0; i < 40 && rune == null; i++)
            {
                rune = Object.FindObjectsOfType<JormungandrBoneHitbox>().Where(h => h.Rune == JormRune.Resource).OrderByDescending(h => h.transform.position.y).FirstOrDefault();
                if (rune == null) Host.Wait(1f);
            }
            Assert.NotNull(rune);
            string log = RideTests.Play(() =>
            {
                Me.transform.position = rune.transform.position;
                Host.Run("onto " + rune.name);
                Host.Wait(1f);
                Host.Run("face " + rune.name);
                // Held for 1 second for the sword swing, then 3 seconds with the bow for the shot,
                // each after facing the rune again.
                Host.Run("hold Mouse0 1");
                Host.Run("use JRM_Bogen");
                Host.Run("face " + rune.name);
                Host.Run("hold Mouse0 3");
                Host.Wait(1f);
            });
            // Back at sea, looking level again as the other tests of this world expect.
            Host.Run("goto -1100 0");
            Host.Run("face -1200 0");
            // Only used as the failure message: the lines about runes, hits and the rider, taken
            // from the returned log.
            string hits = string.Join("\n", log.Split('\n').Where(l => l.Contains("RUNE") || l.Contains("HIT_") || l.Contains("RIDER_")));
            Assert.True(log.Contains("| RUNE_MELEE |"), hits);
            Assert.True(log.Contains("| RUNE_BOW |"), hits);
        }

        [Fact]
        public void J32_AnArrowBurstsTheZornbeuleForFixedDamage()
        {
            JormungandrWorldBoss boss = HostileSerpent();
            Assert.True(boss.DebugSpawnBlob(), "the F6 button's spawn");
            // Takes the first blob with health left, which the spawn above must have provided.
            JormRangedBlob blob = Object.FindObjectsOfType<JormRangedBlob>().First(b => b.Health > 0f);
            Equip("Bow");
            float before = boss.SharedHealth.Current;
            HitAt(blob, 400f);
            Host.Run("goto -1100 0");
            Assert.False(blob.Contact.enabled);
            // The arrow's 400 damage is ignored: the serpent must lose exactly 600, within 1, and
            // the burst blob's contact must be disabled.
            Assert.Equal(600f, before - boss.SharedHealth.Current, 1f);
        }

        [Fact]
        public void J33_APickaxeMinesAScaleVeinForFloatingOre()
        {
            JormungandrWorldBoss boss = HostileSerpent();
            JormungandrScaleVein vein = Object.FindObjectsOfType<JormungandrScaleVein>().First(v => v.ContactEnabled && v.Health > 0f);
            // The hover text of an untouched vein, 100 % left.
            Assert.Equal("Jörmungandr scale vein\nMine with a pickaxe · 100 % left", vein.GetHoverText());
            Equip("PickaxeIron");
            // Starting at full health, the player must end at 95 % of max health after the mining
            // hit, within 0.1.
            Me.SetHealth(Me.GetMaxHealth());
            float before = boss.SharedHealth.Current;
            HitAt(vein, 800f);
            Host.Run("goto -1100 0");
            Assert.False(vein.gameObject.activeSelf);
            // Single fails unless exactly one floating ore drop exists; its stack must hold 2 to
            // 4.
            ItemDrop ore = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name.StartsWith("Jormungandr_Schlangenerz") && d.GetComponent<Floating>() != null);
            Assert.InRange(ore.m_itemData.m_stack, 2, 4);
            // The serpent's 16 standing dorsal covers let a fifth of it through (J31).
            Assert.Equal(800f * .2f, before - boss.SharedHealth.Current, 1f);
            Assert.Equal(Me.GetMaxHealth() * .95f, Me.GetHealth(), .1f);
        }

        [Fact]
        public void A_SwordCannotMineAScaleVein()
        {
            HostileSerpent();
            JormungandrScaleVein vein = Object.FindObjectsOfType<JormungandrScaleVein>().First(v => v.ContactEnabled && v.Health > 0f);
            Equip("SwordIron");
            HitAt(vein, 800f);
            Host.Run("goto -1100 0");
            // A sword hit of the same 800 that destroyed the vein with a pickaxe must leave its
            // health untouched at 800.
            Assert.Equal(800f, vein.Health);
        }

        [Fact]
        public void J36_TheSteeredShipSailsWithFullTailwindDuringTheFight()
        {
            HostileSerpent();
            // Two ships: the steered one at the player, the other 40 m to the right, left without
            // a helmsman.
            Ship steered = Object.Instantiate(ZNetScene.instance.GetPrefab("VikingShip"), Me.transform.position, Quaternion.identity).GetComponent<Ship>();
            Ship other = Object.Instantiate(ZNetScene.instance.GetPrefab("VikingShip"), Me.transform.position + Vector3.right * 40f, Quaternion.identity).GetComponent<Ship>();
            Host.Run("interact rudder");
            Assert.Equal(steered, Me.GetControlledShip());
            // Exact equality: the steered ship gets the whole forward sail force for the arguments
            // 2 and .02, while the unsteered ship's force must differ from that.
            Assert.Equal(steered.transform.forward * steered.m_sailForceFactor * 2f, steered.GetSailForce(2f, .02f));
            Assert.NotEqual(other.transform.forward * other.m_sailForceFactor * 2f, other.GetSailForce(2f, .02f));
            Object.Destroy(steered.gameObject);
            Object.Destroy(other.gameObject);
            // Destroy takes effect at the end of the frame, so a short wait lets both ships go
            // before the next test.
            Host.Wait(.1f);
        }
    }
}

namespace Jormungandr.Tests
{
    // The rules the fight rests on, called directly.
    public class FightRuleTests
    {
        [Fact]
        public void AHitNeedsAWarningSeenForAtLeastOnePointTwoSeconds()
        {
            // With 10 as the first argument, 8.81 lies 1.19 earlier and fails, while 8.75 lies
            // 1.25 earlier and passes, which brackets the 1.2 seconds; NaN, no time at all, always
            // fails.
            Assert.False(JormTargetRules.HasLegacyNotice(10d, double.NaN));
            Assert.False(JormTargetRules.HasLegacyNotice(10d, 8.81d));
            Assert.True(JormTargetRules.HasLegacyNotice(10d, 8.75d));
        }

        [Fact]
        public void OnlyFiniteRangedDamageOutsideTheShieldBurstsAZornbeule()
        {
            // Only the first call passes: the same 400 is refused when the second flag is false or
            // the third is true, and NaN and an oversized 2,000,000 are refused too.
            Assert.True(JormRangedBlobRules.Accept(400f, true, false));
            Assert.False(JormRangedBlobRules.Accept(400f, false, false));
            Assert.False(JormRangedBlobRules.Accept(400f, true, true));
            Assert.False(JormRangedBlobRules.Accept(float.NaN, true, false));
            Assert.False(JormRangedBlobRules.Accept(2000000f, true, false));
        }
    }
}
