/*
 * Hooks the ship terminal, the day's buying rate, the end-of-round fine and the scanner so that
 * card values from Effects, Client.Run and Settings change prices and payouts. Item sales keep an
 * unscaled copy of each roll in _rolled. A prefix restores that copy before the next roll, and a
 * postfix rescales from it, so repeated applications never stack. Route purchases and scan checks
 * change a value in a prefix, save the old one in __state, and put it back in a finalizer.
 * Credits, deliveries and fines write terminal fields and then call its client RPCs. A second
 * class passes moon callbacks to an optional terminal plugin found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CalvoTec;

// Deal effects that live on the ship terminal.
//
//   Store sale  - Terminal.SetItemSales rolls a percentage per item entry.
//                 Apply once right after the roll and the store prices move.
//                 The roll is remembered unscaled so the effect doesn't
//                 compound with itself.
//
//   Buying rate - TimeOfDay.SetBuyingRateForDay sets companyBuyingRate every
//                 day; the bonus is added on top.
//
//   Route fee   - a moon's route is bought at its discounted price.
//
//   Deliveries  - store items land through the dropship's order list.
//
//   Scan range  - vanilla's and GoodItemScan's range checks are patched with
//                 a shrink factor around the call.
[HarmonyPatch]
internal static class Store
{
    /// <summary>
    /// Plugin GUID checked in the chainloader before shell registration touches any LethalLib type.
    /// </summary>
    internal const string LethalLibGuid = "evaisa.lethallib";
    /// <summary>
    /// Unscaled sale percentages from the last roll, matched index for index with
    /// itemSalesPercentages. It stays null until a roll or Apply sees a terminal, and Reset clears
    /// it.
    /// </summary>
    private static int[] _rolled;
    /// <summary>
    /// Set as soon as an ammo item is found, even if the LethalLib call then fails, so registration
    /// is attempted at most once.
    /// </summary>
    private static bool _shellsRegistered;

    /// <summary>
    /// Searches the scene on every read, so it is null when no terminal exists, and every caller
    /// checks for that.
    /// </summary>
    private static Terminal Terminal => UnityEngine.Object.FindObjectOfType<Terminal>();

    // Before the roll: put the unscaled roll back so the cut never compounds.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.SetItemSales))]
    private static void BeforeSales(Terminal __instance)
    {
        // The copy is restored only when the lengths match, so a stored roll from a list with a
        // different item count is never written in.
        if (_rolled != null && __instance.itemSalesPercentages != null
            && _rolled.Length == __instance.itemSalesPercentages.Length)
        {
            Array.Copy(_rolled, __instance.itemSalesPercentages, _rolled.Length);
        }
    }

    // Right after the roll: remember it and bake in this card's cut.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.SetItemSales))]
    [HarmonyBefore("ShaosilGaming.GeneralImprovements")]
    private static void AfterSales(Terminal __instance)
    {
        // Clone keeps an independent copy because Apply overwrites the terminal's array in place.
        // A null array leaves _rolled null, and Apply then returns early.
        _rolled = (int[])__instance.itemSalesPercentages?.Clone();
        Apply(__instance);
    }

    // Re-applies the cut to the live terminal.
    internal static void Apply()
    {
        Apply(Terminal);
    }

    // Bake the cut into the live prices.
    private static void Apply(Terminal terminal)
    {
        int[] items = terminal != null ? terminal.itemSalesPercentages : null;
        if (items == null || items.Length == 0) return;
        // A missing or mismatched copy is rebuilt from the current values, which from then on
        // count as the unscaled roll.
        if (_rolled == null || _rolled.Length != items.Length)
            _rolled = (int[])items.Clone();
        // The multiplier is read fresh on each call, so calling Apply again after a card changes
        // rescales from the same roll. Example: PriceFactor 1.2 with Sale 25 gives 1.2 × 0.75 =
        // 0.9, so a rolled 80 becomes 72.
        float mul = Effects.PriceFactor * (1f - Effects.Sale / 100f);
        for (int i = 0; i < items.Length; i++)
        {
            // Max clamps at 0 when the multiplier goes negative, for example when Sale is above
            // 100.
            items[i] = Mathf.Max(0, Mathf.RoundToInt(_rolled[i] * mul));
        }
    }

    /// <summary>
    /// After this, the next Apply or sale roll takes the terminal's current percentages as the
    /// unscaled roll.
    /// </summary>
    internal static void Reset()
    {
        _rolled = null;
    }

    // The terminal page's own percentage text: when the cards raise prices,
    // the discount labels are rewritten.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
    private static void VanillaPage(ref string __result)
    {
        __result = CleanLabels(__result);
    }

    internal static string CleanLabels(string text)
    {
        // Labels change only when the same product Apply uses is above 1. For example, PriceFactor
        // 1.5 with Sale 20 gives 1.2, so the text is rewritten, while 1.0 or less returns it
        // untouched.
        if (string.IsNullOrEmpty(text)
            || Effects.PriceFactor * (1f - Effects.Sale / 100f) <= 1f)
        {
            return text;
        }
        // Drops sale tags such as " (-20% OFF!)" together with the whitespace before them.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*\(-\d+% OFF!\)", "");
        // Removes a " --N%" form, with or without surrounding parentheses.
        text = System.Text.RegularExpressions.Regex.Replace(text, @" \(?--\d+%\)?", "");
        // A markup says so instead of showing a discount.
        return System.Text.RegularExpressions.Regex.Replace(text, @"DISCOUNT: -(\d+)%", "MARKUP: +$1%");
    }

    // TerminalFormatter's store and buy pages print their own discount
    // labels; rewrite them the same way as the vanilla page.
    internal static void PatchFormatter(Harmony harmony)
    {
        // Priority 801 is above Harmony's default of 400, and the before list names
        // TerminalLink.Guid, so this postfix runs ahead of that plugin's postfix on the same
        // methods.
        HarmonyMethod replacement = new HarmonyMethod(typeof(Store), nameof(FormatterPage))
        {
            priority = 801,
            before = new[] { TerminalLink.Guid },
        };
        foreach (string type in new[] { "TerminalFormatter.Nodes.Store", "TerminalFormatter.Nodes.Buy" })
        {
            // TypeByName gives null when the formatter plugin is absent, so the target stays null
            // and the loop skips it.
            MethodInfo target = AccessTools.TypeByName(type) != null
                ? AccessTools.Method(AccessTools.TypeByName(type), "GetNodeText")
                : null;
            // The return type is checked because FormatterPage rewrites __result as a string.
            if (target == null || target.ReturnType != typeof(string)) { continue; }
            // A failure is logged per type, so the other target is still tried.
            try { harmony.Patch(target, postfix: replacement); }
            catch (Exception e) { Plugin.Log.LogWarning("Store: couldn't patch " + type + ": " + e.Message); }
        }
    }

    private static void FormatterPage(ref string __result)
    {
        __result = CleanLabels(__result);
    }

    // ROUTE FEE: the route is bought at the moon's discounted price and the
    // node's own cost is restored afterwards.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
    private static void BeforeRouteBuy(TerminalNode node, out int __state)
    {
        // -1 means the cost was not touched, and AfterRouteBuy reads it that way.
        __state = -1;
        if (node == null || node.itemCost <= 0) { return; }
        // The value from TargetLevel is used as an index into StartOfRound.levels. A negative or
        // out-of-range index, or an empty slot, skips the discount.
        int target = Moons.TargetLevel(node);
        SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
        if (target < 0 || levels == null || target >= levels.Length || levels[target] == null) { return; }
        int price = Moons.DiscountedPrice(Moons.NameOf(levels[target]), node.itemCost);
        // Only a strictly lower price is applied, so a discount that would keep or raise the cost
        // leaves __state at -1.
        if (price >= node.itemCost) { return; }
        __state = node.itemCost;  // the route fee shown on the sign
        node.itemCost = price;
    }

    /// <summary>
    /// A finalizer runs even when the purchase throws, so a discounted node always gets its cost
    /// back. For example, a 700 route bought at 560 returns to 700.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
    private static void AfterRouteBuy(TerminalNode node, int __state)
    {
        if (__state >= 0 && node != null) { node.itemCost = __state; }
    }

    // BUY RATE: adds flat percentage points to the day's companyBuyingRate,
    // clamped to 0.3-1.3.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetBuyingRateForDay))]
    private static void ApplyBuyRateFavor()
    {
        int bonus = Effects.BuyRateBonus;
        StartOfRound round = StartOfRound.Instance;
        // A zero or negative bonus leaves the vanilla rate as it is.
        if (bonus <= 0 || round == null) { return; }
        // Example: a rate of 0.5 with a bonus of 25 becomes 0.75, and 1.2 with 25 is clamped to
        // 1.3.
        round.companyBuyingRate = Mathf.Clamp(round.companyBuyingRate + bonus / 100f, 0.3f, 1.3f);
    }

    internal static void RefreshBuyingRate()
    {
        TimeOfDay times = TimeOfDay.Instance;
        StartOfRound round = StartOfRound.Instance;
        if (times == null || round == null) { return; }
        // The vanilla setter re-runs ApplyBuyRateFavor as its postfix, so the bonus is added once
        // to a freshly set rate rather than stacked on the old one.
        times.SetBuyingRateForDay();
        // The rate lives on the server's StartOfRound, so clients are told.
        if (Host.IsHost && round.IsSpawned) { round.SyncCompanyBuyingRateClientRpc(round.companyBuyingRate); }
    }

    // Gift of Credits: plain money, clamped like vanilla, and the terminal is
    // told so every client's HUD follows.
    internal static void AddCredits(int amount)
    {
        Terminal terminal = Terminal;
        if (terminal == null) { return; }
        // Negative amounts subtract. The clamp keeps the total between 0 and 10,000,000, so
        // 9,999,900 + 500 stays at 10,000,000.
        terminal.groupCredits = Mathf.Clamp(terminal.groupCredits + amount, 0, 10000000);
        // The dropship count is passed unchanged because the same RPC carries both values.
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
    }

    // Orders stock items through the store's dropship; counts are the four
    // stock categories (shovel, flashlight, pro flashlight, walkie).
    internal static void Deliver(int[] counts)
    {
        // counts[i] lines up with names[i]. Counts past the fourth are ignored, so {2, 0, 1}
        // orders two shovels and one pro flashlight.
        string[] names = { "Shovel", "Flashlight", "ProFlashlight", "WalkieTalkie" };
        List<string> list = new List<string>();
        for (int i = 0; i < names.Length && i < counts.Length; i++)
        {
            // Zero or negative counts add nothing.
            for (int n = 0; n < counts[i]; n++) { list.Add(names[i]); }
        }
        DeliverByNames(list.ToArray());
    }

    // Orders each named store item through the dropship's own two lines
    // (the list and the landing count), then syncs the terminal.
    internal static void DeliverByNames(string[] names)
    {
        Terminal terminal = Terminal;
        if (terminal == null || terminal.buyableItemsList == null || names == null) { return; }
        foreach (string raw in names)
        {
            if (string.IsNullOrWhiteSpace(raw)) { continue; }
            // Names are trimmed before matching, and a name the store doesn't list is logged and
            // skipped.
            int index = FindBuyableItem(terminal, raw.Trim());
            if (index < 0)
            {
                Plugin.Log.LogWarning("Store: no item '" + raw + "' in the store to deliver");
                continue;
            }
            // The store index and the landing count each grow by one per item, so the two stay in
            // step.
            terminal.orderedItemsFromTerminal.Add(index);
            terminal.numberOfItemsInDropship++;
        }
        // One sync after the loop sends the final count, even when every name was skipped.
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
    }

    /// <summary>
    /// Returns the first index whose asset name or display name matches ignoring case, or -1. Null
    /// entries are skipped.
    /// </summary>
    private static int FindBuyableItem(Terminal terminal, string key)
    {
        for (int index = 0; index < terminal.buyableItemsList.Length; index++)
        {
            Item candidate = terminal.buyableItemsList[index];
            if (candidate == null) { continue; }
            if (string.Equals(candidate.name, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.itemName, key, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }

    // Gifts-of-Gear picker: what this ship actually has to hand out, by
    // rarity tier.  Lower tiers pick cheaper store gear; rarity 2 and up
    // also reaches for missing ship upgrades, rarity 3 and up for better
    // gear.  "unlock:Name" marks an installable ship upgrade; its gift is
    // the unlock itself, not a deliverable.
    private static readonly string[] ShipUpgrades =
        { "Teleporter", "Signal translator", "Loud horn", "Inverse Teleporter" };
    /// <summary>
    /// MidGear serves rarities below 3 and HighGear serves 3 and up. StunGrenade and
    /// ExtensionLadder are in both.
    /// </summary>
    private static readonly string[] MidGear =
        { "StunGrenade", "LockPicker", "ExtensionLadder", "TZPInhalant" };
    private static readonly string[] HighGear =
        { "ZapGun", "Jetpack", "StunGrenade", "ExtensionLadder" };
    /// <summary>
    /// Builds a pool of still-unowned upgrades (rarity 2 and up) plus the gear this store actually
    /// lists, then picks one uniformly. Example: rarity 3 with two unowned upgrades and all four
    /// HighGear items gives six entries, each with a 1-in-6 chance.
    /// </summary>
    internal static string PickShipGear(int rarity, System.Random random)
    {
        List<string> pool = new List<string>();
        if (rarity >= Cards.Rare)
        {
            foreach (string upgrade in ShipUpgrades)
            {
                if (FindUnownedUnlockable(upgrade) >= 0) { pool.Add("unlock:" + upgrade); }
            }
        }
        Terminal terminal = Terminal;
        if (terminal != null && terminal.buyableItemsList != null)
        {
            foreach (string gear in rarity >= Cards.Epic ? HighGear : MidGear)
            {
                if (FindBuyableItem(terminal, gear) >= 0) { pool.Add(gear); }
            }
        }
        // An empty pool returns null, and the title and detail methods then fall back to generic
        // text.
        if (pool.Count <= 0) { return null; }
        return pool[random.Next(pool.Count)];
    }

    // The detail line a Gifts-of-Gear target shows before it's fired, so
    // the card never promises something vague.
    internal static string ShipGearTitle(string target, int amount)
    {
        if (string.IsNullOrEmpty(target)) { return "SHIP GEAR"; }
        // Substring(7) strips the seven-character "unlock:" prefix.
        if (target.StartsWith("unlock:")) { return "FREE " + target.Substring(7).ToUpperInvariant(); }
        string name = PrettyGear(target);
        // Example: "ZapGun" with amount 2 reads "FREE 2x ZAP GUN". An amount of 1 or less drops
        // the count.
        return amount <= 1 ? "FREE " + name.ToUpperInvariant() : string.Format("FREE {0}x {1}", amount, name.ToUpperInvariant());
    }

    internal static string ShipGearDetail(string target, int amount)
    {
        if (string.IsNullOrEmpty(target)) { return "Delivered to the ship."; }
        if (target.StartsWith("unlock:")) { return "Installs the " + target.Substring(7) + " on the ship right away."; }
        // The plural is a plain appended "s" on the readable name.
        return amount <= 1 ? "A " + PrettyGear(target) + " comes down with the next landing." : string.Format("{0} {1}s come down with the next landing.", amount, PrettyGear(target));
    }

    /// <summary>
    /// Maps asset names from the gear pools to readable text. Unknown names pass through as they
    /// are.
    /// </summary>
    private static string PrettyGear(string name)
    {
        switch (name)
        {
            case "StunGrenade": return "Stun Grenade";
            case "LockPicker": return "Lockpicker";
            case "ExtensionLadder": return "Extension Ladder";
            case "TZPInhalant": return "TZP-Inhalant";
            case "ZapGun": return "Zap Gun";
            default: return name;
        }
    }

    /// <summary>
    /// Upgrades go through the server RPC and gear through the dropship. An empty target does
    /// nothing.
    /// </summary>
    internal static void GrantShipGear(string target, int amount)
    {
        if (string.IsNullOrEmpty(target)) { return; }
        if (target.StartsWith("unlock:"))
        {
            string name = target.Substring(7);
            // The lookup is repeated at grant time, so an upgrade bought since it was picked is
            // skipped silently.
            int id = FindUnownedUnlockable(name);
            StartOfRound round = StartOfRound.Instance;
            Terminal terminal = Terminal;
            if (id >= 0 && round != null && terminal != null)
            {
                // The current credit total is passed as the balance, so installing leaves the
                // credits where they were.
                round.BuyShipUnlockableServerRpc(id, terminal.groupCredits);
                Plugin.Log.LogInfo(string.Format("Cards: unlocked ship upgrade '{0}' (id {1})", name, id));
            }
            return;
        }
        // Amount is clamped to 1 to 3, so 0 still delivers one and 5 delivers three.
        int count = Mathf.Clamp(amount, 1, 3);
        string[] orders = new string[count];
        for (int i = 0; i < count; i++) { orders[i] = target; }
        DeliverByNames(orders);
    }

    /// <summary>
    /// Returns the first unlockable with that name, ignoring case, that is neither bought nor
    /// unlocked from the start. Returns -1 when there is none or the round or its list is missing.
    /// </summary>
    private static int FindUnownedUnlockable(string name)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.unlockablesList == null || round.unlockablesList.unlockables == null) { return -1; }
        List<UnlockableItem> list = round.unlockablesList.unlockables;
        for (int i = 0; i < list.Count; i++)
        {
            UnlockableItem u = list[i];
            if (u == null) { continue; }
            if (!string.Equals(u.unlockableName, name, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked) { continue; }
            return i;
        }
        return -1;
    }

    // Remembers the credits before vanilla's fine so the postfix can rescale it.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty))]
    private static void BeforeFine(out int __state)
    {
        Terminal terminal = Terminal;
        // -1 marks a missing terminal, so the postfix does nothing.
        __state = terminal != null ? terminal.groupCredits : -1;
    }

    /// <summary>
    /// Priority 200 is below the default, so this postfix runs after normal-priority ones and sees
    /// their credits.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(200)]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty))]
    private static void BiggerFine(HUDManager __instance, int __state, int playersDead)
    {
        Terminal terminal = Terminal;
        if (terminal == null || __state < 0) { return; }
        // The fine is read back as the drop in credits vanilla just made. No drop means there is
        // nothing to rescale.
        int fined = __state - terminal.groupCredits;
        if (fined <= 0) { return; }
        // INSURANCE first: covered deaths skip their slice of the fine.
        if (Client.Run.Insurance > 0 && playersDead > 0)
        {
            // Example: a fine of 200 with three dead, two insured and FineFactor 1 leaves 1/3
            // uncovered, so 67 is charged. Insurance is consumed only on the host, which then
            // announces the change.
            int covered = Math.Min(Client.Run.Insurance, playersDead);
            float uncovered = (float)(playersDead - covered) / playersDead;
            int repaid = Mathf.RoundToInt(fined * Effects.FineFactor * uncovered);
            // The floor keeps credits at 60 or more. When the start balance was already below 60,
            // that balance is the floor, so the fine cannot cut further.
            terminal.groupCredits = Mathf.Clamp(__state - repaid, Mathf.Min(__state, 60), 10000000);
            __instance.statsUIElements.penaltyTotal.text = repaid == 0 ? "DUE: $0 (INSURED)" : $"DUE: ${__state - terminal.groupCredits}";
            if (Host.IsHost)
            {
                Client.Run.Insurance = Math.Max(0, Client.Run.Insurance - covered);
                Host.Changed();
            }
            return;
        }
        float factor = Effects.FineFactor;
        // Without insurance, a factor of 1 keeps vanilla's fine. Any other factor recomputes it
        // from the start balance, so a fine of 100 with factor 1.5 charges 150.
        if (Mathf.Abs(factor - 1f) < 0.001f) { return; }
        terminal.groupCredits = Mathf.Clamp(__state - Mathf.RoundToInt(fined * factor), Mathf.Min(__state, 60), 10000000);
        __instance.statsUIElements.penaltyTotal.text = $"DUE: ${__state - terminal.groupCredits}";
    }

    /// <summary>
    /// Each target gets the same prefix and finalizer. A target that can't be resolved is null and
    /// skipped.
    /// </summary>
    internal static void PatchScanner(Harmony harmony)
    {
        HarmonyMethod prefix = new HarmonyMethod(typeof(Store), nameof(ShortRange));
        HarmonyMethod finalizer = new HarmonyMethod(typeof(Store), nameof(FullRange));
        MethodInfo[] targets =
        {
            // vanilla indicators and GoodItemScan's own scanner
            AccessTools.Method(typeof(HUDManager), "MeetsScanNodeRequirements"),
            AccessTools.Method(AccessTools.TypeByName("GoodItemScan.ScanValidator"), "IsNodeVisible"),
        };
        foreach (MethodInfo target in targets)
        {
            if (target == null) { continue; }
            try { harmony.Patch(target, prefix: prefix, finalizer: finalizer); }
            catch (Exception e) { Plugin.Log.LogWarning("Store: couldn't patch " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message); }
        }
    }

    private static void ShortRange(ScanNodeProperties node, out int __state)
    {
        __state = -1;
        float factor = Effects.ScanFactor;
        // A null node or a factor within 0.001 of 1 changes nothing and leaves __state at -1.
        if (node == null || Mathf.Abs(factor - 1f) < 0.001f) { return; }
        __state = node.maxRange;
        // Example: maxRange 80 with ScanFactor 0.5 becomes 40. The floor of minRange + 1 keeps the
        // range above the minimum.
        node.maxRange = Mathf.Max(node.minRange + 1, Mathf.RoundToInt(node.maxRange * factor));
    }

    private static Exception FullRange(ScanNodeProperties node, int __state, Exception __exception)
    {
        if (node != null && __state >= 0) { node.maxRange = __state; }
        // Returning __exception hands Harmony the original exception, or null when there was none,
        // so restoring the range doesn't change what the caller sees.
        return __exception;  // never swallows the scanner's own exception
    }

    // SHOTGUN SHELLS for sale: LethalLib registers the game's own ammo item
    // as a store item.  Runs once, from the main menu or when a ship loads.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.Start))]
    private static void MainMenu()
    {
        // No round exists at the main menu, so the search falls through to loaded assets.
        RegisterShells(null);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Awake))]
    private static void ShipWaking(StartOfRound __instance)
    {
        RegisterShells(__instance);
    }

    private static bool IsShells(Item item)
    {
        // Matches by asset name and also needs a prefab and a display name before the item counts.
        return item != null && item.name == "GunAmmo" && item.spawnPrefab != null
            && !string.IsNullOrEmpty(item.itemName);
    }

    private static void RegisterShells(StartOfRound round)
    {
        // Returns early when registration already happened, the setting is off, or LethalLib isn't
        // loaded.
        if (_shellsRegistered || !Settings.SellShotgunShells
            || !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(LethalLibGuid)) { return; }
        Item ammo = null;
        if (round != null && round.allItemsList != null)
        {
            // The ship's item list is tried first. The loaded-assets search is the fallback.
            ammo = round.allItemsList.itemsList.Find(IsShells);
        }
        if (ammo == null)
        {
            foreach (Item loaded in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (IsShells(loaded)) { ammo = loaded; break; }
            }
        }
        // When nothing is found the flag stays false, so a later menu start or ship load can try
        // again.
        if (ammo == null) { return; }
        _shellsRegistered = true;
        try
        {
            int price = Settings.ShotgunShellPrice;
            RegisterShellsLethalLib(ammo, price);
            Plugin.Log.LogInfo($"Store: shotgun shells for sale at {price} credits");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Store: shotgun shell registration skipped: " + e.Message);
        }
    }

    /// <summary>
    /// NoInlining keeps the LethalLib reference in its own method. RegisterShells can then run its
    /// checks without loading LethalLib types when LethalLib isn't installed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterShellsLethalLib(Item ammo, int price)
    {
        LethalLib.Modules.Items.RegisterShopItem(ammo, price);
    }
}

// The ship terminal join with BaconTerminal.  Locked moons carry a price
// tag and a weather line on the terminal; the mod hides those details and
// groups the moons list by tier (Moons.TierOf).
//
// The register is soft: without BaconTerminal, or with a build lacking the
// API, nothing runs.
internal static class TerminalLink
{
    /// <summary>
    /// Plugin GUID looked up in the chainloader. Store.PatchFormatter also uses it to order its
    /// postfix.
    /// </summary>
    internal const string Guid = "baconterminal";

    internal static void Register()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) { return; }
        Type api = AccessTools.TypeByName("BaconTerminal.MoonListApi");
        // A missing method means this plugin build lacks it. Register logs and stops instead of
        // throwing.
        var hide = api != null ? AccessTools.Method(api, "HideDetails") : null;
        if (hide == null)
        {
            Plugin.Log.LogInfo("TerminalLink: this BaconTerminal can't hide moon details, so locked moons show their price and weather");
            return;
        }
        // The predicate hides details for any level whose name Moons.IsLocked reports as locked. A
        // null level is never hidden.
        hide.Invoke(null, new object[] { (Func<SelectableLevel, bool>)((level) => level != null && Moons.IsLocked(Moons.NameOf(level))) });
        // Grouping is only tried after hiding was registered, so a build without HideDetails gets
        // neither.
        var group = AccessTools.Method(api, "GroupBy");
        if (group == null)
        {
            Plugin.Log.LogInfo("TerminalLink: this BaconTerminal can't group the moons list, so it keeps its own order");
            return;
        }
        // Two callbacks are passed: one maps a level to its tier number, and the other builds that
        // tier's heading from its name.
        group.Invoke(null, new object[]
        {
            (Func<SelectableLevel, int>)((level) => Moons.TierOf(Moons.NameOf(level))),
            (Func<int, string>)((tier) => Moons.InTier(tier, Moons.TierName(tier))),
        });
    }
}
