/*
 * Holds the state of one serpent dive attack: its skill, start time, target and changing progress
 * fields such as yaw, a fired flag, a hit count, warning and sweep geometry and a list of timed
 * fan shots. A static table lists nine action definitions, each tied to the head or the tail body
 * resource. Two enums name the nine dive skills and the phases of a dive.
 */
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal sealed class JormDiveAttack
    {
        /// <summary>
        /// Five entries use the Head resource and four use the Tail; the last argument is 3 in
        /// every entry.
        /// </summary>
        internal static readonly JormActionDefinition[] Definitions =
        {
            new JormActionDefinition("Dive_KopfStoss", JormBodyResource.Head, 3.0, 0.8, 3.7, 3), new JormActionDefinition("Dive_Spucken", JormBodyResource.Head, 5.1, 0.6, 2.8, 3),
            new JormActionDefinition("Dive_Schwanzpeitsche", JormBodyResource.Tail, 4.3, 0.7, 2.5, 3), new JormActionDefinition("Dive_Schwanzhiebe", JormBodyResource.Tail, 2.9, 4.6, 2.0, 3),
            new JormActionDefinition("Dive_Spuckfaecher", JormBodyResource.Head, 4.3, 0.5, 4.7, 3), new JormActionDefinition("Dive_Ringstroemung", JormBodyResource.Head, 4.3, 0.5, 3.7, 3),
            new JormActionDefinition("Dive_Tiefenpeitsche", JormBodyResource.Tail, 4.5, 0.5, 3.5, 3), new JormActionDefinition("Dive_Kreuzgischt", JormBodyResource.Head, 3.85, 2.1, 3.55, 3),
            new JormActionDefinition("Dive_Schweifdoppel", JormBodyResource.Tail, 3.85, 2.1, 3.55, 3)
        };
        internal readonly JormDiveSkill Kind;
        internal readonly double Started;
        internal readonly Player Target;
        internal float Yaw;
        internal bool Fired;
        internal int Hits;
        internal Vector3 WarningPoint;
        internal Vector3[] SweepPoints;
        internal Vector3[] StrikeDirections;
        internal double NextImpactNotBefore;
        internal double WarningAt;
        /// <summary>
        /// Each fan shot has its own position, landing time and warning time, so shots of one
        /// attack can land at different moments.
        /// </summary>
        internal readonly System.Collections.Generic.List<(Vector3 Position, double Land, double Warning)> FanShots = new System.Collections.Generic.List<(Vector3, double, double)>();
        /// <summary>
        /// As hash sets, these hold a player at most once, so adding the same player again changes
        /// nothing.
        /// </summary>
        internal readonly System.Collections.Generic.HashSet<Player> FanHitPlayers = new System.Collections.Generic.HashSet<Player>();
        internal readonly System.Collections.Generic.HashSet<Player> FanWarnedPlayers = new System.Collections.Generic.HashSet<Player>();
        internal double CancelledAt = -1.0;
        /// <summary>
        /// Only kind, start time and target are fixed here; the other fields keep their defaults,
        /// with CancelledAt at -1.0.
        /// </summary>
        internal JormDiveAttack(JormDiveSkill k, double now, Player p) { Kind = k; Started = now; Target = p; }
    }

    internal enum JormDiveSkill { HeadBurst, Spit, TailWhip, TailSweeps, SpitFan, RingCurrent, TailSurge, HeadCross, TailDouble }

    /// <summary>
    /// Idle is pinned to 0, so a default-initialized phase is Idle; the later phases take the
    /// values 1 to 7.
    /// </summary>
    internal enum JormDivePhase { Idle = 0, Warning, Diving, Underwater, Jump, Surfacing, Recovery, Abort }
}
