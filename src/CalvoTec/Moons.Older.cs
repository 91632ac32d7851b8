/*
 * Gates moon routes behind tiers. Moons in Free and moons in no list stay open; the four Tiers
 * lists give tiers 1 to 4, and a tiered moon opens only once its name is in Client.Run.Opened. Two
 * Harmony prefixes on the terminal replace any route page or purchase aimed at a locked moon with
 * one shared locked-route node, whose text is rebuilt each time from the tier, a hint and Summary.
 * Installed decides which moons count by reading StartOfRound's levels through LethalLevelLoader,
 * and both NextToOpen and Summary build on it. Moons in LeftOut are hidden and locked at round
 * start, and again after saved values are applied.
 */
using HarmonyLib;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CalvoTec
{
    [HarmonyPatch]
    internal static class Moons
    {
        /// <summary>
        /// These moons are open from the start, and Installed keeps them even when
        /// LethalLevelLoader hides their route.
        /// </summary>
        internal static readonly string[] Free = { "Experimentation", "Assurance", "Vow", "Offense",
            "March", "Adamance", "Halation", "Baykal", "Acheron" };
        /// <summary>
        /// Index t holds tier t + 1. TierOf searches the lists in order, so a name listed twice
        /// takes the lower tier.
        /// </summary>
        internal static readonly string[][] Tiers =
        {
            new[] { "Rend", "Dine", "Rockwell", "Makron", "Reign", "Triskelion" },
            new[] { "Titan", "Calypso", "Veld", "Kanie", "Mazon", "Thallasic" },
            new[] { "Artifice", "Embrion", "Auralis", "Harloth", "Praetor" },
            new[] { "Lithium", "Ultimatum", "CaltPrime" },
        };
        /// <summary>
        /// Moons hidden and locked by LeaveOut and always dropped from Installed.
        /// </summary>
        internal static readonly string[] LeftOut = { "Shutter" };

        private static bool Same(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool IsLeftOut(string moon)
            => Array.Exists(LeftOut, name => Same(name, moon));

        /// <summary>
        /// Sets both flags only for a LeftOut moon, matched by its numberless name with case
        /// ignored. A null level is skipped.
        /// </summary>
        private static void LeaveOut(ExtendedLevel level)
        {
            if (level == null || !IsLeftOut(level.NumberlessPlanetName)) return;
            level.IsRouteHidden = true;
            level.IsRouteLocked = true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
        private static void HideLeftOut()
        {
            foreach (ExtendedLevel level in PatchedContent.ExtendedLevels)
                LeaveOut(level);
        }

        /// <summary>
        /// Runs as a postfix, after saved route flags are restored, so a LeftOut moon is hidden and
        /// locked again.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ExtendedLevelData), "ApplySavedValues")]
        private static void KeepLeftOut(ExtendedLevel extendedLevel)
            => LeaveOut(extendedLevel);

        /// <summary>
        /// Uses LethalLevelLoader's numberless name when there is one. Otherwise it strips leading
        /// digits, spaces and hyphens, so "41 Experimentation" becomes "Experimentation". A null
        /// level gives null, and a null PlanetName gives an empty string.
        /// </summary>
        internal static string NameOf(SelectableLevel level)
        {
            if (level == null) return null;
            if (LevelManager.TryGetExtendedLevel(level, out ExtendedLevel extended, ContentType.Any)
                && extended != null)
                return extended.NumberlessPlanetName;
            return Regex.Replace(level.PlanetName ?? "", @"^[\d\s-]+", "");
        }

        /// <summary>
        /// Index 0 colors untiered moons and indexes 1 to 4 color the tiers.
        /// </summary>
        internal static readonly Color[] TierColors =
        {
            new Color(0.86f, 0.88f, 0.90f),
            new Color(0.35f, 0.85f, 0.90f),
            new Color(0.98f, 0.88f, 0.35f),
            new Color(1.00f, 0.56f, 0.22f),
            new Color(1.00f, 0.30f, 0.32f),
        };

        /// <summary>
        /// The clamp keeps an out-of-range tier on the first or last color.
        /// </summary>
        internal static Color TierColor(string moon)
            => TierColors[Mathf.Clamp(TierOf(moon), 0, TierColors.Length - 1)];

        internal static string TierHex(int tier)
            => ColorUtility.ToHtmlStringRGB(TierColors[Mathf.Clamp(tier, 0, TierColors.Length - 1)]);

        /// <summary>
        /// Wraps text in a rich-text color tag, for example
        /// "&lt;color=#RRGGBB&gt;text&lt;/color&gt;" using the hex of TierColors[tier].
        /// </summary>
        internal static string InTier(int tier, string text)
            => "<color=#" + TierHex(tier) + ">" + text + "</color>";

        internal static string InTier(string moon) => InTier(TierOf(moon), moon);

        /// <summary>
        /// Returns 1 to 4 for a listed moon, and 0 for Free or unknown moons. Matching ignores
        /// case.
        /// </summary>
        internal static int TierOf(string moon)
        {
            for (int t = 0; t < Tiers.Length; t++)
                foreach (string known in Tiers[t])
                    if (Same(known, moon)) return t + 1;
            return 0;
        }

        /// <summary>
        /// Untiered moons are never locked, so moons that appear in no list stay open.
        /// </summary>
        internal static bool IsLocked(string moon)
            => TierOf(moon) > 0 && !Client.Run.Opened.Exists(open => Same(open, moon));

        /// <summary>
        /// Builds a case-insensitive set of playable moon names. It skips levels with neither time
        /// nor enemies and scrap, LeftOut moons, and routes LethalLevelLoader removed. A hidden
        /// route still counts when the moon is in Free or a tier, so only hidden untiered, non-free
        /// moons drop out. It returns an empty set before StartOfRound exists.
        /// </summary>
        private static HashSet<string> Installed()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (levels == null) return names;
            foreach (SelectableLevel level in levels)
            {
                if (level == null || (!level.planetHasTime && !level.spawnEnemiesAndScrap)) continue;
                string name = NameOf(level);
                if (IsLeftOut(name)) continue;
                if (LevelManager.TryGetExtendedLevel(level, out ExtendedLevel extended, ContentType.Any)
                    && extended != null
                    && (extended.IsRouteRemoved
                        || (extended.IsRouteHidden && !Array.Exists(Free, hidden => Same(hidden, name)) && TierOf(name) == 0)))
                    continue;
                names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Picks up to count installed moons that are still closed, lowest tier first. Each tier's
        /// closed moons are shuffled and taken until count is reached, so a higher tier is used
        /// only when lower tiers can't fill the list. For example, count 3 with two closed tier 1
        /// moons gives both of them plus one random tier 2 moon. The result can be shorter than
        /// count, and run.Opened is only read.
        /// </summary>
        internal static List<string> NextToOpen(RunState run, int count, System.Random random)
        {
            HashSet<string> installed = Installed();
            List<string> picks = new List<string>();
            foreach (string[] tier in Tiers)
            {
                List<string> locked = new List<string>();
                foreach (string moon in tier)
                    if (installed.Contains(moon) && !run.Opened.Exists(open => Same(open, moon)))
                        locked.Add(moon);
                // A Fisher–Yates shuffle driven by the caller's Random, so the same seed gives the
                // same order.
                for (int i = locked.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    (locked[i], locked[j]) = (locked[j], locked[i]);
                }
                foreach (string moon in locked)
                    if (picks.Count < count) picks.Add(moon);
                if (picks.Count >= count) break;
            }
            return picks;
        }

        /// <summary>
        /// Adds the trip price only when RoutePrice finds a route, giving "TIER 2  ·  TRIP $N";
        /// otherwise it shows just the tier.
        /// </summary>
        internal static string Caption(string moon)
        {
            int trip = RoutePrice(moon);
            return trip >= 0
                ? $"TIER {TierOf(moon)}  ·  TRIP ${trip}"
                : $"TIER {TierOf(moon)}";
        }

        /// <summary>
        /// Counts installed moons that aren't locked, so untiered ones count as open. It then names
        /// every locked installed moon of the lowest tier that still has one, in that tier's color.
        /// </summary>
        internal static string Summary()
        {
            HashSet<string> installed = Installed();
            int open = 0, total = 0;
            string nextText = null;
            foreach (string moon in installed)
            {
                total++;
                if (!IsLocked(moon)) open++;
            }
            for (int t = 0; t < Tiers.Length && nextText == null; t++)
            {
                List<string> close = new List<string>();
                foreach (string moon in Tiers[t])
                    if (installed.Contains(moon) && IsLocked(moon)) close.Add(moon);
                if (close.Count > 0)
                    nextText = "Next: " + InTier(t + 1, $"tier {t + 1}, {string.Join(", ", close)}") + ".";
            }
            return $"Moons open: {open} of {total}. {nextText ?? "Every moon is open."}";
        }

        /// <summary>
        /// Returns the level index a node routes to. A node with a non-negative buyRerouteToMoon
        /// gives that index; a node marked -2 gives the first option result with a non-negative
        /// index. Anything else gives -1.
        /// </summary>
        private static int TargetLevel(TerminalNode node)
        {
            if (node == null) return -1;
            if (node.buyRerouteToMoon >= 0) return node.buyRerouteToMoon;
            if (node.buyRerouteToMoon != -2 || node.terminalOptions == null) return -1;
            foreach (CompatibleNoun option in node.terminalOptions)
                if (option != null && option.result != null && option.result.buyRerouteToMoon >= 0)
                    return option.result.buyRerouteToMoon;
            return -1;
        }

        /// <summary>
        /// Returns null unless the node targets an index inside levels, the level there isn't null,
        /// and its moon is locked.
        /// </summary>
        private static SelectableLevel LockedTarget(TerminalNode node)
        {
            int target = TargetLevel(node);
            SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (target < 0 || levels == null || target >= levels.Length || levels[target] == null) return null;
            return IsLocked(NameOf(levels[target])) ? levels[target] : null;
        }

        /// <summary>
        /// Scans the terminal's "route" keyword nouns for the one whose target level has this name,
        /// and returns that node's itemCost. It returns -1 when there is no terminal, no levels or
        /// no match, and it calls FindObjectOfType on every use.
        /// </summary>
        private static int RoutePrice(string moon)
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (terminal == null || levels == null || terminal.terminalNodes == null) return -1;
            foreach (TerminalKeyword keyword in terminal.terminalNodes.allKeywords)
            {
                if (keyword == null || keyword.word != "route" || keyword.compatibleNouns == null) continue;
                foreach (CompatibleNoun noun in keyword.compatibleNouns)
                {
                    int target = TargetLevel(noun != null ? noun.result : null);
                    if (target >= 0 && target < levels.Length && Same(NameOf(levels[target]), moon))
                        return noun.result.itemCost;
                }
            }
            return -1;
        }

        /// <summary>
        /// Created lazily on first use and reused; its text is rewritten each time.
        /// </summary>
        private static TerminalNode _lockedNode;

        /// <summary>
        /// High priority so the node is swapped before lower-priority prefixes see it. Replacing
        /// the ref argument makes the game load the locked page instead of the route.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNode))]
        [HarmonyPriority(Priority.High)]
        private static void RoutePage(ref TerminalNode node)
        {
            SelectableLevel target = LockedTarget(node);
            if (target != null) node = LockedNode(target);
        }

        /// <summary>
        /// Does the same swap on the purchase path, so confirming a route can't reach a locked moon
        /// either.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
        [HarmonyPriority(Priority.High)]
        private static void RouteTrip(ref TerminalNode node)
        {
            SelectableLevel target = LockedTarget(node);
            if (target != null) node = LockedNode(target);
        }

        /// <summary>
        /// On first use, creates the node with DontUnloadUnusedAsset so Unity's unused-asset
        /// cleanup keeps it. Its buy, reroute, planet-info and unlockable fields are set to -1, so
        /// it carries no purchase. Every call rewrites the text for the given moon and appends
        /// Summary.
        /// </summary>
        private static TerminalNode LockedNode(SelectableLevel level)
        {
            if (_lockedNode == null)
            {
                _lockedNode = ScriptableObject.CreateInstance<TerminalNode>();
                _lockedNode.name = "CalvoTecLockedRoute";
                _lockedNode.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _lockedNode.clearPreviousText = true;
                _lockedNode.maxCharactersToType = 35;
                _lockedNode.buyItemIndex = _lockedNode.buyRerouteToMoon =
                    _lockedNode.displayPlanetInfo = _lockedNode.shipUnlockableID = -1;
            }
            string moon = NameOf(level);
            _lockedNode.displayText =
                "\n\nROUTE LOCKED\n\n" +
                $"{InTier(moon)} is a {InTier(TierOf(moon), $"tier {TierOf(moon)}")} moon. " +
                $"Meet a quota and take a reward card with {moon} on it to open it.\n\n" +
                Summary() + "\n\n";
            return _lockedNode;
        }
    }
}
