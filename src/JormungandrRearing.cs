/*
 * Turns an 82-point baseline spine into posed Points and per-bone Rotations for rearing, coiling,
 * threat and bite postures. Sample reads the running actions and makes a snapshot of the first
 * live posture: its envelope strength, stage label, and the finale phase values (threat, load,
 * plunge, follow time, jaw). Release freezes such a snapshot so that later Sample calls fade it
 * out. Build copies the baseline into Points and then either pitches the head-side bones about
 * Anchor by a calibrated peak, or, for coiled profiles, goes through BuildCoil to the coil,
 * high-finale, head-led bite or bite-return geometry. Those builders share scratch arrays, write
 * Points directly and cache per-session poses that are rebuilt when the profile id or start time
 * changes.
 */
namespace JormungandrWorldSerpent;

using System;
using System.Collections.Generic;
using System.Numerics;

/// <summary>
/// Rear, coil and bite postures sampled from running actions and built on the 82-bone spine.
/// </summary>
internal sealed class JormungandrRearing
{
    /// <summary>
    /// The rearing path rebuilds bones 0..55 outward from this bone, which keeps its baseline
    /// position. Rise sums the edges between those same bones.
    /// </summary>
    internal const int Anchor = 56;
    /// <summary>
    /// Build throws unless the baseline holds exactly this many points; every per-bone array is
    /// sized from it.
    /// </summary>
    internal const int BoneCount = 82;
    /// <summary>
    /// Calibrated peak pitch in degrees for each profile, indexed by the profile's position in
    /// Profiles; -1 means not yet searched. Once set, it is reused for every later baseline this
    /// instance sees.
    /// </summary>
    private readonly double[] peaks = { -1, -1, -1, -1, -1, -1 };
    /// <summary>
    /// Per profile, whether a peak of 88 degrees was enough to reach the profile's Height. If it
    /// was not, the search settles near 88 and HeightCalibrated reports false.
    /// </summary>
    private readonly bool[] calibrated = new bool[6];
    /// <summary>
    /// Cumulative distance along the baseline measured from bone 0. The rearing path refills it on
    /// every Build.
    /// </summary>
    private readonly double[] arc = new double[BoneCount];
    /// <summary>
    /// Snapshot frozen by Release and faded out by Sample. A default value, whose Profile is null,
    /// means nothing is settling.
    /// </summary>
    private JormRearSnapshot released;
    /// <summary>
    /// Divides the profile's LowerSeconds to give the fade length: with rate 2 and LowerSeconds 6,
    /// the settle lasts 3 s.
    /// </summary>
    private double releaseRate = 1;
    /// <summary>
    /// Negative infinity makes every settle-window test fail until Release sets a real time.
    /// </summary>
    private double releaseAt = double.NegativeInfinity;
    /// <summary>
    /// Target coil positions from BuildCoilGeometry: a raised column for bones 0..25 and a flat
    /// spiral for bones 27..81.
    /// </summary>
    private readonly Vector3[] coilTarget = new Vector3[BoneCount];
    /// <summary>
    /// upperArc[bone] holds the distance from bone 0 to bone+1, so subtracting half an edge gives
    /// that edge's midpoint.
    /// </summary>
    private readonly double[] upperArc = new double[CoilBase];
    /// <summary>
    /// Full-strength plain coil pose that the high finale blends away from as Threat grows.
    /// </summary>
    private readonly Vector3[] gatheredRest = new Vector3[BoneCount];
    /// <summary>
    /// Fully threatened (or plunged) target built outward in both directions from StrikeBase.
    /// </summary>
    private readonly Vector3[] strikeTarget = new Vector3[BoneCount];
    /// <summary>
    /// Result of blending gatheredRest toward strikeTarget, before it is blended in from the
    /// baseline.
    /// </summary>
    private readonly Vector3[] strikeMixed = new Vector3[BoneCount];
    /// <summary>
    /// Per-edge vectors shared by BlendChain and BuildReturnFromBite. Each caller fills the array
    /// completely before reading it back, so the two calls must not interleave.
    /// </summary>
    private readonly Vector3[] chainDeltas = new Vector3[BoneCount - 1];
    /// <summary>
    /// Baseline copied at the start of a posture session. The leader and bite-return caches are
    /// built from it rather than from the moving live baseline.
    /// </summary>
    private readonly Vector3[] flowReference = new Vector3[BoneCount];
    /// <summary>
    /// NaN never equals any StartedAt, so the first CaptureFlowReference call always copies.
    /// </summary>
    private double flowSession = double.NaN;
    /// <summary>
    /// Full-threat pose computed once per session by PrepareLeader. The Bézier path of the bite
    /// starts from its head.
    /// </summary>
    private readonly Vector3[] leaderRest = new Vector3[BoneCount];
    /// <summary>
    /// Bite pose at the moment the follow phase began. The return interpolates from it back to the
    /// live baseline.
    /// </summary>
    private readonly Vector3[] biteReturnSeed = new Vector3[BoneCount];
    /// <summary>
    /// Starting arc distance from bone 0 of each edge below StrikeBase, used by BuildHighFinale.
    /// Its length equals StrikeBase.
    /// </summary>
    private readonly double[] upperArcHigh = new double[Anchor - 12];

    /// <summary>
    /// Output positions. Every builder writes the full array, and PrepareLeader overwrites it on
    /// the way to its cached poses.
    /// </summary>
    internal readonly Vector3[] Points = new Vector3[BoneCount];
    /// <summary>
    /// Output rotations. Each one turns the baseline's neighbour-to-neighbour direction around a
    /// bone onto the posed direction.
    /// </summary>
    internal readonly Quaternion[] Rotations = new Quaternion[BoneCount];
    /// <summary>
    /// Set by the rearing path of Build from the calibration flag. Each coiled builder resets it to
    /// false, and Build with an absent snapshot leaves it unchanged.
    /// </summary>
    internal bool HeightCalibrated { get; private set; }

    /// <summary>
    /// Order matters: Build uses Array.IndexOf into this array to index peaks and calibrated, and
    /// Profile returns the first entry with a matching Id.
    /// </summary>
    internal static readonly JormRearProfile[] Profiles =
    {
        new JormRearProfile("Test_Aufbaeumen_Ruhig", 100, 20, 0, 6, false, true, false),
        new JormRearProfile("Test_Aufbaeumen_Schnell", 145, 40, 0, 5, false, false, false),
        new JormRearProfile("Test_Aufbaeumen_Aggressiv", 185, 75, 0, 10, true, false, false),
        new JormRearProfile("Test_Aufbaeumen_Ueberbeugen", 250, 90, 70, 10, false, false, false),
        new JormRearProfile("Test_Drohspirale", 0, 0, 0, 16, true, false, true),
        new JormRearProfile("Test_Bisssturz", 0, 0, 0, 16, true, false, true)
    };

    /// <summary>
    /// Finale phases, counted from the end of the hold: gather for 5 s, threat for 6 s, plunge for
    /// 1.6 s, then a 24 s return. Their sum, FinaleSeconds, is 36.6 s.
    /// </summary>
    internal const double GatherSeconds = 5;
    internal const double ThreatSeconds = 6;
    internal const double PlungeSeconds = 1.6;
    internal const double ReturnSeconds = 24;
    internal const double BiteDodgeLeadSeconds = 2.2;
    internal const double FinaleSeconds = GatherSeconds + ThreatSeconds + PlungeSeconds + ReturnSeconds;
    /// <summary>
    /// Target head rise that the bisections in BuildCoilGeometry and BuildHighFinale aim for.
    /// </summary>
    internal const double ImpactPivotRise = 18;

    /// <summary>
    /// Bones 0..25 form the raised column and bones 27..81 lie on the spiral; this bone is pinned
    /// to its baseline position between them.
    /// </summary>
    internal const int CoilBase = 26;
    /// <summary>
    /// Spiral radius is 26 + 7 × angle in radians, so one full turn widens it by 7 × 2π, about 44.
    /// </summary>
    internal const double CoilRadius = 26;
    internal const double CoilGrowth = 7;
    /// <summary>
    /// Bone 44 is the pivot of the high finale and the bite. Bones below it arch over, and bones
    /// above it pull along the coil.
    /// </summary>
    internal const int StrikeBase = Anchor - 12;
    /// <summary>
    /// Arc length over which ArchPitch moves from pointing down back to the rearing pitch.
    /// </summary>
    internal const double CrownLength = 80;
    /// <summary>
    /// The tail's return starts this many seconds after the head's: BiteReturnWeight spreads the
    /// delay linearly over bones 0..81.
    /// </summary>
    internal const double TailReturnDelay = 5;
    /// <summary>
    /// Seconds after the plunge during which the head keeps gliding forward on the bite pose before
    /// the return starts.
    /// </summary>
    internal const double SurfaceGlideSeconds = 3.1;
    private string flowProfile;
    private Vector3 leaderImpact;
    private Vector3 leaderImpactForward;
    private bool leaderReady;
    /// <summary>
    /// Per-edge turn cap in degrees for the head-led bite. It shrinks by 1.5 × Plunge, to 16.5 at a
    /// full plunge.
    /// </summary>
    internal const double MaxSpineTurn = 18;
    /// <summary>
    /// The impact point sits this far ahead of the fully plunged head, horizontally along the
    /// session's forward.
    /// </summary>
    internal const double AttackReach = 30;
    private bool returnReady;
    /// <summary>
    /// Glide direction after the bite. Below a squared length of 0.01, BuildReturnFromBite falls
    /// back to the session's horizontal head direction.
    /// </summary>
    internal Vector3 SurfaceBiteHeading { get; set; }

    /// <summary>
    /// Linear search; returns null for ids that are not postures.
    /// </summary>
    internal static JormRearProfile Profile(string id)
    {
        foreach (var profile in Profiles)
        {
            if (profile.Id == id) return profile;
        }
        return null;
    }

    internal static bool IsPosture(string id) => Profile(id) != null;

    /// <summary>
    /// Load is Smooth((finale − 5) / 6), so when Smooth increases this threshold trips at the same
    /// point as the raw fraction 19/30, 3.8 s into the threat. Once follow or plunge starts, aim
    /// stays locked without further checks.
    /// </summary>
    internal static bool LockBiteAim(JormRearSnapshot pose) =>
        pose.Finale && (pose.FollowActive || pose.Plunge > 0 || pose.Load >= JormungandrTestMotion.Smooth(19.0 / 30));
    /// <summary>
    /// Only the first action that is both a posture and inside [0, Duration) is sampled; any later
    /// postures in the list are ignored. With none live, the frozen release snapshot fades out;
    /// otherwise the default snapshot is returned.
    /// </summary>
    internal JormRearSnapshot Sample(IReadOnlyList<JormRunningAction> actions, double now)
    {
        foreach (var action in actions)
        {
            var profile = Profile(action.Definition.Id);
            if (profile == null) continue;

            // Actions that have not started yet or have run past their Duration are skipped, so a
            // posture that just ended falls through to the release fade.
            var elapsed = now - action.StartedAt;
            if (elapsed < 0 || elapsed >= action.Definition.Duration) continue;
            var windupElapsed = elapsed - action.Definition.Windup;
            // Holding covers the Active window after Windup, matching the interval during which
            // Envelope returns 1.
            var holding = windupElapsed >= 0 && windupElapsed < action.Definition.Active;

            var strength = Envelope(action.Definition, elapsed);

            var head = 0.0;
            // Scanning profiles sway the head with an 8 s period and up to 12 units of yaw. The
            // window eases in at the start of the hold and out before its end, so the sway starts
            // and stops without a jump.
            if (profile.Scan && holding)
            {
                var window = JormungandrTestMotion.Smooth(windupElapsed) *
                             JormungandrTestMotion.Smooth(action.Definition.Active - windupElapsed);
                head = 12 * window * Math.Sin(2 * Math.PI * windupElapsed / 8);
            }
            var snapshot = new JormRearSnapshot
            {
                Profile = profile,
                Strength = strength,
                HeadYaw = head,
                StartedAt = action.StartedAt,
                Holding = holding,
                HoldRemaining = holding ? action.Definition.Active - windupElapsed : 0,
                Stage = holding ? "Halten" : elapsed < action.Definition.Windup ? "Aufrichten" : "Absenken"
            };
            // Coiled profiles replace the plain lowering with the finale unless the action opts
            // out. The Duration check above still applies, so the finale only plays as far as
            // Duration reaches past the hold.
            if (profile.Coiled && !action.WithoutFinale && elapsed >= action.Definition.Windup + action.Definition.Active)
            {
                // Example with finale = 12 s: Threat = Smooth(2.4); lift = Smooth(7/6); Plunge =
                // Smooth(1/1.6 = 0.625); FollowTime stays 0 because 12 < 12.6.
                var finale = elapsed - action.Definition.Windup - action.Definition.Active;
                snapshot.Finale = true;
                snapshot.Threat = JormungandrTestMotion.Smooth(finale / GatherSeconds);
                var lift = JormungandrTestMotion.Smooth((finale - GatherSeconds) / ThreatSeconds);
                snapshot.Load = lift;
                // Follow time and FollowActive start only after gather, threat and plunge have all
                // passed (12.6 s).
                snapshot.FollowTime = Math.Max(0, finale - GatherSeconds - ThreatSeconds - PlungeSeconds);
                snapshot.FollowActive = finale >= GatherSeconds + ThreatSeconds + PlungeSeconds;
                snapshot.FollowFade = 1;
                snapshot.Plunge = JormungandrTestMotion.Smooth((finale - GatherSeconds - ThreatSeconds) / PlungeSeconds);
                // Strength overrides the envelope: it stays full until the plunge ends, then eases
                // out over ReturnSeconds.
                snapshot.Strength = 1 - JormungandrTestMotion.Smooth((finale - GatherSeconds - ThreatSeconds - PlungeSeconds) / ReturnSeconds);
                snapshot.Stage = finale < GatherSeconds ? "Hoeher_Aufrichten" :
                                 finale < GatherSeconds + ThreatSeconds ? "Hohe_Drohstellung" :
                                 finale < GatherSeconds + ThreatSeconds + PlungeSeconds ? "Bisssturz" :
                                 "Aufloesen";
                // Extension covers only the last third of the plunge. With full lift and
                // extension, Jaw = (40 − 39) × Strength, i.e. the jaw closes from 40 to 1.
                var extension = JormungandrTestMotion.Smooth((snapshot.Plunge - 0.67) / 0.33);
                snapshot.Jaw = (40 * lift - 39 * extension) * snapshot.Strength;
                if (snapshot.FollowActive)
                {
                    snapshot.Stage = snapshot.FollowTime < SurfaceGlideSeconds ? "Biss_Nachsetzen" : "Rueckkehr_Schwimmlage";
                    // During follow, the jaw starts at 1, opens by up to 11 more over 1.2 s once
                    // the glide ends at 3.1 s, and is multiplied by a fade that begins at 2.4 s
                    // and lasts 3 s.
                    snapshot.Jaw = (1 + 11 * JormungandrTestMotion.Smooth((snapshot.FollowTime - SurfaceGlideSeconds) / 1.2)) *
                                   (1 - JormungandrTestMotion.Smooth((snapshot.FollowTime - 2.4) / 3));
                }
            }
            return snapshot;
        }
        // Same window test as IsSettling: the fade lasts LowerSeconds / releaseRate after Release.
        if (released.Profile != null && now < releaseAt + released.Profile.LowerSeconds / releaseRate)
        {
            var t = 1 - JormungandrTestMotion.Smooth((now - releaseAt) * releaseRate / released.Profile.LowerSeconds);
            // Strength, head yaw, jaw and follow fade shrink by t, while Threat, Plunge, Load and
            // FollowTime stay frozen, so the geometry relaxes toward the baseline from the pose it
            // was released in.
            return new JormRearSnapshot
            {
                Profile = released.Profile, Strength = released.Strength * t, HeadYaw = released.HeadYaw * t,
                Settling = true, Finale = released.Finale, Threat = released.Threat, Plunge = released.Plunge,
                Jaw = released.Jaw * t, Load = released.Load, StartedAt = released.StartedAt,
                FollowTime = released.FollowTime, FollowActive = released.FollowActive,
                FollowFade = released.FollowFade * t, Stage = "Abbruch_Rueckkehr"
            };
        }
        return default;
    }

    internal bool IsSettling(double now) => released.Profile != null && now < releaseAt + released.Profile.LowerSeconds / releaseRate;

    /// <summary>
    /// Does nothing unless some running action is a posture. The frozen snapshot is whatever Sample
    /// returns at this moment, which can itself be an earlier fade.
    /// </summary>
    internal void Release(IReadOnlyList<JormRunningAction> actions, double now, double rate = 1)
    {
        var found = false;
        foreach (var action in actions)
        {
            if (IsPosture(action.Definition.Id))
            {
                found = true;
                break;
            }
        }
        if (!found) return;
        released = Sample(actions, now);
        releaseAt = now;
        releaseRate = rate;
        // A near-zero snapshot (for example the default returned when no posture is in its window)
        // clears the release, so nothing settles.
        if (released.Strength < 0.000001)
        {
            released = default;
            releaseAt = double.NegativeInfinity;
        }
    }

    /// <summary>Actions that end only before their just-in-time lower marker start while a posture settles.</summary>
    internal static bool CanStart(JormActionDefinition candidate, IReadOnlyList<JormRunningAction> actions, double now,
                                  bool settling, out string reason, bool coiledSettling = false)
    {
        // While a posture settles, candidates that use the body or head (and the tail as well for
        // a coiled settle) are refused.
        if (settling && (candidate.Resources & (JormBodyResource.Body | JormBodyResource.Head |
            (coiledSettling ? JormBodyResource.Tail : JormBodyResource.None))) != 0)
        {
            reason = "Haltung senkt sich noch ab";
            return false;
        }
        var posture = IsPosture(candidate.Id);
        foreach (var active in actions)
        {
            // A posture cannot start while any running action claims the head.
            if (posture && (active.Definition.Resources & JormBodyResource.Head) != 0)
            {
                reason = "Kopfaktion muss vor dem Aufrichten fertig werden";
                return false;
            }
            // Head actions during a running posture must fit inside its hold. Example: start 10,
            // windup 2, active 5 gives a hold of 12..17; a 3 s action may start at 13 (ends 16)
            // but not at 15 (ends 18).
            if (IsPosture(active.Definition.Id) && (candidate.Resources & JormBodyResource.Head) != 0)
            {
                var holdStart = active.StartedAt + active.Definition.Windup;
                var holdEnd = holdStart + active.Definition.Active;
                if (now < holdStart || now + candidate.Duration > holdEnd)
                {
                    reason = "Kopf nur in der Haltezeit; Aktion muss vor dem Absenken enden";
                    return false;
                }
            }
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Returns 0 outside (0, Duration), eases in over Windup, holds 1 through Active, then eases
    /// out over Recovery.
    /// </summary>
    internal static double Envelope(JormActionDefinition spec, double elapsed)
    {
        if (elapsed <= 0 || elapsed >= spec.Duration) return 0;
        if (elapsed < spec.Windup) return JormungandrTestMotion.Smooth(elapsed / spec.Windup);
        if (elapsed < spec.Windup + spec.Active) return 1;
        return 1 - JormungandrTestMotion.Smooth((elapsed - spec.Windup - spec.Active) / spec.Recovery);
    }

    /// <summary>
    /// Degrees of pitch for the edge whose midpoint sits at this arc distance from the head: a sin³
    /// bell over (0, Zone) scaled by peak, minus a lean that is full at the head and gone by 78
    /// units. At distance Zone/2 the bell is 1, giving peak minus the remaining lean.
    /// </summary>
    private static double Pitch(JormRearProfile p, double distance, double peak)
    {
        var bell = distance > 0 && distance < p.Zone ? Math.Pow(Math.Sin(Math.PI * distance / p.Zone), 3) : 0;
        return peak * bell - p.Lean * Math.Pow(Math.Max(0, 1 - distance / 78), 1.5);
    }

    /// <summary>
    /// Head height gained when each edge 0..55 is turned by Pitch within its own vertical plane:
    /// the new height of an edge with horizontal run r and height y is r·sin + y·cos, so the gain
    /// is y(cos − 1) + r·sin. Build bisects on this.
    /// </summary>
    private double Rise(Vector3[] baseline, JormRearProfile p, double peak)
    {
        var rise = 0.0;
        for (var i = 0; i < Anchor; i++)
        {
            var edge = baseline[i] - baseline[i + 1];
            var angle = Pitch(p, (arc[i] + arc[i + 1]) / 2, peak) * Math.PI / 180;
            var run = Math.Sqrt(edge.X * edge.X + edge.Z * edge.Z);
            rise += edge.Y * (Math.Cos(angle) - 1) + run * Math.Sin(angle);
        }
        return rise;
    }

    /// <summary>
    /// Shortest rotation from one direction to another. Near-zero inputs and already aligned
    /// vectors return identity. Opposite vectors get a 180° turn about an axis perpendicular to
    /// from, tried with X first and Z if from is nearly along X. Otherwise (from × to, 1 + dot)
    /// normalised yields the half-angle quaternion.
    /// </summary>
    private static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        if (from.LengthSquared() < 0.0000000001f || to.LengthSquared() < 0.0000000001f) return Quaternion.Identity;
        from = Vector3.Normalize(from);
        to = Vector3.Normalize(to);
        var d = Math.Max(-1, Math.Min(1, Vector3.Dot(from, to)));
        if (d > 0.999999f) return Quaternion.Identity;
        if (d < -0.999999f)
        {
            var axis = Vector3.Cross(from, Vector3.UnitX);
            if (axis.LengthSquared() < 0.001f) axis = Vector3.Cross(from, Vector3.UnitZ);
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), (float)Math.PI);
        }
        return Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1 + d));
    }

    /// <summary>
    /// Turns original by the fraction strength of the arc toward desired. This is a pure rotation,
    /// so the original length is kept.
    /// </summary>
    private static Vector3 BlendDirection(Vector3 original, Vector3 desired, double strength) =>
        Vector3.Transform(original, Quaternion.Slerp(Quaternion.Identity, FromTo(original, desired), (float)strength));

    /// <summary>
    /// Archimedean spiral in the horizontal plane; angle 0 gives (26, 0, 0) and the radius grows by
    /// 7 per radian.
    /// </summary>
    private static Vector3 Spiral(double angle)
    {
        var radius = CoilRadius + CoilGrowth * angle;
        return new Vector3((float)(radius * Math.Cos(angle)), 0, (float)(radius * Math.Sin(angle)));
    }

    /// <summary>
    /// Shifts an angle by whole turns to lie within π of previous, so interpolated headings do not
    /// swing the long way round. Example: 3.1 after −3.1 becomes 3.1 − 2π ≈ −3.18.
    /// </summary>
    private static double Unwrap(double angle, double previous)
    {
        while (angle - previous > Math.PI) angle -= 2 * Math.PI;
        while (angle - previous < -Math.PI) angle += 2 * Math.PI;
        return angle;
    }

    /// <summary>
    /// Column pitch in degrees for bone i. It ramps from near 0 at the coil base to full at bone 17
    /// and below, then drops by up to 0.18·Smooth(1) toward bone 0.
    /// </summary>
    private static double ColumnPitch(int i)
    {
        var ramp = JormungandrTestMotion.Smooth((CoilBase - i - 0.5) / 8.0);
        var abdomen = 1 - 0.18 * JormungandrTestMotion.Smooth((8 - i) / 8.0);
        return 86 * ramp * abdomen;
    }

    /// <summary>
    /// The rear term raises the column. With front = 1, the bell near the head subtracts the full
    /// head-end rear plus 83, so bone 0 at distance 0 gets exactly −83°, pointing the head almost
    /// straight down.
    /// </summary>
    private static double UpperPitch(int i, double fromHead, double rear, double front)
    {
        var bell = Math.Pow(Math.Max(0, 1 - fromHead / 78), 1.5);
        return rear * ColumnPitch(i) - (rear * ColumnPitch(0) + 83) * front * bell;
    }

    /// <summary>
    /// Height of bone 0 above the coil base when edges 0..25 are laid from flat at UpperPitch, with
    /// distance measured from the head.
    /// </summary>
    private static double UpperRise(Vector3[] baseline, double rear, double front)
    {
        var travelled = 0.0;
        var rise = 0.0;
        for (var i = 0; i < CoilBase; i++)
        {
            var length = Vector3.Distance(baseline[i], baseline[i + 1]);
            rise += length * Math.Sin(UpperPitch(i, travelled + length * 0.5, rear, front) * Math.PI / 180);
            travelled += length;
        }
        return rise;
    }

    /// <summary>
    /// The flow reference is captured first so every cached pose belongs to this session. The
    /// checks run in order of precedence: return after the bite, then the bite itself, then the
    /// high threat, then the plain coil.
    /// </summary>
    private void BuildCoil(Vector3[] baseline, JormRearSnapshot state)
    {
        var strength = state.Strength;
        CaptureFlowReference(baseline, state);
        if (state.FollowActive)
        {
            BuildReturnFromBite(baseline, state);
            return;
        }
        if (state.Finale && (state.Plunge > 0 || state.FollowActive))
        {
            BuildHeadLedBite(baseline, state);
            return;
        }
        if (state.Finale && state.Threat > 0)
        {
            BuildHighFinale(baseline, state);
            return;
        }
        BuildCoilGeometry(baseline, state, strength);
    }

    /// <summary>
    /// Same form as ColumnPitch but the ramp ends at StrikeBase, and the head bend always applies
    /// at full front. rearMax is the column pitch at full ramp and full abdomen reduction.
    /// </summary>
    private static double HighPitch(int i, double distance, double rear)
    {
        var ramp = JormungandrTestMotion.Smooth((StrikeBase - i - 0.5) / 8.0);
        var abdomen = 1 - 0.18 * JormungandrTestMotion.Smooth((8 - i) / 8.0);
        var rearNow = 86 * ramp * abdomen;
        var rearMax = 86 * (1 - 0.18 * JormungandrTestMotion.Smooth(1));
        return rear * rearNow - (rear * rearMax + 83) * Math.Pow(Math.Max(0, 1 - distance / 78), 1.5);
    }

    /// <summary>
    /// Mixes the rearing pitch with a downward weight of 1 − Smooth((distance − drop) / 80), so
    /// edges nearer the head than drop lean toward −83° and edges further past it return to the
    /// rearing pitch.
    /// </summary>
    private static double ArchPitch(int i, double distance, double drop)
    {
        var ramp = JormungandrTestMotion.Smooth((StrikeBase - i - 0.5) / 8.0);
        var rearNow = 86 * ramp;
        var downward = 1 - JormungandrTestMotion.Smooth((distance - drop) / CrownLength);
        return rearNow - (rearNow + 83) * downward;
    }

    /// <summary>
    /// Head height over edges 0..43 laid at ArchPitch. BuildHighFinale raises drop until this falls
    /// to ImpactPivotRise.
    /// </summary>
    private static double ArchRise(Vector3[] baseline, double drop)
    {
        var travelled = 0.0;
        var rise = 0.0;
        for (var i = 0; i < StrikeBase; i++)
        {
            var length = Vector3.Distance(baseline[i], baseline[i + 1]);
            rise += length * Math.Sin(ArchPitch(i, travelled + length * 0.5, drop) * Math.PI / 180);
            travelled += length;
        }
        return rise;
    }

    /// <summary>The lifting bite traveled distinct path; return to that original serpentine body curve.</summary>
    internal static double FollowWeight(JormRearSnapshot state, int bone)
    {
        var start = 5.0 * Math.Max(0, Math.Min(1, bone / 81.0));
        var hold = Math.Max(0, Math.Min(1, bone / 81.0));
        var end = 8 + 16 * JormungandrTestMotion.Smooth(hold);
        return (1 - JormungandrTestMotion.Smooth((state.FollowTime - start) / (end - start))) * state.FollowFade;
    }

    /// <summary>
    /// Stationary profiles hold position while posed or settling, and let movement resume only
    /// while the follow phase is live.
    /// </summary>
    internal static bool ShouldPause(JormRearSnapshot state) =>
        state.Profile != null && state.Profile.Stationary && (state.Settling || !state.FollowActive);

    /// <summary>
    /// During follow, the scale rises over the first 2 s, holds, then eases back to 1 from 5 s over
    /// 7 s; the peak is near 2. Outside follow, or while settling, it is 1.
    /// </summary>
    internal static double TravelScale(JormRearSnapshot state)
    {
        if (!state.FollowActive || state.Settling) return 1;
        var rise = JormungandrTestMotion.Smooth(state.FollowTime / 2);
        var settle = 1 - JormungandrTestMotion.Smooth((state.FollowTime - 5) / 7);
        return 1 + rise * settle;
    }
    /// <summary>
    /// A new session (different profile id or start time) snapshots the baseline and invalidates
    /// the leader and return caches.
    /// </summary>
    private void CaptureFlowReference(Vector3[] baseline, JormRearSnapshot state)
    {
        if (flowProfile == state.Profile.Id && flowSession == state.StartedAt) return;
        flowProfile = state.Profile.Id;
        flowSession = state.StartedAt;
        Array.Copy(baseline, flowReference, BoneCount);
        leaderReady = false;
        returnReady = false;
    }

    /// <summary>
    /// Builds the full-threat pose into leaderRest and the fully plunged pose for the impact point,
    /// both from flowReference. Both runs overwrite Points, so callers must rebuild Points
    /// afterwards, as BuildHeadLedBite does.
    /// </summary>
    private void PrepareLeader()
    {
        if (leaderReady) return;
        BuildHighFinale(flowReference, new JormRearSnapshot { Finale = true, Threat = 1, Load = 1, Strength = 1 });
        Array.Copy(Points, leaderRest, BoneCount);
        BuildHighFinale(flowReference, new JormRearSnapshot
            { Finale = true, Threat = 1, Plunge = 1, Load = 1, Strength = 1 });
        var forward = flowReference[0] - flowReference[1]; forward.Y = 0;
        // The impact point is AttackReach ahead of the plunged head along the reference head's
        // horizontal direction. Its forward is the plunged head's own direction, which sets the
        // Bézier end tangent.
        leaderImpact = Points[0] + Vector3.Normalize(forward) * (float)AttackReach;
        leaderImpactForward = Vector3.Normalize(Points[0] - Points[1]);
        leaderReady = true;
    }

    /// <summary>
    /// Cubic Bézier: t = 0 gives a and t = 1 gives d.
    /// </summary>
    private static Vector3 Curve(Vector3 a, Vector3 b, Vector3 c, Vector3 d, double t)
    {
        var u = (float)(1 - t);
        var v = (float)t;
        return u * u * u * a + 3 * u * u * v * b + 3 * u * v * v * c + v * v * v * d;
    }

    /// <summary>
    /// Normalised Bézier derivative, i.e. the path's direction of travel at t.
    /// </summary>
    private static Vector3 CurveDirection(Vector3 a, Vector3 b, Vector3 c, Vector3 d, double t)
    {
        var u = (float)(1 - t);
        var v = (float)t;
        return Vector3.Normalize(3 * u * u * (b - a) + 6 * u * v * (c - b) + 3 * v * v * (d - c));
    }

    /// <summary>
    /// Expects unit vectors. If desired lies within the limit it is returned as is; otherwise
    /// previous is turned by exactly the limit toward it. Example with an 18° limit and a desired
    /// direction 30° away: the result is 18° from previous. When the vectors are parallel or
    /// opposite, the fallback's perpendicular part, then Z, then X supply the axis.
    /// </summary>
    private static Vector3 LimitedTurn(Vector3 previous, Vector3 desired, Vector3 fallback, double limitDegrees)
    {
        var angle = Math.Acos(Math.Max(-1, Math.Min(1, Vector3.Dot(previous, desired)))) * 180 / Math.PI;
        if (angle <= limitDegrees) return desired;
        var axis = Vector3.Cross(previous, desired);
        if (axis.LengthSquared() < 0.000001f) axis = fallback - previous * Vector3.Dot(fallback, previous);
        if (axis.LengthSquared() < 0.000001f) axis = Vector3.Cross(previous, Vector3.UnitZ);
        if (axis.LengthSquared() < 0.000001f) axis = Vector3.Cross(previous, Vector3.UnitX);
        return Vector3.Transform(previous,
            Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), (float)(limitDegrees * Math.PI / 180)));
    }

    /// <summary>
    /// Rotates from toward to by the given fraction of the angle between them, e.g. 0.5 of 90°
    /// gives 45°. Axis fallbacks work as in LimitedTurn.
    /// </summary>
    private static Vector3 DirectionBlend(Vector3 from, Vector3 to, double amount, Vector3 fallback)
    {
        var angle = Math.Acos(Math.Max(-1, Math.Min(1, Vector3.Dot(from, to))));
        if (angle < 0.00001) return to;
        var axis = Vector3.Cross(from, to);
        if (axis.LengthSquared() < 0.000001f) axis = fallback - from * Vector3.Dot(fallback, from);
        if (axis.LengthSquared() < 0.000001f) axis = Vector3.Cross(from, Vector3.UnitZ);
        if (axis.LengthSquared() < 0.000001f) axis = Vector3.Cross(from, Vector3.UnitX);
        return Vector3.Transform(from, Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis),
            (float)(angle * amount)));
    }

    /// <summary>
    /// Chooses how far tail bones 45..81 blend from leaderRest headings toward baseline headings,
    /// given how far bone 44 has travelled forward. It tries 65 amounts from 0 to 1; each estimate
    /// is the furthest any bone's forward lead from the strike base exceeds the length pulled back
    /// along −forward, kept as a running maximum, plus 20 × amount. It returns the first amount
    /// whose estimate passes travel, interpolated from the previous step, or 1 if none does.
    /// </summary>
    private double PulledCoilAmount(Vector3[] baseline, Vector3 forward, Vector3 right, double travel)
    {
        var bestTravel = 0.0;
        var previousTravel = 0.0;
        var previousAmount = 0.0;
        for (var step = 0; step <= 64; step++)
        {
            var candidateAmount = step / 64.0;
            var candidateTravel = 0.0;
            var contact = 0.0;
            var plannedTravelUnwrapped = 0.0;
            for (var bone = 45; bone < BoneCount; bone++)
            {
                var topologyAngle = Math.Atan2(Vector3.Dot(leaderRest[bone] - leaderRest[bone - 1], right),
                                               Vector3.Dot(leaderRest[bone] - leaderRest[bone - 1], -forward));
                if (bone > 45) topologyAngle = Unwrap(topologyAngle, plannedTravelUnwrapped);
                plannedTravelUnwrapped = topologyAngle;
                var restAngle = Math.Atan2(Vector3.Dot(baseline[bone] - baseline[bone - 1], right),
                                           Vector3.Dot(baseline[bone] - baseline[bone - 1], -forward));
                candidateTravel -= Vector3.Distance(baseline[bone], baseline[bone - 1]) *
                    Math.Cos(topologyAngle + (restAngle - topologyAngle) * candidateAmount);
                var travelUntilThisStrike = Vector3.Dot(leaderRest[bone] - leaderRest[StrikeBase], forward);
                contact = Math.Max(contact, travelUntilThisStrike - candidateTravel);
            }
            bestTravel = Math.Max(bestTravel, contact);
            var projected = bestTravel + 20 * candidateAmount;
            if (projected > travel)
                return previousAmount + (candidateAmount - previousAmount) *
                    Math.Max(0, (travel - previousTravel) / (projected - previousTravel));
            previousTravel = projected;
            previousAmount = candidateAmount;
        }
        return 1;
    }

    /// <summary>
    /// Like FollowWeight but delayed by the glide: bone 0 holds the bite pose until 3.1 s and
    /// returns by 8 s, while bone 81 starts at 8.1 s and ends at 8 + 16·Smooth(1).
    /// </summary>
    internal static double BiteReturnWeight(JormRearSnapshot state, int bone)
    {
        var start = SurfaceGlideSeconds + TailReturnDelay * bone / 81.0;
        var end = 8 + 16 * JormungandrTestMotion.Smooth(bone / 81.0);
        return (1 - JormungandrTestMotion.Smooth((state.FollowTime - start) / (end - start))) * state.FollowFade;
    }

    private void BuildReturnFromBite(Vector3[] baseline, JormRearSnapshot state)
    {
        // Once per session, rebuilds the bite at full strength and unfaded, with follow and
        // settling cleared, from the session reference, and stores it as the pose to return from.
        if (!returnReady)
        {
            var stillOnBite = state;
            stillOnBite.FollowTime = 0; stillOnBite.FollowActive = false; stillOnBite.FollowFade = 1;
            stillOnBite.Settling = false; stillOnBite.Strength = 1;
            BuildHeadLedBite(flowReference, stillOnBite);
            Array.Copy(Points, biteReturnSeed, BoneCount);
            returnReady = true;
        }
        var baselineAngle = 0.0;
        var biteAngle = 0.0;
        // Each edge's heading and pitch are interpolated between the live baseline and the bite
        // seed using that bone's weight, at the baseline edge's length. The headings are unwrapped
        // along the chain so the blend turns the short way.
        for (var bone = 0; bone < BoneCount - 1; bone++)
        {
            var restrictedEdge = baseline[bone] - baseline[bone + 1];
            var biteEdge = biteReturnSeed[bone] - biteReturnSeed[bone + 1];
            var targetAngle = Math.Atan2(restrictedEdge.Z, restrictedEdge.X);
            var currentAngle = Math.Atan2(biteEdge.Z, biteEdge.X);
            if (bone == 0)
            {
                baselineAngle = targetAngle;
                biteAngle = Unwrap(currentAngle, targetAngle);
            }
            else
            {
                baselineAngle = Unwrap(targetAngle, baselineAngle);
                biteAngle = Unwrap(currentAngle, biteAngle);
            }
            var t = BiteReturnWeight(state, bone);
            var angle = baselineAngle + (biteAngle - baselineAngle) * t;
            var targetPitch = Math.Atan2(restrictedEdge.Y,
                                         Math.Sqrt(restrictedEdge.X * restrictedEdge.X + restrictedEdge.Z * restrictedEdge.Z));
            var currentPitch = Math.Atan2(biteEdge.Y,
                                          Math.Sqrt(biteEdge.X * biteEdge.X + biteEdge.Z * biteEdge.Z));
            var pitch = targetPitch + (currentPitch - targetPitch) * t;
            chainDeltas[bone] = new Vector3(
                (float)(Math.Cos(angle) * Math.Cos(pitch)), (float)Math.Sin(pitch),
                (float)(Math.Sin(angle) * Math.Cos(pitch))) * restrictedEdge.Length();
        }
        // Only edges of bones 1..64 that are partway through their return are limited, to 22°
        // against the previous edge, which stops kinks where returned and unreturned bones meet.
        // Edges fully on one pose keep their shape.
        for (var bone = 1; bone < 65; bone++)
        {
            var weight = BiteReturnWeight(state, bone);
            if (weight <= 0.001 || weight >= 0.999) continue;
            var length = chainDeltas[bone].Length();
            if (length < 0.001f || chainDeltas[bone - 1].LengthSquared() < 0.000001f) continue;
            var previous = Vector3.Normalize(chainDeltas[bone - 1]);
            var current = Vector3.Normalize(chainDeltas[bone]);
            var turn = Math.Acos(Math.Max(-1, Math.Min(1, Vector3.Dot(previous, current))));
            var limit = 22 * Math.PI / 180;
            if (turn <= limit) continue;
            var axis = Vector3.Cross(previous, current);
            if (axis.LengthSquared() <= 0.000001f) continue;
            chainDeltas[bone] = Vector3.Transform(previous,
                Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), (float)limit)) * length;
        }
        // Distance the live baseline head has moved since the session started.
        var walkStart = baseline[0] - flowReference[0];
        var surfaceHeading = SurfaceBiteHeading;
        if (surfaceHeading.LengthSquared() < 0.01f)
        {
            surfaceHeading = flowReference[0] - flowReference[1]; surfaceHeading.Y = 0;
            surfaceHeading = surfaceHeading.LengthSquared() > 0.01f ? Vector3.Normalize(surfaceHeading) : Vector3.UnitZ;
        }

        // The head glides up to 24 units along the surface heading over 3.8 s. From 2.5 s, over
        // 4.5 s, that glide offset is traded for the baseline's own travel, and height eases to
        // the baseline over 2.5 s, so the head rejoins the moving body.
        var walk = (float)(24 * JormungandrTestMotion.Smooth(state.FollowTime / 3.8));
        var handback = (float)JormungandrTestMotion.Smooth((state.FollowTime - 2.5) / 4.5);
        var walked = biteReturnSeed[0] + Vector3.Lerp(surfaceHeading * walk, walkStart, handback);
        walked.Y = biteReturnSeed[0].Y +
                   (baseline[0].Y - biteReturnSeed[0].Y) * (float)JormungandrTestMotion.Smooth(state.FollowTime / 2.5);
        // Bone 0 is then pulled to the baseline by its own weight, and each later bone hangs off
        // its predecessor by the rebuilt edge.
        Points[0] = Vector3.Lerp(baseline[0], walked, (float)BiteReturnWeight(state, 0));
        for (var bone = 1; bone < BoneCount; bone++)
            Points[bone] = Points[bone - 1] - chainDeltas[bone - 1];
        for (var bone = 0; bone < BoneCount; bone++)
        {
            var a = Math.Max(0, bone - 1);
            var b = Math.Min(BoneCount - 1, bone + 1);
            Rotations[bone] = FromTo(baseline[a] - baseline[b], Points[a] - Points[b]);
        }
        HeightCalibrated = false;
    }

    private void BuildHeadLedBite(Vector3[] baseline, JormRearSnapshot state)
    {
        // Also refreshes the cached leader pose, which overwrites Points before this method
        // rebuilds them.
        PrepareLeader();
        var forward = Vector3.Normalize(flowReference[0] - flowReference[1]); forward.Y = 0; forward = Vector3.Normalize(forward);
        var right = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, forward));
        var origin = Vector3.Normalize(leaderRest[0] - leaderRest[1]);
        var distance = Vector3.Distance(leaderRest[0], leaderImpact);
        var control0 = leaderRest[0] + origin * (float)(distance * 0.32);
        var control1 = leaderImpact - leaderImpactForward * (float)(distance * 0.28);
        // With Plunge as the parameter, the head travels a Bézier from the threat head to the
        // impact point. The control points sit 32% of the distance along the threat head's
        // direction and 28% back from the impact along its forward.
        var headGoal = Curve(leaderRest[0], control0, control1, leaderImpact, state.Plunge);
        var attackHeading = -CurveDirection(leaderRest[0], control0, control1, leaderImpact, state.Plunge);
        // While settling, FollowFade sets how much of the bite remains, and everything below is
        // lerped toward the baseline by it.
        var influence = state.Settling ? state.FollowFade : 1;
        Points[0] = Vector3.Lerp(baseline[0], headGoal, (float)influence);
        attackHeading = Vector3.Normalize(Vector3.Lerp(Vector3.Normalize(baseline[1] - baseline[0]), attackHeading,
                                                       (float)influence));
        // The head's horizontal offset from the threat pose. Each bone shares 35% of it, fading to
        // none at the tail.
        var initialSideOffset = headGoal - leaderRest[0]; initialSideOffset.Y = 0;
        var duckedUnder = false; var previousPlanOrigin = 0.0;
        var previousBodyOrigin = 0.0; var alongBody = 0.0;
        for (var bone = 1; bone < BoneCount; bone++)
        {
            var activeInfluence = state.Plunge * state.Strength;
            // How far the head has advanced, as Smooth of forward distance / 240. It is the same
            // for every bone and drives both the height handover and the pull toward the baseline
            // direction.
            var halfwayBoostedCurve = JormungandrTestMotion.Smooth(
                Math.Max(0, Vector3.Dot(headGoal - leaderRest[0], forward)) / 240.0);
            var sideInfluence = halfwayBoostedCurve;
            var planSide = initialSideOffset * (float)(0.35 * (1 - bone / (BoneCount - 1.0)));
            var plannedRaised = leaderRest[bone] + planSide;
            plannedRaised.Y = (float)(leaderRest[bone].Y +
                (baseline[bone].Y - leaderRest[bone].Y) * halfwayBoostedCurve);
            plannedRaised = Vector3.Lerp(plannedRaised, baseline[bone], (float)(1 - influence));
            var edgeLength = Vector3.Distance(baseline[bone], baseline[bone - 1]);
            var motionVector = plannedRaised - Points[bone - 1];
            if (motionVector.LengthSquared() < 0.000001f) motionVector = attackHeading;
            motionVector = Vector3.Normalize(motionVector);
            // Once the chain heading dips below −0.02 past bone 1, it stays ducked for the rest of
            // the loop. Bones up to StrikeBase then cannot climb steeper than a sine of 0.3 × (1 −
            // activeInfluence), e.g. 0.15 at half influence.
            if (bone > 1 && attackHeading.Y < -0.02f) duckedUnder = true;
            const double defaultFlatWordPitch = 0.3;
            var stableCeiling = defaultFlatWordPitch * (1 - activeInfluence);
            if (duckedUnder && bone <= StrikeBase && motionVector.Y > stableCeiling)
            {
                var level = new Vector3(motionVector.X, 0, motionVector.Z);
                if (level.LengthSquared() < 0.000001f) level = -forward;
                motionVector = Vector3.Normalize(level) * (float)Math.Sqrt(1 - stableCeiling * stableCeiling) +
                               Vector3.UnitY * (float)stableCeiling;
            }
            var settleWeight = halfwayBoostedCurve;
            motionVector = DirectionBlend(motionVector,
                Vector3.Normalize(baseline[bone] - baseline[bone - 1]), settleWeight, right);
            // Downward slopes are softened close to the floor: at zero clearance, activeInfluence
            // flattens them fully, and the effect fades out by 50 units of clearance.
            var floor = Math.Min(leaderRest[bone].Y, baseline[bone].Y);
            if (motionVector.Y < 0)
            {
                var clearance = Math.Max(0, Points[bone - 1].Y - floor);
                var softenedSlope = motionVector.Y * (1 - activeInfluence *
                    (1 - JormungandrTestMotion.Smooth(clearance / 50)));
                var lateral = new Vector3(motionVector.X, 0, motionVector.Z);
                if (lateral.LengthSquared() < 0.000001f) lateral = -forward;
                motionVector = Vector3.Normalize(lateral) * (float)Math.Sqrt(Math.Max(0,
                    1 - softenedSlope * softenedSlope)) + Vector3.UnitY * (float)softenedSlope;
            }
            // Headings of the threat and baseline edges in the session's forward/right frame, each
            // unwrapped against the previous bone so the interpolation below stays continuous.
            var planEdge = leaderRest[bone] - leaderRest[bone - 1];
            var baselineEdge = baseline[bone] - baseline[bone - 1];
            var planOrigin = Math.Atan2(Vector3.Dot(planEdge, right), Vector3.Dot(planEdge, -forward));
            var restOrigin = Math.Atan2(Vector3.Dot(baselineEdge, right), Vector3.Dot(baselineEdge, -forward));
            if (bone > 1)
            {
                while (planOrigin - previousPlanOrigin > Math.PI) planOrigin -= 2 * Math.PI;
                while (planOrigin - previousPlanOrigin < -Math.PI) planOrigin += 2 * Math.PI;
                while (restOrigin - previousBodyOrigin > Math.PI) restOrigin -= 2 * Math.PI;
                while (restOrigin - previousBodyOrigin < -Math.PI) restOrigin += 2 * Math.PI;
            }
            previousPlanOrigin = planOrigin;
            previousBodyOrigin = restOrigin;
            var bodyInfluence = sideInfluence;
            // Tail bones past StrikeBase use one pull amount, computed at bone 45 from 95% of bone
            // 44's forward travel, instead of the head-progress curve.
            if (bone > StrikeBase)
            {
                var travel = Math.Max(0, Vector3.Dot(Points[StrikeBase] - leaderRest[StrikeBase], forward));
                if (bone == StrikeBase + 1) alongBody = PulledCoilAmount(baseline, forward, right, travel * 0.95);
                bodyInfluence = alongBody;
            }
            // As influence drops, body influence is pushed toward 1, i.e. toward the baseline
            // heading.
            bodyInfluence = 1 - (1 - bodyInfluence) * influence;
            var heading = planOrigin + (restOrigin - planOrigin) * bodyInfluence;
            motionVector = (-forward * (float)Math.Cos(heading) + right * (float)Math.Sin(heading)) *
                           (float)Math.Sqrt(Math.Max(0, 1 - motionVector.Y * motionVector.Y)) +
                           Vector3.UnitY * motionVector.Y;
            // Bone 1 follows the attack heading exactly; each later bone may turn at most
            // MaxSpineTurn − 1.5·Plunge degrees from the previous edge.
            var turnedVector = bone == 1 ? attackHeading :
                LimitedTurn(attackHeading, motionVector, right, MaxSpineTurn - 1.5 * state.Plunge);
            // Bisection for the steepest descent angle from which a dive that flattens by 6° per
            // bone stays within the height above the floor. With no height to spare, the angle
            // shrinks toward 0 and the edge cannot descend.
            var excessDip = Math.Max(0, Points[bone - 1].Y - floor);
            var lowAngle = 0.0;
            var highAngle = Math.PI / 2;
            const double angleStep = 6 * Math.PI / 180;
            for (var trial = 0; trial < 20; trial++)
            {
                var candidate = (lowAngle + highAngle) * 0.5;
                var clearance = 0.0;
                for (var a = candidate; a > 0; a -= angleStep) clearance += edgeLength * Math.Sin(a);
                if (clearance > excessDip) highAngle = candidate; else lowAngle = candidate;
            }
            var desiredY = Math.Max(turnedVector.Y * edgeLength, -edgeLength * Math.Sin(lowAngle));
            desiredY = Math.Max(-edgeLength, Math.Min(edgeLength, desiredY));
            var horizontal = new Vector3(turnedVector.X, 0, turnedVector.Z);
            if (horizontal.LengthSquared() < 0.000001f) horizontal = -forward;
            // The horizontal part is rescaled so the edge keeps its baseline length after its
            // height is set.
            horizontal = Vector3.Normalize(horizontal) *
                         (float)Math.Sqrt(Math.Max(0, edgeLength * edgeLength - desiredY * desiredY));
            var delta = horizontal + Vector3.UnitY * (float)desiredY;
            Points[bone] = Points[bone - 1] + delta;
            // The next bone's turn limit is measured against this edge.
            attackHeading = Vector3.Normalize(delta);
        }

        // In the first 30% of the plunge, the chain is blended back toward the threat pose, to the
        // full threat pose at Plunge 0 and influence 1. BlendChain reads all edges before writing,
        // so writing its output into Points in place works.
        if (state.Plunge < 0.3)
            BlendChain(leaderRest, Points, 1 - (1 - JormungandrTestMotion.Smooth(state.Plunge / 0.3)) * influence, 0, Points);
        // Second pass: each bone is lifted to at least the baseline height, with the vertical step
        // capped at one edge length and the horizontal part rescaled to keep the length.
        for (var bone = 1; bone < BoneCount; bone++)
        {
            var floor = Math.Max(Points[bone].Y, baseline[bone].Y);
            var length = Vector3.Distance(baseline[bone], baseline[bone - 1]);
            var height = Math.Max(-length, Math.Min(length, floor - Points[bone - 1].Y));
            var lateral = Points[bone] - Points[bone - 1]; lateral.Y = 0;
            if (lateral.LengthSquared() < 0.000001f) lateral = -forward;
            Points[bone] = Points[bone - 1] + Vector3.Normalize(lateral) * (float)Math.Sqrt(Math.Max(0, length * length - height * height)) +
                           Vector3.UnitY * (float)height;
        }
        for (var bone = 0; bone < BoneCount; bone++)
        {
            var a = Math.Max(0, bone - 1); var b = Math.Min(BoneCount - 1, bone + 1);
            Rotations[bone] = FromTo(baseline[a] - baseline[b], Points[a] - Points[b]);
        }
        HeightCalibrated = false;
    }

    /// <summary>
    /// Weight ≤ 0 copies from and ≥ 1 copies to, before any follow weighting. Otherwise each edge's
    /// heading and pitch are interpolated at from's edge length, with per-bone FollowWeight
    /// replacing the weight while follow is active. The anchor is then lerped and the chain is
    /// rebuilt outward in both directions.
    /// </summary>
    private void BlendChain(Vector3[] from, Vector3[] to, double weight, int anchor, Vector3[] output,
        JormRearSnapshot follow = default)
    {
        if (weight <= 0)
        {
            Array.Copy(from, output, BoneCount);
            return;
        }
        if (weight >= 1)
        {
            Array.Copy(to, output, BoneCount);
            return;
        }
        var previousOrigin = 0.0;
        var previousEnd = 0.0;
        for (var bone = 0; bone < BoneCount - 1; bone++)
        {
            var restEdge = from[bone] - from[bone + 1];
            var planEdge = to[bone] - to[bone + 1];
            var restOrigin = Math.Atan2(restEdge.Z, restEdge.X);
            var planOrigin = Math.Atan2(planEdge.Z, planEdge.X);
            if (bone == 0)
            {
                previousOrigin = restOrigin;
                previousEnd = Unwrap(planOrigin, restOrigin);
            }
            else
            {
                previousOrigin = Unwrap(restOrigin, previousOrigin);
                previousEnd = Unwrap(planOrigin, previousEnd);
            }
            var edgeInfluence = follow.FollowActive ? FollowWeight(follow, bone) : weight;
            var angle = previousOrigin + (previousEnd - previousOrigin) * edgeInfluence;
            var restPitch = Math.Atan2(restEdge.Y, Math.Sqrt(restEdge.X * restEdge.X + restEdge.Z * restEdge.Z));
            var planPitch = Math.Atan2(planEdge.Y, Math.Sqrt(planEdge.X * planEdge.X + planEdge.Z * planEdge.Z));
            var pitch = restPitch + (planPitch - restPitch) * edgeInfluence;
            chainDeltas[bone] = new Vector3((float)(Math.Cos(angle) * Math.Cos(pitch)), (float)Math.Sin(pitch),
                (float)(Math.Sin(angle) * Math.Cos(pitch))) * restEdge.Length();
        }
        var anchorWeight = follow.FollowActive ? FollowWeight(follow, anchor) : weight;
        output[anchor] = Vector3.Lerp(from[anchor], to[anchor], (float)anchorWeight);
        for (var bone = anchor - 1; bone >= 0; bone--) output[bone] = output[bone + 1] + chainDeltas[bone];
        for (var bone = anchor + 1; bone < BoneCount; bone++) output[bone] = output[bone - 1] - chainDeltas[bone - 1];
    }

    /// <summary>The known raised tail, half-twisted coil and far-side downward S-curve.</summary>
    private void BuildHighFinale(Vector3[] baseline, JormRearSnapshot state)
    {
        // The start pose is the plain coil at full strength, with no finale, threat or plunge.
        BuildCoilGeometry(baseline, new JormRearSnapshot { Strength = 1 }, 1);
        Array.Copy(Points, gatheredRest, BoneCount);
        var forward = baseline[CoilBase - 1] - baseline[CoilBase]; forward.Y = 0;
        if (forward.LengthSquared() < 0.000001f) forward = Vector3.UnitZ;
        forward = Vector3.Normalize(forward);
        var right = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, forward));
        // Bone 44 stays at its coiled position; the arch is built toward the head from it and the
        // spiral toward the tail.
        strikeTarget[StrikeBase] = gatheredRest[StrikeBase];
        var archRun = 0.0;
        for (var bone = 0; bone < StrikeBase; bone++)
        {
            upperArcHigh[bone] = archRun;
            archRun += Vector3.Distance(baseline[bone], baseline[bone + 1]);
        }
        var lowDrop = 0.0;
        // Bisects the drop so the arched head ends ImpactPivotRise above the pivot; a larger drop
        // bends more of the neck down and lowers the rise.
        var highDrop = Math.Max(1, archRun - CrownLength);
        for (var trial = 0; trial < 40; trial++)
        {
            var middle = (lowDrop + highDrop) * 0.5;
            if (ArchRise(baseline, middle) > ImpactPivotRise) lowDrop = middle; else highDrop = middle;
        }
        var archDrop = (lowDrop + highDrop) * 0.5;
        for (var bone = StrikeBase - 1; bone >= 0; bone--)
        {
            var length = Vector3.Distance(baseline[bone], baseline[bone + 1]);
            var centre = upperArcHigh[bone] + length * 0.5;
            var raise = HighPitch(bone, centre, 1);
            var fall = ArchPitch(bone, centre, archDrop);
            // Each edge's pitch blends from the raised HighPitch toward the arched ArchPitch as
            // Plunge grows.
            var angle = (raise + (fall - raise) * state.Plunge) * Math.PI / 180;
            strikeTarget[bone] = strikeTarget[bone + 1] +
                (forward * (float)Math.Cos(angle) + Vector3.UnitY * (float)Math.Sin(angle)) * (float)length;
        }

        // atan2(26, 7) is about 75°. This rotates the spiral's frame relative to forward and right
        // before it is laid down.
        var planAngle = Math.Atan2(CoilRadius, CoilGrowth);
        var planForward = -(float)Math.Cos(planAngle) * forward + (float)Math.Sin(planAngle) * right;
        var planRight = -(float)Math.Sin(planAngle) * forward - (float)Math.Cos(planAngle) * right;
        var travelledAngle = 0.0;
        var restAngle = 0.0; var plannedAngle = 0.0;
        for (var bone = StrikeBase + 1; bone < BoneCount; bone++)
        {
            var length = Vector3.Distance(baseline[bone], baseline[bone - 1]);
            var begin = Spiral(travelledAngle);
            var low = travelledAngle;
            // Bisects the spiral angle whose chord from the previous point equals the baseline
            // edge length. The bracket starts from two radians' worth of edge length at the base
            // radius.
            var high = travelledAngle + length / CoilRadius * 2;
            for (var trial = 0; trial < 36; trial++)
            {
                var middle = (low + high) * 0.5;
                if (Vector3.Distance(begin, Spiral(middle)) < length) low = middle; else high = middle;
            }
            travelledAngle = (low + high) * 0.5;
            var relative = Spiral(travelledAngle) - begin;
            var planned = planForward * relative.X + planRight * relative.Z;
            var measured = Math.Atan2(baseline[bone].Z - baseline[bone - 1].Z,
                                      baseline[bone].X - baseline[bone - 1].X);
            var plan = Math.Atan2(planned.Z, planned.X);
            if (bone == StrikeBase + 1) { restAngle = measured; plannedAngle = Unwrap(plan, measured); }
            else { restAngle = Unwrap(measured, restAngle); plannedAngle = Unwrap(plan, plannedAngle); }

            // progress runs from 1/37 at bone 45 to 1 at bone 81.
            var progress = (bone - StrikeBase) / 37.0;
            // Tail bones join the plunge later: at bone 81 this becomes Smooth((Plunge − 0.45) /
            // 0.55).
            var ready = JormungandrTestMotion.Smooth((state.Plunge - 0.45 * progress) / (1 - 0.45 * progress));
            var twist = 0.12 * state.Load * JormungandrTestMotion.Smooth(progress / 0.25);
            // The spiral's hold on the tail weakens by up to 0.12·Load of twist and 0.4 of
            // readiness, e.g. 0.48 with both full. Pitch flattens as influence rises, because the
            // plan is flat.
            var influence = 1 - twist - 0.4 * ready;
            var heading = restAngle + (plannedAngle - restAngle) * influence;
            var restPitch = Math.Atan2(baseline[bone].Y - baseline[bone - 1].Y,
                Math.Sqrt((baseline[bone].X - baseline[bone - 1].X) * (baseline[bone].X - baseline[bone - 1].X) +
                          (baseline[bone].Z - baseline[bone - 1].Z) * (baseline[bone].Z - baseline[bone - 1].Z)));
            var pitch = restPitch * (1 - influence);
            var edge = new Vector3((float)(Math.Cos(heading) * Math.Cos(pitch)), (float)Math.Sin(pitch),
                (float)(Math.Sin(heading) * Math.Cos(pitch)));
            strikeTarget[bone] = strikeTarget[bone - 1] + edge * (float)length;
        }
        // Threat moves the coil toward the strike target. Strength then blends that in from the
        // baseline, with per-bone follow weights during follow, and pivot StrikeBase is held at
        // each step.
        BlendChain(gatheredRest, strikeTarget, state.Threat, StrikeBase, strikeMixed);
        BlendChain(baseline, strikeMixed, state.Strength, StrikeBase, Points, state);
        for (var bone = 0; bone < BoneCount; bone++)
        {
            var a = Math.Max(0, bone - 1); var b = Math.Min(BoneCount - 1, bone + 1);
            Rotations[bone] = FromTo(baseline[a] - baseline[b], Points[a] - Points[b]);
        }
        HeightCalibrated = false;
    }

    private void BuildCoilGeometry(Vector3[] baseline, JormRearSnapshot state, double strength)
    {
        // Bone 26 stays at its baseline position, and both halves are built out from it.
        Points[CoilBase] = baseline[CoilBase];
        var forward = baseline[CoilBase - 1] - baseline[CoilBase]; forward.Y = 0;
        if (forward.LengthSquared() < 0.000001f) forward = Vector3.UnitZ;
        forward = Vector3.Normalize(forward);
        var right = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, forward));
        var planAngle = Math.Atan2(CoilRadius, CoilGrowth);
        var planForward = -(float)Math.Cos(planAngle) * forward + (float)Math.Sin(planAngle) * right;
        var planRight = -(float)Math.Sin(planAngle) * forward - (float)Math.Cos(planAngle) * right;

        var beginning = Spiral(0);
        var travelledAngle = 0.0;
        coilTarget[CoilBase] = baseline[CoilBase];
        for (var bone = CoilBase + 1; bone < BoneCount; bone++)
        {
            var length = Vector3.Distance(baseline[bone], baseline[bone - 1]);
            var begin = Spiral(travelledAngle);
            var low = travelledAngle;
            var high = travelledAngle + length / CoilRadius * 2;
            for (var trial = 0; trial < 36; trial++)
            {
                var middle = (low + high) * 0.5;
                if (Vector3.Distance(begin, Spiral(middle)) < length) low = middle; else high = middle;
            }
            travelledAngle = (low + high) * 0.5;
            var relative = Spiral(travelledAngle) - beginning;
            // The spiral is laid relative to its own start point, so coilTarget[26] lies exactly
            // on the baseline base.
            coilTarget[bone] = baseline[CoilBase] + planForward * relative.X + planRight * relative.Z;
        }

        var maximumHeight = 1.0;
        // In a finale, bisects the rear scale in [0, 1] at which the column, bent fully at the
        // head, rises ImpactPivotRise. Plunge moves archStrength from 1 toward that scale.
        if (state.Finale)
        {
            var low = 0.0;
            var high = 1.0;
            for (var trial = 0; trial < 36; trial++)
            {
                var middle = (low + high) * 0.5;
                if (UpperRise(baseline, middle, 1) < ImpactPivotRise) low = middle; else high = middle;
            }
            maximumHeight = (low + high) * 0.5;
        }
        var archStrength = 1 + (maximumHeight - 1) * state.Plunge;
        var upperRun = 0.0;
        for (var bone = 0; bone < CoilBase; bone++)
        {
            upperRun += Vector3.Distance(baseline[bone], baseline[bone + 1]);
            upperArc[bone] = upperRun;
        }
        for (var bone = CoilBase - 1; bone >= 0; bone--)
        {
            var length = Vector3.Distance(baseline[bone], baseline[bone + 1]);
            var centre = upperArc[bone] - length * 0.5;
            // Edge midpoint distance from the head; Threat sets how strongly the head end bends
            // down.
            var angle = UpperPitch(bone, centre, archStrength, state.Threat) * Math.PI / 180;
            var edge = forward * (float)Math.Cos(angle) + Vector3.UnitY * (float)Math.Sin(angle);
            coilTarget[bone] = coilTarget[bone + 1] + edge * (float)length;
        }
        // Actual column edges are baseline edges rotated toward the target edges by strength, so
        // they keep the baseline's lengths.
        for (var bone = CoilBase - 1; bone >= 0; bone--)
            Points[bone] = Points[bone + 1] + BlendDirection(baseline[bone] - baseline[bone + 1],
                coilTarget[bone] - coilTarget[bone + 1], strength);

        var restAngle = 0.0;
        var plannedAngle = 0.0;
        for (var bone = CoilBase + 1; bone < BoneCount; bone++)
        {
            var restEdge = baseline[bone] - baseline[bone - 1];
            var planEdge = coilTarget[bone] - coilTarget[bone - 1];
            var measured = Math.Atan2(restEdge.Z, restEdge.X);
            var plan = Math.Atan2(planEdge.Z, planEdge.X);
            if (bone == CoilBase + 1)
            {
                restAngle = measured;
                plannedAngle = Unwrap(plan, measured);
            }
            else
            {
                restAngle = Unwrap(measured, restAngle);
                plannedAngle = Unwrap(plan, plannedAngle);
            }
            // Tail edges interpolate heading and pitch toward the spiral by strength, with the
            // plunge loosening the spiral by up to 40%.
            var influence = strength * (1 - 0.4 * state.Plunge);
            var angle = restAngle + (plannedAngle - restAngle) * influence;
            var restPitch = Math.Atan2(restEdge.Y, Math.Sqrt(restEdge.X * restEdge.X + restEdge.Z * restEdge.Z));
            var planPitch = Math.Atan2(planEdge.Y, Math.Sqrt(planEdge.X * planEdge.X + planEdge.Z * planEdge.Z));
            var pitch = restPitch + (planPitch - restPitch) * influence;
            var edge = new Vector3((float)(Math.Cos(angle) * Math.Cos(pitch)), (float)Math.Sin(pitch),
                (float)(Math.Sin(angle) * Math.Cos(pitch)));
            Points[bone] = Points[bone - 1] + edge * restEdge.Length();
        }
        for (var bone = 0; bone < BoneCount; bone++)
        {
            var a = Math.Max(0, bone - 1);
            var b = Math.Min(BoneCount - 1, bone + 1);
            Rotations[bone] = FromTo(baseline[a] - baseline[b], Points[a] - Points[b]);
        }
        HeightCalibrated = false;
    }

    /// <summary>
    /// Lays the spine around center at a radius of body length / 4.65, at least 56. The head starts
    /// π/4 past the exit's horizontal angle and each bone follows by arc length, the direction set
    /// by clockwise. Example: 400 units of length gives radius ≈ 86. The first 19 bones are lifted
    /// by up to 15, and goals are lerped from the baseline by strength; instance state is not
    /// touched.
    /// </summary>
    internal static void BuildShipRing(Vector3[] baseline, Vector3[] goals, Vector3 center, Vector3 exit,
                                       bool clockwise, double strength)
    {
        var travelled = 0.0;
        for (var bone = 1; bone < BoneCount; bone++)
            travelled += Vector3.Distance(baseline[bone], baseline[bone - 1]);
        var radius = Math.Max(56, travelled / 4.65);
        var enter = Math.Atan2(exit.Z, exit.X);
        var direction = clockwise ? 1 : -1;
        var bodyStart = 0.0;
        for (var bone = 0; bone < BoneCount; bone++)
        {
            if (bone > 0) bodyStart += Vector3.Distance(baseline[bone], baseline[bone - 1]);
            var angle = enter + direction * ((Math.PI / 4) + bodyStart / radius);
            var relief = (float)(15.0 * (1 - JormungandrTestMotion.Smooth(bone / 19.0)));
            var ringPoint = center + new Vector3((float)(Math.Cos(angle) * radius), relief,
                                                (float)(Math.Sin(angle) * radius));
            goals[bone] = Vector3.Lerp(baseline[bone], ringPoint, (float)strength);
        }
    }

    /// <summary>At rest this reproduces the captured 82-bone pose; active postposes from that fixed rest.</summary>
    internal void Build(Vector3[] baseline, JormRearSnapshot state)
    {
        // Points are reset to the baseline and rotations to identity first, so an absent snapshot
        // yields exactly the baseline.
        if (baseline == null || baseline.Length != BoneCount) throw new ArgumentException("Expected 82 spine points");
        for (var bone = 0; bone < BoneCount; bone++)
        {
            Points[bone] = baseline[bone];
            Rotations[bone] = Quaternion.Identity;
        }
        if (!state.Present) return;
        if (state.Profile.Coiled)
        {
            BuildCoil(baseline, state);
            return;
        }

        // The rearing path: arc distances feed Pitch, and the peak pitch is searched once per
        // profile.
        arc[0] = 0;
        for (var bone = 1; bone < BoneCount; bone++) arc[bone] = arc[bone - 1] + Vector3.Distance(baseline[bone], baseline[bone - 1]);
        var profile = Array.IndexOf(Profiles, state.Profile);
        if (profile < 0) throw new ArgumentException("Unknown posture profile");
        // 48-step bisection over 0..88° for the peak whose Rise reaches Height. If even 88° falls
        // short, calibrated stays false and the peak ends near 88.
        if (peaks[profile] < 0)
        {
            var low = 0.0;
            var high = 88.0;
            calibrated[profile] = Rise(baseline, state.Profile, high) >= state.Profile.Height;
            for (var trial = 0; trial < 48; trial++)
            {
                var middle = (low + high) * 0.5;
                if (Rise(baseline, state.Profile, middle) < state.Profile.Height) low = middle; else high = middle;
            }
            peaks[profile] = (low + high) * 0.5;
        }
        HeightCalibrated = calibrated[profile];

        // Working from the anchor toward the head, each baseline edge is rotated about the
        // horizontal axis perpendicular to it by the scaled pitch. Vertical edges fall back to the
        // X axis; bones 56..81 keep their baseline positions.
        for (var bone = Anchor - 1; bone >= 0; bone--)
        {
            var edge = baseline[bone] - baseline[bone + 1];
            var horizontal = new Vector3(edge.X, 0, edge.Z);
            var axis = horizontal.LengthSquared() > 0.000001f
                ? Vector3.Normalize(Vector3.Cross(Vector3.UnitY, horizontal))
                : Vector3.UnitX;
            var angle = Pitch(state.Profile, (arc[bone] + arc[bone + 1]) / 2, peaks[profile]) * state.Strength;
            var rotation = Quaternion.CreateFromAxisAngle(axis, (float)(-angle * Math.PI / 180));
            Points[bone] = Points[bone + 1] + Vector3.Transform(edge, rotation);
        }
        for (var bone = 0; bone < BoneCount; bone++)
        {
            var a = Math.Max(0, bone - 1);
            var b = Math.Min(BoneCount - 1, bone + 1);
            Rotations[bone] = FromTo(baseline[a] - baseline[b], Points[a] - Points[b]);
        }
    }
}
