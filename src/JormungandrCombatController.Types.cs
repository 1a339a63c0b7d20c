/*
 * Declares the nested data types of the combat controller: a fight-scenario enum, a holder for
 * per-fight state, a record of timing and geometry for one special attack, and a transit-attack
 * enum. The types carry no behaviour and only hold fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;
using BepInEx;
using BepInEx.Configuration;
using Debug = UnityEngine.Debug;
using HarmonyLib;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// None is the first member, so it has the value 0 and is the default of an unassigned
        /// field of this type.
        /// </summary>
        internal enum FightScenario {
            None, FinaleBite, FinaleFolded, Return, Recontact
        }
        
        private sealed class Regular {
            /// <summary>
            /// Ordinal comparison matches keys by exact characters, case-sensitive and independent
            /// of culture.
            /// </summary>
            internal readonly Dictionary<string, double> Scheduler =
                new Dictionary<string, double>(StringComparer.Ordinal);
            internal bool Rage;
            internal int Mood;
            internal string LastRider;
            /// <summary>
            /// Timers, Counters, History and Flags have no initializer, so they stay null until
            /// assigned.
            /// </summary>
            internal double[] Timers;
            internal int[] Counters;
            internal readonly Dictionary<JormHateSkill, double> Hatred =
                new Dictionary<JormHateSkill, double>();
            internal readonly Dictionary<long, double> Attacks =
                new Dictionary<long, double>();
            internal readonly Dictionary<long, double> Decisions =
                new Dictionary<long, double>();
            internal int[][] History;
            /// <summary>
            /// Parallel and Regional always hold three slots; readonly fixes the array reference,
            /// not its contents.
            /// </summary>
            internal readonly double[] Parallel = new double[3];
            internal readonly double[] Regional = new double[3];
            internal bool[] Flags;
        }
        /// <summary>
        /// Each record gets its own Orbs list; Vector3 fields start at zero and numeric fields at 0
        /// until set.
        /// </summary>
        private sealed class SpecialRecord {
            internal int Kind;
            internal int Round;
            internal int Step;
            internal int Breakers;
            internal int Side;
            internal double Age;
            internal double Due;
            internal double Warning;
            internal double End;
            internal double Next;
            internal double Finish;
            internal Vector3 Aim;
            internal Vector3 Heading;
            internal Vector3 Sweep;
            internal readonly List<JormMawFallingOrb> Orbs =
                new List<JormMawFallingOrb>();
            internal Vector3 Direction;
            internal Vector3 Center;
            internal Vector3 Point;
            internal float Damage;
            internal float Radius;
        }
        /// <summary>
        /// As in FightScenario, None is 0 and thus the default.
        /// </summary>
        private enum TransitAttack {
            None, NeckFold, PassingWave, TailBrace, Scissor, CrownSweep
        }
    }
}
