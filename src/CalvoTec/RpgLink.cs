/*
 * Connects to an optional BaconRPG plugin. Register checks whether BaconRPG is loaded, installs
 * factor and gate callbacks, and probes which grant methods exist, recording each result in a
 * flag. The grant, pip and log methods check those flags and catch failures, so callers can use
 * them whether or not BaconRPG is present or complete. Register must run before any of them,
 * because every flag starts false.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace CalvoTec;

// Optional bridge to BaconRPG, driven entirely through its public BaconRPG.RpgApi;
// safe when absent.
internal static class RpgLink
{
    /// <summary>
    /// Plugin ID looked up in the BepInEx chainloader to decide whether BaconRPG is loaded.
    /// </summary>
    internal const string Guid = "baconrpg";
    /// <summary>
    /// These flags start false and only Register sets them.
    /// </summary>
    internal static bool Installed, CanGive, CanPerks, CanCooldown;
    private static bool _noLog;

    internal static void Register()
    {
        // When BaconRPG is absent, this returns before any method that touches RpgApi runs.
        Installed = Chainloader.PluginInfos.ContainsKey(Guid);
        if (!Installed) return;
        // The registered callback reads Effects.RpgXpFactor each time it is invoked, so card
        // changes take effect without registering again.
        AddFactor();
        try { AddGates(); } catch (Exception e) { Plugin.Log.LogWarning($"RpgLink: older BaconRPG without busy/scan gates: {e.Message}"); }
        try { CanGive = HasGive(); } catch { CanGive = false; }
        try { CanPerks = HasPerks(); } catch { CanPerks = false; }
        // The cooldown callback is added only when the method exists, and CanCooldown becomes true
        // only after that call succeeds.
        try { if (HasCooldown()) { AddCooldown(); CanCooldown = true; } } catch { CanCooldown = false; }
        Plugin.Log.LogInfo($"RpgLink: linked with BaconRPG (give={CanGive}, perks/rerolls={CanPerks}, cooldowns={CanCooldown})");
    }

    // Separate methods so a missing Give* API only skips grants, never this patch.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool HasGive() => typeof(BaconRPG.RpgApi).GetMethod("GiveXp") != null && typeof(BaconRPG.RpgApi).GetMethod("GivePoints") != null;

    /// <summary>
    /// The probes look methods up by name through reflection, so a BaconRPG lacking one reports
    /// false instead of failing at the call.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool HasPerks() => typeof(BaconRPG.RpgApi).GetMethod("GivePerks") != null && typeof(BaconRPG.RpgApi).GetMethod("GiveRerolls") != null;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool HasCooldown() => typeof(BaconRPG.RpgApi).GetMethod("AddCooldownFactor") != null;

    /// <summary>
    /// Each grant returns silently when its capability flag is false, and logs a warning instead of
    /// throwing when the call fails.
    /// </summary>
    internal static void GiveXp(int xp, string label)
    {
        if (!CanGive) return;
        try { GiveXpNow(xp, label); } catch (Exception e) { Plugin.Log.LogWarning($"RpgLink: free XP failed: {e.Message}"); }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void GiveXpNow(int xp, string label) => BaconRPG.RpgApi.GiveXp(xp, label);

    internal static void GivePoints(int points, string label)
    {
        if (!CanGive) return;
        try { GivePointsNow(points, label); } catch (Exception e) { Plugin.Log.LogWarning($"RpgLink: skill points failed: {e.Message}"); }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void GivePointsNow(int points, string label) => BaconRPG.RpgApi.GivePoints(points, label);

    internal static void GivePerks(int count, string label)
    {
        if (!CanPerks) return;
        try { GivePerksNow(count, label); } catch (Exception e) { Plugin.Log.LogWarning($"RpgLink: perk draft grant failed: {e.Message}"); }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void GivePerksNow(int count, string label) => BaconRPG.RpgApi.GivePerks(count, label);

    internal static void GiveRerolls(int count, string label)
    {
        if (!CanPerks) return;
        try { GiveRerollsNow(count, label); } catch (Exception e) { Plugin.Log.LogWarning($"RpgLink: career reroll grant failed: {e.Message}"); }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void GiveRerollsNow(int count, string label) => BaconRPG.RpgApi.GiveRerolls(count, label);

    /// <summary>
    /// Reports false when perks are unsupported or when the query throws.
    /// </summary>
    internal static bool HasAnyPip()
    {
        if (!CanPerks) return false;
        try { return HasAnyPipNow(); } catch { return false; }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool HasAnyPipNow() => BaconRPG.RpgApi.HasAnyPip();

    internal static void ClearPips(string label)
    {
        if (!CanPerks) return;
        try { ClearPipsNow(label); } catch (Exception e) { Plugin.Log.LogWarning($"RpgLink: clear PIPs failed: {e.Message}"); }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ClearPipsNow(string label) => BaconRPG.RpgApi.ClearPips(label);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddFactor() => BaconRPG.RpgApi.AddXpFactor(() => Effects.RpgXpFactor);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddGates()
    {
        // BaconRPG is reported busy whenever the run's Step is not 0.
        BaconRPG.RpgApi.AddBusyGate(() => Client.Run.Step != Steps.None);
        BaconRPG.RpgApi.AddScanFactor(() => Effects.ScanFactor);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddCooldown() => BaconRPG.RpgApi.AddCooldownFactor(() => Effects.RpgCooldownFactor);

    // Reach BaconRPG.RpgApi only through these non-inlined wrappers so this class
    // never loads RpgApi unless BaconRPG is present. A log failure permanently
    // turns later calls into no-ops.
    internal static void Log(string text)
    {
        // Once _noLog is set, every later call returns at once without reaching BaconRPG.
        if (!Installed || _noLog) return;
        try { LogNow(text); } catch { _noLog = true; }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void LogNow(string text) => BaconRPG.RpgApi.Log(text);
}
