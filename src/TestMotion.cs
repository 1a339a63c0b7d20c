/*
 * Computes procedural per-bone pose offsets for an 82-bone serpent chain from timed action
 * definitions, plus three small threshold checks for rider and head placement. Sample is the entry
 * point: it follows a MotionSource redirect, rejects out-of-range input, then dispatches on the id
 * prefix or exact id to a shaping routine. Each routine builds windup, active and recovery
 * envelopes from Smooth and masks them by bone position. JormungandrTestPose sums Sample over all
 * running actions on top of a snapshot captured by Release. It fades that snapshot out over
 * ReleaseSeconds, or over RollReleaseSeconds for the Roll channel.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace JormungandrWorldSerpent
{
    internal static class JormRiderRenderRules
    {
        /// <summary>
        /// Moves a point rigidly attached to the physical body into the render pose and returns the
        /// displacement. It expresses the point in the physical body's local frame, then re-applies
        /// the render rotation and position. Example: physical pose at the origin, both rotations
        /// identity, render position (1,0,0), point (0,2,0) gives offset (1,0,0), which is
        /// accepted.
        /// </summary>
        internal static bool Offset(Vector3 physicalPosition, Quaternion physicalRotation,
            Vector3 renderPosition, Quaternion renderRotation, Vector3 point, float age,
            out Vector3 offset)
        {
            // Every false return leaves offset at zero, so callers may apply it unconditionally.
            offset = Vector3.Zero;
            // The explicit NaN test is needed because NaN fails every comparison and would
            // otherwise pass the 0 to 0.08 range check.
            if (float.IsNaN(age) || age < 0f || age > 0.08f) return false;
            Vector3 localPoint = Vector3.Transform(point - physicalPosition,
                Quaternion.Inverse(physicalRotation));
            Vector3 shifted = renderPosition + Vector3.Transform(localPoint, renderRotation) - point;
            // A squared length above 9 means the shift is longer than 3 units. NaN components are
            // tested separately because NaN > 9 is false.
            if (float.IsNaN(shifted.X) || float.IsNaN(shifted.Y) || float.IsNaN(shifted.Z)
                || shifted.LengthSquared() > 9f) return false;
            offset = shifted;
            return true;
        }
    }

    internal static class JormHeadAscentRules
    {
        /// <summary>
        /// True when bone lies in [-0.05, 1.25] and either named is false or neck is true. The
        /// non-short-circuit | evaluates both operands but gives the same result as ||.
        /// </summary>
        internal static bool StartSection(double bone, bool named, bool neck)
        {
            return bone >= -0.05 && bone <= 1.25 && (!named | neck);
        }
    }

    internal static class JormRiderStandRules
    {
        /// <summary>
        /// Returns -along, a positive push, only for a small backward value along in [-0.08, 0).
        /// All other gates must also pass: relative speed at most 0.08, velocity at most 1.5, input
        /// at most 0.01 (the squares are compared), normalY at least 0.9 and slide at most 0.05.
        /// Example: along = -0.05 with all gates passing returns 0.05. Any failed gate returns 0.
        /// </summary>
        internal static float ReverseCorrection(float along, float relativeSquared,
            float velocitySquared, float inputSquared, float normalY, float slide)
        {
            if (float.IsNaN(along) || along >= 0f || along < -0.08f
                || relativeSquared > 0.0064f || velocitySquared > 2.25f
                || inputSquared > 0.0001f || normalY < 0.9f || slide > 0.05f)
            {
                return 0f;
            }
            return -along;
        }
    }

    /// <summary>Road-test action animations. 0 is the head, 81 the final tip.</summary>
    internal struct JormTestOffset
    {
        /// <summary>
        /// Eight independent channels. Roll is in degrees, as produced by RollAngle and SunRoll.
        /// </summary>
        internal double Forward, Up, Side, Pitch, Yaw, Roll, Jaw, BodyRoll;
        /// <summary>
        /// Channel-wise sum, used to stack the contributions of several running actions.
        /// </summary>
        internal static JormTestOffset Add(JormTestOffset a, JormTestOffset b)
        {
            return new JormTestOffset { Forward = a.Forward + b.Forward,
                Up = a.Up + b.Up, Side = a.Side + b.Side, Pitch = a.Pitch + b.Pitch,
                Yaw = a.Yaw + b.Yaw, Roll = a.Roll + b.Roll, Jaw = a.Jaw + b.Jaw,
                BodyRoll = a.BodyRoll + b.BodyRoll };
        }
        /// <summary>
        /// Multiplies every channel, including Roll, by one factor. It is used for release fades
        /// and localized weighting.
        /// </summary>
        internal JormTestOffset Scale(double value)
        {
            return new JormTestOffset { Forward = Forward * value, Up = Up * value,
                Side = Side * value, Pitch = Pitch * value, Yaw = Yaw * value,
                Roll = Roll * value, Jaw = Jaw * value, BodyRoll = BodyRoll * value };
        }
    }

    internal static class JormungandrTestMotion
    {
        /// <summary>
        /// Bones are indexed 0 (head) to 81 (tip). Sample returns zero outside this range, and the
        /// pose class sizes its snapshot array from it.
        /// </summary>
        internal const int BoneCount = 82;
        /// <summary>
        /// Fade time for non-roll channels after Release. Roll fades over the longer
        /// RollReleaseSeconds.
        /// </summary>
        internal const double ReleaseSeconds = 0.8;
        internal const double RollReleaseSeconds = 6.0;
        /// <summary>
        /// Id strings shared by the Body and Extremity switches. Their prefixes also route them in
        /// Sample.
        /// </summary>
        internal const string BackWave = "Body_Rueckenwelle";
        internal const string Flank = "Body_Flankenschlag";
        internal const string Scrape = "Body_Abstreifen";
        internal const string Slam = "Body_Bodyslam";
        internal const string SwimBite = "Head_Biss";
        internal const string HeadShove = "Head_Kopfstoss";
        internal const string HeadFeint = "Head_Scheinbiss";
        internal const string TailHammer = "Tail_Hammerschlag";
        internal const string TailSweep = "Tail_Sichelschlag";
        internal const string TailTwist = "Tail_Abschuetteln";
        /// <summary>
        /// Clamps t to [0,1], then applies smoothstep 3t²−2t³, which has zero slope at both ends.
        /// Example: 0.25 gives 0.15625 and 0.5 gives 0.5. Because of the clamp, Smooth((elapsed −
        /// start)/len) is 0 before start and 1 after start+len. That ramp pattern is used
        /// throughout the file.
        /// </summary>
        internal static double Smooth(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Wraps an angle into [-180, 180). Example: 270 gives 270 − 360·floor(450/360) = -90, and
        /// 360 gives 0.
        /// </summary>
        internal static double SignedRoll(double angle)
        {
            return angle - 360.0 * Math.Floor((angle + 180.0) / 360.0);
        }
        /// <summary>
        /// Eases from 0 to 360 degrees over duration: an eased start over ramp seconds, a constant
        /// rate, then a mirrored eased stop. The ease term t³−0.5t⁴ reaches half of rate·ramp with
        /// slope rate at t=1, so both joins are continuous in angle and speed. Example: duration 8
        /// gives ramp 2 and rate 60, so elapsed 1 gives 11.25 and elapsed 4 gives 180.
        /// </summary>
        internal static double RollAngle(double elapsed, double duration)
        {
            if (elapsed <= 0.0) return 0.0;
            if (elapsed >= duration) return 360.0;
            double ramp = Math.Min(3.0, duration / 4.0);
            double rate = 360.0 / (duration - ramp);
            if (elapsed < ramp)
            {
                double t = elapsed / ramp;
                return rate * ramp * (t * t * t - 0.5 * t * t * t * t);
            }
            if (elapsed <= duration - ramp) return rate * (elapsed - ramp * 0.5);
            double remain = (duration - elapsed) / ramp;
            return 360.0 - rate * ramp * (remain * remain * remain - 0.5 * remain * remain * remain * remain);
        }
        /// <summary>
        /// Returns a sin² bump over bones strictly between start and end. It is 0 at and beyond
        /// both limits and peaks at 1 midway. Example: Window(bone, 21, 72) at bone 46 is about
        /// 0.999.
        /// </summary>
        private static double Window(int bone, int start, int end)
        {
            if (bone <= start || bone >= end) return 0;
            double u = (bone - start) / (double)(end - start);
            double s = Math.Sin(Math.PI * u);
            return s * s;
        }
        /// <summary>
        /// Holds at bone 7 until 1.8 s, then moves linearly to bone 83 at 6.0 s. Bone 83 lies past
        /// the last bone, so the bump fully leaves the tail.
        /// </summary>
        internal static double WaveCenter(double elapsed)
        {
            return 7 + 76 * Math.Max(0, Math.Min(1, (elapsed - 1.8) / 4.2));
        }
        /// <summary>
        /// ready rises across the windup, active rises across the active span, and release falls
        /// across recovery. The product therefore returns to zero at the end of the action. The
        /// body mask covers bones 21 to 72.
        /// </summary>
        private static JormTestOffset Body(JormActionDefinition spec, double elapsed, int bone)
        {
            double release = 1 - Smooth((elapsed - spec.Windup - spec.Active) / spec.Recovery);
            double active = Smooth((elapsed - spec.Windup) / spec.Active);
            double ready = Smooth(elapsed / spec.Windup);
            double body = Window(bone, 21, 72);
            switch (spec.Id)
            {
                case BackWave:
                    // A bump with a half-width of 10 bones that follows WaveCenter. Example: at
                    // elapsed 3.0 the center is about 28.7, so bone 30 gets about 0.955.
                    double moving = 1 - Smooth(Math.Abs(bone - WaveCenter(elapsed)) / 10);
                    // Ramps in over the first 8 bones and drops to 35% over bones 68 to 81.
                    double saddle = Smooth(bone / 8.0) * (1 - 0.65 * Smooth((bone - 68) / 13.0));
                    // A small lift of 2 during windup gives way, as active rises, to the
                    // travelling wave of up to 20.
                    return new JormTestOffset { Up = saddle * (2 * ready * (1 - active) + 20 * moving * ready) * release };
                case Flank:
                    // Side swings to -13 during windup, then reaches +23 (−13+36) at full active.
                    return new JormTestOffset { Side = body * ready * (-13 + 36 * active) * release };
                case Scrape:
                    // At least 0.24 at the head and tip, rising to 1 mid-body.
                    double sweep = 0.24 + 0.76 * Window(bone, 0, 81);
                    // BodyRoll peaks at 96 (27+69) before recovery fades it.
                    return new JormTestOffset { BodyRoll = sweep * (27 * ready + 69 * active) * release };
                case Slam:
                    // Rises over a fixed 2.8 s regardless of Windup, and unwinds as active rises.
                    double coil = Smooth(elapsed / 2.8) * (1 - active);
                    // The sign flips at bone 41, where (bone−9)/64 reaches 0.5. Bones ahead of it
                    // move backward, and bones behind it move forward.
                    double settle = 16 * coil * coil * (1 - 2 * Smooth((bone - 9) / 64.0));
                    return new JormTestOffset { Up = Window(bone, 2, 79) * 42 * coil, Forward = -settle };
                default:
                    return new JormTestOffset();
            }
        }
        /// <summary>
        /// headLimb is 1 at bone 0 and 0 from bone 17. tailLimb is 0 up to bone 61 and 1 at bone
        /// 81. Both carry the recovery fade. The windup term never falls back, so recovery alone
        /// returns the pose to zero. Jaw acts only on bone 0 and closes as active rises.
        /// </summary>
        private static JormTestOffset Extremity(JormActionDefinition spec, double elapsed, int bone)
        {
            double windup = Smooth(elapsed / spec.Windup);
            double active = Smooth((elapsed - spec.Windup) / spec.Active);
            double recovery = 1 - Smooth((elapsed - spec.Windup - spec.Active) / spec.Recovery);
            double headLimb = (1 - Smooth(bone / 17.0)) * recovery;
            double tailLimb = Smooth((bone - 61) / 20.0) * recovery;
            switch (spec.Id)
            {
                case SwimBite:
                    return new JormTestOffset { Forward = headLimb * (-11 * windup + 32 * active),
                        Up = headLimb * (10 * windup - 11 * active),
                        Pitch = headLimb * (-12 * windup + 27 * active),
                        Jaw = bone == 0 ? 58 * headLimb * windup * (1 - active) : 0 };
                case HeadShove:
                    return new JormTestOffset { Side = headLimb * (-8 * windup + 24 * active),
                        Yaw = headLimb * (-21 * windup + 55 * active),
                        Up = headLimb * 5 * windup, Forward = headLimb * 7 * active };
                case HeadFeint:
                    // Completes within the first 35% of the active span. Forward therefore
                    // overshoots early and settles at −6+15−13 = −4 once active is full.
                    double snap = Smooth((elapsed - spec.Windup) / (spec.Active * 0.35));
                    return new JormTestOffset { Forward = headLimb * (-6 * windup + 15 * snap - 13 * active),
                        Up = headLimb * (9 * windup - 8 * snap + 6 * active),
                        Jaw = bone == 0 ? 48 * headLimb * windup * (1 - active) : 0 };
                case TailHammer:
                    // Up goes from +32 at the end of windup to −3 at full active. Pitch returns to
                    // 0 once active catches up with windup.
                    return new JormTestOffset { Up = tailLimb * (32 * windup - 35 * active),
                        Pitch = tailLimb * 22 * (windup - active) };
                case TailSweep:
                    return new JormTestOffset { Up = tailLimb * (6 * windup + 3 * active),
                        Side = tailLimb * (-22 * windup + 51 * active) };
                case TailTwist:
                    // BodyRoll peaks at 137 (31+106).
                    return new JormTestOffset { BodyRoll = tailLimb * (31 * windup + 106 * active),
                        Up = tailLimb * 9 * windup };
                default:
                    return new JormTestOffset();
            }
        }
        /// <summary>
        /// Exact-id table for the Rage_ family. The head mask fades to 0 by bone 19, and the tail
        /// mask runs from bone 60 to bone 81. Both include the recovery fade.
        /// </summary>
        private static JormTestOffset RageSkill(JormActionDefinition spec, double elapsed, int bone)
        {
            double ready = Smooth(elapsed / spec.Windup);
            double active = Smooth((elapsed - spec.Windup) / spec.Active);
            double release = 1 - Smooth((elapsed - spec.Windup - spec.Active) / spec.Recovery);
            double head = (1 - Smooth(bone / 19.0)) * release;
            double tail = Smooth((bone - 60) / 21.0) * release;
            switch (spec.Id)
            {
                case "Rage_Salve":
                    // After windup, cos⁴ pulses with a 0.75 s period: it is 1 at each multiple of
                    // 0.75 s and 0 halfway between.
                    double blink = elapsed < spec.Windup ? 0 : Math.Pow(
                        Math.Cos(Math.PI * (elapsed - spec.Windup) / 0.75), 4) * release;
                    // Before windup lid follows ready, which reaches 1 at windup, where cos⁴(0) is
                    // also 1. The jaw therefore does not jump at the switch.
                    double lid = elapsed < spec.Windup ? ready : blink;
                    return new JormTestOffset { Forward = head * (12 * lid - 7 * ready),
                        Up = 7 * head * ready, Jaw = 46 * head * lid };
                case "Rage_Schnapper":
                    return new JormTestOffset { Side = head * (-13 * ready + 29 * active),
                        Yaw = head * (-37 * ready + 76 * active), Up = head * 7 * ready,
                        Jaw = head * 57 * ready * (1 - active) };
                case "Rage_Abschuettler":
                    // Fixed oscillations of 13 and 15 rad/s, faded in by ready.
                    return new JormTestOffset { Side = head * 15 * ready * Math.Sin(elapsed * 13),
                        BodyRoll = head * 39 * ready * Math.Sin(elapsed * 15),
                        Up = head * 8 * ready };
                case "Rage_Kopfdurchbruch":
                    return new JormTestOffset { Up = head * (-9 * ready + 34 * active), Forward = head * 6 * active };
                case "Rage_Walpeitsche":
                    return new JormTestOffset { Up = tail * (38 * ready - 43 * active), Side = tail * 9 * ready * (1 - active) };
                case "Rage_Schwanzhiebe":
                    return new JormTestOffset { Up = tail * 15 * ready,
                        Side = tail * 34 * ready * Math.Cos((elapsed - spec.Windup) * Math.PI * 3 / spec.Active) };
                default:
                    return new JormTestOffset();
            }
        }
        /// <summary>
        /// Rolls 0 to 180 over the first 5 s and holds until 14 s. It then eases to 360 by 19 s and
        /// stays there because Smooth clamps.
        /// </summary>
        internal static double SunRoll(double elapsed)
        {
            if (elapsed < 5.0) return 180.0 * Smooth(elapsed / 5.0);
            if (elapsed < 14.0) return 180.0;
            return 180.0 + 180.0 * Smooth((elapsed - 14.0) / 5.0);
        }
        /// <summary>
        /// The envelope rises over Windup and falls over the last Recovery seconds before Duration,
        /// independent of Active. The head mask fades out by bone 18, and the tail mask runs from
        /// bone 64 to bone 81.
        /// </summary>
        private static JormTestOffset Peace(JormActionDefinition spec, double elapsed, int bone)
        {
            double envelope = Smooth(elapsed / spec.Windup) * Smooth((spec.Duration - elapsed) / spec.Recovery);
            double head = 1 - Smooth(bone / 18.0);
            double tail = Smooth((bone - 64) / 17.0);
            switch (spec.Id)
            {
                // Uses neither the envelope nor a mask, so every bone receives the same roll.
                case "Peace_Sonne": return new JormTestOffset { Roll = SunRoll(elapsed) };
                case "Peace_Atem": return new JormTestOffset { Up = 5 * head * envelope, Jaw = 9 * head * envelope };
                case "Peace_Strecken":
                    // A front moving from bone 0 at 1 s to bone 82 at 8 s. stretch is a bump 19
                    // bones wide around it.
                    double signal = 82 * Smooth((elapsed - 1) / 7);
                    double stretch = 1 - Smooth(Math.Abs(bone - signal) / 19);
                    return new JormTestOffset { Forward = 7 * head * envelope, Up = 6 * stretch * envelope };
                case "Peace_Treiben":
                    return new JormTestOffset {
                        Up = envelope * (1.3 * Math.Sin(elapsed * 1.1 - bone * 0.06)),
                        Side = tail * 3 * envelope * Math.Sin(elapsed * 1.4) };
                case "Peace_Fuettern":
                    // Starts at a fixed 0.75 s rather than at Windup, and fades out with the
                    // recovery tail.
                    double word = Smooth((elapsed - 0.75) / 1.35) * Smooth((spec.Duration - elapsed) / spec.Recovery);
                    // Stays 1 until 0.14 s before the end of the active span, then falls to 0,
                    // snapping the jaw shut.
                    double snap = 1 - Smooth((elapsed - (spec.Windup + spec.Active - 0.14)) / 0.14);
                    return new JormTestOffset { Up = 4 * head * word, Jaw = 31 * head * word * snap };
                case "Peace_Fisch":
                    // Fixed timings ignoring the spec phases. miss rises over 0–1.5 s and falls
                    // over 2.0–2.7 s. hit rises over 2.0–3.2 s and falls over 4.7–6.0 s.
                    double miss = Smooth(elapsed / 1.5) * Smooth((2.7 - elapsed) / 0.7);
                    double hit = Smooth((elapsed - 2.0) / 1.2) * Smooth((6.0 - elapsed) / 1.3);
                    return new JormTestOffset { Up = head * (-6 * miss + 5 * hit), Jaw = head * (14 * miss + 24 * hit) };
                case "Peace_Schwanz":
                    // Goes from 0 to 2π between 2 s and 5 s. Side makes one sine cycle, and the Up
                    // wobble makes two.
                    double twists = 2 * Math.PI
                        * Math.Max(0, Math.Min(1, (elapsed - 2.0) / 3.0));
                    return new JormTestOffset { Up = tail * envelope
                        * (10 + 3 * Math.Sin(2 * twists)), Side = tail * envelope * 7 * Math.Sin(twists) };
                case "Peace_Gaehnen":
                    return new JormTestOffset { Up = 5 * head * envelope, Jaw = 47 * head * envelope };
                default: return new JormTestOffset();
            }
        }
        /// <summary>
        /// Each Fight_Zone_ id selects a bone center, a falloff width and channel amplitudes.
        /// Unlisted ids use the default row. The ids are matched exactly, including their non-ASCII
        /// letters.
        /// </summary>
        private static JormTestOffset SituationalMotion(JormActionDefinition spec, double elapsed, int bone)
        {

            double center, width, up, down, side, forward, jaw;
            switch (spec.Id)
            {
                case "Fight_Zone_Heckwasser": (center, width, up, down, side, forward, jaw) = (76.0, 17.0, 4.0, -7.0, 15.0, 0.0, 0.0); break;
                case "Fight_Zone_UferloserBiss": (center, width, up, down, side, forward, jaw) = (1.0, 16.0, 4.0, -4.0, 3.0, 13.0, 52.0); break;
                case "Fight_Zone_Stirnrucken": (center, width, up, down, side, forward, jaw) = (2.0, 13.0, 7.0, -6.0, 3.0, 4.0, 12.0); break;
                case "Fight_Zone_Schwanzknick": (center, width, up, down, side, forward, jaw) = (78.0, 15.0, 5.0, -4.0, -12.0, 0.0, 0.0); break;
                case "Fight_Zone_Schuppenschlag": (center, width, up, down, side, forward, jaw) = (43.0, 16.0, 4.0, -3.0, 9.0, 0.0, 0.0); break;
                case "Fight_Zone_Bugbrecher": (center, width, up, down, side, forward, jaw) = (0.0, 21.0, 13.0, -7.0, 5.0, 10.0, 44.0); break;
                case "Fight_Zone_Flankenstrom": (center, width, up, down, side, forward, jaw) = (43.0, 25.0, 4.0, -2.0, 17.0, 1.0, 0.0); break;
                case "Fight_Zone_Nackenschwung": (center, width, up, down, side, forward, jaw) = (7.0, 18.0, 9.0, -3.0, -14.0, 3.0, 18.0); break;
                case "Fight_Zone_Kielschlag": (center, width, up, down, side, forward, jaw) = (76.0, 20.0, -5.0, 11.0, 9.0, 0.0, 0.0); break;
                case "Fight_Zone_Rueckenknick": (center, width, up, down, side, forward, jaw) = (38.0, 22.0, 12.0, -6.0, 7.0, 0.0, 0.0); break;
                case "Fight_Zone_Gegenstrom": (center, width, up, down, side, forward, jaw) = (37.0, 25.0, -6.0, 6.0, -17.0, 0.0, 0.0); break;
                case "Fight_Zone_Schwanzfaecher": (center, width, up, down, side, forward, jaw) = (76.0, 22.0, 3.0, -1.0, 20.0, 0.0, 0.0); break;
                case "Fight_Zone_Gischtbruch": (center, width, up, down, side, forward, jaw) = (0.0, 23.0, 18.0, -8.0, 8.0, 16.0, 58.0); break;
                case "Fight_Zone_Kieferruck": (center, width, up, down, side, forward, jaw) = (1.0, 14.0, 5.0, -3.0, 4.0, 10.0, 55.0); break;
                case "Fight_Zone_Kammwelle": (center, width, up, down, side, forward, jaw) = (5.0, 23.0, 7.0, 1.0, -16.0, 0.0, 12.0); break;
                case "Fight_Zone_Kronenwurf": (center, width, up, down, side, forward, jaw) = (4.0, 18.0, 12.0, -7.0, 11.0, 4.0, 34.0); break;
                case "Fight_Zone_Bugwelle": (center, width, up, down, side, forward, jaw) = (24.0, 17.0, 9.0, -4.0, 13.0, 2.0, 0.0); break;
                case "Fight_Zone_Scherenhieb": (center, width, up, down, side, forward, jaw) = (70.0, 19.0, 7.0, -4.0, -16.0, 0.0, 0.0); break;
                case "Fight_Zone_Flossenschnitt": (center, width, up, down, side, forward, jaw) = (51.0, 20.0, 5.0, -2.0, 17.0, 0.0, 0.0); break;
                case "Fight_Zone_Brandungsstoß": (center, width, up, down, side, forward, jaw) = (3.0, 22.0, 14.0, -6.0, 9.0, 13.0, 38.0); break;
                case "Fight_Zone_Wirbelhieb": (center, width, up, down, side, forward, jaw) = (57.0, 24.0, 11.0, -6.0, -18.0, 0.0, 0.0); break;
                case "Fight_Zone_Kieferfeger": (center, width, up, down, side, forward, jaw) = (5.0, 16.0, 3.0, -4.0, 13.0, 8.0, 42.0); break;
                case "Fight_Zone_Spitzenstoß": (center, width, up, down, side, forward, jaw) = (79.0, 18.0, -4.0, 9.0, -11.0, 0.0, 0.0); break;
                case "Fight_Zone_Rippenbogen": (center, width, up, down, side, forward, jaw) = (34.0, 23.0, 10.0, -2.0, -12.0, 0.0, 0.0); break;
                case "Fight_Zone_Schwallwurf": (center, width, up, down, side, forward, jaw) = (2.0, 19.0, 11.0, 2.0, 9.0, 7.0, 45.0); break;
                case "Fight_Zone_Schuppenfächer": (center, width, up, down, side, forward, jaw) = (56.0, 21.0, 4.0, -4.0, 19.0, 0.0, 0.0); break;
                case "Fight_Zone_Flutring": (center, width, up, down, side, forward, jaw) = (28.0, 22.0, 6.0, 1.0, -18.0, 0.0, 0.0); break;
                case "Fight_Zone_Augensturm": (center, width, up, down, side, forward, jaw) = (3.0, 17.0, 8.0, 3.0, 16.0, 3.0, 20.0); break;
                case "Fight_Zone_Heckhaken": (center, width, up, down, side, forward, jaw) = (74.0, 24.0, 5.0, -6.0, -19.0, 0.0, 0.0); break;
                case "Fight_Zone_Brecherkranz": (center, width, up, down, side, forward, jaw) = (45.0, 28.0, 13.0, 1.0, 18.0, 0.0, 0.0); break;
                case "Fight_Zone_Vorbeibiss": (center, width, up, down, side, forward, jaw) = (1.0, 21.0, 5.0, -4.0, 5.0, 16.0, 59.0); break;
                case "Fight_Zone_Wendegischt": (center, width, up, down, side, forward, jaw) = (24.0, 25.0, 8.0, -4.0, 20.0, 0.0, 0.0); break;
                case "Fight_Zone_Kielwirbel": (center, width, up, down, side, forward, jaw) = (71.0, 26.0, -6.0, 8.0, -21.0, 0.0, 0.0); break;
                case "Fight_Zone_Bugschwall": (center, width, up, down, side, forward, jaw) = (6.0, 23.0, 10.0, -5.0, 11.0, 11.0, 38.0); break;
                case "Fight_Zone_Flankenbrecher": (center, width, up, down, side, forward, jaw) = (32.0, 27.0, 7.0, -4.0, -22.0, 2.0, 0.0); break;
                case "Fight_Zone_Nackenriss": (center, width, up, down, side, forward, jaw) = (6.0, 19.0, 11.0, -5.0, 15.0, 3.0, 26.0); break;
                default: (center, width, up, down, side, forward, jaw) = (40.0, 18.0, 5.0, -3.0, 8.0, 0.0, 0.0); break;
            }
            // 1 at center, falling to 0 at width bones away. Example: Fight_Zone_Heckwasser at
            // bone 76 gives 1, and at bone 93 or beyond gives 0.
            double local = 1 - Smooth(Math.Abs(bone - center) / width);
            double ready = Smooth(elapsed / spec.Windup);
            double active = Smooth((elapsed - spec.Windup) / spec.Active);
            double hold = 1 - Smooth((elapsed - spec.Windup - spec.Active) / spec.Recovery);
            // Up moves from up at the end of windup to down at the end of active. Side and Forward
            // first pull back to −31% and −35%, then reach their full amplitude. Jaw acts only on
            // bone 0, closes as active rises, and is scaled by neither local nor hold. Example:
            // Heckwasser at bone 76 at the end of active gives Up 4+(−11) = −7 and Side 15.
            return new JormTestOffset {
                Up = local * hold * (up * ready + (down - up) * active),
                Side = local * hold * side * (-0.31 * ready + 1.31 * active),
                Forward = local * hold * forward * (-0.35 * ready + 1.35 * active),
                Jaw = bone == 0 ? jaw * ready * (1 - active) : 0 };
        }
        /// <summary>
        /// A redirect is resolved before the range checks, so elapsed is remapped by MotionElapsed
        /// and checked against the source's Duration. Times at or before 0, at or after Duration,
        /// or with invalid bones give a zero offset. The Fight_Zone_ prefix is tested before the
        /// exact Fight_ ids below.
        /// </summary>
        internal static JormTestOffset Sample(JormActionDefinition spec, double elapsed, int bone)
        {
            if (spec?.MotionSource != null)
            {
                elapsed = spec.MotionElapsed(elapsed);
                spec = spec.MotionSource;
            }
            if (spec == null || bone < 0 || bone >= BoneCount || elapsed <= 0.0
                || elapsed >= spec.Duration) return new JormTestOffset();
            if (spec.Id.StartsWith("Fight_Zone_", StringComparison.Ordinal))
                return SituationalMotion(spec, elapsed, bone);
            if (spec.Id.StartsWith("Peace_", StringComparison.Ordinal))
                return Peace(spec, elapsed, bone);
            if (spec.Id.StartsWith("Rage_", StringComparison.Ordinal))
                return RageSkill(spec, elapsed, bone);
            if (spec.Id.StartsWith("Body_", StringComparison.Ordinal))
                return Body(spec, elapsed, bone);
            if (spec.Id.StartsWith("Head_", StringComparison.Ordinal)
                || spec.Id.StartsWith("Tail_", StringComparison.Ordinal))
                return Extremity(spec, elapsed, bone);
            // Postures and Fight_Blick add no procedural offset here.
            if (JormungandrRearing.IsPosture(spec.Id)) return new JormTestOffset();
            if (spec.Id == "Fight_Blick") return new JormTestOffset();
            // Fixed timings. charge builds over 1.8 s and drops between 2.1 s and 2.5 s. release
            // rises in that same window, then fades between 2.6 s and 4.3 s. Only Fight_RageGift
            // adds the Up lift.
            if (spec.Id == "Fight_Spucken" || spec.Id == "Fight_RageGift")
            {
                double headWeight = 1 - Smooth(bone / 17.0);
                double charge = Smooth(elapsed / 1.8) * (1 - Smooth((elapsed - 2.1) / 0.4));
                double release = Smooth((elapsed - 2.1) / 0.4) * (1 - Smooth((elapsed - 2.6) / 1.7));
                return new JormTestOffset {
                    Forward = headWeight * (-8 * charge + 14 * release),
                    Up = spec.Id == "Fight_RageGift" ? 24 * headWeight * Math.Max(charge, release) : 0,
                    Jaw = bone == 0 ? 48 * charge : 0 };
            }
            // One full 360-degree roll spread over the active span, starting after windup.
            // RollAngle gives 0 before windup and 360 after the active span.
            if (spec.Id == "Test_Fassrolle") return new JormTestOffset { Roll = RollAngle(elapsed - spec.Windup, spec.Active) };
            // The 0.001 floors keep a zero Windup or Recovery from dividing by zero. The fade-out
            // covers the last Recovery seconds before Duration.
            double envelope = Smooth(elapsed / Math.Max(0.001, spec.Windup))
                * (1 - Smooth((elapsed - spec.Duration + spec.Recovery) / Math.Max(0.001, spec.Recovery)));
            // 1 for bones 0 to 2, fading to 0 by bone 18.
            double head = bone < 18 ? 1 - Smooth(Math.Max(0, (bone - 2) / 16.0)) : 0;
            if (spec.Id == "Test_Maul") return new JormTestOffset { Jaw = bone == 0 ? 25 * envelope : 0 };
            if (spec.Id == "Test_Kopfblick") return new JormTestOffset {
                Yaw = 18 * head * envelope * Math.Sin(2 * Math.PI * elapsed / spec.Duration),
                Side = 4 * head * envelope * Math.Sin(2 * Math.PI * elapsed / spec.Duration) };
            if (spec.Id == "Test_Heben_Tauchen") return new JormTestOffset {
                Up = 6 * envelope * Math.Sin(2 * Math.PI * elapsed / spec.Duration) };
            // One wavelength spans bones 22 to 56, and the phase advances by one full cycle over
            // Duration.
            if (spec.Id == "Test_Koerperwelle") return new JormTestOffset {
                Up = 4 * Window(bone, 22, 56) * envelope
                    * Math.Sin(2 * Math.PI * ((bone - 22) / 34.0 - elapsed / spec.Duration)) };
            if (spec.Id == "Test_Schwanz_Vertikal") return new JormTestOffset {
                Up = bone > 60 ? 6 * Smooth((bone - 60) / 21.0) * envelope
                    * Math.Sin(2 * Math.PI * elapsed / spec.Duration) : 0 };
            // This is the generic shape for any id not matched above. up eases in during windup,
            // holds at 1 during active, and eases out during recovery. stroke is 0 during windup,
            // rises during active, and stays 1 afterwards.
            double up, stroke;
            if (elapsed < spec.Windup) { up = Smooth(elapsed / spec.Windup); stroke = 0; }
            else if (elapsed < spec.Windup + spec.Active) { up = 1; stroke = Smooth((elapsed - spec.Windup) / spec.Active); }
            else { up = 1 - Smooth((elapsed - spec.Windup - spec.Active) / spec.Recovery); stroke = 1; }
            // Swings from −1 at the end of windup to +1 at the end of active, scaled by up.
            double swing = up * (-1 + 2 * stroke);
            var offset = new JormTestOffset();
            // Resource flags pick the channels, and a spec with several flags receives all of
            // them. Body and tail contributions use +=, so their Side values add.
            if ((spec.Resources & JormBodyResource.Head) != 0 && bone < 18)
            {
                double b = 1 - Smooth(Math.Max(0, (bone - 2) / 16.0));
                offset.Forward = b * up * (-5 + 13 * stroke);
                offset.Up = b * up * (5 - 6 * stroke);
                offset.Pitch = b * up * (-10 + 22 * stroke);
            }
            if ((spec.Resources & JormBodyResource.Body) != 0) offset.Side += 5 * Window(bone, 22, 56) * swing;
            if ((spec.Resources & JormBodyResource.Tail) != 0 && bone > 60)
                offset.Side += 10 * Smooth((bone - 60) / 21.0) * swing;
            return offset;
        }
    }

    /// <summary>
    /// The released array holds the full pose captured at the last Release. releaseAt starts at
    /// negative infinity, so before any Release the fade factors are 0 and HasResidual is false.
    /// </summary>
    internal sealed class JormungandrTestPose
    {
        private readonly JormTestOffset[] released = new JormTestOffset[JormungandrTestMotion.BoneCount];
        private double releaseAt = double.NegativeInfinity;
        private bool rollReleased;
        /// <summary>
        /// True only when the last Release captured a non-zero roll on bone 0 and less than
        /// RollReleaseSeconds have passed.
        /// </summary>
        internal bool IsRollSettling(double now)
        {
            return rollReleased && now < releaseAt
                + JormungandrTestMotion.RollReleaseSeconds;
        }
        /// <summary>
        /// The residual lasts 6 s after a release that captured roll, and 0.8 s otherwise.
        /// </summary>
        internal bool HasResidual(double now)
        {
            return now < releaseAt + (rollReleased
                ? JormungandrTestMotion.RollReleaseSeconds
                : JormungandrTestMotion.ReleaseSeconds);
        }

        /// <summary>
        /// The residual non-roll channels fade over 0.8 s. Roll is then overwritten with its own 6
        /// s fade. Each running action's sample is added on top, with its time measured from
        /// action.StartedAt.
        /// </summary>
        internal JormTestOffset At(IReadOnlyList<JormRunningAction> running, double now, int bone,
            float flankSign = 1f)
        {
            // Unlike Sample, which returns zero for a bad bone, this method throws.
            if (bone < 0 || bone >= released.Length) throw new ArgumentOutOfRangeException("bone");
            double release = 1 - JormungandrTestMotion.Smooth((now - releaseAt) / JormungandrTestMotion.ReleaseSeconds);
            var result = released[bone].Scale(release);
            double rollRelease = 1 - JormungandrTestMotion.Smooth((now - releaseAt)
                / JormungandrTestMotion.RollReleaseSeconds);
            result.Roll = released[bone].Roll * rollRelease;
            foreach (JormRunningAction action in running)
            {
                // ReverseWave mirrors the sampled bone, so bone 0 takes the shape meant for bone
                // 81.
                int wave = action.ReverseWave ? released.Length - 1 - bone : bone;
                var delta = JormungandrTestMotion.Sample(action.Definition, now - action.StartedAt, wave);
                // Roll is signed by RollDirection. For Body_Flankenschlag and Fight_Zone_ actions,
                // Side is mirrored by the action's own Side when the motion is localized, and by
                // flankSign otherwise.
                delta.Roll *= action.RollDirection; if (action.Definition.Id == "Body_Flankenschlag" || action.Definition.Id.StartsWith("Fight_Zone_", StringComparison.Ordinal)) delta.Side *= (action.LocalizedMotion ? action.Side : flankSign);
                if (action.LocalizedMotion)
                    delta = delta.Scale(JormParallelRules.MotionWeight(
                        action.Definition.Resources, bone));
                result = JormTestOffset.Add(result, delta);
            }
            return result;
        }

        /// <summary>
        /// Captures the current total pose, including any residual still fading, so successive
        /// releases blend rather than jump. An empty list leaves the previous snapshot and its fade
        /// untouched.
        /// </summary>
        internal void Release(IReadOnlyList<JormRunningAction> running, double now, float flankSign = 1f)
        {
            if (running.Count == 0) return;
            // Each At call reads only released[i] for its own bone, and releaseAt still holds the
            // old time. The previous residual is therefore included at its current fade before
            // being overwritten.
            for (int i = 0; i < released.Length; i++) released[i] = At(running, now, i, flankSign);
            for (int i = 0; i < released.Length; i++)
                released[i].Roll = JormungandrTestMotion.SignedRoll(released[i].Roll);
            // Whether the long roll fade applies is decided from bone 0 alone.
            rollReleased = Math.Abs(released[0].Roll) > 1e-6;
            // Set only after the loop, since At depends on the old value.
            releaseAt = now;
        }
    }
}
