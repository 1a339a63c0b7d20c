/*
 * Checks the mod's items and features through scripted host runs that each start fresh: forge and
 * smelting, serpent weapons and armour, the rescue raft, loot, emotes, the storm wall and seal,
 * the audio panel and language. Each fact builds its script from a shared prefix, either the forge
 * built in front of the player or the development serpent raised at sea, and then reads the run's
 * log, config file or encoded save. The static import lets With build a configured run directly.
 * ItemStateTests instead works in the shared in-process world and cleans up after itself.
 */
using System.IO;
using System.Linq;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;
using static Jormungandr.Tests.HostRun;

namespace Jormungandr.Tests
{
    // The forge, smelter, serpent weapons and armour, the emergency raft, item magnet and notices (J77-J83).
    public class ItemTests
    {
        /// <summary>
        /// Diagnostic capture and deep logging, which the equipment, forge and localization lines
        /// read below depend on.
        /// </summary>
        const string Capture = "[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\n";

        // The forge's materials given and the forge built in front of the player.
        static readonly string[] Forge = { "wait 1", "give Stone 40", "give Iron 16", "give Bronze 6", "give BoneFragments 12", "give Wood 10",
            "give Coal 8", "build Jormungandr_Weltenschmiede_Rebuilt", "wait 1" };

        /// <summary>
        /// The forge prefix, then the given lines, then "quit".
        /// </summary>
        static string[] AtForge(params string[] lines) => Forge.Concat(lines).Append("quit").ToArray();

        // The development serpent spawned at sea (F8), as the development key tests do.
        const string Dev = "[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n";
        /// <summary>
        /// Waits 30 seconds between the two F8 presses and 20 after, before the test's own lines.
        /// </summary>
        static readonly string[] Serpent = { "wait 1", "goto -1100 0", "wait 2", "key F8", "wait 30", "key F8", "wait 20" };
        static string[] WithSerpent(params string[] lines) => Serpent.Concat(lines).Append("quit").ToArray();

        [Fact]
        public void J77_TheBuiltForgeLightsItsFireAndItsAnvilOpensOnlyTheModsRecipes()
        {
            HostRun run = With(Capture).Run(AtForge("interact Amboss – Kontakt", "give Jormungandr_Sturmhorn 1"));
            Assert.True(run.Logged("FORGE_CONTACTS | parts=3 anvil=1"), run.Output);
            Assert.True(run.Logged("Weltenschmiede: Feuerloop startet"), run.Output);
            // The one log line for opening the anvil panel; the text after "recipes: " is split on
            // ", " into recipe names.
            string panel = run.Output.Split('\n').First(l => l.Contains("InventoryGui: open at World Forge, recipes: "));
            string[] recipes = panel.Substring(panel.IndexOf("recipes: ") + 9).Trim().Split(", ");
            Assert.Contains("Jormungandr_HornDerTiefe", recipes);
            Assert.All(recipes, r => Assert.True(r.StartsWith("JRM_") || r.StartsWith("Jormungandr_"), r));
            // The host must never have reported an item it could not give.
            Assert.False(run.Logged("Host: no item"), run.Output);
        }

        [Fact]
        public void J78_TheCoalBowlSmeltsTenOreIn20SecondsAndTheDeepScaleGivesTheStormHorn()
        {
            const string Bowl = "Tiefe Feuerschale – Kontakt";
            // Ten of the twelve ore go into the bowl. It is used again at 18 s, then a console
            // echo marks that moment, and after 4 more seconds it is used a third time. The deep
            // scale follows, with 62 seconds left to work.
            HostRun run = new HostRun().Run(AtForge("give Jormungandr_Schlangenerz 12", "interact " + Bowl, "wait 18", "interact " + Bowl,
                "console at 18 s", "wait 4", "interact " + Bowl, "wait 2", "give Jormungandr_Tiefenschuppe 1",
                "use Jormungandr_Tiefenschuppe " + Bowl, "wait 62", "interact " + Bowl, "wait 2"));
            // The metal message must come after the 18 s marker: nothing was ready at 18 s, and
            // the ten came later.
            int early = run.Output.IndexOf("> at 18 s"), metal = run.Output.IndexOf("msg_added Serpent metal x10");
            Assert.True(early > 0 && metal > early, run.Output);
            Assert.True(run.Output.IndexOf("msg_added Storm horn") > metal, run.Output);
        }

        [Fact]
        public void J79_TheSerpentBowIsCraftedAndShootsItsOwnArrowsWithoutAmmunition()
        {
            // Materials for the bow, which is crafted, drawn and fired with no arrows given.
            HostRun run = With(Capture).Run(AtForge("give Jormungandr_Schlangenmetall 7", "give Jormungandr_Schuppe 3", "give FineWood 6",
                "craft JRM_Bogen", "use JRM_Bogen", "hold Mouse0 1", "wait 1"));
            Assert.True(run.Logged("[JRM Weapons] 18/18 Waffen, Schilde und Munition"), run.Output);
            Assert.True(run.Logged("EQUIPMENT_INNATE_AMMO | weapon=JRM_Bogen ammo=JRM_Pfeil"), run.Output);
            Assert.True(run.Logged("EQUIPMENT_INNATE_BURST | weapon=JRM_Bogen ammo=JRM_Pfeil projectile=JRM_Projektil_Pfeil"), run.Output);
            // The regex wants a node count starting with 1 to 9, so at least one glow node, with
            // no armour worn.
            Assert.Matches("EQUIPMENT_BOUND_GLOW_READY armor=False hate=False nodes=[1-9]", run.Output);
        }

        [Fact]
        public void J80_TheFourArmourPiecesAreFittedToTheBonesAndBuildTheSetBonus()
        {
            // Materials for all four pieces; they are put on one by one with a second between, so
            // each set stage is logged.
            HostRun run = new HostRun().Run(AtForge("give Jormungandr_Schlangenmetall 33", "give Jormungandr_Schuppe 18", "give LeatherScraps 24",
                "craft JRM_Helm", "craft JRM_Brustpanzer", "craft JRM_Beinschutz", "craft JRM_Umhang",
                "use JRM_Helm", "use JRM_Brustpanzer", "wait 1", "use JRM_Beinschutz", "wait 1", "use JRM_Umhang", "wait 1"));
            foreach (string effect in new[] { "JRM_Ruestung_3", "JRM_Set_2", "JRM_Set_3", "JRM_Set_4" })
                Assert.True(run.Logged("SEMan: + " + effect), run.Output);
            Assert.True(run.Logged("Rüstungsanprobe: 4 gebundene Meshes."), run.Output);
            // A node on each piece's bone (Head, Spine2, Hips, LeftShoulder), and the cape's second at its clasp.
            Assert.True(run.Logged("EQUIPMENT_BOUND_GLOW_READY armor=True hate=False nodes=5"), run.Output);
        }

        [Fact]
        public void J81_TheRaftIsCraftedRefusedOnLandAndPlacedInWater()
        {
            // The first use is on land and must be refused. After the move to 1200 0 the raft is
            // placed, and the last use finds none left.
            HostRun run = new HostRun().Run(AtForge("give Wood 12", "give FineWood 8", "give LeatherScraps 4", "craft Jormungandr_Rettungsfloss",
                "use Jormungandr_Rettungsfloss", "goto 1200 0", "wait 1", "use Jormungandr_Rettungsfloss", "wait 1", "use Jormungandr_Rettungsfloss"));
            Assert.True(run.Logged("InventoryGui: crafted Jormungandr_Rettungsfloss x1"), run.Output);
            Assert.True(run.Logged("[Center] The rescue raft can only be used in water."), run.Output);
            Assert.True(run.Logged("RAFT_DEPLOYED consumed=1"), run.Output);
            Assert.True(run.Logged("Host: no Jormungandr_Rettungsfloss in the inventory"), run.Output);
        }

        [Fact]
        public void J82_TheKilledSerpentLeavesItsHeadTrophyAndFloatingLootUnderLightBeams()
        {
            // The F6 tool kills the boss outright; after 40 seconds the loot pillar is used three
            // times, once for each item checked below.
            HostRun run = With(Dev + "[Development - Combat Controller]\nEnableF6Menu = true\n" + Capture).Run(WithSerpent("key F6",
                "click Werkzeuge", "click Boss sofort töten · Ragnarök testen", "wait 40", "interact Jormungandr Loot-Leuchtsäule",
                "interact Jormungandr Loot-Leuchtsäule", "interact Jormungandr Loot-Leuchtsäule", "wait 1"));
            Assert.True(run.Logged("JORM_TROPHY_REGISTERED | prefab=Jormungandr_Kopftrophaee hatred=False model=boss_head"), run.Output);
            Assert.True(run.Logged("RAGNAROK_LOOT | item=Jormungandr_Kopftrophaee count=1"), run.Output);
            foreach (string loot in new[] { "Trophäe: Jörmungandr x1", "Sturmsaat x1", "Jörmungandr-Schuppe x10" })
                Assert.True(run.Logged("ItemDrop: picked up " + loot), run.Output);
        }

        [Fact]
        public void J83_OwnItemsAreAnnouncedAndPulledIn15MetresOthersAreNot()
        {
            // Each spawned raft and the wood are left 10 m behind by the next goto, inside the 15
            // m of the test's name.
            HostRun run = new HostRun().Run("wait 1", "give Jormungandr_Rettungsfloss 1", "wait 1", "console devcommands",
                "console spawn Jormungandr_Rettungsfloss", "goto 0 -10", "wait 2", "console spawn Wood", "goto 0 -20", "wait 2", "quit");
            // Splitting on the text and subtracting one counts it: two raft notices, one for the
            // given raft and one for the spawned raft.
            Assert.Equal(2, run.Output.Split("[TopLeft] msg_added Rescue raft").Length - 1);
            Assert.True(run.Logged("ItemDrop: picked up Rettungsfloß x1"), run.Output);
            Assert.False(run.Logged("picked up $item_wood"), run.Output);
        }

        // Far down the tail, more than 260 m from the head, the calm serpent starts no idle moves that would throw a rider off:
        // the player waits there in the water while it rises, then climbs onto it.
        [Fact]
        public void J84_J85_EmotesOnTheCalmSerpentSetTheModeAndGiveEachGiftOnce()
        {
            // Raised as in the other serpent runs, but the player waits at the sealed joint far
            // down the tail before climbing on.
            string[] rise = { "wait 1", "goto -1100 0", "wait 2", "key F8", "wait 30", "key F8", "wait 10", "goto Jormungandr_SealedJoint_070", "wait 10" };
            HostRun run = With(Dev + Capture).Run(rise.Concat(new[] { "onto Jormungandr_SealedJoint_070", "wait 1", "console bow", "console challenge",
                "console wave", "console toast", "console blowkiss", "console despair", "console loveyou", "console toast", "console sit", "wait 6",
                "console dance", "wait 6", "quit" }).ToArray());
            foreach (string mode in new[] { "Easy", "Hard", "Normal" }) Assert.True(run.Logged("Boss now in " + mode + " Mode"), run.Output);
            foreach (string gift in new[] { "Blessing", "Defiance", "Affection", "Rest", "Dance" }) Assert.True(run.Logged("SEMan: + Jormungandr_" + gift), run.Output);
            // Toast is emoted twice but its gift may be logged only once.
            Assert.Single(run.Output.Split('\n'), l => l.Contains("| EMOTE_GIFT | gift=Toast"));
            // The encounter save keeps the claimed gifts, all six bits (63), in its encoded brain state.
            string save = File.ReadAllText(Path.Combine(run.SaveFolder, "preview_1.txt"));
            // The field starting with this prefix is base64 text holding UTF-8, decoded and
            // searched.
            Assert.Contains(save.Split('|'), f => f.StartsWith("Sk9S") && System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(f)).Contains("~EMOTES=0,0,1001:63"));
        }

        [Fact]
        public void J86_TheStormWallGreetsShieldsShipsInTheFightAndPullsTheSwimmerBack()
        {
            // A raft boat is hit for 10000 before the F7 and F9 keys and again after them. Single
            // allows exactly one destroyed boat, and the swim north from -1435 600 must draw the
            // pull.
            HostRun run = With(Dev + Capture).Run(WithSerpent("give Jormungandr_Rettungsfloss 2", "use Jormungandr_Rettungsfloss",
                "hit Jormungandr_Rettungsfloss_Boot 10000", "wait 1", "use Jormungandr_Rettungsfloss", "key F7", "key F9", "wait 2",
                "hit Jormungandr_Rettungsfloss_Boot 10000", "goto -1435 600", "hold W 3"));
            Assert.True(run.Logged("[Center] You enter the World Serpent's domain."), run.Output);
            Assert.Single(run.Output.Split('\n'), l => l.Contains("WearNTear: Jormungandr_Rettungsfloss_Boot(Clone) destroyed"));
            Assert.True(run.Logged("[Center] Jormungandr pulls at you!"), run.Output);
        }

        // "Aktionen abbrechen" stops the idle move and the automatic fight, so the menu may start the eight-fang breach.
        [Fact]
        public void J87_TheEightFangsSealTheDomainAndATeleportOutIsRefused()
        {
            // Aktionen abbrechen first stops what runs, 8 seconds pass, then the breach is
            // started; the "goto 0 0" is the teleport that must be refused.
            HostRun run = With(Dev + "[Development - Combat Controller]\nEnableF6Menu = true\n" + Capture).Run(WithSerpent("key F7", "key F9",
                "wait 1", "key F6", "click Aktionen abbrechen", "wait 8", "click Spezial", "click Eight Fangs · acht Einschläge", "wait 2", "goto 0 0", "wait 1"));
            Assert.True(run.Logged("[Center] EIGHT FANGS · The domain is sealed!"), run.Output);
            Assert.True(run.Logged("| ARENA_SEAL_BLOCK | attack=1 player=1001 kind=teleport"), run.Output);
            Assert.True(run.Logged("[Center] The domain is sealed!"), run.Output);
        }

        [Fact]
        public void A_BadWeaponPoseFallsBackToTheDefaultGrip()
        {
            // A deliberately bad pose entry in the config; the log must show the fallback, and all
            // 18 weapons still load.
            HostRun run = With("[Waffenpose]\nEinhandschwert = 1,5, 0, 0, 0, 0, 0, 0, 0\n").Run("wait 1", "quit");
            Assert.True(run.Logged("Ungueltige Waffenpose fuer Einhandschwert; Standardwerte aktiv."), run.Output);
            Assert.True(run.Logged("[JRM Weapons] 18/18"), run.Output);
        }

        [Fact]
        public void J90_TheAudioPanelInTheGamesSettingsSavesSlidersAndToggles()
        {
            // Slider 3 and slider 7 are moved and two toggles clicked before closing; the
            // resulting values are read back from the config file.
            HostRun run = new HostRun().Run("settings", "wait 1", "click Jormungandr – Audio", "slide 3 0.25", "slide 7 0.5",
                "click Mod audio: ON", "click Boss track: Default", "click Close", "quit");
            Assert.True(run.Logged("[Jormungandr/AudioUI] OPEN"), run.Output);
            string config = File.ReadAllText(run.ConfigFile);
            // Clicking the ON toggle saves Enabled = false, and clicking Default saves the
            // alternate track as true.
            foreach (string line in new[] { "Enabled = false", "MusicVolume = 0.25", "UseAlternateBossTrack = true", "CombatCueVolume = 0.5" })
                Assert.Contains(line, config);
        }

        [Fact]
        public void J91_TheModsTextsFollowTheGamesLanguage()
        {
            HostRun run = With(Capture).Run("give Jormungandr_Rettungsfloss 1", "give Jormungandr_Sturmhorn 1", "wait 2", "use Jormungandr_Rettungsfloss",
                "use Jormungandr_Sturmhorn", "language French", "give Jormungandr_Schlangenmetall 1", "wait 2", "use Jormungandr_Rettungsfloss",
                "language Japanese", "use Jormungandr_Rettungsfloss", "language German", "use Jormungandr_Rettungsfloss", "quit");
            // The run begins in English; French, Japanese and German are switched on later.
            Assert.True(run.Logged("LOCALIZATION_READY | language=English"), run.Output);
            // The German source texts of the catalogs: a message and an item name in English, an item name in French.
            foreach (string text in new[] { "[Center] No living Jörmungandr within call.", "[TopLeft] msg_added Storm horn", "[TopLeft] msg_added Métal de serpent" })
                Assert.True(run.Logged(text), run.Output);
            // The same raft refusal, once per language in the order the script switches.
            foreach (string text in new[] { "The rescue raft can only be used in water.", "Le radeau de sauvetage ne peut être utilisé que dans l'eau.",
                "救命いかだは水の中でしか使えません。", "Das Rettungsfloß kann nur im Wasser benutzt werden." })
                Assert.True(run.Logged("[Center] " + text), run.Output);
        }

        [Fact]
        public void TheModeScalesDamageAndLootAndFiftyScalesEarnTheHatredTrophy()
        {
            // Scales for the modes 0 to 3 are 20, 10, 30 and 50.
            Assert.Equal(new[] { 20, 10, 30, 50 }, Enumerable.Range(0, 4).Select(JormungandrSecretRules.Scales));
            // Mode 1 raises incoming damage and lowers outgoing damage, mode 2 the reverse; the
            // unknown mode 7 leaves incoming damage at 1.
            Assert.True(JormungandrSecretRules.Incoming(1) > 1f && JormungandrSecretRules.Outgoing(1) < 1f);
            Assert.True(JormungandrSecretRules.Incoming(2) < 1f && JormungandrSecretRules.Outgoing(2) > 1f);
            Assert.Equal(1f, JormungandrSecretRules.Incoming(7));
            // 49 scales give the normal head trophy, and 50 the hatred trophy.
            Assert.Equal("Jormungandr_Kopftrophaee", JormungandrTrophy.ForLoot(49));
            Assert.Equal("Jormungandr_HassKopftrophaee", JormungandrTrophy.ForLoot(50));
        }

        [Fact]
        public void GameLanguagesMapToTheModsSevenAndUnknownOnesFallBackToEnglish()
        {
            // Region suffixes after a dash or underscore map to the base language, yet zh-TW falls
            // back to English while Chinese_Simplified maps to Chinese; null falls back to
            // English.
            Assert.Equal("Portuguese", JormungandrLocalization.ResolveLanguage("pt-BR"));
            Assert.Equal("German", JormungandrLocalization.ResolveLanguage("de_AT"));
            Assert.Equal("Chinese", JormungandrLocalization.ResolveLanguage("Chinese_Simplified"));
            Assert.Equal("English", JormungandrLocalization.ResolveLanguage("zh-TW"));
            Assert.Equal("English", JormungandrLocalization.ResolveLanguage(null));
        }
    }

    // A serpent weapon's melee hit, read in the shared in-process world: the ring lies where the hit landed.
    [Collection("in-process world")]
    public class ItemStateTests
    {
        [Fact]
        public void J79_AMeleeHitWithASerpentWeaponDrawsItsRingAtTheHitPoint()
        {
            Host.Run("goto 320 200");
            Transform me = Player.m_localPlayer.transform;
            // A Greydwarf is spawned 2 m ahead of the player for the sword to hit.
            GameObject enemy = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), me.position + me.forward * 2f, Quaternion.identity);
            Host.Run("give JRM_Einhandschwert 1");
            Host.Run("use JRM_Einhandschwert");
            Host.Run("hit Greydwarf 1");
            // A ring with no parent is the one left at the hit point; if none exists, distance
            // stays -1 and the range check fails.
            JormPolishGlyph ring = Object.FindObjectsOfType<JormPolishGlyph>().FirstOrDefault(g => g.transform.parent == null);
            float distance = ring ? Vector3.Distance(ring.transform.position, enemy.transform.position) : -1f;
            // The cleanup runs before the assertion, so it happens even when the test fails.
            Host.Run("use JRM_Einhandschwert");
            Object.Destroy(enemy);
            Assert.InRange(distance, 0f, 2f);
        }
    }
}
