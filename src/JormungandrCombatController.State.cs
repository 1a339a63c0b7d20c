/*
 * Holds the combat controller's encounter state and resumes an interrupted hatred special. Static
 * tables set phase thresholds, colours, action definitions and situational moves, and many
 * per-bone buffers hold 82 entries. A captured SpecialRecord waits in pendingSpecial until
 * StartPendingSpecial can start it through the scheduler. That method then rebuilds either the
 * sea-poison impact or the last-maw orb state, backdating hatredStarted by the record's age.
 * HoldRestoredSpecial then runs for one warning length, pushing every timestamp forward so the
 * attack's age stays frozen while its effects keep moving. CanReleaseSpecial refuses to release
 * while a resume is pending or held.
 */
using HarmonyLib;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JormungandrWorldSerpent {
    public sealed partial class JormungandrCombatController : MonoBehaviour {
        /// <summary>
        /// Every per-bone buffer in this class is sized 82, the same count the bone loop in
        /// StartPendingSpecial walks; resize them together.
        /// </summary>
        internal bool PeacefulAuto { get; set; } = true;
        private double boatSince = -1;
        private int previousPeace = -1;
        private readonly Dictionary<string, JormTargetSelection> targets = new Dictionary<string, JormTargetSelection>();
        private readonly List<string> expired = new List<string>();
        private readonly JormungandrRearing rearPose = new JormungandrRearing();
        /// <summary>
        /// Uses System.Numerics.Vector3, which is a separate type from UnityEngine.Vector3 in
        /// buffers such as basePositions, so values moving between these buffers need an explicit
        /// conversion.
        /// </summary>
        private readonly System.Numerics.Vector3[] rearBase = new System.Numerics.Vector3[82];
        private string lastSequence = "Keine";
        private readonly JormungandrTestPose testPose = new JormungandrTestPose();
        private readonly Vector3[] basePositions = new Vector3[82];
        private readonly Quaternion[] baseRotations = new Quaternion[82];
        private readonly Vector3[] offsets = new Vector3[82];
        private readonly float[] pitches = new float[82];
        private float flankSign = 1f;
        private float sealedAbsentSince = -1f;
        internal int Mood { get; private set; } = 1;
        /// <summary>
        /// Holds one slot for each entry in JormungandrThreatTest.Names, so its length follows that
        /// array automatically.
        /// </summary>
        private readonly int[] coilLastUse = new int[JormungandrThreatTest.Names.Length];
        internal static readonly string[] DebugClassicNames = new[] {
            "Biss", "Kopfstoß", "Flankenschlag", "Rückenwelle",
            "Bodyslam", "Fassrolle", "Schwanzhammer", "Sichelschlag",
            "Schwanz abschütteln", "Spucken", "Kopfgift", "Wutgift",
            "Wutsalve", "Wutschnapper", "Kopfdurchbruch", "Walpeitsche",
            "Schwanzhiebe"
        };
        internal static readonly string[] DebugMechanicNames = new[] {
            "Nackenfalte (Kopfreiter)", "Schwanzwurzel (Schwanzreiter)",
            "Rückenschere (Rückenreiter)",
            "Seitliche Bugwelle (Vorbeifahrt)", "Schiffsvorstoß",
            "Aufbäumen + Folgeangriff (Kopf/Rücken/Schiff)",
            "Dive-Stance (Kampf)", "Drohspirale (Kampf)",
            "Achtzähne (8 Einschläge, Test)",
            "Kammhieb (Kopfreiter)",
            "Spiralbiss (Schiffsring)",
            "Kopf und Schwanz (Schiffsring)"
        };
        private bool automaticFight = true;
        private double spitArrives = -1;
        /// <summary>
        /// Five ascending costs, from 0.06 up to 0.16.
        /// </summary>
        private static readonly float[] StaggerCosts = new float[] { 0.06f, 0.09f, 0.12f, 0.145f, 0.16f };
        private readonly UnityEngine.Vector3[] staggerStart = new UnityEngine.Vector3[82];
        private readonly UnityEngine.Quaternion[] staggerRotation = new UnityEngine.Quaternion[82];
        private double staggerAt = -100;
        private int staggerPhase = 1;
        /// <summary>
        /// Descending fractions starting at 1. It has five entries, the same count as
        /// BossPhaseColors and MoodNames.
        /// </summary>
        private static readonly float[] PhaseUpper = new float[] { 1f, 0.89f, 0.73f, 0.54f, 0.29f };
        private static readonly UnityEngine.Color[] BossPhaseColors = new UnityEngine.Color[] {
            new UnityEngine.Color(0.24f, 0.56f, 0.46f),
            new UnityEngine.Color(0.52f, 0.56f, 0.26f),
            new UnityEngine.Color(0.86f, 0.54f, 0.18f),
            new UnityEngine.Color(0.86f, 0.29f, 0.14f),
            new UnityEngine.Color(0.7f, 0.13f, 0.19f)
        };
        /// <summary>
        /// Copies PhaseUpper[1..4] (0.89, 0.73, 0.54, 0.29) and then appends 0.08 and 0.03. Static
        /// initializers run in textual order within this file, so PhaseUpper must stay declared
        /// above this line, or the reads would hit a null array at type initialization.
        /// </summary>
        private static readonly float[] PhaseMarks = new float[] { PhaseUpper[1], PhaseUpper[2], PhaseUpper[3], PhaseUpper[4], 0.08f, 0.03f };
        /// <summary>
        /// Six descending marks from 0.60 to 0.05. They are independent of PhaseUpper.
        /// </summary>
        private static readonly float[] HatredPhaseMarks = new float[] { 0.60f, 0.25f, 0.20f, 0.15f, 0.10f, 0.05f };
        private static readonly string[] MoodNames = new[] {
            "P1 · Wachsam", "P2 · Gereizt", "P3 · Wütend", "P4 · Rasend", "P5 · Rohe Gewalt"
        };
        internal static readonly string[] HatredSupportTests = new[] {
            "Achtzähne · acht Einschläge", "Weltengriff · vier Weltenbrecher",
            "Brechende Krone · beide Gifthörner", "Hass-Bisssturz",
            "Dive · vollständige Haltung"
        };
        private readonly JormungandrDiveMotion shipRingPose = new JormungandrDiveMotion();
        private readonly System.Numerics.Vector3[] shipRingGoals = new System.Numerics.Vector3[82];
        private readonly JormungandrDiveMotion risePose = new JormungandrDiveMotion();
        private readonly System.Numerics.Vector3[] riseBasis = new System.Numerics.Vector3[82];
        private readonly System.Numerics.Vector3[] riseGoals = new System.Numerics.Vector3[82];
        private double nextHatredNativeBite = 50;
        private int classicStrikeBone = -1;
        private int slamRefugeSide = 1;
        private readonly HashSet<long> legacyBodyHits = new HashSet<long>();
        private string replicaHatredState = "";
        private readonly Dictionary<long, double> attackAttention = new Dictionary<long, double>();
        private readonly Dictionary<long, double> decisionAttention = new Dictionary<long, double>();
        private readonly int[] hatredMainUses = new int[17];
        private readonly JormHeavyStanceBudget heavyStances = new JormHeavyStanceBudget();
        private readonly JormHatredSequence hatredSequence = new JormHatredSequence();
        private readonly Dictionary<JormHateSkill, double> hatredReady = new Dictionary<JormHateSkill, double>();
        private int hatredRuneBone = -1;
        private int hatredHornSide = 1;
        private int hatredDebugAction = -1;
        private readonly JormungandrDiveMotion mawMotion = new JormungandrDiveMotion();
        private readonly System.Numerics.Vector3[] mawBasis = new System.Numerics.Vector3[82];
        private readonly System.Numerics.Vector3[] mawGoals = new System.Numerics.Vector3[82];
        private readonly float[] mawSourceArc = new float[82];
        private readonly JormungandrStrikeLedger mawStrikes = new JormungandrStrikeLedger();
        /// <summary>
        /// A ConditionalWeakTable does not keep its HitData keys alive, so entries disappear once a
        /// hit object is collected. The field is not readonly, so the whole table can be swapped
        /// for a fresh one.
        /// </summary>
        private ConditionalWeakTable<HitData, object> mawContacts = new ConditionalWeakTable<HitData, object>();
        /// <summary>
        /// The initial capacity of 56 only sizes the list's backing store. StartPendingSpecial
        /// appends a record's orbs with AddRange, and more orbs than this still fit.
        /// </summary>
        private readonly List<JormMawFallingOrb> mawOrbs = new List<JormMawFallingOrb>(56);
        private readonly Dictionary<long, Vector3> mawPreviousPlayers = new Dictionary<long, Vector3>();
        private readonly HashSet<long> mawLaserHits = new HashSet<long>();
        /// <summary>
        /// parallelStrikes, parallelReady, parallelPlayerCursor and parallelMoveCursor are parallel
        /// arrays of three slots. Change their lengths together. The strike slots start null
        /// because ParallelStrike is a class.
        /// </summary>
        private readonly ParallelStrike[] parallelStrikes = new ParallelStrike[3];
        private readonly double[] parallelReady = new double[3];
        private readonly int[] parallelPlayerCursor = new int[3];
        private readonly int[] parallelMoveCursor = new int[3];
        private readonly List<Player> parallelPlayers = new List<Player>();
        private readonly JormungandrDiveEffects parallelEffects = new JormungandrDiveEffects("parallel");
        private readonly HatredCast mainHatred = new HatredCast("hatred");
        /// <summary>
        /// Three regional casts, each built with its own channel name, so each gets its own
        /// JormungandrDiveEffects instance separate from mainHatred's.
        /// </summary>
        private readonly HatredCast[] regionalHatred = new[] {
            new HatredCast("hatred_head"), new HatredCast("hatred_body"), new HatredCast("hatred_tail")
        };
        /// <summary>
        /// regionalHatredReady, regionalHatredPlayer and regionalHatredSkill have three slots each,
        /// the same count as regionalHatred.
        /// </summary>
        private readonly double[] regionalHatredReady = new double[3];
        private readonly int[] regionalHatredPlayer = new int[3];
        private readonly int[] regionalHatredSkill = new int[3];
        private readonly List<Player> hatredCandidates = new List<Player>();

        /// <summary>
        /// Declared before Tests because Tests embeds this instance as its last element. If it were
        /// moved below, the static initializer would store null there.
        /// </summary>
        private static readonly JormActionDefinition HeadPoisonSpec = new JormActionDefinition("Fight_Kopfgift", JormBodyResource.Head, 2.5, .5, 1.0, 38);
        private static readonly JormActionDefinition FightBiteSpec = new JormActionDefinition("Head_Biss", JormBodyResource.Head, 2.8, .42, 2.4, 32);
        private static readonly JormActionDefinition FightLookSpec = new JormActionDefinition("Fight_Blick", JormBodyResource.Head, 1.0, 2, 1, 60);
        private static readonly JormActionDefinition FightSpitSpec = new JormActionDefinition("Fight_Spucken", JormBodyResource.Head, 2.4, .4, 1.7, 15);
        private static readonly JormActionDefinition FightFlankSpec = new JormActionDefinition("Body_Flankenschlag", JormBodyResource.Body, 2.4, .55, 2.2, 18);
        private static readonly JormActionDefinition FightSlamSpec = new JormActionDefinition("Body_Bodyslam", JormBodyResource.WholeBody, 4.8, .38, 1.4, 42);
        private static readonly JormActionDefinition FightRollSpec = new JormActionDefinition("Test_Fassrolle", JormBodyResource.WholeBody, 3.6, 10, 2.5, 85);
        private static readonly JormActionDefinition FightWaveSpec = new JormActionDefinition("Body_Rueckenwelle", JormBodyResource.WholeBody, 1.8, 4.2, 1.3, 32);

        /// <summary>
        /// Each entry pairs an action definition with a phase from 1 to 5, a JormTarget flag mask
        /// combined with |, and the bone, reach, radius, damage and label values. Every bone index
        /// used here lies between 0 and 79, inside the 82-bone buffers. zoneLastUsed is indexed in
        /// this array's order.
        /// </summary>
        private static readonly (JormActionDefinition Definition, int Phase, JormTarget Targets, int Bone, float Reach, float Radius, float Damage, string Label)[] SituationalMoves = new[] {
            Move("Heckwasser", JormBodyResource.Tail, 1, JormTarget.OnBoat | JormTarget.InWater,
                77, 45, 15, 16, "Heckwasser · Kreis verlassen"),
            Move("UferloserBiss", JormBodyResource.Head, 1, JormTarget.NearHead | JormTarget.InWater,
                0, 34, 10, 18, "Schnappbiss · Kreis verlassen"),
            Move("Stirnrucken", JormBodyResource.Head, 1, JormTarget.OnHead,
                2, 46, 9, 14, "Stirnruck · Zum Nacken zurück"),
            Move("Schwanzknick", JormBodyResource.Tail, 1, JormTarget.OnTail,
                79, 24, 8, 15, "Schwanzknick · Zur Schwanzwurzel"),
            Move("Schuppenschlag", JormBodyResource.Body, 1, JormTarget.OnBody,
                43, 68, 11, 14, "Schuppenschlag · Kreis verlassen"),
            Move("Bugbrecher", JormBodyResource.Head, 2, JormTarget.OnBoat,
                0, 65, 18, 23, "Bugbrecher · Schiff aus dem Kreis steuern"),
            Move("Flankenstrom", JormBodyResource.Body, 2, JormTarget.NearHead | JormTarget.NearBody
                | JormTarget.NearTailNear | JormTarget.NearTailFar | JormTarget.OnBoat
                | JormTarget.InWater, 43, 56, 18, 20,
                "Flankenstrom · Kreis verlassen"),
            Move("Nackenschwung", JormBodyResource.Head, 3, JormTarget.OnHead,
                7, 46, 12, 19, "Nackenschwung · Kreis verlassen"),
            Move("Kielschlag", JormBodyResource.Tail, 3, JormTarget.OnBoat,
                76, 65, 22, 25, "Kielschlag · Schiff aus dem Kreis steuern"),
            Move("Rueckenknick", JormBodyResource.Body, 3, JormTarget.OnBody,
                38, 75, 14, 22, "Rückenknick · Zum nächsten Abschnitt"),
            Move("Gegenstrom", JormBodyResource.Body, 4, JormTarget.NearHead | JormTarget.NearBody
                | JormTarget.NearTailNear | JormTarget.NearTailFar | JormTarget.InWater, 37, 64, 24, 29,
                "Gegenstrom · Nach außen schwimmen"),
            Move("Schwanzfaecher", JormBodyResource.Tail, 4, JormTarget.NearTailNear
                | JormTarget.NearTailFar | JormTarget.OnTail, 76, 53, 17, 25,
                "Schwanzfächer · Kreis verlassen"),
            Move("Kieferruck", JormBodyResource.Head, 1, JormTarget.OnHead,
                1, 44, 8, 14, "Kieferruck · Zum Hinterkopf"),
            Move("Kammwelle", JormBodyResource.Head, 2, JormTarget.OnHead,
                5, 46, 11, 17, "Kammwelle · Seitlich ausweichen"),
            Move("Kronenwurf", JormBodyResource.Head, 4, JormTarget.OnHead,
                4, 48, 14, 24, "Kronenwurf · Kopfspitze verlassen"),
            Move("Bugwelle", JormBodyResource.Body, 1, JormTarget.OnBoat | JormTarget.InWater,
                24, 54, 15, 16,
                "Bugwelle · Schräg wegsteuern"),
            Move("Scherenhieb", JormBodyResource.Tail, 2, JormTarget.OnTail | JormTarget.OnBoat,
                70, 49, 13, 20, "Scherenhieb · Schwanzwurzel verlassen"),
            Move("Flossenschnitt", JormBodyResource.Body, 3, JormTarget.OnBody,
                51, 72, 12, 20, "Flossenschnitt · Zur anderen Rückenpartie"),
            Move("Brandungsstoß", JormBodyResource.Head, 4, JormTarget.OnBoat | JormTarget.InWater,
                3, 65, 20, 27, "Brandungsstoß · Einschlagzone verlassen"),
            Move("Wirbelhieb", JormBodyResource.Body, 5, JormTarget.OnBody | JormTarget.OnTail,
                57, 75, 15, 28,
                "Wirbelhieb · Markierten Abschnitt verlassen"),
            Move("Kieferfeger", JormBodyResource.Head, 1, JormTarget.NearHead | JormTarget.OnHead,
                5, 49, 10, 15,
                "Kieferfeger · Seitlich wechseln"),
            Move("Spitzenstoß", JormBodyResource.Tail, 1, JormTarget.NearTailNear | JormTarget.OnTail,
                79, 42, 9, 16,
                "Spitzenstoß · Schwanzspitze verlassen"),
            Move("Rippenbogen", JormBodyResource.Body, 2, JormTarget.OnBody,
                34, 74, 13, 19,
                "Rippenbogen · In die Mitte oder ganz raus"),
            Move("Schwallwurf", JormBodyResource.Head, 2, JormTarget.OnBoat | JormTarget.InWater,
                2, 62, 16, 20,
                "Schwallwurf · Einschlagzone verlassen"),
            Move("Schuppenfächer", JormBodyResource.Body, 3, JormTarget.OnBody | JormTarget.OnTail,
                56, 76, 13, 21,
                "Schuppenfächer · Rückenbahn wechseln"),
            Move("Flutring", JormBodyResource.Body, 3, JormTarget.OnBoat | JormTarget.InWater,
                28, 67, 21, 22,
                "Flutring · In die Mitte oder ganz raus"),
            Move("Augensturm", JormBodyResource.Head, 4, JormTarget.OnHead,
                3, 49, 13, 23,
                "Augensturm · In die Mitte oder ganz raus"),
            Move("Heckhaken", JormBodyResource.Tail, 4, JormTarget.OnTail
                | JormTarget.OnBoat | JormTarget.InWater, 74, 63, 17, 26,
                "Heckhaken · Einschlagzone verlassen"),
            Move("Brecherkranz", JormBodyResource.Body, 5, JormTarget.NearHead | JormTarget.NearBody
                | JormTarget.NearTailNear | JormTarget.NearTailFar | JormTarget.OnBoat
                | JormTarget.InWater, 45, 74, 26, 31,
                "Brecherkranz · In die Mitte oder ganz raus"),
            Move("Vorbeibiss", JormBodyResource.Head, 1, JormTarget.OnBoat | JormTarget.InWater,
                0, 66, 12, 27, "Vorbeibiss · Aus dem markierten Bereich steuern"),
            Move("Wendegischt", JormBodyResource.Body, 2, JormTarget.OnBoat | JormTarget.InWater,
                24, 76, 22, 24, "Wendegischt · Aus der Außenbahn steuern"),
            Move("Kielwirbel", JormBodyResource.Tail, 3, JormTarget.OnBoat | JormTarget.InWater, 71, 72, 17, 29,
                "Kielwirbel · Hinter dem Boss Abstand halten"),
            Move("Bugschwall", JormBodyResource.Head, 2, JormTarget.OnBoat | JormTarget.InWater, 6, 66,
                16, 24, "Bugschwall · Aus der Bugzone steuern"),
            Move("Flankenbrecher", JormBodyResource.Body, 3, JormTarget.OnBoat | JormTarget.InWater,
                32, 76, 19, 28, "Flankenbrecher · Platz zur Flanke schaffen"),
            Move("Nackenriss", JormBodyResource.Head, 4, JormTarget.OnHead, 6, 51, 12, 24,
                "Nackenriss · Position am Kopf wechseln"),
            Move("Gischtbruch", JormBodyResource.Head, 5, JormTarget.NearHead | JormTarget.NearBody
                | JormTarget.NearTailNear | JormTarget.NearTailFar | JormTarget.OnBoat | JormTarget.InWater,
                0, 72, 24, 32, "Gischtbruch · Einschlagzone verlassen")
        };
        /// <summary>
        /// Test variants of the action definitions. Several reuse the first three numbers of the
        /// Fight specs with a smaller last value; for example, Body_Flankenschlag takes 4 here
        /// against 18 in FightFlankSpec. The last element is the shared HeadPoisonSpec instance,
        /// not a copy.
        /// </summary>
        internal static readonly JormActionDefinition[] Tests = new[] {
            new JormActionDefinition("Test_Kopf", JormBodyResource.Head, 2, .6, 2.4, 4),
            new JormActionDefinition("Test_Koerper", JormBodyResource.Body, 2, .6, 2.4, 4),
            new JormActionDefinition("Test_Schwanz", JormBodyResource.Tail, 2, .6, 2.4, 4),
            new JormActionDefinition("Test_Ganzkoerper", JormBodyResource.WholeBody, 2, .6, 2.4, 4),
            new JormActionDefinition("Test_Fassrolle", JormBodyResource.WholeBody, 2, 24, 2, 12),
            new JormActionDefinition("Test_Maul", JormBodyResource.Head, 2, 2, 2, 4),
            new JormActionDefinition("Test_Kopfblick", JormBodyResource.Head, 2, 4, 2, 4),
            new JormActionDefinition("Test_Heben_Tauchen", JormBodyResource.WholeBody, 3, 4, 3, 8),
            new JormActionDefinition("Test_Koerperwelle", JormBodyResource.Body, 2, 4, 2, 4),
            new JormActionDefinition("Test_Schwanz_Vertikal", JormBodyResource.Tail, 2, 2, 2, 4),
            new JormActionDefinition("Test_Aufbaeumen_Ruhig", JormBodyResource.Head | JormBodyResource.Body, 6, 12, 6, 6),
            new JormActionDefinition("Test_Aufbaeumen_Schnell", JormBodyResource.Body, 3, 8, 5, 6),
            new JormActionDefinition("Test_Aufbaeumen_Aggressiv", JormBodyResource.Body, 10, 45, 10, 12),
            new JormActionDefinition("Test_Aufbaeumen_Ueberbeugen", JormBodyResource.Body, 8, 12, 10, 12),
            new JormActionDefinition("Test_Drohspirale", JormBodyResource.Body | JormBodyResource.Tail, 13, 90, 36.6, 12),
            new JormActionDefinition("Test_Bisssturz", JormBodyResource.Body | JormBodyResource.Tail, 18, 2, 36.6, 6),
            new JormActionDefinition("Body_Rueckenwelle", JormBodyResource.WholeBody, 1.8, 4.2, 1.3, 4),
            new JormActionDefinition("Body_Flankenschlag", JormBodyResource.Body, 2.4, .55, 2.2, 4),
            new JormActionDefinition("Body_Abstreifen", JormBodyResource.WholeBody, 2.3, .5, 2.3, 4),
            new JormActionDefinition("Body_Bodyslam", JormBodyResource.WholeBody, 4.8, .38, 1.4, 6),
            new JormActionDefinition("Head_Biss", JormBodyResource.Head, 2.8, .42, 2.4, 4),
            new JormActionDefinition("Head_Kopfstoss", JormBodyResource.Head, 2, .45, 1.8, 4),
            new JormActionDefinition("Head_Scheinbiss", JormBodyResource.Head, 2.3, 1.2, 1.8, 4),
            new JormActionDefinition("Tail_Hammerschlag", JormBodyResource.Tail, 2.8, .35, 1.8, 4),
            new JormActionDefinition("Tail_Sichelschlag", JormBodyResource.Tail, 2.1, .65, 1.9, 4),
            new JormActionDefinition("Tail_Abschuetteln", JormBodyResource.Tail, 1.7, .55, 1.7, 4),
            HeadPoisonSpec
        };
        private static readonly JormActionDefinition RageVolley = new JormActionDefinition("Rage_Salve", JormBodyResource.Head, 2.1, 4.2, 2, 6);
        private static readonly JormActionDefinition RageSnap = new JormActionDefinition("Rage_Schnapper", JormBodyResource.Head, 1.9, .55, 1.5, 6);
        private static readonly JormActionDefinition RageBurst = new JormActionDefinition("Rage_Kopfdurchbruch", JormBodyResource.Head, 1.4, .65, 1.5, 6);
        private static readonly JormActionDefinition RageWhip = new JormActionDefinition("Rage_Walpeitsche", JormBodyResource.Tail, 1.7, .7, 1.4, 6);
        private static readonly JormActionDefinition RageSweeps = new JormActionDefinition("Rage_Schwanzhiebe", JormBodyResource.Tail, 1.1, 2.8, 1.3, 6);
        /// <summary>
        /// Sixteen damage values, one fewer than the seventeen DebugClassicNames entries.
        /// </summary>
        private static readonly float[] RageDamage = new[] { 38f, 9f, 42f, 38f, 26f, 38f, 36f, 9f, 64f, 52f, 30f, 38f, 24f, 36f, 42f, 34f };
        private readonly Vector3[] scenarioOffsets = new Vector3[82];
        private readonly Quaternion[] scenarioTurns = new Quaternion[82];
        /// <summary>
        /// Five values rising from 36 to 64, the same length as PhaseUpper.
        /// </summary>
        private static readonly int[] BiteDamage = new[] { 36, 42, 48, 54, 64 };
        /// <summary>
        /// Five entries whose first is 0 and whose others fall from 79 to 29.
        /// </summary>
        private static readonly int[] StanceGap = new[] { 0, 79, 58, 41, 29 };
        /// <summary>
        /// These timestamps start at negative infinity, so now minus any of them is positive
        /// infinity until they are first set.
        /// </summary>
        private double finalGuardSeenAt = double.NegativeInfinity;
        private double woundRecoilAt = double.NegativeInfinity;
        private double crestRecoilAt = double.NegativeInfinity;
        private int zoneAttack = -1;
        /// <summary>
        /// One slot per SituationalMoves entry. Reordering that table shifts which move each slot
        /// refers to.
        /// </summary>
        private readonly int[] zoneLastUsed = new int[SituationalMoves.Length];
        internal readonly float[] LocalBodyRoll = new float[82];
        private int zoneAnchorBone = -1;
        private double retryFoldAt = double.NegativeInfinity;
        private double lastOceanContact = double.NegativeInfinity;
        private readonly JormungandrDiveEffects bodyEffects = new JormungandrDiveEffects("body");
        private double tailSampleAt = -1000;

        /// <summary>
        /// Tries to resume the special saved in pendingSpecial. It returns false when nothing is
        /// pending or the record is stale, and in the stale case it also drops the record. It
        /// returns true both when it starts the attack and when it only has to wait, and the record
        /// stays queued while waiting.
        /// </summary>
        private bool StartPendingSpecial(double now) {
            SpecialRecord pending = pendingSpecial;
            if (pending == null) return false;
            // A record belongs to one hatred round and step. Once the sequence has moved on or the
            // special context is gone, it can never resume, so it is discarded.
            if (!SpecialContext || pending.Round != hatredSequence.Round || pending.Step != hatredSequence.Step) {
                pendingSpecial = null;
                return false;
            }
            Player target = FocusPlayer;
            // Any of these conditions, such as an ineligible focus player, a dive in progress or
            // another hatred attack running, postpones the resume without dropping the record. A
            // later call retries it.
            if (!IsEncounterPlayer(target)
                || !boss.ArenaContains(((Component)target).transform.position, 0f)
                || ((Character)target).InInterior()
                || ((Character)target).IsTeleporting()
                || Dive.Present
                || hatredAttack.HasValue
                || !NoForeignAction()) {
                return true;
            }
            // Kind 2 resumes the sea poison, and every other kind resumes the last maw.
            JormHateSkill skill = pending.Kind == 2 ? JormHateSkill.Meeresgift : JormHateSkill.LetzterSchlund;
            double rate = JormungandrCombatClock.Rate;
            double windup = JormHatredRules.Windup(skill, rate);
            double active = JormHatredRules.Active(skill, rate);
            JormBodyResource resources = JormParallelRules.HatredResources(skill, true, -1);
            // Time left in the attack. Kind 2 uses the record's End as stored, while the maw form
            // converts Finish with the rate and subtracts the age already run. For example, Finish
            // 20, rate 1 and Age 6 leave 14.
            double remaining = pending.Kind == 2 ? pending.End : pending.Finish * rate - pending.Age;
            string executing;
            // The scheduler must grant the required body resources. The second numeric argument is
            // remaining plus four rate units, but never below 2; with rate 1 and remaining 14 it
            // is 18. If the scheduler refuses, the record stays pending.
            if (!scheduler.TryStart(new JormActionDefinition("Hass_" + skill, resources, 0d,
                    Math.Max(2d, remaining + 4d * rate), 2d * rate, 0d), now, out executing, true)) {
                return true;
            }
            // Clearing pendingSpecial only after TryStart succeeds keeps a refused record
            // available for the next call.
            pendingSpecial = null;
            hatredSpecial = RageSpecialPending = hatredSpecialAttack = true;
            hatredAttack = skill;
            hatredTarget = target;
            hatredReleaseResources = resources;
            // Backdating the start by the record's age lets the attack continue where it stopped,
            // not restart from windup.
            hatredStarted = now - pending.Age;
            hatredWindup = windup;
            hatredActive = active;
            hatredBeat = 1;
            hatredFxAt = 0d;
            hatredSide = pending.Side;
            hatredAim = pending.Aim;
            hatredHeading = pending.Heading;
            hatredSweepDirection = pending.Sweep;
            hatredImpacts.Clear();
            // The sea-poison form rebuilds a single impact already marked as fired. Its times are
            // offsets from the record re-based on now.
            if (pending.Kind == 2) {
                hatredImpacts.Add(new HatredImpact {
                    Skill = skill, Beat = 0, Slot = 0, Bone = 0,
                    Point = pending.Point, Direction = pending.Heading,
                    Warning = now + pending.Warning, Due = now + pending.Due,
                    End = now + pending.End, NextTick = now + pending.Next,
                    Fired = true
                });
            } else {
                // The maw form resets the maw state, then restores direction, rain centre, arena
                // radius, finish age and the saved orbs before the first frame runs.
                ClearLastMawState();
                mawRelease = false;
                mawFired = mawDirectionLocked = mawOceanSweep = true;
                mawDamage = pending.Damage;
                mawDirection = pending.Direction;
                mawRainCenter = pending.Center;
                mawArenaRadius = pending.Radius;
                mawFinishAge = pending.Finish;
                mawOrbCount = pending.Orbs.Count;
                mawOrbs.AddRange(pending.Orbs);
                // Maw time is clock age divided by rate, the same conversion
                // HoldRestoredSpecial uses.
                mawPreviousAge = pending.Age / rate;
                mawPreviousCore = LastMawCore;
                // Refreshes the source spine arc for all 82 bones so maw geometry matches the
                // current body.
                for (int bone = 0; bone < 82; bone++) {
                    mawSourceArc[bone] = boss.SourceSpineArc(bone);
                }
            }
            // Starts a hold of one warning length. While it runs, HoldRestoredSpecial freezes
            // the attack's clock so only its effects move.
            specialHoldAt = now;
            specialHoldEnd = now + JormHatredRules.Warning(rate);
            HatredNotice(JormHatredRules.Name(skill) + " · Fortsetzung", specialHoldEnd);
            JormungandrDiagnostics.Event("NET_SPECIAL_RESUMED", "id=" + skill + " age=" + pending.Age
                + " hold=" + (specialHoldEnd - now) + " orbs=" + pending.Orbs.Count);
            return true;
        }

        /// <summary>
        /// Runs during the resume hold. It returns false when mainHatred is not the active cast or
        /// no hold is running; otherwise it returns true for every call of the hold, including the
        /// one that ends it.
        /// </summary>
        private bool HoldRestoredSpecial(double now) {
            if (ActiveHatred != mainHatred || specialHoldEnd <= 0d) return false;
            // Measures the time since the previous call and moves specialHoldAt up to now, so each
            // call adds only its own frame of pause.
            double paused = Math.Max(0d, now - specialHoldAt);
            specialHoldAt = now;
            // Shifting the start and every impact time by the same pause keeps age and all
            // deadlines fixed. For example, with started at 100 and a pause of 0.1, started
            // becomes 100.1 and now minus started is unchanged.
            hatredStarted += paused;
            foreach (HatredImpact impact in hatredImpacts) {
                impact.Warning += paused;
                impact.Due += paused;
                impact.End += paused;
                impact.NextTick += paused;
            }
            // Computed after the shift, so this age stays constant for the whole hold.
            double age = now - hatredStarted;
            if (hatredAttack == JormHateSkill.Meeresgift) {
                foreach (HatredImpact impact in hatredImpacts) {
                    DrawHatredImpact(impact, now);
                }
                Vector3 sea = boss.CombatArenaCenter;
                sea.y = boss.SeaLevel;
                // The sea's progress is (age - windup) / (3 * rate), clamped to 0..1. With age
                // 4.5, windup 3 and rate 1 it is 0.5.
                hatredEffects.MoveHatredSea(sea, boss.ArenaRadius,
                    Mathf.Clamp01((float)((age - hatredWindup) / (3f * JormungandrCombatClock.Rate))), now);
                hatredEffects.MoveHatredBeam(18, boss.BiteMuzzle(boss.CoopBones[0]),
                    boss.Point(0f) + hatredHeading * 90f - Vector3.up * 20f, 12f,
                    new Color(0.35f, 0.65f, 0.04f, 0.6f));
            } else if (hatredAttack == JormHateSkill.LetzterSchlund) {
                // Converts clock age to maw time by dividing by the rate, the same conversion
                // StartPendingSpecial used for mawPreviousAge.
                double mawAge = age / JormungandrCombatClock.Rate;
                foreach (JormMawFallingOrb orb in mawOrbs) {
                    if (mawAge >= orb.Born && !orb.VisualFinished) {
                        // Only orbs already born and not visually finished are drawn. Past an
                        // orb's End its fade falls linearly over 1.5 maw seconds, so 0.75 after
                        // End gives 0.5, and the orb is shown only while the fade is above 0.
                        float fade = 1f - Mathf.Clamp01((float)((mawAge - orb.End) / 1.5));
                        hatredEffects.MoveMawOrb(orb.Slot, orb.Position(mawAge), orb.Radius, fade, fade > 0f);
                    }
                }
                hatredEffects.MoveLastMaw(boss, LastMawCore, JormLastMawRules.ShotDirection(mawDirection, mawAge),
                    mawAge, LastMawWeakening, mawRainCenter, mawArenaRadius, mawFinishAge, now);
                mawPreviousAge = mawAge;
                mawPreviousCore = LastMawCore;
                // Keeps the previous age and core current and empties the per-player position
                // history during the hold.
                mawPreviousPlayers.Clear();
            }
            // When the hold runs out, both hold fields return to zero. That makes the next call
            // return false, so normal handling resumes.
            if (now >= specialHoldEnd) {
                specialHoldEnd = specialHoldAt = 0d;
                JormungandrDiagnostics.Event("NET_SPECIAL_DAMAGE_RESUME", "id=" + hatredAttack);
            }
            return true;
        }

        /// <summary>
        /// Resets both hold timestamps to zero, which HoldRestoredSpecial and CanReleaseSpecial
        /// read as no hold running.
        /// </summary>
        private void ClearSpecialHold() {
            specialHoldAt = specialHoldEnd = 0d;
        }

        /// <summary>
        /// Decides whether a special can be released. On success, requiresSpecial is true and
        /// reason is empty. On failure, reason holds a code, except when no record can be captured,
        /// where reason stays empty.
        /// </summary>
        private bool CanReleaseSpecial(out bool requiresSpecial, out string reason) {
            requiresSpecial = false;
            reason = "";
            // A pending resume or a running hold blocks any new release until it finishes.
            if (pendingSpecial != null || specialHoldEnd > 0d) {
                reason = "special_resume_in_progress";
                return false;
            }
            SpecialRecord record = CaptureSpecialRecord();
            if (record == null) return false;
            // Kind 1 records also need the hidden dive body to be movable.
            if (record.Kind == 1 && !boss.CanMoveHiddenDiveBody()) {
                reason = "grip_wait_hidden_geometry";
                return false;
            }
            // An empty capture counts as unavailable, even though a record exists.
            if (CaptureSpecial().Length == 0) {
                reason = "special_checkpoint_unavailable";
                return false;
            }
            requiresSpecial = true;
            return true;
        }

        /// <summary>
        /// One scheduled hit of a hatred attack. Warning, Due, End and NextTick use the same clock
        /// as now, and HoldRestoredSpecial shifts all four together.
        /// </summary>
        private sealed class HatredImpact {
            internal JormHateSkill Skill;
            internal int Beat;
            internal int Bone;
            internal int Slot;
            internal Vector3 Point;
            internal Vector3 Direction;
            internal Vector3 Origin;
            internal Vector3 Previous;
            internal bool RangedWave;
            internal double Warning;
            internal double Due;
            internal double End;
            internal double NextTick;
            internal bool Fired;
            /// <summary>
            /// Ids already hit by this impact. The set lives and dies with the impact.
            /// </summary>
            internal readonly HashSet<long> Hit = new HashSet<long>();
        }

        /// <summary>
        /// State for one of the three parallel strike slots.
        /// </summary>
        private sealed class ParallelStrike {
            internal JormRunningAction Action;
            internal Player Target;
            internal int Move;
            internal Vector3 Point;
            internal Vector3 Local;
            internal double WarnedAt;
            internal bool Fired;
            /// <summary>
            /// Starts at -1, unlike the other fields, which take their type defaults.
            /// </summary>
            internal int Anchor = -1;
        }

        /// <summary>
        /// Full state of one hatred cast. Each instance owns its effects, channel-named through the
        /// constructor, and its own impact list and 82-entry pose buffers.
        /// </summary>
        private sealed class HatredCast {
            internal readonly string Channel;
            internal readonly JormungandrDiveEffects Effects;
            internal JormHateSkill? Skill;
            internal Player Target;
            internal double Started;
            internal double Windup;
            internal double Active;
            internal double FxAt;
            internal int Beat;
            internal bool Special;
            internal bool MawRelease;
            internal Vector3 Aim;
            internal Vector3 Heading;
            internal Vector3 Sweep;
            internal float ReleaseRoll;
            /// <summary>
            /// Starts at -1000, not zero.
            /// </summary>
            internal double ReleaseAt = -1000;
            internal int Side = 1;
            internal JormBodyResource ReleaseResources = JormBodyResource.WholeBody;
            internal readonly List<HatredImpact> Impacts = new List<HatredImpact>();
            /// <summary>
            /// PoseBase, PoseDelta and ReleaseDelta each hold one vector per bone, matching the
            /// class's other 82-entry buffers.
            /// </summary>
            internal readonly Vector3[] PoseBase = new Vector3[82];
            internal readonly Vector3[] PoseDelta = new Vector3[82];
            internal readonly Vector3[] ReleaseDelta = new Vector3[82];

            /// <summary>
            /// The channel string is both stored and used to construct the cast's own effects
            /// object.
            /// </summary>
            internal HatredCast(string channel) {
                Channel = channel;
                Effects = new JormungandrDiveEffects(channel);
            }
        }
    }
}
