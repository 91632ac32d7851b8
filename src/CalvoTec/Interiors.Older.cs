using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace CalvoTec
{
    // Splits a moon's Facility and Mineshaft chances with their expanded versions. At the player's setting 1, the
    // expanded version gets half of them at first, ramping down to 15% over five quotas. At setting 2 it gets all of
    // them. With interiors by tier on, a moon's tier cuts the familiar interiors' chances (100%, 70%, 40%, 15%, none)
    // and evens the other interiors' chances out towards their average.
    internal static class Interiors
    {
        private const float ExpandedFirst = 0.5f; // when nothing's been met
        private const float ExpandedLast = 0.15f;
        private const int FullFrom = 5; // quotas in which it ramps down

        // The game's own layouts each expanded version takes its share from.
        private static readonly string[] FacilityLayouts = { "Facility", "Facility3Exits", "FacilityExtraLarge" };
        private static readonly string[] MineshaftLayouts = { "Mineshaft" };
        private const string ExpandedFacility = "Expanded facility";
        private const string ExpandedMineshaft = "Expanded Mineshaft";

        // How far on the expanded version's side the split is.
        internal static float ExpandedShare(int quotasMet)
        {
            // Clamp01 holds the ramp to 0..1, so a negative count gives the first share and five
            // or more quotas give the last. For example, 0 met gives 0.5, 2 met gives Lerp(0.5,
            // 0.15, 0.4) = 0.36, and 7 met gives 0.15.
            return UnityEngine.Mathf.Lerp(ExpandedFirst, ExpandedLast, UnityEngine.Mathf.Clamp01(quotasMet / (float)FullFrom));
        }

        // Indexed by tier: how much of their chances the familiar interiors keep, and how far the others' chances are
        // evened out towards their average. Tier 0 changes nothing.
        private static readonly float[] FamiliarKeep = { 1f, 0.7f, 0.4f, 0.15f, 0f };
        private static readonly float[] EvenOut = { 0f, 0.25f, 0.5f, 0.75f, 1f };

        /// <summary>
        /// Postfix: edits the list the game is about to pick from, in place.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DungeonManager), nameof(DungeonManager.GetValidExtendedDungeonFlows))]
        private static void Adjust(List<ExtendedDungeonFlowWithRarity> __result, ExtendedLevel extendedLevel, bool debugResults)
        {
            // Without TimeOfDay nothing is changed, not even the tier rules.
            if (__result == null || TimeOfDay.Instance == null)
            {
                return;
            }
            int met = TimeOfDay.Instance.timesFulfilledQuota;

            // The player's setting: off (0), the expanded versions ramping down with the quotas met (1), or taking
            // all of the chances (2).
            int wanted = Settings.ExpandedInteriors;
            if (wanted > 0)
            {
                // A share of 1 leaves the game's own layouts at 0 chance, and the RemoveAll below
                // drops them.
                float share = wanted == 2 ? 1f : ExpandedShare(met);
                int givenFacility = Split(__result, FacilityLayouts, Find(ExpandedFacility), share);
                int givenMineshaft = Split(__result, MineshaftLayouts, Find(ExpandedMineshaft), share);
                // Drops the layouts rounded down to 0 and an expanded entry given 0, so nothing
                // with no chance stays in the list.
                __result.RemoveAll(flow => flow == null || flow.rarity <= 0);
                if (debugResults && givenFacility + givenMineshaft > 0)
                {
                    Plugin.Log.LogInfo($"Interiors: the expanded versions get {share:P0} of this moon's Facility ({givenFacility}) and Mineshaft ({givenMineshaft}) chances");
                }
            }

            if (!Settings.InteriorsByTier)
            {
                return;
            }
            // Clamped so the tier always indexes FamiliarKeep and EvenOut. With no level it is 0
            // and nothing changes.
            int tier = extendedLevel != null ? Mathf.Clamp(Moons.TierOf(extendedLevel.NumberlessPlanetName), 0, FamiliarKeep.Length - 1) : 0;
            if (!Wilder(__result, tier))
            {
                return;
            }

            __result.RemoveAll(flow => flow == null || flow.rarity <= 0);
            if (debugResults)
            {
                Plugin.Log.LogInfo($"Interiors: tier {tier}: the game's own at {FamiliarKeep[tier]:P0} of their chances, the others {EvenOut[tier]:P0} of the way to even");
            }
        }

        // False (touching nothing) when there's nothing to re-split: tier 0, or no interiors besides the familiar ones.
        private static bool Wilder(List<ExtendedDungeonFlowWithRarity> flows, int tier)
        {
            if (tier <= 0)
            {
                return false;
            }
            // The expanded versions count as familiar, so they never join the average.
            List<ExtendedDungeonFlowWithRarity> other = flows.FindAll(flow => flow?.extendedDungeonFlow != null && flow.rarity > 0 && !Familiar(flow.extendedDungeonFlow));
            if (other.Count == 0)
            {
                return false;
            }
            // The other interiors move towards their average chance by the tier's share.
            float average = (float)other.Sum(flow => flow.rarity) / other.Count;
            foreach (ExtendedDungeonFlowWithRarity flow in other)
            {
                // Max(1, …) keeps each other interior above 0, so the RemoveAll never drops one.
                flow.rarity = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(flow.rarity, average, EvenOut[tier])));
            }
            // The familiar interiors keep the tier's share of their chances.
            foreach (ExtendedDungeonFlowWithRarity flow in flows)
            {
                if (flow?.extendedDungeonFlow != null && flow.rarity > 0 && Familiar(flow.extendedDungeonFlow))
                {
                    // At tier 4 this is 0, and the familiar ones are then removed by the caller.
                    flow.rarity = Mathf.RoundToInt(flow.rarity * FamiliarKeep[tier]);
                }
            }
            return true;
        }

        private static bool Familiar(ExtendedDungeonFlow dungeon)
        {
            return dungeon.ContentType == ContentType.Vanilla
                || string.Equals(dungeon.DungeonName, ExpandedFacility, StringComparison.OrdinalIgnoreCase)
                || string.Equals(dungeon.DungeonName, ExpandedMineshaft, StringComparison.OrdinalIgnoreCase);
        }

        private static ExtendedDungeonFlow Find(string name)
        {
            return PatchedContent.ExtendedDungeonFlows.Find(flow => flow != null && string.Equals(flow.DungeonName, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsLayout(ExtendedDungeonFlowWithRarity flow, string[] layouts)
        {
            ExtendedDungeonFlow dungeon = flow?.extendedDungeonFlow;
            // Only ContentType.Vanilla entries count, so a modded interior sharing a name is left
            // alone.
            return dungeon != null && dungeon.ContentType == ContentType.Vanilla && Array.Exists(layouts, name => string.Equals(name, dungeon.DungeonName, StringComparison.OrdinalIgnoreCase));
        }

        // The vanilla layouts and the expanded version keep their combined chances between them, the expanded version
        // getting share of it.
        private static int Split(List<ExtendedDungeonFlowWithRarity> flows, string[] layouts, ExtendedDungeonFlow expanded, float share)
        {
            // With no such expanded interior loaded, nothing changes.
            if (expanded == null)
            {
                return 0;
            }
            List<ExtendedDungeonFlowWithRarity> vanilla = flows.FindAll(flow => IsLayout(flow, layouts) && flow.rarity > 0);
            int total = 0;
            foreach (ExtendedDungeonFlowWithRarity flow in vanilla)
            {
                total += flow.rarity;
            }
            if (total <= 0)
            {
                // The expanded version is then not added either.
                return 0; // none of these layouts on this moon
            }
            ExtendedDungeonFlowWithRarity existing = flows.Find(flow => flow != null && flow.extendedDungeonFlow == expanded);
            // An existing expanded entry's chance goes into the pot, so the combined total stays
            // the same and a second run doesn't pile onto it.
            int owed = total + (existing != null ? existing.rarity : 0);
            // For example, Facility 100 and Facility3Exits 50 plus an expanded entry at 30 give
            // owed 180. At a share of 0.36 the expanded version gets 65, and keep is 115 / 150, so
            // the layouts become 77 and 38. Rounding can drift the sum by one.
            int given = Mathf.RoundToInt(owed * share);
            float keep = (float)(owed - given) / total;
            foreach (ExtendedDungeonFlowWithRarity flow in vanilla)
            {
                flow.rarity = Mathf.RoundToInt(flow.rarity * keep);
            }
            if (existing != null)
            {
                existing.rarity = given;
            }
            else
            {
                flows.Add(new ExtendedDungeonFlowWithRarity(expanded, given));
            }
            return given;
        }
    }
}
