using System.IO;
using System.Linq;
using Xunit;

namespace Jormungandr.Tests
{
    // The forge, smelter, serpent weapons and armour, the emergency raft, item magnet and notices (J77-J83).
    public class ItemTests
    {
        const string Capture = "[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\n";

        // The forge's materials given and the forge built in front of the player.
        static readonly string[] Forge = { "wait 1", "give Stone 40", "give Iron 16", "give Bronze 6", "give BoneFragments 12", "give Wood 10",
            "give Coal 8", "build Jormungandr_Weltenschmiede_Rebuilt", "wait 1" };

        static HostRun With(string settings)
        {
            var run = new HostRun();
            Directory.CreateDirectory(Path.GetDirectoryName(run.ConfigFile));
            File.WriteAllText(run.ConfigFile, settings);
            return run;
        }

        static string[] AtForge(params string[] lines) => Forge.Concat(lines).Append("quit").ToArray();

        [Fact]
        public void J77_TheBuiltForgeLightsItsFireAndItsAnvilOpensOnlyTheModsRecipes()
        {
            HostRun run = With(Capture).Run(AtForge("interact Amboss – Kontakt", "give Jormungandr_Sturmhorn 1"));
            Assert.True(run.Logged("FORGE_CONTACTS | parts=3 anvil=1"), run.Output);
            Assert.True(run.Logged("Weltenschmiede: Feuerloop startet"), run.Output);
            string panel = run.Output.Split('\n').First(l => l.Contains("InventoryGui: open at World Forge, recipes: "));
            string[] recipes = panel.Substring(panel.IndexOf("recipes: ") + 9).Trim().Split(", ");
            Assert.Contains("Jormungandr_HornDerTiefe", recipes);
            Assert.All(recipes, r => Assert.True(r.StartsWith("JRM_") || r.StartsWith("Jormungandr_"), r));
            Assert.False(run.Logged("Host: no item"), run.Output);
        }

        [Fact]
        public void J78_TheCoalBowlSmeltsTenOreIn20SecondsAndTheDeepScaleGivesTheStormHorn()
        {
            const string Bowl = "Tiefe Feuerschale – Kontakt";
            HostRun run = new HostRun().Run(AtForge("give Jormungandr_Schlangenerz 12", "interact " + Bowl, "wait 18", "interact " + Bowl,
                "console at 18 s", "wait 4", "interact " + Bowl, "wait 2", "give Jormungandr_Tiefenschuppe 1",
                "use Jormungandr_Tiefenschuppe " + Bowl, "wait 62", "interact " + Bowl, "wait 2"));
            int early = run.Output.IndexOf("> at 18 s"), metal = run.Output.IndexOf("msg_added Schlangenmetall x10");
            Assert.True(early > 0 && metal > early, run.Output);
            Assert.True(run.Output.IndexOf("msg_added Sturmhorn") > metal, run.Output);
        }

        [Fact]
        public void J79_TheSerpentBowIsCraftedAndShootsItsOwnArrowsWithoutAmmunition()
        {
            HostRun run = With(Capture).Run(AtForge("give Jormungandr_Schlangenmetall 7", "give Jormungandr_Schuppe 3", "give FineWood 6",
                "craft JRM_Bogen", "use JRM_Bogen", "hold Mouse0 1", "wait 1"));
            Assert.True(run.Logged("[JRM Weapons] 18/18 Waffen, Schilde und Munition"), run.Output);
            Assert.True(run.Logged("EQUIPMENT_INNATE_AMMO | weapon=JRM_Bogen ammo=JRM_Pfeil"), run.Output);
            Assert.True(run.Logged("EQUIPMENT_INNATE_BURST | weapon=JRM_Bogen ammo=JRM_Pfeil projectile=JRM_Projektil_Pfeil"), run.Output);
        }

        [Fact]
        public void J80_TheFourArmourPiecesAreFittedToTheBonesAndBuildTheSetBonus()
        {
            HostRun run = new HostRun().Run(AtForge("give Jormungandr_Schlangenmetall 33", "give Jormungandr_Schuppe 18", "give LeatherScraps 24",
                "craft JRM_Helm", "craft JRM_Brustpanzer", "craft JRM_Beinschutz", "craft JRM_Umhang",
                "use JRM_Helm", "use JRM_Brustpanzer", "wait 1", "use JRM_Beinschutz", "wait 1", "use JRM_Umhang", "wait 1"));
            foreach (string effect in new[] { "JRM_Ruestung_3", "JRM_Set_2", "JRM_Set_3", "JRM_Set_4" })
                Assert.True(run.Logged("SEMan: + " + effect), run.Output);
            Assert.True(run.Logged("Rüstungsanprobe: 4 gebundene Meshes."), run.Output);
        }

        [Fact]
        public void J81_TheRaftIsCraftedRefusedOnLandAndPlacedInWater()
        {
            HostRun run = new HostRun().Run(AtForge("give Wood 12", "give FineWood 8", "give LeatherScraps 4", "craft Jormungandr_Rettungsfloss",
                "use Jormungandr_Rettungsfloss", "goto 1200 0", "wait 1", "use Jormungandr_Rettungsfloss", "wait 1", "use Jormungandr_Rettungsfloss"));
            Assert.True(run.Logged("InventoryGui: crafted Jormungandr_Rettungsfloss x1"), run.Output);
            Assert.True(run.Logged("[Center] The rescue raft can only be used in water."), run.Output);
            Assert.True(run.Logged("RAFT_DEPLOYED consumed=1"), run.Output);
            Assert.True(run.Logged("Host: no Jormungandr_Rettungsfloss in the inventory"), run.Output);
        }

        [Fact]
        public void J83_OwnItemsAreAnnouncedAndPulledIn15MetresOthersAreNot()
        {
            HostRun run = new HostRun().Run("wait 1", "give Jormungandr_Rettungsfloss 1", "wait 1", "console devcommands",
                "console spawn Jormungandr_Rettungsfloss", "goto 0 -10", "wait 2", "console spawn Wood", "goto 0 -20", "wait 2", "quit");
            Assert.Equal(2, run.Output.Split("[TopLeft] msg_added Rescue raft").Length - 1);
            Assert.True(run.Logged("ItemDrop: picked up Rettungsfloß x1"), run.Output);
            Assert.False(run.Logged("picked up $item_wood"), run.Output);
        }

        [Fact]
        public void J90_TheAudioPanelInTheGamesSettingsSavesSlidersAndToggles()
        {
            HostRun run = new HostRun().Run("settings", "wait 1", "click Jormungandr – Audio", "slide 3 0.25", "slide 7 0.5",
                "click Mod audio: ON", "click Boss track: Default", "click Close", "quit");
            Assert.True(run.Logged("[Jormungandr/AudioUI] OPEN"), run.Output);
            string config = File.ReadAllText(run.ConfigFile);
            foreach (string line in new[] { "Enabled = false", "MusicVolume = 0.25", "UseAlternateBossTrack = true", "CombatCueVolume = 0.5" })
                Assert.Contains(line, config);
        }

        [Fact]
        public void J91_TheModsTextsFollowTheGamesLanguage()
        {
            HostRun run = With(Capture).Run("give Jormungandr_Rettungsfloss 1", "use Jormungandr_Rettungsfloss", "language French",
                "use Jormungandr_Rettungsfloss", "language Japanese", "use Jormungandr_Rettungsfloss", "language German", "use Jormungandr_Rettungsfloss", "quit");
            Assert.True(run.Logged("LOCALIZATION_READY | language=English"), run.Output);
            foreach (string text in new[] { "The rescue raft can only be used in water.", "Le radeau de sauvetage ne peut être utilisé que dans l'eau.",
                "救命いかだは水の中でしか使えません。", "Das Rettungsfloß kann nur im Wasser benutzt werden." })
                Assert.True(run.Logged("[Center] " + text), run.Output);
        }
    }
}
