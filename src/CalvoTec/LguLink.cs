/*
 * Wraps Lategame Upgrades' upgrade API behind an installed flag, so callers can list crew
 * upgrades, ask how many levels remain and grant levels even when the library is absent. Register
 * sets the flag from BepInEx's loaded plugins and must run first. Until then every entry point
 * returns an empty list or 0, or does nothing. Upgrades are matched by OriginalName or Name, and
 * the first matching node wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using MoreShipUpgrades;
using MoreShipUpgrades.API;
using MoreShipUpgrades.UI.TerminalNodes;
using UnityEngine;

namespace CalvoTec;

/// <summary>
/// Crew upgrade levels from Lategame Upgrades: optional, and only ever reached when the library is
/// installed; the no-inlining methods keep its types resolved behind the check rather than held by
/// this class.
/// </summary>
internal static class LguLink {
    internal const string Guid = "com.malco.lethalcompany.moreshipupgrades";

    internal static bool Installed;

    internal static void Register() {
        Installed = Chainloader.PluginInfos.ContainsKey(Guid);
    }

    // The shared, visible upgrades that can still rank up: not unlocked yet, or not maxed.
    internal static List<string> Upgradable() {
        if (!Installed)
            return new List<string>();
        return CrewUpgrades();
    }

    internal static int LevelsLeft(string upgrade) {
        if (!Installed)
            return 0;
        return Left(upgrade);
    }

    internal static void Rankup(string upgrade, int levels) {
        if (!Installed)
            return;
        RankupNow(upgrade, levels);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static List<string> CrewUpgrades() {
        var list = new List<string>();
        foreach (var node in UpgradeApi.GetUpgradeNodes()) {
            // Only shared, visible nodes count. The returned name prefers OriginalName, which
            // LevelsLeft and Rankup accept along with Name.
            if (node != null && node.SharedUpgrade && node.Visible && CanRankUp(node))
                list.Add(node.OriginalName ?? node.Name);
        }
        return list;
    }

    // What is left before the upgrade reaches its top. The maximum is counted from zero like the
    // unlock's own level, so a locked upgrade with a maximum of three has four levels in all.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Left(string upgrade) {
        foreach (var node in UpgradeApi.GetUpgradeNodes()) {
            // Example: an unlocked upgrade at level 1 of 3 has 2 left. A locked one with maximum 3
            // has 1 + 3 = 4, the first of which unlocks it.
            if (node != null && (node.OriginalName == upgrade || node.Name == upgrade))
                return node.Unlocked ? Math.Max(0, node.MaxUpgrade - node.CurrentUpgrade) : 1 + Math.Max(0, node.MaxUpgrade);
        }
        return 0;
    }

    /// <summary>
    /// A locked node always counts as rankable, because its first rank unlocks it.
    /// </summary>
    static bool CanRankUp(CustomTerminalNode node) => !node.Unlocked || node.CurrentUpgrade < node.MaxUpgrade;

    // The library's own ranking path, one level per rank, stopping where the upgrade tops out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RankupNow(string upgrade, int levels) {
        foreach (var node in UpgradeApi.GetUpgradeNodes()) {
            if (node != null && (node.OriginalName == upgrade || node.Name == upgrade)) {
                var given = 0;
                // Levels of 0 or less rank nothing. Asking for more than remain stops at the top,
                // and the log reports how many were actually given.
                while (given < levels && CanRankUp(node)) {
                    UpgradeApi.TriggerUpgradeRankup(node);
                    given++;
                }
                Plugin.Log.LogInfo($"Cards: gave the crew {given} level(s) of {upgrade}");
                return;
            }
        }
        Plugin.Log.LogWarning($"Cards: no Lategame Upgrades upgrade named {upgrade}");
    }
}
