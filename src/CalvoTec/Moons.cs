/*
 * Works out each installed moon's tier and whether the current run has opened it, then enforces
 * that at the terminal. EnsureCache walks StartOfRound's levels and fills AutoTierCache from
 * custom tiers, the curated ladder or route prices. It rebuilds only when the level count, tier
 * mode or starter cap changes, or after InvalidateCache runs on ship start. TierOf, IsLocked,
 * NextToOpen, Summary and the captions all read tiers through that cache. Two terminal prefixes
 * replace any route node whose target moon is locked with one shared page built by LockedNode.
 * Trip prices come from the terminal's route keywords and pass through the run's fuel discount.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CalvoTec
{
    // Moon locking. A locked moon opens when a reward card with its name on it is taken.
    // Install-driven, like the items and the scrap cards: a line in the table is a moon you actually have loaded, so a list
    // can't go stale. Tier 0 is open; the other moons stay locked until they are opened.
    [HarmonyPatch]
    internal static class Moons
    {
        /// <summary>
        /// Set only when a build saw at least one level, so with an empty level list every call
        /// tries again rather than caching nothing.
        /// </summary>
        private static bool _cacheBuilt;
        private static MoonTierMode _cachedMode;
        // Vanilla moons that stay open when tiers come from route prices alone.
        internal static readonly string[] VanillaFree = new string[] { "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance" };

        // The curated ladder: moons in Free are open from the start, then tiers 1 through 4. Custom tiers override it.
        internal static readonly string[] Free = new string[] { "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance",
                "Halation", "Baykal", "Acheron" };
        /// <summary>
        /// Index t holds tier t + 1, an offset CuratedTierOf depends on.
        /// </summary>
        internal static readonly string[][] Tiers = new string[][]
        {
            new[] { "Rend", "Dine", "Rockwell", "Makron", "Reign", "Triskelion" },
            new[] { "Titan", "Calypso", "Veld", "Kanie", "Mazon", "Thallasic" },
            new[] { "Artifice", "Embrion", "Auralis", "Harloth", "Praetor" },
            new[] { "Lithium", "Ultimatum", "CaltPrime" },
        };

        // Moons that never enter the tables.
        internal static readonly string[] LeftOut = new string[] { "Shutter" };
        // Tier colors (tier 0 white, 1 cyan, 2 yellow, 3 orange, 4 red). InvalidateCache repaints them from custom tier styles.
        internal static readonly Color[] TierColors = new Color[]
        {
            new Color(0.86f, 0.88f, 0.9f), new Color(0.35f, 0.85f, 0.9f), new Color(0.98f, 0.88f, 0.35f),
            new Color(1f, 0.56f, 0.22f), new Color(1f, 0.3f, 0.32f),
        };

        /// <summary>
        /// Moon name to tier, compared without regard to case. EnsureCache fills it, and it stays
        /// valid only while the level count, mode and cap match the three cached values.
        /// </summary>
        private static readonly Dictionary<string, int> AutoTierCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -1 so the first EnsureCache call never matches a real count.
        /// </summary>
        private static int _cachedLevelCount = -1;
        private static int _cachedFreeCap = -1;

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Clearing the flag forces a rebuild even when the cache key still matches, for example
        /// after custom tiers were reloaded. A colour that no custom style sets keeps its current
        /// value.
        /// </summary>
        internal static void InvalidateCache()
        {
            _cacheBuilt = false;
            AutoTierCache.Clear();
            // Repaint the tiers that a custom style gives a colour.
            for (int t = 0; t < TierColors.Length; t++)
                if (CardsCustom.TierStyles.TryGetValue(t, out var style) && style.HasColor)
                    TierColors[t] = style.Color;
        }

        // On ship start, rebuild the tiers and colours, then hide the left-out moons' levels.
        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        private static void OnShipStart()
        {
            // Only marks the tiers stale. The rebuild happens on the next TierOf call, once the
            // new session's levels are in place.
            InvalidateCache();
            LllLink.HideLeftOutLevels();
        }

        /// <summary>
        /// A null or empty name is never left out. The built-in list is matched without regard to
        /// case.
        /// </summary>
        internal static bool IsLeftOut(string moon)
            => !string.IsNullOrEmpty(moon) && (Array.Exists(LeftOut, name => Same(name, moon)) || CardsCustom.ExcludedMoons.Contains(moon));

        // A level's moon name, without the route number in front.
        internal static string NameOf(SelectableLevel level)
        {
            if (level == null) return null;
            var meta = LllLink.ReadMeta(level);
            if (meta.Found && !string.IsNullOrEmpty(meta.NumberlessName)) return meta.NumberlessName;
            // The fallback strips leading digits, spaces and dashes, so "41 Experimentation"
            // becomes "Experimentation". A null planet name yields an empty string.
            return Regex.Replace(level.PlanetName ?? "", @"^[\d\s-]+", "").Trim();
        }

        /// <summary>
        /// Clamping sends a custom tier above 4 to the last colour and a negative one to tier 0's
        /// colour.
        /// </summary>
        internal static Color TierColor(string moon) => TierColors[Mathf.Clamp(TierOf(moon), 0, TierColors.Length - 1)];
        internal static string TierHex(int tier) => ColorUtility.ToHtmlStringRGB(TierColors[Mathf.Clamp(tier, 0, TierColors.Length - 1)]);
        /// <summary>
        /// A custom style name wins. Otherwise any tier of 0 or below reads as open from the start.
        /// </summary>
        internal static string TierName(int tier) => CardsCustom.TierStyles.TryGetValue(tier, out var style) && !string.IsNullOrEmpty(style.Name)
            ? style.Name : tier > 0 ? "Tier " + tier : "Open from the start";
        internal static string InTier(int tier, string text) => "<color=#" + TierHex(tier) + ">" + text + "</color>";
        internal static string InTier(string moon) => InTier(TierOf(moon), moon);

        /// <summary>
        /// Returns 0 for Free, 1 to 4 from the ladder, or -1 when the ladder doesn't list the moon.
        /// Free is checked first, so a name listed in both reads as 0.
        /// </summary>
        private static int CuratedTierOf(string moon)
        {
            if (string.IsNullOrEmpty(moon)) return -1;
            if (Array.Exists(Free, f => Same(f, moon))) return 0;
            for (int t = 0; t < Tiers.Length; t++) foreach (var name in Tiers[t]) if (Same(name, moon)) return t + 1;
            return -1;
        }

        private static void EnsureCache()
        {
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            int levelCount = levels != null ? levels.Length : 0;
            var mode = Settings.ActiveMoonTierMode;
            int freeCap = Settings.StarterFreeMoonCap;
            // Unchanged key since the last build, so the cached tiers still hold.
            if (_cacheBuilt && _cachedLevelCount == levelCount && _cachedMode == mode && _cachedFreeCap == freeCap) return;
            AutoTierCache.Clear();
            _cacheBuilt = levelCount > 0;
            _cachedLevelCount = levelCount;
            _cachedMode = mode;
            _cachedFreeCap = freeCap;
            // With locking off, the key is recorded but the cache stays empty. TierOf returns 0
            // before it reaches the cache in that mode.
            if (levels == null || levelCount == 0 || mode == MoonTierMode.Off) return;

            var auto = new List<(string name, int price, string risk, bool curated, int curatedTier)>();
            int freeOpenCount = 0;
            foreach (var level in levels)
            {
                // Skips levels that have neither a day clock nor enemies and scrap.
                if (level == null || (!level.planetHasTime && !level.spawnEnemiesAndScrap)) continue;
                string name = NameOf(level);
                if (string.IsNullOrEmpty(name) || IsLeftOut(name)) continue;
                var meta = LllLink.ReadMeta(level);
                // A route that LethalLevelLoader reports as removed never gets a tier.
                if (meta.Found && meta.IsRouteRemoved) continue;
                if (meta.Found && (meta.IsRouteHidden || meta.IsRouteLocked))
                {
                    // A hidden or locked route still counts when the curated ladder or a custom tier lists it.
                    if (CuratedTierOf(name) < 0 && !CardsCustom.MoonTiers.ContainsKey(name)) continue;
                }
                // A custom tier wins in every mode. At tier 0 it also takes one of the starter
                // cap's free slots.
                if (CardsCustom.MoonTiers.TryGetValue(name, out int customTier)) { AutoTierCache[name] = customTier; if (customTier == 0) freeOpenCount++; continue; }
                // In curated mode a moon the ladder doesn't list also lands on 0, so it is open
                // from the start.
                if (mode == MoonTierMode.Curated)
                {
                    int curated = CuratedTierOf(name);
                    if (curated > 0) AutoTierCache[name] = curated;
                    else AutoTierCache[name] = 0;
                    continue;
                }
                // In price-only mode only the vanilla free list is fixed as open. Every other moon
                // is ranked by price below, even one the ladder lists.
                if (mode == MoonTierMode.PriceOnly)
                {
                    if (Array.Exists(VanillaFree, v => Same(v, name))) { AutoTierCache[name] = 0; freeOpenCount++; }
                    else
                    {
                        // Prefers the LethalLevelLoader route price and falls back to the
                        // terminal's route node. A missing price (-1) counts as 0, which puts the
                        // moon in line for a starter free slot.
                        int pr = meta.Found && meta.RoutePrice >= 0 ? meta.RoutePrice : RoutePriceRaw(name);
                        if (pr < 0) pr = 0;
                        int curated = CuratedTierOf(name);
                        auto.Add((name, pr, level.riskLevel ?? "", curated >= 0, curated));
                    }
                    continue;
                }
                // In the remaining mode the curated ladder decides first. Only moons it doesn't
                // list are ranked by price.
                int ladderTier = CuratedTierOf(name);
                if (ladderTier >= 0)
                {
                    AutoTierCache[name] = ladderTier;
                    if (ladderTier == 0) freeOpenCount++;
                    continue;
                }
                int price = meta.Found && meta.RoutePrice >= 0 ? meta.RoutePrice : RoutePriceRaw(name);
                if (price < 0) price = 0;
                auto.Add((name, price, level.riskLevel ?? "", ladderTier >= 0, ladderTier));
            }
            // Cheapest first with the name as tie-break. All unpriced moons sit at 0, so they take
            // the starter cap's free slots in alphabetical order.
            auto.Sort((a, b) =>
            {
                int byPrice = a.price.CompareTo(b.price);
                return byPrice != 0 ? byPrice : string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
            });
            foreach (var item in auto)
            {
                // freeOpenCount is shared by ref across the loop, so each free slot granted here
                // reduces what is left for later moons.
                int tier = InferTier(item.price, item.risk, freeCap, ref freeOpenCount);
                AutoTierCache[item.name] = tier;
            }
        }

        /// <summary>
        /// Example: a price of 400 passes the 300 check and lands on tier 2, and 1200 is tier 4. A
        /// cap of 0 or less means no limit, so every unpriced moon opens. With a cap of 2 and one
        /// tier-0 moon already counted, the first unpriced moon gets tier 0 and the next gets tier
        /// 1.
        /// </summary>
        private static int InferTier(int price, string risk, int freeCap, ref int freeOpenCount)
        {
            // No price reads as free while the starter cap allows it, otherwise as tier 1.
            if (price <= 0)
            {
                if (freeCap <= 0 || freeOpenCount < freeCap)
                {
                    freeOpenCount++;
                    return 0;
                }
                return 1;
            }
            if (price <= 300) return 1;
            if (price <= 650) return 2;
            if (price <= 1100) return 3;
            return 4;
        }

        /// <summary>
        /// Lookup order: mode off makes every moon tier 0, then a custom tier is read without
        /// touching the cache, then the cache, then the curated ladder. The ladder covers names
        /// missing from the current level list, with its -1 mapped to 0.
        /// </summary>
        internal static int TierOf(string moon)
        {
            if (string.IsNullOrEmpty(moon) || Settings.ActiveMoonTierMode == MoonTierMode.Off) return 0;
            if (CardsCustom.MoonTiers.TryGetValue(moon, out int customTier)) return customTier;
            EnsureCache();
            if (AutoTierCache.TryGetValue(moon, out int autoTier)) return autoTier;
            int curated = CuratedTierOf(moon);
            return curated > 0 ? curated : 0;
        }

        /// <summary>
        /// Tier 0 is never locked. Opened names are matched without regard to case.
        /// </summary>
        internal static bool IsLocked(string moon) => Settings.ActiveMoonTierMode != MoonTierMode.Off
            && TierOf(moon) > 0 && !Client.Run.Opened.Exists(open => Same(open, moon));

        // Every moon in this install, in order.
        private static List<string> Installed()
        {
            // Applies the same filters as EnsureCache and also drops repeated names, keeping the
            // first level's position.
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (levels == null) return result;
            foreach (var l in levels)
            {
                if (l == null || (!l.planetHasTime && !l.spawnEnemiesAndScrap)) continue;
                string name = NameOf(l);
                if (string.IsNullOrEmpty(name) || IsLeftOut(name) || seen.Contains(name)) continue;
                var meta = LllLink.ReadMeta(l);
                if (meta.Found && meta.IsRouteRemoved) continue;
                if (meta.Found && (meta.IsRouteHidden || meta.IsRouteLocked))
                {
                    // Same rule as the cache above: a hidden or locked route needs a curated or custom tier.
                    if (CuratedTierOf(name) < 0 && !CardsCustom.MoonTiers.ContainsKey(name)) continue;
                }
                seen.Add(name);
                result.Add(name);
            }
            return result;
        }

        // The next `count` locked moons, lowest tier first, shuffled within a tier by the given random. Empty once every moon
        // is open (or when locking is off).
        internal static List<string> NextToOpen(RunState run, int count, System.Random random)
        {
            // A count of zero or less returns an empty list.
            var result = new List<string>();
            if (Settings.ActiveMoonTierMode == MoonTierMode.Off || count <= 0) return result;
            var installed = Installed();
            // Only tiers 1 through 4 are scanned, lowest first. For example, a request for 3 with
            // two tier-1 moons left takes both of them plus one random tier-2 moon.
            for (int tier = 1; tier <= 4; tier++)
            {
                var pool = new List<string>();
                foreach (var moon in installed)
                    if (TierOf(moon) == tier && !run.Opened.Exists(open => Same(open, moon))) pool.Add(moon);
                // A Fisher–Yates shuffle driven by the caller's random, so a caller that passes
                // the same seed and the same installed list gets the same picks.
                for (int i = pool.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    (pool[i], pool[j]) = (pool[j], pool[i]);
                }
                foreach (var moon in pool) if (result.Count < count) result.Add(moon);
                if (result.Count >= count) break;
            }
            return result;
        }

        // A route fee after the run's fuel discount for that moon, given in percent.
        internal static int DiscountedPrice(string moon, int basePrice)
        {
            // Zero and negative prices, including the -1 for no route, pass through unchanged.
            if (basePrice <= 0) return basePrice;
            int pct = Client.Run.FuelDiscount(moon);
            if (pct <= 0) return basePrice;
            // Example: a base of 700 with a 25 percent discount gives 700 × 0.75 = 525. A discount
            // of 100 percent or more clamps to 0.
            return Mathf.Max(0, Mathf.RoundToInt(basePrice * (1f - pct / 100f)));
        }

        // The moon's tier and trip price.
        internal static string Caption(string moon)
        {
            // Already discounted. -1 means the terminal has no route row for this moon.
            int trip = RoutePrice(moon);
            int t = TierOf(moon);
            // A moon with no route row shows its tier without a price.
            return trip < 0 ? "TIER " + t : "TIER " + t + "  ·  TRIP $" + trip;
        }

        internal static string Summary()
        {
            var installed = Installed();
            if (Settings.ActiveMoonTierMode == MoonTierMode.Off)
                return "Moons: " + installed.Count + " available (moon locking off).";
            int open = 0, total = 0;
            string next = null;
            // `total` counts every installed moon and `open` the unlocked ones.
            foreach (var moon in installed) { total++; if (!IsLocked(moon)) open++; }
            // Stops at the lowest tier that still has a locked moon. More than six names show as
            // the first six plus a "+N" count.
            for (int tier = 1; tier <= 4 && next == null; tier++)
            {
                var stillLocked = new List<string>();
                foreach (var moon in installed) if (TierOf(moon) == tier && IsLocked(moon)) stillLocked.Add(moon);
                if (stillLocked.Count > 0)
                {
                    string names = stillLocked.Count > 6 ? string.Join(", ", stillLocked.GetRange(0, 6)) + " +" + (stillLocked.Count - 6) : string.Join(", ", stillLocked);
                    next = "Next: " + InTier(tier, "tier " + tier + ", " + names) + ".";
                }
            }
            return "Moons open: " + open + " of " + total + ". " + (next ?? "Every moon is open.");
        }

        // The level a route node leads to. A node marked -2 carries it on its confirm options instead, so look one hop
        // through the node's own options there.
        internal static int TargetLevel(TerminalNode node)
        {
            // A null node has no target. A direct index of 0 or more is returned as is.
            if (node == null) return -1;
            if (node.buyRerouteToMoon >= 0) return node.buyRerouteToMoon;
            if (node.buyRerouteToMoon == -2 && node.terminalOptions != null)
                foreach (var opt in node.terminalOptions)
                    if (opt != null && opt.result != null && opt.result.buyRerouteToMoon >= 0)
                        return opt.result.buyRerouteToMoon;
            return -1;
        }

        // The level behind a route node, when that moon is still locked.
        private static SelectableLevel LockedTarget(TerminalNode node)
        {
            int target = TargetLevel(node);
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            // An out-of-range index or a missing level is treated as unlocked, so the node passes
            // through untouched.
            if (target < 0 || levels == null || target >= levels.Length || levels[target] == null) return null;
            return IsLocked(NameOf(levels[target])) ? levels[target] : null;
        }

        internal static int RoutePrice(string moon)
        {
            int raw = RoutePriceRaw(moon);
            return raw < 0 ? -1 : DiscountedPrice(moon, raw);
        }

        // The cost on the terminal's route node for that moon, or -1 when there is none.
        private static int RoutePriceRaw(string moon)
        {
            // FindObjectOfType searches the loaded scene on every call. The method then walks each
            // "route" keyword's nouns and takes the cost of the first one whose target level
            // carries this moon's name.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (terminal == null || levels == null || terminal.terminalNodes == null) return -1;
            foreach (var keyword in terminal.terminalNodes.allKeywords)
            {
                if (keyword == null || keyword.word != "route" || keyword.compatibleNouns == null) continue;
                foreach (var noun in keyword.compatibleNouns)
                {
                    int target = TargetLevel(noun != null ? noun.result : null);
                    // The cost comes from the noun's own result node, the same node TargetLevel
                    // resolved through.
                    if (target >= 0 && target < levels.Length && Same(NameOf(levels[target]), moon)) return noun.result.itemCost;
                }
            }
            return -1;
        }

        // A route node for a locked moon is swapped for the locked-route page, on both ways the terminal loads a node.
        [HarmonyPatch(typeof(Terminal), "LoadNewNode"), HarmonyPrefix, HarmonyPriority(600)]
        private static void RoutePage(ref TerminalNode node)
        {
            // Priority 600 runs this before prefixes at Harmony's default priority of 400, so
            // those later prefixes already see the locked page instead of the route.
            var target = LockedTarget(node);
            if (target != null) node = LockedNode(target);
        }

        /// <summary>
        /// Covers the purchase path as well, so a route confirmed through the affordability check
        /// is swapped in the same way.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "LoadNewNodeIfAffordable"), HarmonyPrefix, HarmonyPriority(600)]
        private static void RouteTrip(ref TerminalNode node)
        {
            var target = LockedTarget(node);
            if (target != null) node = LockedNode(target);
        }

        /// <summary>
        /// One node created on first use and rewritten on each lock. DontUnloadUnusedAsset keeps
        /// Unity's unused-asset cleanup from destroying it.
        /// </summary>
        private static TerminalNode _lockedNode;
        private static TerminalNode LockedNode(SelectableLevel level)
        {
            if (_lockedNode == null)
            {
                _lockedNode = ScriptableObject.CreateInstance<TerminalNode>();
                _lockedNode.name = "CalvoTecLockedRoute";
                _lockedNode.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _lockedNode.clearPreviousText = true;
                _lockedNode.maxCharactersToType = 35;
                // Every action field is set to -1, so the page carries no purchase, route, planet
                // info or unlockable.
                _lockedNode.buyItemIndex = _lockedNode.buyRerouteToMoon =
                    _lockedNode.displayPlanetInfo = _lockedNode.shipUnlockableID = -1;
            }
            string name = NameOf(level);
            int tier = TierOf(name);
            // Rebuilt on every call, so the tier and the summary reflect the run's state at the
            // moment the route is asked for.
            _lockedNode.displayText = "\n\nROUTE LOCKED\n\n" + InTier(name) + " is a " + InTier(tier, "tier " + tier) + " moon. Meet a quota and take a reward card with " + name + " on it to open it.\n\n" + Summary() + "\n\n";
            return _lockedNode;
        }
    }
}
