/*
 * Plays the shrine, dialogue, gifts, chronicle, trade, reminders, echo relic, favors and locked
 * pieces through scripted host runs, each fact with a fresh HostRun. Script flattens string arrays
 * and single strings into one command list and always ends it with quit. Trust is read back from
 * the console status lines in the order they were printed, so facts that compare trust print the
 * status before and after. WandererWorldTests instead works in the world hosted in this process
 * and undoes the knowledge it grants.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Jormungandr.Tests
{
    // The Wanderer (J65-J76): the shrine is built with the hammer, touched with E, and after 10 s the window opens on E.
    public class WandererTests
    {
        /// <summary>
        /// Gives exactly the registered cost of 20 stone, 10 wood and 5 resin, then waits 11 s,
        /// past the 10 s the Wanderer takes to arrive.
        /// </summary>
        static readonly string[] Shrine = { "wait 1", "give Stone 20", "give Wood 10", "give Resin 5", "build Jormungandr_ShrineBetweenWorlds",
            "interact Jormungandr_ShrineBetweenWorlds", "wait 11" };
        // Opens the window and reads the topics he waits to speak about (intro, bond, and the trust ones at higher tiers).
        static readonly string[] Talk = { "interact Jormungandr_ShrineBetweenWorlds", "click Continue", "click Continue", "click Continue", "click Continue" };
        /// <summary>
        /// Chapters are bought in order: free, then 1, 12 and 20 scales and one heart, 33 scales in
        /// all, which is what the facts give before running it.
        /// </summary>
        static readonly string[] AllChapters = { "click Chronicle of the Forgotten World (0/5)", "click Unlock free", "click Buy: 1 Scale",
            "click Buy: 12 Scales", "click Buy: 1 Serpent Heart", "click Buy: 20 Scales" };

        static string[] Script(params object[] parts) =>
            parts.SelectMany(p => p as string[] ?? new[] { (string)p }).Concat(new[] { "quit" }).ToArray();

        /// <summary>
        /// Only development tools let the trust console commands run.
        /// </summary>
        static HostRun DevRun() => HostRun.With("[Development]\nEnableDevelopmentTools = true\n");

        /// <summary>
        /// Escaping makes brackets and other symbols in the text count as plain characters.
        /// </summary>
        static int Count(HostRun run, string text) => Regex.Matches(run.Output, Regex.Escape(text)).Count;

        static int Trust(HostRun run, int index) =>
            int.Parse(Regex.Matches(run.Output, @"Console: Wanderer trust=(\d+)/")[index].Groups[1].Value);

        [Fact]
        public void J65_J66_ShrineIsRegisteredBuiltAndSummonsAnUnharmedWanderer()
        {
            // The 500 hit on his body must be ignored.
            HostRun run = new HostRun().Run(Script(Shrine, "hit Wanderer_Body_Collision 500"));
            Assert.True(run.Logged("WANDERER_REGISTER: early shrine, Stone=20 Wood=10 Resin=5"), run.Output);
            Assert.True(run.Logged("WANDERER_MATERIAL_RECIPE: Jormungandr_ReformScale") && run.Logged("WANDERER_MATERIAL_RECIPE: Jormungandr_ReformOre"));
            // The reform items are registered as material recipes, never as ordinary recipes.
            Assert.DoesNotContain("Recipe Jormungandr_Reform", run.Output);
            Assert.Equal(5, Count(run, "WANDERER_TRADE_REGISTER: fragment="));
            Assert.True(run.Logged("WANDERER_RELIC_REGISTER: kit=Jormungandr_WorldSerpentBannerKit piece=Jormungandr_WorldSerpentBanner"));
            Assert.True(run.Logged("WANDERER_MEMORY_REGISTER: item=Jormungandr_WorldMemoryFragment piece=Jormungandr_LostWorldMemory"));
            Assert.True(Count(run, "WANDERER_DECOR_REGISTER") >= 9);
            Assert.True(run.Logged("Host: placed Jormungandr_ShrineBetweenWorlds"));
            Assert.True(run.Logged("WANDERER_SUMMON: owner accepted") && run.Logged("WANDERER_PRESENT: owner=True"), run.Output);
            Assert.True(run.Logged("WANDERER_BODY_HIT: ignored"), run.Output);
            Assert.DoesNotContain("destroyed", run.Output);
        }

        [Fact]
        public void J67_WindowBlocksWalkingAndClosesOnEscapeOrDistance()
        {
            // Open; walking back is blocked, so after Escape he is still in reach; going away closes it; without the window
            // the same walk takes the player out of reach and E does nothing.
            HostRun run = new HostRun().Run(Script(Shrine, "interact Jormungandr_ShrineBetweenWorlds", "hold S 3", "key Escape",
                "interact Jormungandr_ShrineBetweenWorlds", "goto 20 0", "goto 0 0", "interact Jormungandr_ShrineBetweenWorlds",
                "key Escape", "hold S 3", "interact Jormungandr_ShrineBetweenWorlds"));
            // Opens: at first, again after Escape while still in reach, and after walking away and
            // back; the last E, after walking out without the window, opens nothing.
            Assert.Equal(3, Count(run, "WANDERER_DIALOG: opened"));
        }

        [Fact]
        public void J68_NewAnswersEarnTrustUntilTheVisitPausesByTier()
        {
            HostRun run = DevRun().Run(Script(Shrine, Talk, "click Ask his name", "click Ask about old stories",
                "click Ask about the World Serpent", "click Why are you here?", "click What lies between worlds?",
                "click Where do you come from?", "click Ask his name", "console devcommands", "console jrm_wanderer_trust_status",
                "console jrm_wanderer_trust_test", Enumerable.Repeat("click Ask his name", 9).ToArray(), "console jrm_wanderer_trust_status"));
            Assert.True(run.Logged("WANDERER_CONVERSATION: pause=90 questions=6"), run.Output);
            // After six new questions and one repeat, the visit pauses and trust reads 16.
            Assert.Equal(16, Trust(run, 0));
            // Tier 1 allows eight questions; the same question earns trust only for its three first-time variants.
            Assert.True(run.Logged("WANDERER_CONVERSATION: pause=75 questions=8"), run.Output);
            Assert.Equal(46, Trust(run, 1));
        }

        [Fact]
        public void J69_AcceptedGiftGoesToTheInventory()
        {
            // Raising trust before the shrine lets a gift be offered in the first talk.
            HostRun run = DevRun().Run(Script("console devcommands", "console jrm_wanderer_trust_test", Shrine, Talk, "click Ask his name",
                "click The Wanderer wishes to speak with you.", "click Accept gift"));
            Assert.Matches("WANDERER_GIFT_PENDING: kind=[12] amount=", run.Output);
            Assert.Matches(@"WANDERER_GIFT: item=(Softtissue|Eitr) amount=\d+ status=ok", run.Output);
            Assert.Matches(@"MessageHud: \[Center\] A gift from the Wanderer: \d+ × (Soft tissue|Refined eitr)", run.Output);
        }

        [Fact]
        public void GiftWaitsWhileTheInventoryIsFull()
        {
            HostRun run = DevRun().Run(Script("console devcommands", "console jrm_wanderer_trust_test", Shrine, "give Stone 1550", Talk,
                "click Ask his name", "click The Wanderer wishes to speak with you.", "click Accept gift", "console jrm_wanderer_trust_status"));
            Assert.True(run.Logged("WANDERER_GIFT: deferred=space"), run.Output);
            Assert.DoesNotContain("A gift from the Wanderer", run.Output);
            // A full inventory keeps the gift pending, still of kind 1 or 2.
            Assert.Matches("trust=.* pendingKind=[12] ", run.Output);
        }

        [Fact]
        public void J70_ChronicleChaptersAreBoughtInOrderAndDiscussed()
        {
            HostRun run = new HostRun().Run(Script(Shrine, "give Jormungandr_Schuppe 33", "give Jormungandr_Schlangenherz 1", Talk, AllChapters,
                "click Read", "click Discuss this chronicle"));
            foreach (int mask in new[] { 1, 3, 7, 15, 31 })
                Assert.True(run.Logged("WANDERER_CHRONICLE_LEARN: chapter=" + (int)System.Math.Log2(mask + 1) + " mask=" + mask), run.Output);
            Assert.True(run.Logged("reward=chronicle_3 paid=12 currency=Jormungandr_Schuppe") && run.Logged("reward=chronicle_4 paid=1 currency=Jormungandr_Schlangenherz"));
            Assert.True(run.Logged("[Center] New trade offers unlocked!") && run.Logged("[Center] New building recipes available!") && run.Logged("[Center] Barter unlocked!"));
            Assert.True(run.Logged("WANDERER_CHRONICLE_DIALOG: chapter=1"), run.Output);
        }

        [Fact]
        public void BuyingAChronicleChapterWithoutItsScaleIsRefused()
        {
            // With no scales the free chapter still opens, paying 0, but the 1-scale chapter is
            // refused.
            HostRun run = new HostRun().Run(Script(Shrine, Talk, "click Chronicle of the Forgotten World (0/5)", "click Unlock free", "click Buy: 1 Scale"));
            Assert.True(run.Logged("reward=chronicle_1 paid=0"), run.Output);
            Assert.DoesNotContain("chronicle_2", run.Output);
            Assert.DoesNotContain("New trade offers unlocked!", run.Output);
        }

        [Fact]
        public void J71_TradeTabsSellMaterialsRelicsAndBarter()
        {
            // The 40 scales cover the 33 of the chapters, 5 for the relic and 1 for the ore; 45
            // tissue and 45 eitr pay the two exchanges.
            HostRun run = new HostRun().Run(Script(Shrine, "give Jormungandr_Schuppe 40", "give Jormungandr_Schlangenherz 1", "give Softtissue 45",
                "give Eitr 45", Talk, AllChapters, "click Open trade", "click Exchange", "click Exchange", "click Relics", "click Acquire relic",
                "click Materials", "click Exchange"));
            Assert.True(run.Logged("reward=Jormungandr_WandererScaleFragment paid=45 currency=Softtissue"), run.Output);
            Assert.True(run.Logged("reward=Jormungandr_WandererOreLump paid=45 currency=Eitr"));
            Assert.True(run.Logged("reward=Jormungandr_Relic_Tides paid=5 currency=Jormungandr_Schuppe"), run.Output);
            Assert.True(run.Logged("reward=Jormungandr_Schlangenerz paid=1 currency=Jormungandr_Schuppe"), run.Output);
        }

        [Fact]
        public void J72_AttentionRemindsEvery180SecondsAndReadingPaysTrust()
        {
            // 181 s passes the 180-second reminder, so it shows twice, once at the summon and once
            // after it.
            HostRun run = new HostRun().Run(Script(Shrine, "wait 181", Talk, "wait 1"));
            Assert.Equal(2, Count(run, "[Center] The Wanderer wants to speak with you."));
            Assert.True(run.Logged("ATTENTION_RING: color=gold level=1"), run.Output);
            Assert.True(run.Logged("ATTENTION_TRUST: trust=2") && run.Logged("ATTENTION_TRUST: trust=4"), run.Output);
            Assert.True(run.Logged("ATTENTION_READ: intro") && run.Logged("ATTENTION_READ: bond"));
            // Reading all topics leaves the ring red at level 0.
            Assert.EndsWith("ATTENTION_RING: color=red level=0", run.Output.Split('\n').Last(l => l.Contains("ATTENTION_RING")).Trim());
        }

        [Fact]
        public void J73_EchoRelicOpensFourMemoriesOfThreePages()
        {
            string[] titles = { "The Shore Without a Name", "The Last Lantern", "The Price of Silence", "What the Serpent Guarded" };
            HostRun run = new HostRun().Run(Script(Shrine, "give Jormungandr_Schuppe 33", "give Jormungandr_Schlangenherz 1", Talk, AllChapters,
                "click Open trade", "click Relics", "click Accept gift", "key Escape", "use Jormungandr_Relic_Echo",
                titles.SelectMany((t, i) => new[] { "click " + (i + 1) + ". " + t, "click Listen further", "click Listen further", "click Preserve memory" }).ToArray()));
            Assert.True(run.Logged("WANDERER_ECHO_UNLOCK") && run.Logged("WANDERER_ECHO_OPEN completed=0"), run.Output);
            Assert.True(run.Logged("RELIC_AUDIO rune_activate playing=True"), run.Output);
            Assert.True(run.Logged("WANDERER_ECHO_COMPLETE memory=4 completed=4"), run.Output);
        }

        [Fact]
        public void J74_SmallFavorsOpenFromTheConversation()
        {
            // Two trust raises before the shrine reach the tier where favors appear.
            HostRun run = DevRun().Run(Script("console devcommands", "console jrm_wanderer_trust_test", "console jrm_wanderer_trust_test", Shrine,
                Talk, "console jrm_wanderer_trust_status", "click Small favors", "give FineWood 10", "click Offer",
                "give AmberPearl 3", "click Offer", "give Softtissue 35", "click Fragment: 35 tissue", "console jrm_wanderer_trust_status"));
            Assert.True(run.Logged("reward=Amber paid=10 currency=FineWood") && run.Logged("reward=Coins paid=3 currency=AmberPearl"), run.Output);
            Assert.True(run.Logged("reward=Jormungandr_WandererScaleFragment paid=35 currency=Softtissue"), run.Output);
            // The three offers raise trust by 20 between the two status lines.
            Assert.Equal(20, Trust(run, 1) - Trust(run, 0));
        }

        [Fact]
        public void J75_WandererPieceIsHiddenUntilItsRecipeIsBought()
        {
            // The first build is refused; 14 scales cover the 1- and 12-scale chapters and leave
            // one before the recipe is bought.
            HostRun run = new HostRun().Run(Script(Shrine, "give JuteRed 4", "give Wood 3", "build Jormungandr_WorldSerpentBanner",
                "give Jormungandr_Schuppe 14", Talk, "click Chronicle of the Forgotten World (0/5)", "click Unlock free", "click Buy: 1 Scale",
                "click Buy: 12 Scales", "click Open trade", "click Decorations", "click Unlock building recipe", "build Jormungandr_WorldSerpentBanner"));
            Assert.True(run.Logged("Host: Jormungandr_WorldSerpentBanner is not in the build menu"), run.Output);
            Assert.True(run.Logged("[Center] Building recipe unlocked: World Serpent banner"), run.Output);
            Assert.True(run.Logged("Host: placed Jormungandr_WorldSerpentBanner"), run.Output);
        }

        [Fact]
        public void J76_MemoryFragmentFromTheWandererPlacesTheWorldMemoryOrb()
        {
            // Four trust raises reach the tier whose gift is the memory fragment.
            HostRun run = DevRun().Run(Script("console devcommands", Enumerable.Repeat("console jrm_wanderer_trust_test", 4).ToArray(), Shrine,
                "build Jormungandr_LostWorldMemory", Talk, "click The Wanderer wishes to speak with you.", "click Accept gift", "key Escape",
                "build Jormungandr_LostWorldMemory", "wait 1"));
            Assert.True(run.Logged("Host: Jormungandr_LostWorldMemory is not in the build menu"), run.Output);
            Assert.True(run.Logged("WANDERER_GIFT: item=Jormungandr_WorldMemoryFragment amount=1 status=ok uniqueClaimed=True"), run.Output);
            Assert.True(run.Logged("Host: placed Jormungandr_LostWorldMemory"), run.Output);
        }
    }
}

namespace Jormungandr.Tests
{
    using JormungandrWorldSerpent;
    using UnityEngine;
    using ValheimHost;

    // The Wanderer's pieces in the world started in this process: the placement gate and the orb's motion.
    [Collection("in-process world")]
    public class WandererWorldTests
    {
        /// <summary>
        /// The tests share one hosted world in their collection, so xUnit runs them one after
        /// another.
        /// </summary>
        [Fact]
        public void LockedWandererPieceIsRefusedAtPlacementUntilLearned()
        {
            Player p = Host.LocalPlayer;
            Piece banner = ZNetScene.instance.GetPrefab("Jormungandr_WorldSerpentBanner").GetComponent<Piece>();
            Host.Run("give JuteRed 8"); Host.Run("give Wood 6");
            // Placement is refused with a message until Grant adds the knowledge.
            Assert.False(p.TryPlacePiece(banner));
            Assert.Contains("Learn the building recipe from the Wanderer.", MessageHud.instance.m_messages);
            Assert.True(JormungandrWandererBuildingKnowledge.Grant(p, "Jormungandr_WorldSerpentBanner"));
            Assert.True(p.TryPlacePiece(banner));
            // Clearing the knowledge leaves the banner locked for later tests in the shared world.
            JormungandrWandererBuildingKnowledge.Clear(p);
        }

        [Fact]
        public void PlacedWorldMemoryOrbFloatsAndLoopsItsRagnarok()
        {
            Player p = Host.LocalPlayer;
            JormungandrWandererBuildingKnowledge.Grant(p, "Jormungandr_LostWorldMemory");
            Host.Run("give Jormungandr_WorldMemoryFragment 1");
            Host.Run("build Jormungandr_LostWorldMemory");
            // Single requires exactly one orb under a root named Jormungandr_LostWorldMemory.
            JormungandrWorldMemoryMotion orb = Object.FindObjectsOfType<JormungandrWorldMemoryMotion>().Single(o => o.transform.root.name.StartsWith("Jormungandr_LostWorldMemory"));
            Vector3 before = orb.transform.localPosition;
            float age = JormungandrMemoryHatredArt.CurrentAge;
            // After 1.3 s the orb has moved in height and the ragnarok age has advanced, and
            // placing it used up the fragment.
            Host.Wait(1.3f);
            Assert.NotEqual(before.y, orb.transform.localPosition.y);
            Assert.NotEqual(age, JormungandrMemoryHatredArt.CurrentAge);
            Assert.Equal(0, JormungandrWandererTrade.Count(p, "Jormungandr_WorldMemoryFragment"));
        }
    }
}
