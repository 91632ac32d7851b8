/*
 * Raises the weight or chance of bad weather by Effects.WeatherFactor and forces clear weather
 * while Client.Run.ClearSkiesDays is above zero. At startup, Register postfixes the
 * WeatherRegistry plugin's weight lookup when that plugin is loaded. If the plugin is absent, or
 * that patch throws, it postfixes the game's SetPlanetsWeather to reroll clear moons instead.
 * Registry types are used only inside the nested bridge class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CalvoTec;

// Optional WeatherRegistry integration: with it installed, registered weather weights are scaled;
// without it, extra weather is rolled onto clear vanilla moons.
internal static class WeatherLink
{
    /// <summary>
    /// The BepInEx plugin id that is looked up in the chainloader's table of loaded plugins.
    /// </summary>
    internal const string Guid = "mrov.WeatherRegistry";
    /// <summary>
    /// True when the plugin was found at Register, even if patching it then failed.
    /// HasAnyRegistered depends on this flag.
    /// </summary>
    internal static bool Installed;

    /// <summary>
    /// Fallback pool used when a moon lists no random weathers of its own.
    /// </summary>
    private static readonly LevelWeatherType[] VanillaBadWeathers =
    {
        LevelWeatherType.Flood,
        LevelWeatherType.Eclipsed,
        LevelWeatherType.DustCloud,
        LevelWeatherType.Stormy,
        LevelWeatherType.Foggy
    };

    internal static void Register(Harmony harmony)
    {
        // Only a successful registry patch returns early. A thrown error falls through to the
        // vanilla patch, so weather is still adjusted.
        Installed = Chainloader.PluginInfos.ContainsKey(Guid);
        if (Installed) try
        {
            WeatherRegistryBridge.Patch(harmony);
            Plugin.Log.LogInfo("WeatherLink: linked with WeatherRegistry");
            return;
        }
        catch (Exception e) { Plugin.Log.LogWarning("WeatherLink: WeatherRegistry patch failed, using vanilla fallback: " + e.Message); }

        try
        {
            // Tries the int overload first, then any method with that name. If neither exists,
            // nothing is patched.
            var target = AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsWeather), new[] { typeof(int) })
                ?? AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsWeather));
            if (target != null)
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(WeatherLink), nameof(VanillaWeatherPostfix)));
            Plugin.Log.LogInfo("WeatherLink: running in standalone vanilla weather mode");
        }
        catch (Exception e) { Plugin.Log.LogWarning("WeatherLink: vanilla weather patch failed: " + e.Message); }
    }

    private static void VanillaWeatherPostfix(StartOfRound __instance)
    {
        if (__instance == null || __instance.levels == null) return;
        var levels = __instance.levels;

        // While clear-sky days remain, every moon's weather is set to None after the game's own
        // roll.
        if (Client.Run.ClearSkiesDays > 0)
        {
            foreach (var level in levels) if (level != null) level.currentWeather = LevelWeatherType.None;
            return;
        }

        var factor = Effects.WeatherFactor;
        if (factor <= 1.001f) return;

        // keepChance is the chance that a clear moon gets weather: a factor of 2 gives 0.5 and a
        // factor of 4 gives 0.75. At about 1 or below, the method returns without changing
        // anything.
        var keepChance = Mathf.Clamp01(1f - 1f / factor);
        // Seeding from the round's map seed makes the rolls repeat whenever the same seed is used.
        var dice = new System.Random(__instance.randomMapSeed + 8473);
        foreach (var level in levels)
        {
            if (level == null || level.currentWeather != LevelWeatherType.None) continue;
            // Moons that have neither time nor enemies and scrap are skipped.
            if (!level.planetHasTime && !level.spawnEnemiesAndScrap) continue;
            if (dice.NextDouble() >= keepChance) continue;                          // rolled calm: stays clear

            var candidates = new List<LevelWeatherType>();
            if (level.randomWeathers != null && level.randomWeathers.Length > 0)
            {
                foreach (var entry in level.randomWeathers)
                    if (entry != null && entry.weatherType != LevelWeatherType.None) candidates.Add(entry.weatherType);
            }
            if (candidates.Count == 0)
                foreach (var t in VanillaBadWeathers) candidates.Add(t);

            // One draw picks evenly among the moon's own non-None weathers, or from the vanilla
            // list if there are none. A weather listed twice on the moon is twice as likely.
            level.currentWeather = candidates[dice.Next(candidates.Count)];
        }
    }

    internal static bool HasAnyRegistered(string[] names)
    {
        // Returns false without the plugin or for null or empty input, and any exception thrown by
        // the registry also gives false.
        if (!Installed || names == null || names.Length == 0) return false;
        try { return WeatherRegistryBridge.HasAnyRegistered(names); }
        catch { return false; }
    }

    // Separate class so the WeatherRegistry assembly is never verified on standalone
    // runs; this method body only ever executes with the plugin installed.
    private static class WeatherRegistryBridge
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Patch(Harmony harmony)
        {
            // The registry's weight lookup is found by name. If the method is absent, nothing is
            // patched.
            var method = AccessTools.Method(typeof(WeatherRegistry.Weather), "GetWeightWithOrigin");
            if (method != null)
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(WeatherRegistryBridge), nameof(RegistryWeightPostfix)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegistryWeightPostfix(WeatherRegistry.Weather __instance, ref (int, WeatherRegistry.Enums.WeatherWeightType) __result)
        {
            if (__instance == null) return;
            if (Client.Run.ClearSkiesDays > 0)
            {
                // During clear-sky days Clear gets weight 100000 and every other weather gets 0,
                // so only Clear keeps a non-zero weight.
                __result.Item1 = __instance.Type == WeatherRegistry.Enums.WeatherType.Clear ? 100_000 : 0;
                return;
            }
            // Weathers blocked by Gates are set to zero whatever the factor is.
            if (Gates.IsWeatherBlocked(__instance.Name)) { __result.Item1 = 0; return; }
            // Clear keeps its own weight.
            var factor = Effects.WeatherFactor;
            if (factor <= 1.001f || __instance.Type == WeatherRegistry.Enums.WeatherType.Clear) return;
            // For example, weight 50 with factor 1.5 becomes 75. Results are capped at 100000, the
            // same value Clear gets above.
            __result.Item1 = Mathf.RoundToInt(Mathf.Clamp(__result.Item1 * factor, 0f, 100_000f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool HasAnyRegistered(string[] names)
        {
            var weathers = WeatherRegistry.WeatherManager.RegisteredWeathers;
            if (weathers == null) return false;
            foreach (var weather in weathers)
            {
                // Null entries and entries without a name are skipped, and names are compared
                // case-insensitively.
                if (weather == null || string.IsNullOrEmpty(weather.Name)) continue;
                for (var i = 0; i < names.Length; i++)
                    if (string.Equals(weather.Name, names[i], StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
