using System;
using System.Linq;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;
using Object = UnityEngine.Object;

namespace Jormungandr.Tests
{
    // J23: the provoked serpent's attacks on its riders and on a steered boat, started from the F6 laboratory's
    // "Reiter / Boot" tab on the serpent of the shared world.
    [Collection("in-process world")]
    public class FightRiderTests
    {
        static Player Me => Player.m_localPlayer;

        // RideTests' calm serpent (a provoked one is removed with F10), with god mode and the laboratory switched on.
        static JormungandrWorldBoss CalmSerpent()
        {
            JormungandrWorldBoss boss = RideTests.CalmSerpent();
            if (!Me.InGodMode()) Host.Run("console god");
            Plugin.Instance.Config.Bind("Development - Combat Controller", "EnableF6Menu", false).Value = true;
            return boss;
        }

        static void Has(string log, params string[] texts)
        {
            foreach (string text in texts)
                Assert.True(log.Contains(text, StringComparison.Ordinal), text + " missing in:\n" + string.Join("\n", log.Split('\n').Where(l => l.Contains("FIGHT_") || l.Contains("F6_")).TakeLast(40)));
        }

        // The laboratory's rider and boat tab; true when the mechanic started.
        static bool Lab(string button)
        {
            string log = RideTests.Play(() =>
            {
                if (!JormungandrCombatDebugMenu.IsOpen) Host.Run("key F6");
                Host.Run("click Reiter / Boot");
                Host.Run("click " + button);
                if (JormungandrCombatDebugMenu.IsOpen) Host.Run("key F6");
            });
            System.Console.Write(log);
            return log.Contains("| F6_REAL_MECHANIC | index=") && log.Contains(" started=True tags=");
        }

        // The player waits (up to the given seconds) for the moment, then presses the button.
        static bool LabWhen(Func<bool> moment, string button, float seconds)
        {
            for (float t = 0f; t < seconds; t += .25f)
            {
                if (moment() && Lab(button)) return true;
                Host.Wait(.25f);
            }
            return false;
        }

        [Fact]
        public void J23_RidersOnTheHeadBackAndTailAreStruckWhereTheyStand()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            // The calm moves are stopped until the back is up, as a sun roll would sink the neck.
            string log = RideTests.BackUp(boss, () =>
            {
                boss.Surface(.5f, 0f, out Vector3 neck, out _);
                RideTests.Drop(Me, neck);
                Host.Run("interact Jormungandr_HitTrigger_000");
                Host.Wait(8f);
                Assert.True(boss.RiderDebug.HasHeadSupport(Me), "on the head");
                Host.Run("hit Jormungandr_HitTrigger_040 100");
                Host.Wait(.5f);
                Assert.Contains("Crest scale · Hit in melee", GUI.StandInScreen());
                Assert.True(Lab("Nackenfalte (Kopfreiter)"));
                Host.Wait(12f);
                Assert.True(Lab("Kammhieb (Kopfreiter)"));
                Host.Wait(12f);
                // The second fold is escaped: the rider jumps down to the nape before it strikes.
                Assert.True(Lab("Nackenfalte (Kopfreiter)"));
                Host.Run("key Space");
                Host.Wait(1f);
                boss.Surface(16f, 0f, out Vector3 nape, out _);
                RideTests.Drop(Me, nape);
                Host.Wait(14f);
                Host.Run("key Space");
                Host.Wait(1f);
                boss.Surface(40f, 0f, out Vector3 back, out _);
                RideTests.Drop(Me, back);
                Assert.True(Lab("Rückenschere (Rückenreiter)"));
                Host.Wait(12f);
                Host.Run("key Space");
                Host.Wait(1f);
                boss.Surface(74f, 0f, out Vector3 tail, out _);
                RideTests.Drop(Me, tail);
                Assert.True(Lab("Schwanzwurzel (Schwanzreiter)"));
                Host.Wait(14f);
                Host.Run("key Space");
                Host.Wait(.5f);
            });
            Has(log, "| FIGHT_TRANSIT_START | attack=NeckFold warning=7.10", "| FIGHT_HIT | id=Fight_Nackenfalte ", "| FIGHT_NECK_FOLD_RESULT | nape=False", "| FIGHT_NECK_FOLD_RESULT | nape=True",
                "| FIGHT_TRANSIT_START | attack=CrownSweep warning=4.50", "| FIGHT_CROWN_SWEEP_RESULT | hit=",
                "| FIGHT_TRANSIT_START | attack=Scissor warning=3.80", "| FIGHT_SCISSOR_SWAP |", "| FIGHT_SCISSOR_END | hit=True",
                "| FIGHT_TRANSIT_START | attack=TailBrace warning=6.00", "| FIGHT_HIT | id=Fight_Schwanzwurzel_Spitze ", "| FIGHT_TAIL_BRACE_END | tipHit=True");
        }

        // A boat (the serpent boat, else the game's VikingShip) boarded ahead of the calm serpent's head and brought across its
        // path; the helmsman provokes the serpent, which chases the boat, and may sail on.
        static Ship SailAcross(JormungandrWorldBoss boss, bool sail, string prefab = "Jormungandr_Schlangenboot")
        {
            Me.transform.position = new Vector3(boss.Point(0).x, 30f, boss.Point(0).z) + boss.SavedHeadForward * 110f;
            Host.Run("console spawn " + prefab);
            Host.Wait(.5f);
            Ship boat = Object.FindObjectsOfType<Ship>().OrderBy(v => (v.transform.position - Me.transform.position).sqrMagnitude).First();
            // Swimming at the stern and looking along the serpent boat, E boards it at the helm; on the VikingShip's deck the
            // rudder is taken.
            if (prefab == "VikingShip") Host.Run("onto VikingShip");
            else Me.transform.SetPositionAndRotation(boat.transform.position + new Vector3(.4f, -1.2f, -.7f), Quaternion.identity);
            Host.Wait(1f);
            Host.Run(prefab == "VikingShip" ? "interact rudder" : "key E");
            Host.Wait(1f);
            Assert.True(Me.GetControlledShip() == boat && Me.IsAttached(), "at the helm");
            Ahead(boss, boat);
            Host.Run("hit Jormungandr_HitTrigger_040 100");
            if (sail) Host.Run("key W");
            return boat;
        }

        // The boat (sailed) to 110 m ahead of the head and 35 m aside, turned across the serpent's path.
        static void Ahead(JormungandrWorldBoss boss, Ship boat)
        {
            Vector3 forward = Vector3.ProjectOnPlane(boss.SavedHeadForward, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
            Vector3 spot = boss.Point(0) + forward * 110f + right * 35f;
            boat.transform.SetPositionAndRotation(new Vector3(spot.x, boat.transform.position.y, spot.z), Quaternion.LookRotation(-right));
            Host.Frames(1);
        }

        static void Sink(Ship boat)
        {
            if (Me.IsAttached()) Me.AttachStop();
            if (boat != null) Object.Destroy(boat.gameObject);
            Host.Frames(1);
        }

        static string FightLines(string log) => string.Join("\n", log.Split('\n').Where(l => l.Contains("FIGHT_") || l.Contains("F6_")).TakeLast(40));

        [Fact]
        public void J23_ASteeredVikingShipHoldingItsCourseAheadOfTheHeadIsRushed()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Ship boat = null;
            bool rush = false;
            string log = RideTests.Play(() =>
            {
                boat = SailAcross(boss, true, "VikingShip");
                // The rush needs a live chase route, a course held for 3 s and the course 24-60 m ahead of the head, with the
                // serpent free of other attacks; the chasing serpent attacks at will, so a pass taken up by them is tried again
                // ahead of the head.
                for (int pass = 0; pass < 6 && !rush; pass++)
                {
                    if (pass > 0) Ahead(boss, boat);
                    rush = LabWhen(() =>
                    {
                        Vector3 aim = Vector3.ProjectOnPlane(boat.transform.position + boat.transform.forward * 12f - boss.SavedHeadPosition, Vector3.up);
                        return boss.CombatRouteActive && boss.Combat.TryGetHeldCourse(Me, out _) && aim.magnitude > 26f && aim.magnitude < 58f &&
                            Vector3.Dot(aim.normalized, boss.SavedHeadForward) > .7f;
                    }, "Schiffsvorstoß", 25f);
                }
                Host.Wait(6f);
            });
            // The helmsman sailed with the ship, from the seat at its rudder.
            bool aboard = Me.GetControlledShip() == boat && (Me.transform.position - boat.transform.position).magnitude < 6f;
            Sink(boat);
            Assert.True(rush && aboard, aboard + "\n" + FightLines(log));
            Has(log, "| FIGHT_SHIP_RUSH_START | origin=", "| FIGHT_SHIP_RUSH_RESULT | evaded=");
        }

        [Fact]
        public void J23_ThePassingSerpentThrowsAWaveAtTheBoatAndFollowsItRising()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Ship boat = null;
            bool wave = false, rise = false;
            string log = RideTests.Play(() =>
            {
                boat = SailAcross(boss, false);
                // The boat waits; on a chase route that passes near, the flank throws a wave at it once 17-60 m off bone 24.
                wave = LabWhen(() =>
                {
                    if (!boss.CombatRouteActive || !boss.CombatRouteNearPass || !boss.Surface(24f, 0f, out Vector3 flank, out _)) return false;
                    Vector3 off = Vector3.ProjectOnPlane(boat.transform.position - flank, Vector3.up);
                    return off.magnitude > 18f && off.magnitude < 58f;
                }, "Seitliche Bugwelle (Vorbeifahrt)", 90f);
                Host.Wait(8f);
                // The rising serpent follows a boat within 95 m of its neck: the boat is sailed to 40 m beside it.
                Vector3 neck = boss.Point(16), side = Vector3.Cross(Vector3.up, boss.Point(15) - boss.Point(17)).normalized;
                boat.transform.position = new Vector3(neck.x, boat.transform.position.y, neck.z) + side * 40f;
                rise = LabWhen(() => true, "Aufbäumen + Folgeangriff (Kopf/Rücken/Schiff)", 20f);
                Host.Wait(15f);
            });
            Sink(boat);
            Assert.True(wave && rise, wave + " " + rise + "\n" + FightLines(log));
            Has(log, "| FIGHT_TRANSIT_START | attack=PassingWave warning=3.40", "| FIGHT_PASSING_WAVE_END | hit=", "| FIGHT_REAR_FOLLOW | type=Ship");
        }

        // J21: a VikingShip with the player standing on its deck is set into the side of the swimming serpent's neck; the
        // serpent's contact shoves it out (BOAT_CONTACT_RELEASE), and the deck carries the player through both moves.
        [Fact]
        public void J21_AShipShovedOutOfTheNeckCarriesThePlayerStandingOnItsDeck()
        {
            JormungandrWorldBoss boss = CalmSerpent();
            Ship boat = null;
            bool aboard = false;
            string log = RideTests.BackUp(boss, () =>
            {
                Vector3 forward = Vector3.ProjectOnPlane(boss.SavedHeadForward, Vector3.up).normalized;
                Me.transform.position = boss.Point(0f) + forward * 60f;
                Host.Run("console spawn VikingShip");
                Host.Wait(.5f);
                boat = Object.FindObjectsOfType<Ship>().OrderBy(v => (v.transform.position - Me.transform.position).sqrMagnitude).First();
                boss.Surface(8f, 1f, out Vector3 rim, out Vector3 right);
                boat.transform.SetPositionAndRotation(new Vector3(rim.x, 30f, rim.z) + right * 6f, Quaternion.LookRotation(forward));
                Host.Frames(1);
                Host.Run("onto VikingShip");
                // The serpent's contact takes in its owned boats every 2 s.
                Host.Wait(2.5f);
                boss.Surface(8f, 1f, out rim, out right);
                boat.transform.position = new Vector3(rim.x, boat.transform.position.y, rim.z) + right * 1.2f;
                Host.Wait(3f);
                aboard = Me.GetStandingOnShip() == boat;
            });
            Sink(boat);
            Assert.Contains("| BOAT_CONTACT_RELEASE |", log);
            Assert.True(aboard, string.Join("\n", log.Split('\n').Where(l => l.Contains("TARGET_CHANGE") || l.Contains("CONTACT_RELEASE"))));
            Assert.DoesNotContain("| TARGET_CHANGE | old=OnBoat", log);
        }

        [Fact]
        public void TheShipRushCommitsOnlyToACourse24To60MetresAheadOfTheHead()
        {
            Assert.True(JormTargetRules.CanCommitShipRush(40f, .9f));
            Assert.False(JormTargetRules.CanCommitShipRush(70f, .9f));
            Assert.False(JormTargetRules.CanCommitShipRush(20f, .9f));
            Assert.False(JormTargetRules.CanCommitShipRush(40f, .5f));
        }
    }
}
