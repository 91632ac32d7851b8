/*
 * Declares the plugin's BepInEx config entries in three groups: interface, gameplay, and one group
 * per save file. Each per-file entry is also offered on the Game Rules card, with a callback that
 * picks the entry for a given file. Live values are applied at bind time and again on every config
 * change. The accessors clamp the values and read per-file entries for the save file currently in
 * use.
 */
using System;
using BepInEx.Configuration;
using DradeBex;
using UnityEngine;

namespace CalvoTec;

/// <summary>Centralized settings: interface, gameplay and per-file options. Live values are read on each use.</summary>
internal static class Settings
{
    /// <summary>
    /// One entry group per save slot. FileIndex maps the game's save number onto 0 to Files minus
    /// 1.
    /// </summary>
    private const int Files = 3;

    /// <summary>Per-file settings: card picks, custom interiors, mystery cards, expanded interiors, bailout, moon progression.</summary>
    private static readonly ConfigEntry<int>[] Picks = new ConfigEntry<int>[Files];
    /// <summary>
    /// Holds the per-file Custom interiors choice. Value 0 means by moon tier and any other value
    /// means the mods' own weights.
    /// </summary>
    private static readonly ConfigEntry<int>[] RampUp = new ConfigEntry<int>[Files];
    private static readonly ConfigEntry<int>[] Mystery = new ConfigEntry<int>[Files];
    private static readonly ConfigEntry<int>[] Expanded = new ConfigEntry<int>[Files];
    /// <summary>
    /// Only the exact value 1 turns the bailout vote on.
    /// </summary>
    private static readonly ConfigEntry<int>[] Bailouts = new ConfigEntry<int>[Files];
    /// <summary>
    /// Values 1 to 4 pick a mode for the file. Any other value, including 0, falls back to the
    /// global MoonTierMode entry.
    /// </summary>
    private static readonly ConfigEntry<int>[] TierModes = new ConfigEntry<int>[Files];

    private static ConfigEntry<MoonTierMode> _moonTierMode;
    private static ConfigEntry<int> _starterFreeCap;
    private static ConfigEntry<int> _rewardCardCount;
    private static ConfigEntry<int> _mysteryCardCount;
    private static ConfigEntry<int> _startingRerolls;
    private static ConfigEntry<int> _rewardVoteSeconds;
    private static ConfigEntry<int> _mysteryVoteSeconds;
    private static ConfigEntry<bool> _sellShotgunShells;
    private static ConfigEntry<int> _shotgunShellPrice;
    private static ConfigEntry<bool> _enableContentGates;
    private static ConfigEntry<int> _maxStacks;
    private static ConfigEntry<string> _rarityWeights;
    private static ConfigEntry<FxMode> _animations;
    private static ConfigEntry<int> _volume;
    private static ConfigEntry<bool> _showShipHud;
    private static ConfigEntry<bool> _showEscapePanel;

    /// <summary>
    /// The fallback weights, in rarity order. ParseWeights takes single slots from here and never
    /// writes to this array.
    /// </summary>
    private static readonly int[] DefaultWeights = { 43, 25, 18, 11, 3 }; // Common, Uncommon, Rare, Epic, Legendary
    /// <summary>
    /// Starts with the default values, so RarityWeights has usable weights before Bind runs.
    /// </summary>
    private static int[] _parsedWeights = { 43, 25, 18, 11, 3 };

    /// <summary>Creates the config entries, adds the Game Rules choices and applies changes live.</summary>
    internal static void Bind(ConfigFile config)
    {
        _animations = config.Bind("Interface", "Animations", FxMode.Full,
            "Full: every animation. Reduced: quick fades and moves only, with no flicker, shaking, particles or typing. Off: the card screen changes at once.");
        // The volume range is 0 to 100. ApplyLive converts it to a 0 to 1 fraction.
        _volume = config.Bind("Interface", "UI sound volume", 70,
            new ConfigDescription("The volume of the card screen's sounds, from 0 to 100. They go through the game's UI audio, so its master volume applies too.", new AcceptableValueRange<int>(0, 100)));
        _showShipHud = config.Bind("Interface", "Show ship HUD", true,
            "Show the compact active bonuses & debuffs list under your health while on the ship.");
        _showEscapePanel = config.Bind("Interface", "Show Escape menu list", true,
            "Show the full Quota Cards dossier panel beside the pause (Escape) menu.");

        _moonTierMode = config.Bind("Gameplay", "MoonTierMode", MoonTierMode.Auto,
            "Auto: curated tiers + auto-tier any unknown modded moons by price/risk. Curated: only listed/JSON moons are locked. PriceOnly: pure route-price tiers. Off: all moons stay open (bonuses & mystery cards only).");
        _starterFreeCap = config.Bind("Gameplay", "StarterFreeMoonCap", 9,
            new ConfigDescription("In Auto/PriceOnly mode, max number of free ($0) moons open from Day 1 (0 = unlimited). Overflow free moons go to Tier 1 so huge packs don't unlock 25 free moons immediately.", new AcceptableValueRange<int>(0, 30)));
        _rewardCardCount = config.Bind("Gameplay", "RewardCardCount", 3,
            new ConfigDescription("Base number of reward cards dealt after each quota (2 to 5).", new AcceptableValueRange<int>(2, 5)));
        _mysteryCardCount = config.Bind("Gameplay", "MysteryCardCount", 3,
            new ConfigDescription("Number of face-down mystery cards dealt after the reward card (2 to 4).", new AcceptableValueRange<int>(2, 4)));
        _startingRerolls = config.Bind("Gameplay", "StartingRerolls", 1,
            new ConfigDescription("Free reward-card rerolls the crew starts each run with (0 to 5). More can be earned from Card Reroll bonuses.", new AcceptableValueRange<int>(0, 5)));
        _rewardVoteSeconds = config.Bind("Gameplay", "RewardVoteSeconds", 30,
            new ConfigDescription("Seconds before a crew reward card vote resolves automatically.", new AcceptableValueRange<int>(10, 90)));
        _mysteryVoteSeconds = config.Bind("Gameplay", "MysteryVoteSeconds", 15,
            new ConfigDescription("Seconds before a blind mystery card vote resolves automatically.", new AcceptableValueRange<int>(5, 60)));
        _sellShotgunShells = config.Bind("Gameplay", "SellShotgunShells", true,
            "List shotgun shells ('Ammo') in the terminal store when LethalLib is installed.");
        _shotgunShellPrice = config.Bind("Gameplay", "ShotgunShellPrice", 20,
            new ConfigDescription("Store price for shotgun shells (requires restart if changed after launch).", new AcceptableValueRange<int>(5, 100)));
        _enableContentGates = config.Bind("Gameplay", "EnableContentGates", true,
            "Hold back gated modded monsters, traps, and weathers (built-in and custom JSON/API gates) until their mystery card is drawn.");
        _maxStacks = config.Bind("Gameplay", "MaxStacks", 3,
            new ConfigDescription("Maximum times any stackable buff or debuff can stack in a run (1 to 5).", new AcceptableValueRange<int>(1, 5)));
        _rarityWeights = config.Bind("Gameplay", "RarityWeights", "43,25,18,11,3",
            "Comma-separated odds weights for Common, Uncommon, Rare, Epic, Legendary reward cards (e.g. '43,25,18,11,3').");

        // The config entries must exist before AddChoice. The callback only indexes the array, so
        // it reads whatever entry is bound for that file.
        for (int i = 0; i < Files; i++)
            Picks[i] = config.Bind($"File {i + 1}", "Card picks", 1,
                "0: the host picks the quota cards. 1: the crew votes, and the most votes wins.");
        // Each option label's position matches the stored value, so Host picks is 0 and Crew votes
        // is 1.
        RulesLink.AddChoice("QUOTA CARDS (CALVOTEC)", "Card picks",
            "Who picks the quota cards: the host alone, or the whole crew by vote. A vote ends when everyone has voted or when the timer runs out, and a tie is drawn at random.",
            file => Picks[file], "Host picks", "Crew votes");
        for (int i = 0; i < Files; i++)
            Mystery[i] = config.Bind($"File {i + 1}", "Mystery cards", 1,
                "1: a mystery card follows each reward card. 0: no mystery cards, only the reward card.");
        // Here Off comes first, matching 0 for no mystery cards.
        RulesLink.AddChoice("QUOTA CARDS (CALVOTEC)", "Mystery cards",
            "On: after the reward card the crew picks a mystery card blind, anything from a Doomed debuff to a Miracle buff. Off: only the reward card, and the debuffs already in the run stay.",
            file => Mystery[file], "Off", "On");
        for (int i = 0; i < Files; i++)
            Bailouts[i] = config.Bind($"File {i + 1}", "Bailout", 1,
                "1: the first time a run misses the deadline, the crew chooses before the firing: the bailout or the firing. 0: vanilla firing.");
        RulesLink.AddChoice("QUOTA CARDS (CALVOTEC)", "Bailout",
            "On: the first time a run misses the deadline, the crew chooses before the firing. The bailout moves the deadline a full quota period out for the same quota with a Doomed debuff. Once a run. Off: vanilla firing.",
            file => Bailouts[file], "Off", "On");
        for (int i = 0; i < Files; i++)
            TierModes[i] = config.Bind($"File {i + 1}", "Moon progression", 0,
                "0: Global setting (Gameplay.MoonTierMode). 1: Auto. 2: Curated. 3: Price only. 4: Off (all open).");
        // The five labels line up with values 0 to 4, which ActiveMoonTierMode maps to a mode,
        // with Global at 0.
        RulesLink.AddChoice("QUOTA CARDS (CALVOTEC)", "Moon progression",
            "How moons lock and unlock: Global uses Gameplay.MoonTierMode in config; Auto tiers unknown modded moons by price/risk; Curated uses classic list; Price only tiers all non-starter moons by price; All open skips moon locking.",
            file => TierModes[file], "Global", "Auto", "Curated", "Price only", "All open");
        for (int i = 0; i < Files; i++)
            RampUp[i] = config.Bind($"File {i + 1}", "Custom interiors", 0,
                "0: by moon tier (higher tiers favor modded interiors). 1: every interior at its mods' own chance.");
        RulesLink.AddChoice("QUOTA CARDS (CALVOTEC)", "Custom interiors",
            "By moon tier: free moons keep mods' own chances; each tier up reduces vanilla Facility/Mansion/Mineshaft chance and evens out modded interiors. Mods' own leaves interior weights untouched.",
            file => RampUp[file], "By moon tier", "Mods' own");
        for (int i = 0; i < Files; i++)
            Expanded[i] = config.Bind($"File {i + 1}", "Expanded interiors", 2,
                "With Dorian's Expanded Facility & Mineshaft: 2 Replace, 1 Follow the run, 0 Mods' own.");
        // The labels are listed low to high, so Mods' own is 0 and Replace is 2, which matches the
        // default of 2.
        RulesLink.AddChoice("QUOTA CARDS (CALVOTEC)", "Expanded interiors",
            "With Expanded Facility and Expanded Mineshaft installed: Replace gives them 100% of Facility/Mineshaft chance; Follow the run scales 50% down to 15%; Mods' own leaves weights untouched.",
            file => Expanded[file], "Mods' own", "Follow the run", "Replace");

        // Called once at bind so the live settings match the file from the start. SettingChanged
        // fires for a change to any entry in this config, so every such change reapplies them all.
        ApplyLive();
        config.SettingChanged += (_, _) => ApplyLive();
    }

    /// <summary>Applies the settings that take effect at once: animations, volume, rarity weights, moon cache and gates.</summary>
    private static void ApplyLive()
    {
        Fx.Mode = _animations.Value;
        // Clamped again before dividing, so a volume of 70 becomes 0.7 and out-of-range values
        // cannot exceed 1.
        Sfx.Volume = Mathf.Clamp(_volume.Value, 0, 100) / 100f;
        ParseWeights();
        Moons.InvalidateCache();
        // Only the host reapplies the gates, after a fresh sweep of the enemy types.
        if (Host.IsHost) Gates.Apply(look: true);
    }

    private static void ParseWeights()
    {
        var parsed = new int[5];
        // Commas, semicolons and spaces all separate values, and empty pieces are dropped. Missing
        // text parses as no values, which gives all defaults.
        var parts = (_rarityWeights?.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int total = 0;
        for (int i = 0; i < 5; i++)
        {
            // Each slot falls back on its own. For example, "50,x,10" gives 50, then 25 (because x
            // is not a number), then 10, then 11 and 3 (because those slots are missing). Negative
            // numbers become 0.
            int value = i < parts.Length && int.TryParse(parts[i], out var n) ? Mathf.Max(0, n) : DefaultWeights[i];
            parsed[i] = value;
            total += value;
        }
        // If every weight is 0 the draw would have nothing to weight, so the defaults are used.
        // The clone keeps the exposed array separate from DefaultWeights.
        _parsedWeights = total > 0 ? parsed : (int[])DefaultWeights.Clone();
    }

    // --- Accessors --------------------------------------------------------------------------------

    private static int FileIndex()
    {
        // With no network manager, or a save number outside 0 to 2 such as 5, the first file's
        // settings are used.
        int num = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : 0;
        return num < 0 || num >= Files ? 0 : num;
    }

    /// <summary>The file's moon progression: 1 Auto, 2 Curated, 3 Price only, 4 Off, otherwise the global setting.</summary>
    internal static MoonTierMode ActiveMoonTierMode => TierModes[FileIndex()].Value switch
    {
        1 => MoonTierMode.Auto,
        2 => MoonTierMode.Curated,
        3 => MoonTierMode.PriceOnly,
        4 => MoonTierMode.Off,
        _ => _moonTierMode.Value
    };

    /// <summary>
    /// The accessors clamp to the same ranges used at bind, so callers always get values inside
    /// those bounds.
    /// </summary>
    internal static int StarterFreeMoonCap => Mathf.Clamp(_starterFreeCap.Value, 0, 30);
    internal static int RewardCardCount => Mathf.Clamp(_rewardCardCount.Value, 2, 5);
    internal static int MysteryCardCount => Mathf.Clamp(_mysteryCardCount.Value, 2, 4);
    internal static int StartingRerolls => Mathf.Clamp(_startingRerolls.Value, 0, 5);
    /// <summary>
    /// The integer seconds are returned as a float for timer use.
    /// </summary>
    internal static float RewardVoteSeconds => Mathf.Clamp(_rewardVoteSeconds.Value, 10, 90);
    internal static float MysteryVoteSeconds => Mathf.Clamp(_mysteryVoteSeconds.Value, 5, 60);
    internal static bool SellShotgunShells => _sellShotgunShells.Value;
    internal static int ShotgunShellPrice => Mathf.Clamp(_shotgunShellPrice.Value, 5, 100);
    internal static bool EnableContentGates => _enableContentGates.Value;
    internal static int MaxStacks => Mathf.Clamp(_maxStacks.Value, 1, 5);
    internal static int[] RarityWeights => _parsedWeights;
    internal static bool ShowShipHud => _showShipHud.Value;
    internal static bool ShowEscapePanel => _showEscapePanel.Value;

    /// <summary>The Bailout vote after a missed quota (set on the file's card). On by default.</summary>
    internal static bool BailoutVote => Bailouts[FileIndex()].Value == 1;

    /// <summary>Expanded interiors mode (0 Mods' own, 1 Follow the run, 2 Replace; per-file card choice). Ignored without the packs.</summary>
    internal static int ExpandedInteriors => Mathf.Clamp(Expanded[FileIndex()].Value, 0, 2);

    /// <summary>File setting: true if modded interiors ramp with moon tier, false if always mod weights.</summary>
    internal static bool InteriorsByTier => RampUp[FileIndex()].Value == 0;

    /// <summary>
    /// Only the value 1 turns mystery cards on. Any other stored number counts as off.
    /// </summary>
    internal static bool MysteryCards => Mystery[FileIndex()].Value == 1;

    /// <summary>True if quota card draws use the crew vote, false if the host picks.</summary>
    internal static bool Votes => Picks[FileIndex()].Value == 1;
}
