/*
 * Collects moon tier overrides, moon exclusions, tier labels and colors, disabled card ids, extra
 * card and gate definitions, bonus rewards and free-delivery lists into shared static collections
 * that the rest of the mod reads. Load clears every collection and refills it from values
 * registered through the Add methods. It then layers plugin-folder JSON files in sorted path order
 * and the user file last, so later sources overwrite earlier entries with the same key or id. The
 * Add methods write to both a private API copy and the live collection, so their values survive
 * the next Load. Files are read with a small lenient parser that accepts comments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace CalvoTec;

/// <summary>
/// User customization for CalvoTec: JSON config files that reweight cards, gate stuff,
/// assign moon tiers/exclusions, and create brand-new card definitions and free delivery lists
/// entirely in JSON. Moon tiers, exclusions, disabled cards, new cards, gates and bonus rewards
/// can also be set by other plugins through the API.
///
/// Sources (later ones override earlier ones):
///   1. Anything set through the API at runtime
///   2. BepInEx/plugins/**/*.calvotec.json   (shipped by mods/content packs)
///   3. BepInEx/config/CalvoTec/cards_custom.json   (your own)
/// </summary>
static class CardsCustom
{
    /// <summary>
    /// Maps a moon name to its tier, compared without case; values from every source are clamped to
    /// 0..4 before they are stored.
    /// </summary>
    internal static readonly Dictionary<string, int> MoonTiers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names in this set are excluded; file entries can only add to it, and only AddApiExcludeMoon
    /// can remove a name.
    /// </summary>
    internal static readonly HashSet<string> ExcludedMoons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of built-in cards or bonuses to switch off, queried through IsDisabled.
    /// </summary>
    internal static readonly HashSet<string> DisabledCards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds a label and an optional color per tier number; only files fill this, and only for keys
    /// 0 to 4.
    /// </summary>
    internal static readonly Dictionary<int, TierStyle> TierStyles = new();

    /// <summary>Card definitions added through customCards or the API.</summary>
    internal sealed class CustomModifierDef
    {
        /// <summary>
        /// Stat is stored lowercased when read from a file; Name defaults to the id and Description
        /// to a generated line when a file leaves them out.
        /// </summary>
        internal string Id, Name, Description, Stat;
        /// <summary>
        /// MaxStacks stays 3 unless a file gives maxStacks, which is clamped to 1..5.
        /// </summary>
        internal int Tier, MaxStacks = 3;
        internal float Percent;
        /// <summary>
        /// The file reader never sets Available or CustomFactor, so only cards registered through
        /// AddApiModifier can carry them.
        /// </summary>
        internal Func<bool> Available;
        internal Func<int, float> CustomFactor;
    }

    /// <summary>Mystery gate definitions added through customGates.</summary>
    internal sealed class CustomGateDef
    {
        /// <summary>
        /// Name and Description get defaults from the file reader when missing; PluginGuid and
        /// PluginName stay null unless given.
        /// </summary>
        internal string Id, Name, Description, PluginGuid, PluginName;
        /// <summary>
        /// Tier 1 is the default both here and in the ParseTier fallback the file reader uses for
        /// gates.
        /// </summary>
        internal int Tier = 1;
        /// <summary>
        /// These start as empty arrays rather than null, and ReadStrArray also returns an empty
        /// array for a missing or non-list key, so callers can iterate without null checks.
        /// </summary>
        internal string[] Enemies = Array.Empty<string>();
        internal string[] Weathers = Array.Empty<string>();
        internal string[] Traps = Array.Empty<string>();
    }

    /// <summary>Bonus rewards added through the API.</summary>
    internal sealed class CustomBonusEntry
    {
        /// <summary>
        /// Bonus entries come only from AddApiBonus; files have no section for them, and Load
        /// restores them from the API copy.
        /// </summary>
        internal string Id;
        internal int MinRarity;
        internal Func<RunState, Card, bool> CanRoll;
        internal Func<RunState, Card, System.Random, int> RollAmount;
        internal Func<Bonus, string> TitleFor, DetailFor;
        internal Action<RunState, Bonus> Apply;
    }

    /// <summary>
    /// Each list holds at most one entry per id, compared without case. Both the file reader and
    /// the Add methods remove a matching id before appending, so the last source wins.
    /// </summary>
    internal static readonly List<CustomModifierDef> CustomModifiers = new();
    internal static readonly List<CustomGateDef> CustomGates = new();
    internal static readonly List<CustomBonusEntry> CustomBonuses = new();
    /// <summary>
    /// Maps a rarity from 0 to 4 to item names; only files fill this, and a later file replaces a
    /// whole rarity list instead of merging with it.
    /// </summary>
    internal static readonly Dictionary<int, string[]> CustomDeliveries = new();

    /// <summary>
    /// HasColor tells consumers whether Color was parsed; a missing or unparseable color leaves it
    /// false and Color at its default.
    /// </summary>
    internal sealed class TierStyle
    {
        internal string Name;
        internal bool HasColor;
        internal Color Color;
    }

    /// <summary>
    /// This folder under the BepInEx config path holds both the user file and the generated
    /// example.
    /// </summary>
    internal static string ConfigDir => Path.Combine(Paths.ConfigPath, "CalvoTec");
    internal static string UserFile => Path.Combine(ConfigDir, "cards_custom.json");
    /// <summary>
    /// EnsureExample writes this file once if it is absent; Load never reads it.
    /// </summary>
    internal static string ExampleFile => Path.Combine(ConfigDir, "cards_example.json");

    /// <summary>Rebuild all overrides from files + API state. Safe to call any time.</summary>
    internal static void Load()
    {
        // This runs first so the config folder exists even on a first launch; any failure is only
        // logged.
        EnsureExample();

        // Everything is cleared before rebuilding, so entries removed from a file since the last
        // Load disappear instead of lingering.
        MoonTiers.Clear();
        ExcludedMoons.Clear();
        DisabledCards.Clear();
        TierStyles.Clear();
        CustomModifiers.Clear();
        CustomGates.Clear();
        CustomBonuses.Clear();
        CustomDeliveries.Clear();
        // API values go in first, so any JSON file naming the same moon, card or id overrides
        // them.
        foreach (KeyValuePair<string, int> kv in ApiMoonTiers) MoonTiers[kv.Key] = kv.Value;
        foreach (string m in ApiExcludedMoons) ExcludedMoons.Add(m);
        foreach (string c in ApiDisabledCards) DisabledCards.Add(c);
        CustomModifiers.AddRange(ApiModifiers);
        CustomGates.AddRange(ApiGates);
        CustomBonuses.AddRange(ApiBonuses);

        int files = 0;
        try
        {
            if (Directory.Exists(Paths.PluginPath))
            {
                // The plugins folder is scanned recursively; sorting by path makes the override
                // order between mod files the same on every machine and every run.
                string[] found = Directory.GetFiles(Paths.PluginPath, "*.calvotec.json", SearchOption.AllDirectories);
                Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                // The count includes only files whose top level parsed to a JSON object; a failing
                // file is skipped, and the files before and after it still apply.
                foreach (string f in found) if (ApplyFile(f)) files++;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("CardsCustom: scanning plugin json files failed: " + e.Message); }
        // The user file is applied last, so its values win over every plugin file.
        if (File.Exists(UserFile) && ApplyFile(UserFile)) files++;

        // Dependent caches are rebuilt only after all sources are merged, so the card pool, gates
        // and moon data see the final state.
        Cards.RebuildPool();
        Gates.RebuildCustomGates();
        Moons.InvalidateCache();
        // Nothing is logged when no file parsed and no modifiers, gates, bonuses or moon tiers
        // came from the API.
        if (files > 0 || ApiModifiers.Count + ApiGates.Count + ApiBonuses.Count + ApiMoonTiers.Count > 0)
            Plugin.Log.LogInfo($"CardsCustom: loaded {files} JSON file(s) — {MoonTiers.Count} moon tier override(s), {ExcludedMoons.Count} excluded, {CustomGates.Count} custom gate(s), {CustomModifiers.Count} custom card(s), {DisabledCards.Count} disabled");
    }

    // API entry points

    internal static void AddApiMoonTier(string moon, int tier)
    {
        // Blank names are ignored; the name is trimmed and the tier clamped, so 6 becomes 4 and -1
        // becomes 0.
        if (string.IsNullOrWhiteSpace(moon)) return;
        ApiMoonTiers[moon.Trim()] = Mathf.Clamp(tier, 0, 4);
        // The live map is updated too, so the change applies at once without a Load.
        MoonTiers[moon.Trim()] = Mathf.Clamp(tier, 0, 4);
        Moons.InvalidateCache();
    }
    internal static void AddApiExcludeMoon(string moon, bool exclude)
    {
        if (string.IsNullOrWhiteSpace(moon)) return;
        string key = moon.Trim();
        // Passing false removes the moon from both sets. This also drops an exclusion that a file
        // added, until the next Load re-reads the files.
        if (exclude) { ApiExcludedMoons.Add(key); ExcludedMoons.Add(key); }
        else { ApiExcludedMoons.Remove(key); ExcludedMoons.Remove(key); }
        Moons.InvalidateCache();
    }
    internal static void AddApiDisableCard(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        string key = id.Trim();
        // The id is stored in the API copy so the next Load keeps it, and in the live set so
        // IsDisabled sees it at once.
        ApiDisabledCards.Add(key);
        DisabledCards.Add(key);
    }
    internal static void AddApiModifier(CustomModifierDef def)
    {
        if (def == null || string.IsNullOrWhiteSpace(def.Id)) return;
        // Any earlier registration with the same id, compared without case, is replaced in both
        // lists before the card pool is rebuilt.
        ApiModifiers.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
        ApiModifiers.Add(def);
        CustomModifiers.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
        CustomModifiers.Add(def);
        Cards.RebuildPool();
    }
    internal static void AddApiGate(CustomGateDef def)
    {
        if (def == null || string.IsNullOrWhiteSpace(def.Id)) return;
        // This follows the same replace-by-id pattern as AddApiModifier; gates are rebuilt before
        // the card pool, the same order Load uses.
        ApiGates.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
        ApiGates.Add(def);
        CustomGates.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
        CustomGates.Add(def);
        Gates.RebuildCustomGates();
        Cards.RebuildPool();
    }
    internal static void AddApiBonus(CustomBonusEntry def)
    {
        if (def == null || string.IsNullOrWhiteSpace(def.Id)) return;
        // Bonuses are replaced by id in place, and no rebuild step follows.
        ApiBonuses.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
        ApiBonuses.Add(def);
        CustomBonuses.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
        CustomBonuses.Add(def);
    }
    /// <summary>
    /// A null or empty id is never disabled; the lookup ignores case.
    /// </summary>
    internal static bool IsDisabled(string id) => !string.IsNullOrEmpty(id) && DisabledCards.Contains(id);

    /// <returns>true when the file parsed.</returns>
    static bool ApplyFile(string path)
    {
        try
        {
            // Any read or parse exception jumps to the catch, which logs it and returns false;
            // sections applied before the throw stay applied.
            object parsed = MiniJson.Parse(File.ReadAllText(path));
            var root = parsed as Dictionary<string, object>;
            // A file whose top level is not an object counts as unparsed and changes nothing.
            if (root == null) return false;

            if (root.TryGetValue("moons", out object m))
            {
                var obj = m as Dictionary<string, object>;
                if (obj != null) foreach (KeyValuePair<string, object> kv in obj)
                {
                    string moon = kv.Key?.Trim();
                    if (string.IsNullOrEmpty(moon)) continue;
                    // A bare number sets the tier directly, rounded and then clamped. For example,
                    // 2.6 gives 3, 2.5 gives 2 because Math.Round rounds halves to even, and 9
                    // gives 4.
                    if (kv.Value is double d) { MoonTiers[moon] = Mathf.Clamp((int)Math.Round(d), 0, 4); continue; }
                    if (kv.Value is Dictionary<string, object> sub)
                    {
                        // Only "exclude": true adds the moon; false or a missing key leaves an
                        // exclusion from an earlier source in place.
                        if (TryBool(sub, "exclude", out bool ex) && ex) ExcludedMoons.Add(moon);
                        // One object may set both exclude and tier.
                        if (TryInt(sub, "tier", out int t)) MoonTiers[moon] = Mathf.Clamp(t, 0, 4);
                    }
                }
            }
            if (root.TryGetValue("tiers", out object ti) && ti is Dictionary<string, object> tiers)
            {
                foreach (KeyValuePair<string, object> kv in tiers)
                {
                    // Keys must be whole numbers from 0 to 4; other keys and non-object values are
                    // skipped.
                    if (!int.TryParse(kv.Key, out int t) || t < 0 || t > 4) continue;
                    if (kv.Value is not Dictionary<string, object> sub) continue;
                    // Each tier entry replaces the whole earlier style for that tier, so a later
                    // file without a color clears a color an earlier file set.
                    var style = new TierStyle { Name = TryStr(sub, "name") };
                    string hex = TryStr(sub, "color");
                    // A leading '#' is added when missing, so "FF8F38" and "#FF8F38" both parse;
                    // an invalid color leaves HasColor false.
                    if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out Color c))
                    { style.HasColor = true; style.Color = c; }
                    TierStyles[t] = style;
                }
            }
            // Only non-blank string items are used, trimmed; numbers or objects in the list are
            // ignored.
            if (root.TryGetValue("disableCards", out object disabledObj) && disabledObj is List<object> disabledList)
                foreach (object o in disabledList) if (o is string s && !string.IsNullOrWhiteSpace(s)) DisabledCards.Add(s.Trim());

            // Extra mystery gates
            if (root.TryGetValue("customGates", out object custGatesObj) && custGatesObj is List<object> custGatesList)
            {
                foreach (object o in custGatesList)
                {
                    if (o is Dictionary<string, object> item)
                    {
                        // Entries without a non-blank id are skipped; TryStr already trims the
                        // value.
                        string id = TryStr(item, "id");
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            // Tier names go through ParseTier with fallback 1, so a missing or
                            // unknown name gives tier 1.
                            var def = new CustomGateDef
                            {
                                Id = id.Trim(),
                                Name = TryStr(item, "name") ?? id.Trim(),
                                Description = TryStr(item, "description") ?? "Unlocks modded threats for the rest of the run.",
                                Tier = ParseTier(TryStr(item, "tier"), Cards.Cursed),
                                PluginGuid = TryStr(item, "pluginGuid"),
                                PluginName = TryStr(item, "pluginName"),
                                Enemies = ReadStrArray(item, "enemies"),
                                Weathers = ReadStrArray(item, "weathers"),
                                Traps = ReadStrArray(item, "traps")
                            };
                            // A gate from a later file with the same id, compared without case,
                            // replaces the earlier one, including one registered through the API.
                            CustomGates.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
                            CustomGates.Add(def);
                        }
                    }
                }
            }

            // Custom stat modifier Mystery Cards
            if (root.TryGetValue("customCards", out object custCardsObj) && custCardsObj is List<object> custCardsList)
            {
                foreach (object o in custCardsList)
                {
                    if (o is Dictionary<string, object> item)
                    {
                        string id = TryStr(item, "id");
                        string stat = TryStr(item, "stat");
                        // Both id and stat are required; an entry missing either one is skipped.
                        if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(stat))
                        {
                            // A missing percent stays 0, which counts as a buff for the default
                            // tier and description below.
                            TryFloat(item, "percent", out float percent);
                            // maxStacks is rounded and then clamped, so 8 gives 5 and 0 gives 1;
                            // without the key the card allows 3 stacks.
                            int maxStacks = TryInt(item, "maxStacks", out int ms) ? Mathf.Clamp(ms, 1, 5) : 3;

                            // With stat "scrapValue", percent 15 gives the default description
                            // "scrapValue +15%." and percent -10 gives "scrapValue -10%.". The
                            // default tier is 0 for a zero or positive percent and 3 for a
                            // negative one.
                            var def = new CustomModifierDef
                            {
                                Id = id.Trim(),
                                Name = TryStr(item, "name") ?? id.Trim(),
                                Description = TryStr(item, "description") ?? $"{stat} {(percent >= 0 ? "+" : "")}{percent:0}%.",
                                Stat = stat.Trim().ToLowerInvariant(),
                                Tier = ParseTier(TryStr(item, "tier"), percent >= 0 ? Cards.Normal : Cards.Blessed),
                                MaxStacks = maxStacks,
                                Percent = percent
                            };
                            // A card from a later source with the same id, compared without case,
                            // replaces the earlier one.
                            CustomModifiers.RemoveAll(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase));
                            CustomModifiers.Add(def);
                        }
                    }
                }
            }

            // Custom Free Delivery lists by rarity
            if (root.TryGetValue("customDeliveries", out object custDelObj) && custDelObj is Dictionary<string, object> custDelMap)
            {
                foreach (KeyValuePair<string, object> kv in custDelMap)
                {
                    // Keys must be rarity numbers from 0 to 4; other keys are ignored.
                    if (int.TryParse(kv.Key, out int rarity) && rarity >= Cards.Common && rarity <= Cards.Legendary)
                    {
                        string[] names = ReadStrList(kv.Value);
                        // An empty list or a non-list value leaves any list set by an earlier file
                        // untouched.
                        if (names.Length > 0)
                            CustomDeliveries[rarity] = names;
                    }
                }
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"CardsCustom: failed reading {Path.GetFileName(path)}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Maps a tier name to its number, ignoring case and surrounding spaces: "Cursed" gives 1,
    /// "Hexed" 4 and "Miracle" 7. Blank or unknown names return the caller's fallback.
    /// </summary>
    internal static int ParseTier(string name, int fallback)
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        switch (name.Trim().ToLowerInvariant())
        {
            case "normal": return Cards.Normal;
            case "jinxed": return Cards.Jinxed;
            case "cursed": return Cards.Cursed;
            case "hexed": return Cards.Hexed;
            case "doomed": return Cards.Doomed;
            case "lucky": return Cards.Lucky;
            case "blessed": return Cards.Blessed;
            case "miracle": return Cards.Miracle;
            default: return fallback;
        }
    }

    /// <summary>
    /// Returns the trimmed string only when the key holds a non-blank string; any other type, or a
    /// blank string, gives null, which callers replace with defaults.
    /// </summary>
    static string TryStr(Dictionary<string, object> d, string key) => d.TryGetValue(key, out object o) && o is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
    static bool TryBool(Dictionary<string, object> d, string key, out bool val) { if (d.TryGetValue(key, out object o) && o is bool b) { val = b; return true; } val = false; return false; }
    /// <summary>
    /// MiniJson returns every number as a double, so integer reads round it: 2.5 gives 2 and 3.5
    /// gives 4.
    /// </summary>
    static bool TryInt(Dictionary<string, object> d, string key, out int val) { if (d.TryGetValue(key, out object o) && o is double n) { val = (int)Math.Round(n); return true; } val = 0; return false; }
    /// <summary>
    /// A non-number leaves val at 0 and returns false.
    /// </summary>
    static bool TryFloat(Dictionary<string, object> d, string key, out float val) { if (d.TryGetValue(key, out object o) && o is double n) { val = (float)n; return true; } val = 0f; return false; }
    static string[] ReadStrArray(Dictionary<string, object> d, string key)
    {
        if (!d.TryGetValue(key, out object v)) return Array.Empty<string>();
        return ReadStrList(v);
    }
    /// <summary>
    /// Keeps only non-blank strings, trimmed; a non-list value gives an empty array, never null.
    /// </summary>
    static string[] ReadStrList(object v)
    {
        if (v is not List<object> list) return Array.Empty<string>();
        var res = new List<string>();
        foreach (object item in list)
        {
            if (item is string s && !string.IsNullOrWhiteSpace(s))
                res.Add(s.Trim());
        }
        return res.ToArray();
    }

    /// <summary>
    /// The example is written once and never overwritten, so edits made to it are kept.
    /// </summary>
    static void EnsureExample()
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(ConfigDir);
            if (File.Exists(ExampleFile)) return;
            // The text contains comments, which MiniJson skips; Load does not read this file
            // unless it is copied to the user file name.
            File.WriteAllText(ExampleFile, @"{
  // CalvoTec 2.0.0 Customization Example
  // Rename/copy to 'cards_custom.json' in this folder (or ship '<yourmod>.calvotec.json' inside BepInEx/plugins).
  // Type 'cards reload' in the ship terminal as host to reload live without restarting!

  // Override moon progression tiers (0 = open from start, 1..4 = locked tiers) or exclude a moon completely.
  ""moons"": {
    ""Experimentation"": { ""tier"": 0 },
    ""Titan"": { ""tier"": 2 },
    ""Artifice"": { ""tier"": 3 },
    ""Shutter"": { ""exclude"": true }
  },

  // Optional custom tier labels and hex colors (used in terminal & card UI).
  ""tiers"": {
    ""0"": { ""name"": ""Open from the start"", ""color"": ""#DCDFE6"" },
    ""1"": { ""name"": ""Tier 1"", ""color"": ""#59D9E6"" },
    ""2"": { ""name"": ""Tier 2"", ""color"": ""#FAE059"" },
    ""3"": { ""name"": ""Tier 3"", ""color"": ""#FF8F38"" },
    ""4"": { ""name"": ""Tier 4"", ""color"": ""#FF4D52"" }
  },

  // Disable any built-in mystery card or reward bonus by ID (e.g. ""snail"", ""fines"", ""rebate"", ""blackout_c"").
  ""disableCards"": [],

  // Gate ANY modded monster, trap prefab, or WeatherRegistry weather behind a Mystery Card!
  // Tiers: Normal, Jinxed, Cursed, Hexed, Doomed
  ""customGates"": [
    // {
    //   ""id"": ""rolling_giant_gate"",
    //   ""tier"": ""Cursed"",
    //   ""name"": ""Rolling Giants"",
    //   ""description"": ""Rolling Giants can now roam the facilities."",
    //   ""pluginGuid"": ""nomnomab.rollinggiant"",
    //   ""enemies"": [""RollingGiant""]
    // }
  ],

  // Add custom stat-modifier Mystery Cards (buffs or debuffs)!
  // Supported stats: mines, turrets, traps, monsters, scrapAmount, scrapValue, quotaGrowth,
  //                  prices, scanner, fines, weather, battery, weight, stamina, dayLength, rpgXp, rpgCooldown
  // Tiers: Doomed, Hexed, Cursed, Jinxed, Normal, Lucky, Blessed, Miracle
  ""customCards"": [
    // {
    //   ""id"": ""company_stipend"",
    //   ""tier"": ""Blessed"",
    //   ""name"": ""Quality Control"",
    //   ""description"": ""Scrap sells for +15% more."",
    //   ""maxStacks"": 2,
    //   ""stat"": ""scrapValue"",
    //   ""percent"": 15
    // }
  ],

  // Optional custom Free Delivery item lists by rarity (0=Common .. 4=Legendary).
  // Uses store item asset names or display names (supports modded store items too!).
  ""customDeliveries"": {
    // ""0"": [""Shovel"", ""Flashlight""],
    // ""4"": [""Shovel"", ""ProFlashlight"", ""ProFlashlight"", ""WalkieTalkie"", ""StunGrenade""]
  }
}
", Encoding.UTF8);
        }
        catch (Exception e) { Plugin.Log.LogWarning("CardsCustom: couldn't write example json: " + e.Message); }
    }

    /// <summary>
    /// These private copies hold everything registered through the Add methods. Load seeds the live
    /// collections from them after clearing, so API values survive reloads.
    /// </summary>
    static readonly Dictionary<string, int> ApiMoonTiers = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> ApiExcludedMoons = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> ApiDisabledCards = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<CustomModifierDef> ApiModifiers = new();
    static readonly List<CustomGateDef> ApiGates = new();
    static readonly List<CustomBonusEntry> ApiBonuses = new();

    // Minimal JSON (objects, arrays, strings, numbers, booleans, null; // and /* */ comments allowed)

    static class MiniJson
    {
        /// <summary>
        /// Returns a Dictionary for objects, a List of objects for arrays, or a string, double,
        /// bool or null; empty text gives null. Parsing is lenient: missing commas or colons do not
        /// throw, and any text after the first value is ignored.
        /// </summary>
        internal static object Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int i = 0;
            return ParseValue(text, ref i);
        }

        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // A line comment runs to the newline, which the next pass skips as whitespace.
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '/') { i += 2; while (i < s.Length && s[i] != '\n') i++; continue; }
                // A block comment runs to its closing marker; an unterminated one consumes the
                // rest of the text.
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { i += 2; while (i + 1 < s.Length && !(s[i] == '*' && s[i + 1] == '/')) i++; i = Math.Min(s.Length, i + 2); continue; }
                break;
            }
        }

        static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            // Running out of text yields null.
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{') return ParseObj(s, ref i);
            if (c == '[') return ParseArr(s, ref i);
            if (c == '"') return ParseStr(s, ref i);
            // Literals must match exactly and with the same case; anything else falls through to
            // ParseNum.
            if (c == 't' && i + 4 <= s.Length && s.Substring(i, 4) == "true") { i += 4; return true; }
            if (c == 'f' && i + 5 <= s.Length && s.Substring(i, 5) == "false") { i += 5; return false; }
            if (c == 'n' && i + 4 <= s.Length && s.Substring(i, 4) == "null") { i += 4; return null; }
            return ParseNum(s, ref i);
        }

        static Dictionary<string, object> ParseObj(string s, ref int i)
        {
            // Keys compare without case, so "Moons" or "MOONS" match the lookups in ApplyFile; a
            // repeated key keeps its last value.
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            i++; // '{'
            while (i < s.Length)
            {
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; break; }
                // If the next token is not a string, key is null and the value parsed after it is
                // discarded, but it is still consumed so the loop keeps moving.
                string key = ParseStr(s, ref i);
                SkipWs(s, ref i);
                // The colon is optional; the value is read even when it is missing.
                if (i < s.Length && s[i] == ':') i++;
                object value = ParseValue(s, ref i);
                if (key != null) d[key] = value;
                SkipWs(s, ref i);
                // Commas are optional too, and a trailing comma before the closing brace is
                // accepted.
                if (i < s.Length && s[i] == ',') i++;
            }
            // An object cut off by the end of the text is returned with the keys read so far.
            return d;
        }

        static List<object> ParseArr(string s, ref int i)
        {
            var l = new List<object>();
            i++; // '['
            while (i < s.Length)
            {
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; break; }
                // An element may be any value, including null from a null literal.
                l.Add(ParseValue(s, ref i));
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ',') i++;
            }
            return l;
        }

        static string ParseStr(string s, ref int i)
        {
            // Returns null without moving when the position is not at a quote; ParseObj relies on
            // this for non-string keys.
            if (i >= s.Length || s[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                // An unterminated string ends at the end of the text.
                if (c == '"') break;
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            if (i + 4 <= s.Length && int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            { sb.Append((char)code); i += 4; }
                            break;
                        // An unknown escape keeps the escaped character, so \q gives q.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static double ParseNum(string s, ref int i)
        {
            int start = i;
            // Takes the longest run of number-like characters, so "1e3" gives 1000 and "12abc"
            // stops after "12".
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E'))
                i++;
            // An unexpected character is skipped and read as 0, which keeps every caller advancing
            // through bad input.
            if (i == start) { i++; return 0; }
            // A run that is not a valid number, such as "1-2", also gives 0.
            return double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }
    }
}
