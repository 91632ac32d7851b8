/*
 * Bridges to LethalLevelLoader. Register checks that the plugin is loaded, then patches in the
 * interior adjustment and a postfix that re-hides left-out moons after saved route state is
 * reapplied. HideLeftOutLevels does the same hiding across every known level on demand. ReadMeta
 * copies a level's name and route flags into a plain struct, so callers need no LethalLevelLoader
 * types. Each public entry point catches exceptions and either logs them or returns a default
 * instead of throwing.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace CalvoTec;

// Everything here must survive LethalLevelLoader not being installed at all: every entry point
// checks that it is there, and the methods that name its types carry NoInlining so the runtime
// does not resolve them when it is not.
internal static class LllLink {
    internal const string Guid = "imabatby.lethallevelloader";

    internal static bool Installed;

    internal static void Register(Harmony harmony) {
        // Installed is set before patching and stays true even when patching fails, so
        // HideLeftOutLevels and ReadMeta still try.
        Installed = Chainloader.PluginInfos.ContainsKey(Guid);
        if (!Installed) {
            Plugin.Log.LogInfo("LllLink: LethalLevelLoader not installed — running with vanilla moon discovery");
            return;
        }
        try {
            PatchLll(harmony);
        }
        catch (Exception e) {
            Plugin.Log.LogWarning($"LllLink: LLL patches skipped: {e.Message}");
        }
    }

    // The interior patches, and keeping left-out moons hidden and locked whenever
    // LethalLevelLoader applies its saved route state.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void PatchLll(Harmony harmony) {
        // Interiors' Harmony attributes are applied only here, so the interior changes happen only
        // when LethalLevelLoader is present.
        harmony.CreateClassProcessor(typeof(Interiors)).Patch();

        // Not publicly callable, so found by its literal name; a rename in LethalLevelLoader
        // leaves it unpatched.
        var applySaved = AccessTools.Method(typeof(ExtendedLevelData), "ApplySavedValues");
        // When the method isn't found, only this postfix is skipped; the interior patches above
        // are already in place.
        if (applySaved != null) {
            harmony.Patch(applySaved, postfix: new HarmonyMethod(typeof(LllLink), nameof(KeepLeftOut)));
        }
    }

    // Same reasons as the NoInlining thing above: LethalLevelLoader types live here, so only the
    // patch reference resolves up front.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void KeepLeftOut(ExtendedLevel extendedLevel) {
        // Running after the saved values load lets this override any saved state that would show
        // or unlock a left-out moon.
        if (extendedLevel == null || !Moons.IsLeftOut(extendedLevel.NumberlessPlanetName))
            return;
        extendedLevel.IsRouteHidden = true;
        extendedLevel.IsRouteLocked = true;
    }

    // Hides and locks every left-out level LethalLevelLoader knows about.
    internal static void HideLeftOutLevels() {
        if (!Installed)
            return;
        try {
            HideLeftOutInternal();
        }
        catch (Exception e) {
            Plugin.Log.LogWarning($"LllLink: HideLeftOut failed: {e.Message}");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void HideLeftOutInternal() {
        // Left-out status comes from Moons.IsLeftOut by numberless name. Moons that aren't left
        // out are never unhidden or unlocked here.
        foreach (var level in PatchedContent.ExtendedLevels) {
            if (level == null || !Moons.IsLeftOut(level.NumberlessPlanetName))
                continue;
            level.IsRouteHidden = true;
            level.IsRouteLocked = true;
        }
    }

    // What LethalLevelLoader knows about a level: its name and route state.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static LevelMeta ReadMetaInternal(SelectableLevel level) {
        // The default struct has Found false, a null name and a zero price, which lets callers
        // tell an unknown level from a real one.
        if (!LevelManager.TryGetExtendedLevel(level, out var extended, ContentType.Any) || extended == null)
            return default;
        return new LevelMeta {
            Found = true,
            NumberlessName = extended.NumberlessPlanetName,
            IsRouteRemoved = extended.IsRouteRemoved,
            IsRouteHidden = extended.IsRouteHidden,
            IsRouteLocked = extended.IsRouteLocked,
            RoutePrice = extended.RoutePrice,
        };
    }

    internal static LevelMeta ReadMeta(SelectableLevel level) {
        if (!Installed || level == null)
            return default;
        try {
            return ReadMetaInternal(level);
        }
        catch {
            return default;
        }
    }

    /// <summary>
    /// Holds copied values only, so changing these fields doesn't touch the level.
    /// </summary>
    internal struct LevelMeta {
        internal bool Found;
        internal string NumberlessName;
        internal bool IsRouteRemoved;
        internal bool IsRouteHidden;
        internal bool IsRouteLocked;
        internal int RoutePrice;
    }
}
