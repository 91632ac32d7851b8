using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;

namespace CalvoTec
{
    // The link to Lategame Upgrades (MoreShipUpgrades): which crew upgrades can still rank up, how many levels one has
    // left, and ranking them up. Its types are only reached once MoreShipUpgrades itself is loaded.
    internal static class LguLink
    {
        internal const string Guid = "com.malco.lethalcompany.moreshipupgrades";

        internal static bool Installed;

        internal static void Register()
        {
            // Installed stays false until this runs, and every call below then returns empty or 0
            // or does nothing.
            Installed = Chainloader.PluginInfos.ContainsKey(Guid);
        }

        // The shared upgrades that can still rank up, by their original name where they have one, and how many more
        // levels one has left.
        internal static List<string> Upgradable()
        {
            return Installed ? CrewUpgrades() : new List<string>();
        }

        internal static int LevelsLeft(string upgrade)
        {
            return Installed ? Left(upgrade) : 0;
        }

        // Gives the crew up to the given number of levels of an upgrade.
        internal static void Rankup(string upgrade, int levels)
        {
            if (Installed)
            {
                RankupNow(upgrade, levels);
            }
        }

        /// <summary>
        /// NoInlining keeps MoreShipUpgrades' types out of the callers, so they are only touched
        /// once Installed is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> CrewUpgrades()
        {
            List<string> names = new List<string>();
            foreach (MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode node in MoreShipUpgrades.API.UpgradeApi.GetUpgradeNodes())
            {
                if (node != null && node.SharedUpgrade && node.Visible && CanRankUp(node))
                {
                    // Falls back to Name, and lookups below match either one.
                    names.Add(node.OriginalName ?? node.Name);
                }
            }
            return names;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Left(string upgrade)
        {
            foreach (MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode node in MoreShipUpgrades.API.UpgradeApi.GetUpgradeNodes())
            {
                if (node != null && (node.OriginalName == upgrade || node.Name == upgrade))
                {
                    // Unbought, it's MaxUpgrade + 1 levels to it: the buy plus each rank. A bought one has what's
                    // left up to its max.
                    return node.Unlocked
                        ? Math.Max(0, node.MaxUpgrade - node.CurrentUpgrade)
                        : 1 + Math.Max(0, node.MaxUpgrade);
                }
            }
            return 0;
        }

        // An unbought upgrade can always be ranked up (it gets bought); a bought one until its max.
        private static bool CanRankUp(MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode node)
        {
            return !node.Unlocked || node.CurrentUpgrade < node.MaxUpgrade;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RankupNow(string upgrade, int levels)
        {
            foreach (MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode node in MoreShipUpgrades.API.UpgradeApi.GetUpgradeNodes())
            {
                if (node != null && (node.OriginalName == upgrade || node.Name == upgrade))
                {
                    int applied = 0;
                    // CanRankUp is checked again before each rank, so asking for more than is left
                    // stops at the max. applied counts only what was given.
                    for (; applied < levels && CanRankUp(node); applied++)
                    {
                        MoreShipUpgrades.API.UpgradeApi.TriggerUpgradeRankup(node);
                    }
                    Plugin.Log.LogInfo($"Cards: gave the crew {applied} level(s) of {upgrade}");
                    // Only the first matching node is ranked up.
                    return;
                }
            }
            Plugin.Log.LogWarning($"Cards: no Lategame Upgrades upgrade named {upgrade}");
        }
    }
}
