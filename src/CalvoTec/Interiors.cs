/*
 * A Harmony postfix on LethalLevelLoader's dungeon selection rewrites the weighted list of
 * interiors a moon offers, in two passes over that one list. The first pass moves part of the
 * stock Facility and Mineshaft weight onto their expanded versions, sized by the number of quotas
 * fulfilled. The second pass works by moon tier: it cuts the game's own interiors and pulls the
 * rest toward their mean. Split runs before Wilder, so the weight the expanded versions just
 * gained is then cut along with the stock layouts' weight. Both passes edit each entry's rarity in
 * place, and entries left at zero are pruned after each pass.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace CalvoTec;

// Adjusts the interior candidates a moon hands the dungeon picker. With expanded interiors on, a
// share of the stock Facility and Mineshaft layouts' chances moves to their expanded versions:
// half at the start of a run, tapering to 15% by the fifth quota fulfilled (or all of it when the
// setting asks for that). With interiors by tier on, the game's own interiors lose chances on
// higher-tier moons and the others are evened out toward their average.
//
// The picker's roll and the spawn both read the returned list, so changing the rarities there is
// enough; a layout the moon's file never listed is added to it.
internal static class Interiors {
    // The expanded versions' share of the stock layouts' chances, from the first quota to the last.
    private const float ExpandedFirst = 0.5f;
    private const float ExpandedLast = 0.15f;
    private const int FullFrom = 5; // quotas fulfilled for the share to reach its floor

    /// <summary>
    /// These names are matched against DungeonName, ignoring case, both to find the expanded flows
    /// and to count them among the game's own interiors.
    /// </summary>
    private const string ExpandedFacility = "Expanded facility";
    private const string ExpandedMineshaft = "Expanded Mineshaft";

    // The share of those chances the expanded versions keep at a given number of quotas
    // fulfilled: 15% of the whole of them, no less, from the fifth onward.
    internal static float ExpandedShare(int quotasMet) {
        // Example: 0 quotas gives 0.5. At 2 quotas the result is 2/5 = 0.4 of the way, so 0.5 −
        // 0.35 × 0.4 = 0.36. At 5 or more it clamps to 0.15, and a negative count clamps to 0.5.
        return Mathf.Lerp(ExpandedFirst, ExpandedLast, Mathf.Clamp01(quotasMet / (float)FullFrom));
    }

    // Reads its settings each time it runs.
    [HarmonyPostfix, HarmonyPatch(typeof(DungeonManager), "GetValidExtendedDungeonFlows")]
    static void Adjust(List<ExtendedDungeonFlowWithRarity> __result, ExtendedLevel extendedLevel, bool debugResults) {
        // Without TimeOfDay there is no quota count, so the list is returned exactly as the picker
        // built it.
        if (__result == null || TimeOfDay.Instance == null)
            return;
        var quotas = TimeOfDay.Instance.timesFulfilledQuota;

        // The share of the stock layouts' chances moves to their expanded versions; a setting of
        // 2 hands all of it over.
        var mode = Settings.ExpandedInteriors;
        if (mode > 0) {
            // Any setting above 0 other than 2 follows the taper over quotas fulfilled.
            var share = mode == 2 ? 1f : ExpandedShare(quotas);
            // Facility and Mineshaft are split separately. Each call returns the weight its
            // expanded version now holds, or 0 when that interior isn't loaded or the moon lists
            // none of the matching stock layouts.
            var facility = Split(__result, FacilityLayouts, Find(ExpandedFacility), share);
            var mineshaft = Split(__result, MineshaftLayouts, Find(ExpandedMineshaft), share);

            // Entries left with no chance are dropped.
            __result.RemoveAll(flow => flow == null || flow.rarity <= 0);
            if (debugResults && facility + mineshaft > 0)
                Plugin.Log.LogInfo($"Interiors: the expanded versions get {share:P0} of this moon's Facility ({facility}) and Mineshaft ({mineshaft}) chances");
        }

        // By the moon's tier: the game's own interiors lose chances, the others are evened out.
        if (!Settings.InteriorsByTier)
            return;
        // A null level counts as tier 0. The tier is clamped to the tables' range, so no TierOf
        // result can index past them.
        var tier = Mathf.Clamp(extendedLevel != null ? Moons.TierOf(extendedLevel.NumberlessPlanetName) : 0, 0, FamiliarKeep.Length - 1);
        // False means nothing changed, so the second cleanup and its log are skipped.
        if (!Wilder(__result, tier))
            return;

        // Same cleanup as the share's.
        __result.RemoveAll(flow => flow == null || flow.rarity <= 0);

        if (debugResults)
            Plugin.Log.LogInfo($"Interiors: tier {tier}: the game's own at {FamiliarKeep[tier]:P0} of their chances, the others {EvenOut[tier]:P0} of the way to even");
    }

    // Moves the other interiors' rarities toward their average by the tier's degree, then scales
    // the game's own interiors down to the tier's share. False when there is nothing to change.
    private static bool Wilder(List<ExtendedDungeonFlowWithRarity> flows, int tier) {
        if (tier <= 0)
            return false;

        // Null entries, zero weights and the game's own interiors are excluded, so the average
        // covers only the other interiors actually in play.
        var others = flows.FindAll(flow => flow?.extendedDungeonFlow != null && flow.rarity > 0 && !Familiar(flow.extendedDungeonFlow));
        if (others.Count == 0)
            return false; // nothing to even out: left alone

        // Example at tier 2 (EvenOut 0.5): weights 10 and 50 average 30 and move halfway, to 20
        // and 40. At tier 4 both become 30.
        var average = others.Sum(flow => flow.rarity) / (float)others.Count;
        foreach (var flow in others)
            flow.rarity = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(flow.rarity, average, EvenOut[tier])));

        // Max(1, …) above keeps every other interior rollable, but the game's own get no such
        // floor. At tier 4 (keep 0) they drop to 0 and the caller prunes them. At tier 2 a weight
        // of 100 becomes 40.
        foreach (var flow in flows) {
            if (flow?.extendedDungeonFlow != null && flow.rarity > 0 && Familiar(flow.extendedDungeonFlow))
                flow.rarity = Mathf.RoundToInt(flow.rarity * FamiliarKeep[tier]);
        }

        return true;
    }

    // The game's own interiors: the stock layouts and the two expanded versions.
    private static bool Familiar(ExtendedDungeonFlow dungeon) =>
        dungeon.ContentType == ContentType.Vanilla
        || string.Equals(dungeon.DungeonName, ExpandedFacility, System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(dungeon.DungeonName, ExpandedMineshaft, System.StringComparison.OrdinalIgnoreCase);

    // By name, ignoring case.
    private static ExtendedDungeonFlow Find(string name) =>
        PatchedContent.ExtendedDungeonFlows.Find(flow => flow != null && string.Equals(flow.DungeonName, name, System.StringComparison.OrdinalIgnoreCase));

    // A stock layout with one of the given names.
    private static bool IsLayout(ExtendedDungeonFlowWithRarity flow, string[] layouts) {
        // ContentType must be Vanilla, so a modded interior that reuses a stock name is left out
        // of the split.
        var dungeon = flow?.extendedDungeonFlow;
        return dungeon != null
            && dungeon.ContentType == ContentType.Vanilla
            && System.Array.Exists(layouts, name => string.Equals(name, dungeon.DungeonName, System.StringComparison.OrdinalIgnoreCase));
    }

    // Moves 'share' of what the matching layouts have to the expanded version, creating its
    // entry if the moon's file does not list it at all. Keeps the layouts' relative weight: what
    // is left is spread back among them by however much each had. 0 when there is nothing to
    // split.
    private static int Split(List<ExtendedDungeonFlowWithRarity> flows, string[] layouts, ExtendedDungeonFlow expanded, float share) {
        if (expanded == null)
            return 0;

        var matching = flows.FindAll(flow => IsLayout(flow, layouts) && flow.rarity > 0);
        var total = 0;
        foreach (var flow in matching)
            total += flow.rarity;
        if (total <= 0)
            return 0;

        // The expanded version keeps that share of the whole (its own entry included), so
        // what is left of the layouts is spread back among them by however much each had.
        var existing = flows.Find(flow => flow?.extendedDungeonFlow == expanded);
        // The expanded entry's existing weight joins the pool, so it is redistributed rather than
        // added on top of the taken share.
        var whole = total + (existing?.rarity ?? 0);
        // Example: Facility 60 and Facility3Exits 40, with an expanded entry of 20, give whole
        // 120. At share 0.5, taken is 60 and kept is 60/100 = 0.6, so the layouts become 36 and
        // 24.
        var taken = Mathf.RoundToInt(whole * share);
        var kept = (whole - taken) / (float)total;

        // Each layout is rounded on its own, so the new total can differ from whole − taken by a
        // point or so.
        foreach (var flow in matching)
            flow.rarity = Mathf.RoundToInt(flow.rarity * kept);

        if (existing != null)
            existing.rarity = taken;
        else
            flows.Add(new ExtendedDungeonFlowWithRarity(expanded, taken));

        // The caller uses this value only to decide whether to log.
        return taken;
    }

    // By tier: how much of their chances the game's own interiors keep, and how far the others
    // move toward their average. Tier 0 changes nothing.
    private static readonly float[] FamiliarKeep = { 1.0f, 0.7f, 0.4f, 0.15f, 0.0f };
    /// <summary>
    /// Both tables are indexed by the clamped tier, so they must stay the same length.
    /// </summary>
    private static readonly float[] EvenOut = { 0.0f, 0.25f, 0.5f, 0.75f, 1.0f };

    /// <summary>
    /// These are compared, ignoring case, against the DungeonName of entries whose ContentType is
    /// Vanilla.
    /// </summary>
    private static readonly string[] FacilityLayouts = { "Facility", "Facility3Exits", "FacilityExtraLarge" };
    private static readonly string[] MineshaftLayouts = { "Mineshaft" };
}
