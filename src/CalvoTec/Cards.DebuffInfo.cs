using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTec
{
    /// <summary>
    /// MaxStacks caps how many stacks of this debuff a run can carry. Available gates whether it
    /// can roll at all.
    /// </summary>
    internal sealed class DebuffInfo
    {
        internal string Id;
        internal string Name;
        internal string Description;
        internal int Tier;
        internal int MaxStacks;
        internal Func<bool> Available;
        internal bool IsContentGate;
        internal string CustomStat;
        internal float CustomPercent;
        internal Func<int, float> CustomFactor;
    }

    // The draw side: rarities, debuff tiers, which cards roll, and what bonuses they carry.
    internal static partial class Cards
    {
        // Out of 100, common to legendary
        private static readonly int[] RarityOdds = { 43, 25, 18, 11, 3 };
    }
}
