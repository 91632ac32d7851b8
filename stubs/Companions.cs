/*
 * Stand-ins for the optional companion mods the plug-in links with: LethalLevelLoader,
 * WeatherRegistry, Lategame Upgrades (MoreShipUpgrades), LobbyCompatibility, BaconGameRules,
 * BaconRPG, LethalLib, Mimics, and those reached by name (BaconTerminal's moon list API and
 * Peepers' hourly spawner). Each keeps what the plug-in hands it (factors, choices, callbacks,
 * registrations, granted XP) where the host can read it, and the methods the plug-in patches do
 * their plain part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace LethalLevelLoader
{
    public enum ContentType { Vanilla, Custom, Any }

    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel;
        public string NumberlessPlanetName { get; set; }
        public bool IsRouteHidden { get; set; }
        public bool IsRouteLocked { get; set; }
        public bool IsRouteRemoved { get; set; }
        public int RoutePrice { get; set; }
    }

    public class ExtendedDungeonFlow
    {
        public ContentType ContentType;
        public string DungeonName;
        /// <summary>The flow's own chance on every moon.</summary>
        public int DefaultRarity = 100;
    }

    public class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;

        public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow extendedDungeonFlow, int rarity)
        {
            this.extendedDungeonFlow = extendedDungeonFlow;
            this.rarity = rarity;
        }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new List<ExtendedDungeonFlow>();
    }

    public static class LevelManager
    {
        public static bool TryGetExtendedLevel(SelectableLevel selectableLevel, out ExtendedLevel extendedLevel, ContentType levelContentType = ContentType.Any)
        {
            // The content type argument is ignored and any level with the matching SelectableLevel
            // is returned, whereas LethalLevelLoader only returns a level of the requested content
            // type.
            extendedLevel = PatchedContent.ExtendedLevels.FirstOrDefault(level => level.SelectableLevel == selectableLevel);
            return extendedLevel != null;
        }
    }

    /// <summary>
    /// GetValidExtendedDungeonFlows here ignores both the level and the debug flag and offers every
    /// registered interior at its DefaultRarity; LethalLevelLoader instead keeps only the flows
    /// that match the given level, with the rarity that match gives.
    /// </summary>
    public static class DungeonManager
    {
        /// <summary>Every interior with its own chance; the level's roll weighs them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults) =>
            PatchedContent.ExtendedDungeonFlows.Select(flow => new ExtendedDungeonFlowWithRarity(flow, flow.DefaultRarity)).ToList();
    }

    public class ExtendedLevelData
    {
        /// <summary>The saved route flags are put back on the level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySavedValues(ExtendedLevel extendedLevel)
        {
            extendedLevel.IsRouteHidden = SavedHidden;
            extendedLevel.IsRouteLocked = SavedLocked;
        }

        public bool SavedHidden, SavedLocked;
    }
}

namespace WeatherRegistry
{
    using WeatherRegistry.Enums;

    public class Weather
    {
        public string Name;
        public WeatherType Type = WeatherType.Modded;
        public int DefaultWeight = 100;

        /// <summary>
        /// The level argument is ignored, so every moon gets DefaultWeight with the Default origin;
        /// WeatherRegistry looks up level-specific and weather-to-weather weights before falling
        /// back to the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public (int, WeatherWeightType) GetWeightWithOrigin(SelectableLevel level) => (DefaultWeight, WeatherWeightType.Default);
    }

    public static class WeatherManager
    {
        public static List<Weather> RegisteredWeathers { get; } = new List<Weather>();
    }
}

namespace WeatherRegistry.Enums
{
    public enum WeatherType { Clear, Vanilla, Modded }
    public enum WeatherWeightType { Default, Level, WeatherToWeather }
}

namespace MoreShipUpgrades.UI.TerminalNodes
{
    public class CustomTerminalNode
    {
        public string Name, OriginalName;
        public bool SharedUpgrade = true, Visible = true, Unlocked;
        public int CurrentUpgrade, MaxUpgrade;
    }
}

namespace MoreShipUpgrades.API
{
    using MoreShipUpgrades.UI.TerminalNodes;

    public static class UpgradeApi
    {
        public static List<CustomTerminalNode> Nodes { get; } = new List<CustomTerminalNode>();
        public static IEnumerable<CustomTerminalNode> GetUpgradeNodes() => Nodes;

        /// <summary>The upgrade is bought, or goes up a rank.</summary>
        public static void TriggerUpgradeRankup(CustomTerminalNode node)
        {
            if (node.Unlocked) node.CurrentUpgrade = Math.Min(node.MaxUpgrade, node.CurrentUpgrade + 1);
            else node.Unlocked = true;
        }
    }
}

namespace LobbyCompatibility.Enums
{
    public enum CompatibilityLevel { ClientOnly, ServerOnly, Everyone, ClientOptional }
    public enum VersionStrictness { None, Major, Minor, Patch }
}

namespace LobbyCompatibility.Features
{
    using LobbyCompatibility.Enums;

    public static class PluginHelper
    {
        public static Dictionary<string, (Version, CompatibilityLevel, VersionStrictness)> Registered { get; } =
            new Dictionary<string, (Version, CompatibilityLevel, VersionStrictness)>();

        public static void RegisterPlugin(string guid, Version version, CompatibilityLevel level, VersionStrictness strictness) =>
            Registered[guid] = (version, level, strictness);
    }
}

namespace BaconGameRules
{
    public enum Rule
    {
        Mines, Turrets, Traps, MonstersInside, MonstersOutside, SpawnScrap, ScrapValue, SpawnQuota,
        MineCount, TurretCount, TrapCount, InsideMonsterCount, OutsideMonsterCount, ScrapAmount, QuotaGrowth
    }

    public static class RulesApi
    {
        public static List<(Rule Rule, Func<SelectableLevel, float> Factor)> Factors { get; } = new List<(Rule, Func<SelectableLevel, float>)>();
        public static List<(string Heading, string Label, Func<int, ConfigEntry<int>> Entry, string[] Options)> Choices { get; } =
            new List<(string, string, Func<int, ConfigEntry<int>>, string[])>();

        public static void AddFactor(Rule rule, Func<SelectableLevel, float> factor) => Factors.Add((rule, factor));

        public static void AddChoice(string heading, string label, string description, Func<int, ConfigEntry<int>> entryForFile, params string[] options) =>
            Choices.Add((heading, label, entryForFile, options));

        /// <summary>What the rules put on a level: every factor for the rule, multiplied.</summary>
        public static float Factor(Rule rule, SelectableLevel level) =>
            Factors.Where(f => f.Rule == rule).Aggregate(1f, (product, f) => product * f.Factor(level));
    }
}

namespace BaconRPG
{
    public static class RpgApi
    {
        public static readonly List<string> Grants = new List<string>();
        public static readonly List<string> Lines = new List<string>();
        public static readonly List<Func<float>> XpFactors = new List<Func<float>>();
        public static readonly List<Func<bool>> BusyGates = new List<Func<bool>>();
        public static readonly List<Func<float>> ScanFactors = new List<Func<float>>();
        public static readonly List<Func<float>> CooldownFactors = new List<Func<float>>();
        public static int Pips;

        public static void GiveXp(int xp, string label) => Grants.Add($"{xp} XP: {label}");
        public static void GivePoints(int points, string label) => Grants.Add($"{points} points: {label}");
        public static void GivePerks(int count, string label) => Grants.Add($"{count} perks: {label}");
        public static void GiveRerolls(int count, string label) => Grants.Add($"{count} rerolls: {label}");
        public static bool HasAnyPip() => Pips > 0;
        public static void ClearPips(string label) => Pips = 0;
        public static void AddXpFactor(Func<float> factor) => XpFactors.Add(factor);
        public static void AddBusyGate(Func<bool> gate) => BusyGates.Add(gate);
        public static void AddScanFactor(Func<float> factor) => ScanFactors.Add(factor);
        public static void AddCooldownFactor(Func<float> factor) => CooldownFactors.Add(factor);
        public static void Log(string text) => Lines.Add(text);
    }
}

namespace LethalLib.Modules
{
    public static class Items
    {
        public static readonly List<Item> ShopItems = new List<Item>();

        /// <summary>The item joins the store at that price, on the terminal that is up and on any later one.</summary>
        public static void RegisterShopItem(Item shopItem, int price = -1)
        {
            if (price >= 0) shopItem.creditsWorth = price;
            ShopItems.Add(shopItem);
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null) AddTo(terminal);
        }

        public static void AddTo(Terminal terminal)
        {
            foreach (var item in ShopItems.Where(item => !terminal.buyableItemsList.Contains(item)))
            {
                terminal.buyableItemsList = terminal.buyableItemsList.Append(item).ToArray();
                terminal.itemSalesPercentages = terminal.itemSalesPercentages.Append(100).ToArray();
            }
        }
    }
}

namespace Mimics
{
    using Unity.Netcode;

    public class MimicNetworker : NetworkBehaviour
    {
        public static MimicNetworker Instance;
        public NetworkVariable<int> SpawnWeight0 = new NetworkVariable<int>(), SpawnWeight1 = new NetworkVariable<int>(),
            SpawnWeight2 = new NetworkVariable<int>(), SpawnWeight3 = new NetworkVariable<int>(),
            SpawnWeight4 = new NetworkVariable<int>(), SpawnWeightMax = new NetworkVariable<int>();
        public NetworkVariable<bool> SpawnRateDynamic = new NetworkVariable<bool>();
        private void Awake() => Instance = this;
    }

    public class Mimics
    {
        public static int[] SpawnRates = { 23, 1, 1, 1, 1, 1 };
        public static bool DynamicSpawnRate;
    }
}

namespace BaconTerminal
{
    /// <summary>The moons page as BaconTerminal writes it: grouped, with details hidden where asked.</summary>
    public static class MoonListApi
    {
        public static bool Installed;
        private static Func<SelectableLevel, bool> _hide;
        private static Func<SelectableLevel, int> _groupOf;
        private static Func<int, string> _heading;

        public static void HideDetails(Func<SelectableLevel, bool> hide) => _hide = hide;

        public static void GroupBy(Func<SelectableLevel, int> groupOf, Func<int, string> heading)
        {
            _groupOf = groupOf;
            _heading = heading;
        }

        public static string Catalogue(SelectableLevel[] levels)
        {
            var text = new System.Text.StringBuilder();
            foreach (var group in levels.GroupBy(level => _groupOf?.Invoke(level) ?? 0).OrderBy(group => group.Key))
            {
                if (_heading != null) text.Append("\n\n" + _heading(group.Key));
                foreach (var level in group)
                    text.Append(_hide != null && _hide(level) ? $"\n* {level.PlanetName} [???]" : $"\n* {level.PlanetName} [{level.currentWeather}] {level.riskLevel}");
            }
            return text.ToString();
        }
    }
}

namespace LCPeeper
{
    public class RoundManagerPatch
    {
        public static int Batches;

        /// <summary>Peepers' hourly spawner: a batch of Peepers comes out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AdvanceHourAndSpawnNewBatchOfEnemiesPatch() => Batches++;
    }
}

namespace TerminalFormatter.Nodes
{
    /// <summary>TerminalFormatter's store page: each item with its price and " -N%", N being 100 less its percent.</summary>
    public class Store
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetNodeText(TerminalNode node, Terminal terminal) =>
            string.Concat(terminal.buyableItemsList.Select((item, i) =>
            {
                int percent = i < terminal.itemSalesPercentages.Length ? terminal.itemSalesPercentages[i] : 100;
                return $"\n{item.itemName}  ${Mathf.RoundToInt(item.creditsWorth * percent / 100f)}" + (percent != 100 ? $" -{100 - percent}%" : "");
            }));
    }

    /// <summary>TerminalFormatter's buy page: the item, its price and the discount line.</summary>
    public class Buy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetNodeText(TerminalNode node, Terminal terminal)
        {
            var item = terminal.buyableItemsList[node.buyItemIndex];
            int percent = terminal.itemSalesPercentages[node.buyItemIndex];
            return $"\nBUYING {item.itemName}  ${Mathf.RoundToInt(item.creditsWorth * percent / 100f)}" + (percent != 100 ? $"\nDISCOUNT: {100 - percent}%" : "");
        }
    }
}

namespace GoodItemScan
{
    /// <summary>GoodItemScan's own range check for a scan node.</summary>
    public static class ScanValidator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsNodeVisible(ScanNodeProperties node, float distance) => distance <= node.maxRange && distance >= node.minRange;
    }
}
