/*
 * Connects the card effects to the game's difficulty rules in one of two ways, chosen once at
 * startup. If BaconGameRules is loaded and accepts the registrations, each rule asks the Effects
 * factors for its value. Otherwise Harmony patches on RoundManager and TimeOfDay change the live
 * scrap multipliers, monster power, trap curves, spawn-rate curves and quota increase before the
 * game code reads them. Matching finalizers put the saved values back. Detect must run before
 * AddChoice or RegisterFactors, because both read the Installed flag it sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BaconGameRules;
using HarmonyLib;
using UnityEngine;

namespace CalvoTec;

/// <summary>
/// Optional link with BaconGameRules ("bacongamerules", soft dependency). When it is installed, the card
/// effects are registered as its rule factors: mines, turrets, traps, inside and outside monsters, scrap,
/// scrap value and quota growth. Without BaconGameRules the same factors are applied by standalone patches.
/// </summary>
internal static class RulesLink
{
    /// <summary>
    /// Looked up as a key in the BepInEx chainloader's plugin table.
    /// </summary>
    internal const string Guid = "bacongamerules";
    /// <summary>
    /// Stays false until Detect runs, so an early AddChoice call does nothing and RegisterFactors
    /// takes the standalone path.
    /// </summary>
    internal static bool Installed;

    /// <summary>
    /// Upper bound on any keyframe of a scaled hazard spawn curve, applied by Capped after scaling.
    /// </summary>
    private const int MaxTrapsEach = 300;
    /// <summary>
    /// Ceiling for scaled monster power. It only limits growth and never lowers a power that is
    /// already above it.
    /// </summary>
    private const float MaxEnemyPower = 400f;

    /// <summary>Checks whether BaconGameRules is loaded.</summary>
    internal static void Detect() => Installed = Chainloader.PluginInfos.ContainsKey(Guid);

    /// <summary>Adds a per-file choice to the Game Rules card. Safe without BaconGameRules (no-op).</summary>
    internal static void AddChoice(string heading, string label, string description,
        Func<int, ConfigEntry<int>> entryForFile, params string[] options)
    {
        // Without the rules mod there is no Game Rules card, so the per-file config entries still
        // exist but are edited only through the config file.
        if (!Installed) return;
        // A failure is logged with the choice label and costs only that one choice. The other
        // choices and plugin startup go on.
        try { AddChoiceInternal(heading, label, description, entryForFile, options); }
        catch (Exception e) { Plugin.Log.LogWarning("RulesLink: couldn't add Game Rules choice '" + label + "': " + e.Message); }
    }

    // BaconGameRules.RulesApi referenced only inside this method, so the plugin still loads without it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddChoiceInternal(string heading, string label, string description,
        Func<int, ConfigEntry<int>> entryForFile, string[] options)
        => BaconGameRules.RulesApi.AddChoice(heading, label, description, entryForFile, options);

    /// <summary>Links with BaconGameRules when it is installed, otherwise falls back to standalone factor patches.</summary>
    internal static void RegisterFactors(Harmony harmony)
    {
        // The link must fully succeed to return early. Any exception during registration logs a
        // warning and falls through to the standalone patches, so one of the two paths always gets
        // a chance to run.
        if (Installed) try { RegisterBaconGameRulesFactors(); Plugin.Log.LogInfo("RulesLink: linked with BaconGameRules"); return; }
        catch (Exception e) { Plugin.Log.LogWarning("RulesLink: BaconGameRules link failed, falling back to standalone patches: " + e.Message); }

        try
        {
            // Applies the attribute-driven patches in the nested class. The spawn-rate patches
            // below are attached by hand because their targets are looked up by name.
            harmony.CreateClassProcessor(typeof(StandalonePatches)).Patch();
            // Attached at the lowest priority so it runs after other prefixes on the same method,
            // and the curves stay scaled for the duration of the patched method. The finalizer
            // restores the curves that this prefix replaced.
            var prefix = new HarmonyMethod(typeof(RulesLink), nameof(ScaleSpawnRate)) { priority = Priority.Last };
            var finalizer = new HarmonyMethod(typeof(RulesLink), nameof(RestoreSpawnRate));
            foreach (var name in SpawnRateMethods)
            {
                // AccessTools.Method returns null for a name that RoundManager does not declare,
                // and that method is skipped instead of failing the loop.
                var original = AccessTools.Method(typeof(RoundManager), name);
                if (original != null) harmony.Patch(original, prefix: prefix, finalizer: finalizer);
            }
            // Reached only if every patch call above succeeded. An exception anywhere skips this
            // line and logs the whole exception instead.
            Plugin.Log.LogInfo("RulesLink: running in standalone mode (no BaconGameRules required)");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"RulesLink: standalone rule patches failed: {e}"); }
    }

    /// <summary>The linked path: one factor provider per rule.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterBaconGameRulesFactors()
    {
        // The level argument is ignored by every provider except scrap value, so these rules get
        // the same factor on every moon.
        RulesApi.AddFactor(Rule.Mines, level => Effects.Mines);
        RulesApi.AddFactor(Rule.Turrets, level => Effects.Turrets);
        RulesApi.AddFactor(Rule.Traps, level => Effects.Traps);
        RulesApi.AddFactor(Rule.MonstersInside, level => Effects.Monsters);
        // Inside and outside monsters share one Monsters factor.
        RulesApi.AddFactor(Rule.MonstersOutside, level => Effects.Monsters);
        RulesApi.AddFactor(Rule.SpawnScrap, level => Effects.Scrap);
        RulesApi.AddFactor(Rule.ScrapValue, level => Effects.ScrapValueFactor(level));
        RulesApi.AddFactor(Rule.SpawnQuota, level => Effects.QuotaGrowth);
    }

    // --- The standalone path, without BaconGameRules ----------------------------------------------

    // RoundManager methods that roll monster spawns, found by name.
    private static readonly string[] SpawnRateMethods =
    {
        "PlotOutEnemiesForNextHour", "SpawnEnemiesOutside", "SpawnDaytimeEnemiesOutside", "PredictAllOutsideEnemies"
    };

    /// <summary>
    /// Shared by ScaleSpawnRate and RestoreSpawnRate. It holds the level whose curves were swapped,
    /// plus the three original curves to put back. A null level means nothing needs restoring.
    /// </summary>
    private static SelectableLevel _spawnRateLevel;
    private static AnimationCurve _insideRate, _outsideRate, _daytimeRate;
    /// <summary>
    /// Counts how deeply the spawn-rate patches are nested, so only the outermost call swaps and
    /// restores the curves.
    /// </summary>
    private static int _spawnRateDepth;

    /// <summary>
    /// Each hazard entry whose curve was replaced, paired with its original curve, kept between the
    /// SpawnMapObjects prefix and finalizer.
    /// </summary>
    private static readonly List<KeyValuePair<IndoorMapHazard, AnimationCurve>> TrapCurves = new();

    /// <summary>The standalone rule patches: scrap, monster power, traps and quota growth are scaled
    /// for the duration of the patched method and put back afterwards.</summary>
    [HarmonyPatch]
    private static class StandalonePatches
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        static void ApplyScrap(RoundManager __instance, out Vector2 __state)
        {
            // The originals are captured before the host check, so on clients the finalizer writes
            // back the values that were already there.
            __state = new Vector2(__instance.scrapAmountMultiplier, __instance.scrapValueMultiplier);
            if (!Host.IsHost) return;
            // Multiplies the existing multipliers instead of replacing them. For example, a 1.2
            // amount multiplier and a Scrap factor of 1.5 give 1.8 for this call.
            __instance.scrapAmountMultiplier *= Effects.Scrap;
            __instance.scrapValueMultiplier *= Effects.ScrapValueFactor(__instance.currentLevel);
        }

        [HarmonyFinalizer]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        static void RestoreScrap(RoundManager __instance, Vector2 __state)
        {
            // Runs even if SpawnScrapInLevel throws, so the multipliers never keep the scaled
            // values between rounds.
            __instance.scrapAmountMultiplier = __state.x;
            __instance.scrapValueMultiplier = __state.y;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(RoundManager), "RefreshEnemiesList")]
        static void ApplyEnemies(RoundManager __instance)
        {
            if (!Host.IsHost) return;
            var m = Effects.Monsters;
            // A factor of about 1 would leave the power unchanged, so no write is made.
            if (Mathf.Approximately(m, 1f)) return;
            // Capped at MaxEnemyPower, unless the power is already higher.
            __instance.currentMaxInsidePower = Mathf.Min(__instance.currentMaxInsidePower * m,
                Mathf.Max(__instance.currentMaxInsidePower, MaxEnemyPower));
            // Outside power follows the same rule with the same Monsters factor.
            __instance.currentMaxOutsidePower = Mathf.Min(__instance.currentMaxOutsidePower * m,
                Mathf.Max(__instance.currentMaxOutsidePower, MaxEnemyPower));
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        static void ScaleTraps(RoundManager __instance)
        {
            // Cleared before the host and null checks, so the finalizer restores nothing from an
            // earlier call when this one makes no changes.
            TrapCurves.Clear();
            var hazards = __instance.currentLevel != null ? __instance.currentLevel.indoorMapHazards : null;
            if (!Host.IsHost || hazards == null) return;
            // Landmines share the Mines factor and turrets the Turrets factor; every other hazard is a trap.
            var mines = Effects.Mines; var turrets = Effects.Turrets; var traps = Effects.Traps;
            foreach (var hazard in hazards)
            {
                // Entries with no hazard type, prefab or spawn curve are skipped and left as they
                // are.
                var prefab = hazard?.hazardType != null ? hazard.hazardType.prefabToSpawn : null;
                if (prefab == null || hazard.numberToSpawn == null) continue;
                // Checks run in order, so a prefab that has both a Landmine and a Turret counts as
                // a mine. Prefabs that match none of the three get factor 1 and are skipped below.
                // Inactive children are included in the search.
                var factor = prefab.GetComponentInChildren<Landmine>(true) != null ? mines
                    : prefab.GetComponentInChildren<Turret>(true) != null ? turrets
                    : prefab.GetComponentInChildren<IIndoorMapHazard>(true) != null ? traps : 1f;
                if (Mathf.Approximately(factor, 1f)) continue;
                // The original curve is recorded before it is replaced, so RestoreTraps can put
                // back exactly this object.
                TrapCurves.Add(new KeyValuePair<IndoorMapHazard, AnimationCurve>(hazard, hazard.numberToSpawn));
                // Scaled builds a new curve from a copy of the keyframes, and Unity's keys
                // property returns a copy, so the recorded original is not changed.
                hazard.numberToSpawn = Capped(Scaled(hazard.numberToSpawn, factor), MaxTrapsEach);
            }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        static void RestoreTraps()
        {
            // Runs even when SpawnMapObjects throws, so the levels never keep the scaled hazard
            // curves.
            foreach (var saved in TrapCurves) saved.Key.numberToSpawn = saved.Value;
            TrapCurves.Clear();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        static void ScaleQuotaGrowth(TimeOfDay __instance, out float __state)
        {
            // NaN marks that nothing was changed, so the finalizer can tell a skipped call from a
            // real baseIncrease.
            __state = float.NaN;
            var settings = __instance.quotaVariables;
            if (!Host.IsHost || settings == null) return;
            var factor = Effects.QuotaGrowth;
            if (Mathf.Approximately(factor, 1f)) return;
            __state = settings.baseIncrease;
            // For example, a baseIncrease of 200 with a QuotaGrowth of 1.5 reads as 300 while
            // SetNewProfitQuota runs, and is then set back to 200.
            settings.baseIncrease *= factor;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        static void RestoreQuotaGrowth(TimeOfDay __instance, float __state)
        {
            // Restores only when the prefix saved a value, and only if the quota settings object
            // is still present.
            if (!float.IsNaN(__state) && __instance.quotaVariables != null) __instance.quotaVariables.baseIncrease = __state;
        }
    }

    /// <summary>Scales the level's three spawn rate curves by the monster factor for this method;
    /// the finalizer puts the real curves back. Nested calls are counted and left alone.</summary>
    private static void ScaleSpawnRate(RoundManager __instance, MethodBase __originalMethod)
    {
        // The increment happens before any early return, including on clients. Every call
        // therefore raises the depth once, and RestoreSpawnRate lowers it once. With
        // post-increment the outermost call sees 0 and nested calls see 1 or more.
        if (_spawnRateDepth++ > 0 || !Host.IsHost) return;
        var level = __instance.currentLevel;
        if (level == null) return;
        var factor = Effects.Monsters;
        if (Mathf.Approximately(factor, 1f)) return;
        // Setting the level here arms RestoreSpawnRate. On the early returns it stays null, so the
        // restore only lowers the depth.
        _spawnRateLevel = level;
        _insideRate = level.enemySpawnChanceThroughoutDay;
        _outsideRate = level.outsideEnemySpawnChanceThroughDay;
        _daytimeRate = level.daytimeEnemySpawnChanceThroughDay;
        // Each field gets a new scaled curve, while the saved fields keep the originals.
        level.enemySpawnChanceThroughoutDay = Scaled(_insideRate, factor);
        level.outsideEnemySpawnChanceThroughDay = Scaled(_outsideRate, factor);
        level.daytimeEnemySpawnChanceThroughDay = Scaled(_daytimeRate, factor);
    }

    private static void RestoreSpawnRate()
    {
        // Pre-decrement means only the call that brings the depth back to 0 restores the curves.
        // Nested finalizers return at once.
        if (--_spawnRateDepth > 0 || _spawnRateLevel == null) return;
        _spawnRateLevel.enemySpawnChanceThroughoutDay = _insideRate;
        _spawnRateLevel.outsideEnemySpawnChanceThroughDay = _outsideRate;
        _spawnRateLevel.daytimeEnemySpawnChanceThroughDay = _daytimeRate;
        // Cleared so that a later call without a swap does not restore stale curves.
        _spawnRateLevel = null;
    }

    /// <summary>Scales every keyframe of a curve (value, and tangents so the slopes stay consistent).</summary>
    private static AnimationCurve Scaled(AnimationCurve curve, float factor)
    {
        // A missing curve stays missing, so a level without one of the three curves is left as it
        // was.
        if (curve == null) return null;
        var keys = curve.keys;
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].value *= factor;
            // Tangents are multiplied too, so the slopes stay in step with the scaled values. For
            // example, a key with value 2 and slope 1 at factor 3 becomes value 6 and slope 3.
            keys[i].inTangent *= factor;
            keys[i].outTangent *= factor;
        }
        // The wrap modes are copied so the curve behaves the same outside its key range.
        return new AnimationCurve(keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
    }

    /// <summary>A copy with every keyframe above the cap clamped down to it (lower ones untouched); the curve itself if none is above.</summary>
    private static AnimationCurve Capped(AnimationCurve curve, float cap)
    {
        if (curve == null) return null;
        var keys = curve.keys;
        bool any = false;
        for (int i = 0; i < keys.Length; i++)
            if (!(keys[i].value <= cap)) { keys[i].value = cap; keys[i].inTangent = keys[i].outTangent = 0; any = true; }
        // The same instance is returned when nothing exceeds the cap, so no new curve is made for
        // unchanged keys.
        return any ? new AnimationCurve(keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode } : curve;
    }
}
