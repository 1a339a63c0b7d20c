/*
 * Plays the serpent ride features in the game. RideTests share the in-process world and its single
 * serpent, while RideRuns each start the program afresh with a config that turns on the dev tools,
 * the F6 menu and deep logging. Most shared-world tests first call CalmSerpent for a calm serpent
 * near x -1100, then wrap their actions in Play, which captures everything the console prints, and
 * finally check that text with Has. BackUp pauses the automatic calm moves while an action needs
 * the back above water, and Sink removes any spawned boat so later tests find no stray vessel.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;
using Object = UnityEngine.Object;

namespace Jormungandr.Tests
{
    // Climbing, riding, the head seat, feeding and the serpent boat (J39-J50), played on the serpent of the shared world.
    [Collection("in-process world")]
    public class RideTests
    {
        /// <summary>
        /// Formats with the invariant culture, so goto commands always use a dot as the decimal
        /// separator, whatever the machine's locale.
        /// </summary>
        static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

        // A calm serpent off the world's coast; a provoked one is removed with F10 and a new one spawned with F8.
        internal static JormungandrWorldBoss CalmSerpent()
        {
            Player p = Player.m_localPlayer;
            // Clears state left by an earlier test: the player is detached from any seat and jumps
            // off a ridden serpent with Space.
            if (p.IsAttached()) p.AttachStop();
            if (Plugin.Instance.ActiveBoss?.RiderDebug?.IsRiding == true) { Host.Run("key Space"); Host.Wait(.5f); }
            Host.Run("goto -1100 0");
            Host.Wait(1f);
            JormungandrWorldBoss boss = Plugin.Instance.ActiveBoss;
            // A provoked serpent is removed with F10, and boss is set to null so that a new one is
            // spawned below.
            if (boss != null && boss.Aggro) { Host.Run("key F10"); Host.Wait(1f); boss = null; }
            if (!global::Console.instance.IsCheatsEnabled()) Host.Run("console devcommands");
            if (boss == null)
            {
                // Two F8 presses with 12 s and 20 s waits spawn the serpent; RideRuns opens its
                // scripts with the same sequence.
                Host.Run("key F8"); Host.Wait(12f);
                Host.Run("key F8"); Host.Wait(20f);
            }
            // Binding keys that are already bound returns their existing entries. Setting them to
            // true turns on the detailed log lines that Has looks for.
            Plugin.Instance.Config.Bind("Diagnostics", "AllowDiagnosticCapture", false).Value = true;
            Plugin.Instance.Config.Bind("Diagnostics", "EnableDeepLogging", false).Value = true;
            return Plugin.Instance.ActiveBoss;
        }

        // Everything the game logs while the player acts.
        internal static string Play(Action act)
        {
            // Console output goes to a StringWriter only while the action runs. The finally
            // restores the old writer even when an assertion inside throws, so later tests print
            // normally again.
            TextWriter old = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { act(); } finally { System.Console.SetOut(old); }
            return log.ToString();
        }

        /// <summary>
        /// On failure, shows the last 60 log lines, leaving out the frequent pose, sample,
        /// fixed-rider and contact lines that would bury the useful ones.
        /// </summary>
        static void Has(string log, string text) => Assert.True(log.Contains(text, StringComparison.Ordinal), text + " missing in:\n" +
            string.Join("\n", log.Split('\n').Where(l => !l.Contains("_POSE") && !l.Contains("SAMPLE") && !l.Contains("RIDER_FIXED") && !l.Contains("CONTACT")).TakeLast(60)));

        // A calm sun roll lays the serpent on its back for 14 s, so a climb ends under water and a drop misses the back: the
        // calm moves are stopped first, as in F6 ("Aktionen abbrechen", automatic calm moves off), until the back is up again.
        internal static string BackUp(JormungandrWorldBoss boss, Action act)
        {
            // Turns off automatic calm moves and cancels any running one before waiting. The
            // finally turns them back on even if the action fails.
            boss.Combat.PeacefulAuto = false;
            boss.Combat.StopTests("debug_cancel");
            try
            {
                return Play(() =>
                {
                    // Waits at most 40 half-second steps, 20 s in all, for SurfaceUp(30) to point
                    // upward with y of at least 0.9. If it never does, the action runs anyway.
                    for (int i = 0; i < 40 && boss.SurfaceUp(30f).y < .9f; i++) Host.Wait(.5f);
                    act();
                });
            }
            finally { boss.Combat.PeacefulAuto = true; }
        }

        /// <summary>
        /// Puts the player 1.5 m above the point and gives them 2 s to land.
        /// </summary>
        internal static void Drop(Player p, Vector3 point) { p.transform.position = point + Vector3.up * 1.5f; Host.Wait(2f); }

        // Seated, the serpent skips the sun roll; one already running would throw the player off, so it is stopped as in BackUp.
        // A player who did not sit down steps onto the seat again and presses E once more.
        static void SitOnHead(JormungandrWorldBoss boss, Player p) => System.Console.Write(BackUp(boss, () =>
        {
            // Makes up to three tries. Each places the player 0.2 m above the seat found by
            // TryHeadDeck and presses E, and the loop stops as soon as the seat holds this player.
            for (int i = 0; i < 3 && !boss.RiderDebug.HasFixedHeadSeat(p); i++)
            {
                boss.TryHeadDeck(-2.8f, out Vector3 seat, out _, out _);
                p.transform.position = seat + Vector3.up * .2f;
                Host.Wait(1f);
                Host.Run("key E");
                Host.Wait(1f);
            }
        }));

        // The boat from the spawn cheat, 2 m ahead of the swimmer; E at its stern boards it at the helm.
        static JormungandrSerpentVessel BoardBoat(Player p, float x, float z)
        {
            Host.Run("goto " + F(x) + " " + F(z));
            Host.Run("console spawn Jormungandr_Schlangenboot");
            Host.Wait(2f);
            // Takes the vessel nearest the player, because boats from earlier spawns may still
            // float in the world.
            JormungandrSerpentVessel boat = Object.FindObjectsOfType<JormungandrSerpentVessel>()
                .OrderBy(v => (v.transform.position - p.transform.position).sqrMagnitude).First();
            // The offset is added in world axes, putting the player below and behind the boat's
            // origin, in the water at the stern.
            p.transform.position = boat.transform.position + new Vector3(.4f, -1.2f, -.7f);
            Host.Wait(1f);
            Host.Run("key E");
            Host.Wait(2f);
            return boat;
        }

        static void Sink(JormungandrSerpentVessel boat)
        {
            // Detaches first so the player is not left attached to a destroyed boat. One frame
            // passes so Unity can carry out the deferred Destroy.
            if (Player.m_localPlayer.IsAttached()) Player.m_localPlayer.AttachStop();
            Object.Destroy(boat.gameObject);
            Host.Frames(1);
        }

        [Fact]
        public void J39_EAtADamagedScaleClimbsTheFlankInTenSeconds()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            string log = BackUp(boss, () =>
            {
                // Starts from the climb start of anchor 2. The expected log lines, spine 22 on
                // side -1 and a 10 s climb, follow from that anchor.
                boss.ScaleArt.GetStart(JormungandrClimbAnchors.At(2), out Vector3 start, out _);
                p.transform.position = start;
                Host.Frames(1);
                Host.Run("key E");
                // Twelve seconds covers the 10 s climb with room to spare.
                Host.Wait(12f);
            });
            Has(log, "| CLIMB_START | spine=22.0 side=-1");
            Has(log, "| CLIMB_END | bone=22.00 seconds=10.");
            Assert.Equal("Riding", boss.RiderDebug.DiagnosticState);
        }

        [Fact]
        public void J40_AProvokedSerpentFetchesAFarSwimmerWhoClimbsTheMarkedScale()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            // God mode keeps the swimmer alive while the serpent is provoked; the finally turns it
            // off again for later tests.
            p.SetGodMode(true);
            string log = "";
            try { log = Play(() =>
            {
                // Swimming 300 m in from the head towards the course centre (-1435, 0), far from every bone, the player provokes
                // the serpent: it fetches him on a rescue path at once (a swimmer not yet in the water would get a passing route).
                Vector3 centre = new Vector3(-1435f, 0f, 0f), from = boss.Point(0) - centre;
                from.y = 0f;
                Vector3 swim = centre + from.normalized * 100f;
                Host.Run("goto " + F(swim.x) + " " + F(swim.z));
                Host.Wait(1f);
                Host.Run("key F9");
                // Waits up to 150 s for the boarding window that the F9 provocation opens.
                for (int i = 0; i < 150 && !boss.Combat.BoardingWindowActive; i++) Host.Wait(1f);
                Assert.True(boss.Combat.TryGetPressableBoardingAnchor(p, out JormungandrClimbAnchors.Anchor anchor, out _));
                // Near the marked scale the HUD says E; E 10 m off is held for 0.75 s, and swimming in to 6 m starts the climb.
                boss.ScaleArt.GetStart(anchor, out Vector3 scale, out Vector3 outward);
                p.transform.position = scale + outward * 7f;
                Host.Frames(3);
                // At 7 m the climb hint must have been recorded in one of the last two frames; the
                // stored value is compared against the current frame count.
                Assert.True(GUI.StandInShown.TryGetValue("Climb · E at the scale", out int shown) && shown >= Time.frameCount - 2);
                // E is pressed 10 m out, then the player is moved to 6 m while the press is still
                // held. So the log must show a buffered press before the climb starts.
                p.transform.position = scale + outward * 10f;
                Host.Run("key E");
                p.transform.position = scale + outward * 6f;
                Host.Wait(.5f);
            }); }
            finally { p.SetGodMode(false); }
            Has(log, "| WATER_RESCUE_START | player=");
            Has(log, "| FIGHT_BOARDING_OPEN | reason=water_rescue seconds=14");
            Has(log, "| FIGHT_BOARDING_MARKER | source=water_rescue");
            Has(log, "| CLIMB_PRESS_BUFFERED | gap=");
            Has(log, "| CLIMB_START | spine=");
        }

        [Fact]
        public void J41_TheBackCarriesItsRiderAndSpaceJumpsOff()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            string log = BackUp(boss, () =>
            {
                boss.Surface(30f, 0f, out Vector3 back, out _);
                Drop(p, back);
                // Records bone 30 and the rider's position, then waits until the bone has moved
                // more than 4 m.
                Vector3 bone = boss.Point(30), rider = p.transform.position;
                for (int i = 0; i < 20 && (boss.Point(30) - bone).magnitude < 4f; i++) Host.Wait(1f);
                Assert.True((boss.Point(30) - bone).magnitude > 4f, "the serpent swims on");
                // The rider's displacement, projected onto the bone's, must exceed half of it. For
                // example, if bone 30 moves 10 m, the rider must have gone more than 5 m the same
                // way.
                Assert.True(Vector3.Dot(p.transform.position - rider, boss.Point(30) - bone) > .5f * (boss.Point(30) - bone).sqrMagnitude,
                    "the rider moves with it: " + (p.transform.position - rider) + " " + (boss.Point(30) - bone));
                Assert.Equal("Riding", boss.RiderDebug.DiagnosticState);
                Host.Run("key Space");
                Host.Wait(.5f);
            });
            Has(log, "| RIDER_ENTER | mode=natural spine=");
            Has(log, "| RIDER_LEAVE |");
            Assert.Equal("Free", boss.RiderDebug.DiagnosticState);
        }

        [Fact]
        public void J42_EAtTheNeckClimbsOntoTheHead()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            string log = Play(() =>
            {
                // Surface at 0.5 gives a point on the neck, and interacting with the first hit
                // trigger starts the ascent.
                boss.Surface(.5f, 0f, out Vector3 neck, out _);
                Drop(p, neck);
                Host.Run("interact Jormungandr_HitTrigger_000");
                Host.Wait(8f);
            });
            Has(log, "| NECK_ASCENT_START |");
            Has(log, "| NECK_ASCENT_END | surface=");
            Assert.True(boss.RiderDebug.HasHeadSupport(p));
        }

        [Fact]
        public void J43_ThePlayerSitsOnTheCalmSerpentsHeadWithTheRavensOnItsHorns()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            string log = Play(() => { SitOnHead(boss, p); Host.Wait(3f); });
            Has(log, "| HEAD_SEAT_ATTACH | bone=0");
            // Seating on the calm head schedules the feeding 240 s ahead, which J44 waits out.
            Has(log, "| PEACE_HEAD_SEAT | secondsToFeeding=240");
            Has(log, "| HEAD_HUGINN_TOPIC | registered=true native=true");
            Has(log, "| HEAD_MUNIN_TOPIC | registered=true native=true");
            Assert.True(p.InEmote() && boss.RiderDebug.HasFixedHeadSeat(p));
        }

        [Fact]
        public void J44_TheTwentiethFishEarnsNineScalesAndTheCooldown()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            // A saved encounter in which this player has fed nineteen fish.
            boss.Combat.RestoreFeeding("~FISH=" + p.GetPlayerID() + ":19");
            string log = Play(() =>
            {
                SitOnHead(boss, p);
                // Two fish are given and only one is thrown, so exactly one must remain
                // afterwards.
                Host.Run("give FishRaw 2");
                // Four minutes seated on the head, the serpent calm all the while.
                for (int i = 0; i < 24; i++)
                {
                    Host.Wait(10f);
                    bool emote = p.InEmote(), seat = boss.RiderDebug.HasFixedHeadSeat(p), aggro = boss.Aggro;
                    Assert.True(emote && seat && !aggro, "seated after " + (i + 1) * 10 + " s: emote=" + emote + " seat=" + seat + " aggro=" + aggro);
                }
                // Presses E once a second, at most 20 times, until scales show up in the
                // inventory.
                for (int i = 0; i < 20 && !p.GetInventory().GetAllItems().Any(it => it.m_dropPrefab?.name == "Jormungandr_Schuppe"); i++)
                {
                    Host.Run("key E");
                    Host.Wait(1f);
                }
            });
            Has(log, "| PEACE_FEED_THROW | started=true");
            Has(log, "| PEACE_FEED_FISH | eaten=20/20 caught=true");
            Has(log, "· 9 scales");
            Assert.Equal(9, p.GetInventory().GetAllItems().Where(it => it.m_dropPrefab?.name == "Jormungandr_Schuppe").Sum(it => it.m_stack));
            Assert.Equal(1, p.GetInventory().GetAllItems().Where(it => it.m_dropPrefab?.name == "FishRaw").Sum(it => it.m_stack));
            // After the twentieth fish, the count for this player resets to 0 and a third field
            // follows, as with the cooldown entries in the saved state.
            Assert.StartsWith("~FISH=" + p.GetPlayerID() + ":0:", boss.Combat.FeedingState);
        }

        [Fact]
        public void J47_TheSerpentBoatSwimsTakesNoDamageRightsItselfAndIsBoardedFromTheWater()
        {
            CalmSerpent();
            Player p = Player.m_localPlayer;
            JormungandrSerpentVessel boat = null;
            string log = Play(() =>
            {
                boat = BoardBoat(p, -1100f, -150f);
                p.AttachStop();
                // The boat must survive 5000 damage. Its rigidbody is then rolled to 170°, and
                // within 1 s its up vector must be back within about 25° of vertical (dot above
                // 0.9).
                Host.Run("hit Jormungandr_Schlangenboot 5000");
                boat.GetComponent<Rigidbody>().rotation = Quaternion.Euler(0f, 0f, 170f);
                Host.Wait(1f);
            });
            Has(log, "| VESSEL_VISUAL | model=blender_swim");
            Has(log, "| VESSEL_BOARD | from=water seat=0 result=attached_control_confirmed");
            Has(log, "| VESSEL_RIGHTED |");
            Assert.True(boat != null && Vector3.Dot(boat.transform.up, Vector3.up) > .9f);
            Sink(boat);
        }

        [Fact]
        public void J48_TheHelmSpitsVenomAtTheSerpentAndTheBowKeepsTheSeat()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            // Bone 40's position is read before boarding, and the boat is spawned 35 m south of
            // it.
            Vector3 body = boss.Point(40);
            JormungandrSerpentVessel boat = null;
            float health = boss.SharedHealth.Current;
            string log = Play(() =>
            {
                boat = BoardBoat(p, body.x, body.z - 35f);
                // G fires the helm volley. Its 50 true damage must come off the shared health
                // exactly.
                Host.Run("key G");
                Host.Wait(4f);
                Host.Run("give Bow 1");
                Host.Run("give ArrowWood 20");
                // The bow is then equipped and Mouse0 held, to show that shooting does not take
                // the player out of the seat.
                Host.Run("use Bow");
                Host.Run("hold Mouse0 1");
            });
            Has(log, "| VESSEL_VOLLEY | hate=False shots=1");
            Has(log, "| VESSEL_BOSS_TRUE_HIT | amount=50 dealt=50");
            Assert.Equal(health - 50f, boss.SharedHealth.Current);
            Assert.True(p.IsAttached(), "the seat is kept while shooting");
            Sink(boat);
        }

        [Fact]
        public void J50_TheCraftedBoardingHookFiredAtTheSerpentStartsTheClimb()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Player p = Player.m_localPlayer;
            JormungandrSerpentVessel boat = null;
            string log = Play(() =>
            {
                Host.Run("goto 0 0");
                // Gives the forge and hook materials at the origin, before building and crafting.
                foreach (string give in new[] { "Stone 40", "Iron 16", "Bronze 9", "BoneFragments 20", "Wood 14", "Coal 8", "LeatherScraps 4" })
                    Host.Run("give " + give);
                Host.Run("build Jormungandr_Weltenschmiede_Rebuilt");
                Host.Run("craft Jormungandr_Enterhaken");
                // On the deck of a boat 60 m off the body, looking at it.
                Vector3 body = boss.Point(30), side = Vector3.Cross(boss.Point(29) - boss.Point(31), Vector3.up).normalized * 60f;
                Host.Run("goto " + F(body.x + side.x) + " " + F(body.z + side.z));
                Host.Run("console spawn Jormungandr_Schlangenboot");
                Host.Wait(2f);
                boat = Object.FindObjectsOfType<JormungandrSerpentVessel>().OrderBy(v => (v.transform.position - p.transform.position).sqrMagnitude).First();
                p.transform.position = boat.transform.position + Vector3.up * 2f;
                Host.Wait(1f);
                Vector3 look = boss.Point(30) - p.transform.position;
                // Turns the player horizontally toward bone 30 before firing; the vertical part is
                // dropped so only the heading changes.
                p.transform.rotation = Quaternion.LookRotation(new Vector3(look.x, 0f, look.z));
                Host.Frames(1);
                Host.Run("use Jormungandr_Enterhaken");
                Host.Run("key Mouse0");
                Host.Wait(4f);
            });
            Has(log, "crafted Jormungandr_Enterhaken");
            Has(log, "| CLIMB_HOOK_START |");
            // After the single shot, the hook line must read 39/40.
            Has(log, "Boarding hook · 39/40");
            Sink(boat);
        }

        [Fact]
        public void ASavedFeedingKeepsOnlyCountsOfOneToTwentyAndLiveCooldowns()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            long live = DateTime.UtcNow.AddMinutes(30).Ticks, gone = DateTime.UtcNow.AddMinutes(-1).Ticks;
            // Of these entries, 7:25 is over twenty, 9:x is no number, 10's cooldown has passed
            // and 12 has no count. So only 8:3 and 11 with its live cooldown survive.
            boss.Combat.RestoreFeeding("~FISH=7:25,8:3,9:x,10:0:" + gone + ",11:0:" + live + ",12");
            Assert.Equal("~FISH=8:3,11:0:" + live, boss.Combat.FeedingState);
            string state = "brain~FISH=1:2";
            // Extract cuts the ~FISH part off the end of a combined state and leaves the rest
            // through the ref: brain~FISH=1:2 splits into brain and ~FISH=1:2.
            Assert.Equal("~FISH=1:2", JormungandrFeeding.Extract(ref state));
            Assert.Equal("brain", state);
        }

        [Fact]
        public void BoardingIsOfferedOnlyToSwimmersOrSailorsNotYetOnTheSerpent()
        {
            // Boarding is offered to a swimmer near the body, but not once they are on it, nor to
            // a far player on a boat.
            Assert.True(JormTargetRules.CanOfferBoarding(JormTarget.InWater | JormTarget.NearBody));
            Assert.False(JormTargetRules.CanOfferBoarding(JormTarget.InWater | JormTarget.NearBody | JormTarget.OnBody));
            Assert.False(JormTargetRules.CanOfferBoarding(JormTarget.PlayerFar | JormTarget.OnBoat));
        }

        [Fact]
        public void AnUnboundWhistleOnlySaysSoAndStays()
        {
            Host.Run("goto 300 0");
            Host.Run("give Jormungandr_Rufpfeife 1");
            // Using a whistle with no bound boat only prints a message, and the item must still be
            // in the inventory afterwards.
            string log = Play(() => Host.Run("use Jormungandr_Rufpfeife"));
            Has(log, "This call whistle is not bound to a serpent boat.");
            Assert.Contains(Player.m_localPlayer.GetInventory().GetAllItems(), it => it.m_dropPrefab?.name == "Jormungandr_Rufpfeife");
        }
    }

    // Boarding windows, the storm seed, the calm idle moves and the whistle, each from the program's start.
    public class RideRuns
    {
        /// <summary>
        /// Turns on the development tools, the F6 combat menu and the deep diagnostics whose log
        /// lines the runs below assert on.
        /// </summary>
        const string Config = "[Development]\nEnableDevelopmentTools = true\nEnableLocalVisualTest = true\n" +
            "[Development - Combat Controller]\nEnableF6Menu = true\n[Diagnostics]\nAllowDiagnosticCapture = true\nEnableDeepLogging = true\n";
        /// <summary>
        /// Goes off the coast and presses F8 twice with 12 s and 20 s waits, the same spawn
        /// sequence CalmSerpent uses.
        /// </summary>
        static readonly string[] Serpent = { "goto -1100 0", "key F8", "wait 12", "key F8", "wait 20" };

        /// <summary>
        /// Each run starts from this config and always ends with quit.
        /// </summary>
        static HostRun Run(params string[] lines) => HostRun.With(Config).Run([.. lines, "quit"]);

        [Fact]
        public void J45_TheCalmSerpentPlaysItsIdleMoves()
        {
            HostRun run = Run([.. Serpent, "wait 10"]);
            Assert.True(run.Logged("| PEACE_START | skill="), run.Output);
            // The passive look-around plays the calm rearing pose; the other idle moves have their own Peace_ actions.
            Assert.Matches(@"\| COMBAT_ACTION_START \| id=(Peace_|Test_Aufbaeumen_Ruhig)", run.Output);
        }

        [Fact]
        public void J46_TheStormSeedDroppedIntoTheSeaBecomesABoatAndGivesTheWhistle()
        {
            // Ends the fight from the F6 tools menu, waits 25 s, picks up the storm seed and drops
            // it, then gives it 12 s to become a boat.
            HostRun run = Run([.. Serpent, "key F6", "click Werkzeuge", "click Boss sofort töten · Ragnarök testen", "wait 25",
                "goto Jormungandr_Sturmsaat", "interact Jormungandr_Sturmsaat", "wait 1", "drop Jormungandr_Sturmsaat", "wait 12"]);
            Assert.True(run.Logged("| RAGNAROK_LOOT | item=Sturmsaat count=1"), run.Output);
            Assert.True(run.Logged("| RAGNAROK_VESSEL | spawned=true seats=2"), run.Output);
            Assert.True(run.Logged("MessageHud: [Center] The call whistle is in your inventory."), run.Output);
            Assert.True(run.Logged("msg_added Call whistle of the World Serpent"), run.Output);
        }

        [Fact]
        public void J49_TheCraftedWhistleBindsTheBoatAndCallsItBack()
        {
            // Builds the forge and crafts the whistle, spawns a boat and binds the whistle from
            // 4.5 m away. Then it moves about 100 m off and whistles again to call the boat back.
            HostRun run = Run("give Stone 40", "give Iron 16", "give Bronze 8", "give BoneFragments 20", "give Wood 10", "give Coal 8",
                "build Jormungandr_Weltenschmiede_Rebuilt", "give Jormungandr_Schlangenmetall 3", "give Jormungandr_Schuppe 2",
                "craft Jormungandr_Rufpfeife", "goto -1100 0", "wait 2", "console devcommands", "console spawn Jormungandr_Schlangenboot",
                "wait 2", "goto -1100 -4.5", "wait 3", "use Jormungandr_Rufpfeife", "wait 1", "goto -1100 -100", "wait 2",
                "use Jormungandr_Rufpfeife", "wait 10");
            Assert.True(run.Logged("InventoryGui: crafted Jormungandr_Rufpfeife x1"), run.Output);
            Assert.True(run.Logged("[Center] The call whistle is bound to this serpent boat."), run.Output);
            Assert.True(run.Logged("[Center] Your serpent boat has answered your call."), run.Output);
        }
    }
}
