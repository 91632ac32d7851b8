/*
 * Combines the run's stacked card effects into one multiplier per game stat, hands out the rewards
 * of picked cards, and builds the effect lists the player sees. Each stat property multiplies Up
 * and Down terms, read from the stack counts in Client.Run, with CustomFactor. Values are
 * therefore worked out again on every read and never cached. Reward and Mystery change the
 * RunState they are given through AddStack and Give, and short bonuses store an expiry quota that
 * is checked against Cards.Quotas. Summary reads the same properties to build its lines, and
 * Details reuses Summary's buff lines before it lists every debuff stack.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTec
{
    // -- The roguelite layer: rewards, mysteries and the effects on the run -- //

    static partial class Effects
    {
        // Hazard pay: crowd pay for dangerous work. Each stack adds this much bonus XP, per tier.
        const int HazardFull = 50;
        /// <summary>
        /// Percent per stack, indexed by the debuff's Tier; a tier that fails Cards.IsTier falls
        /// back to index 0, and tiers whose entry is 0 pay nothing.
        /// </summary>
        static readonly int[] HazardPerTier = { 2, 4, 8, 0, 5, 3, 0, 0 };

        // Each stack of a debuff adds its step to the multiplier.
        static float Up(string debuff, float step) => 1f + step * Client.Run.Count(debuff);
        // Each stack shrinks it by its factor (capacity, weight...).
        static float Down(string debuff, float factor) => Mathf.Pow(factor, Client.Run.Count(debuff));
        // Your own debuffs may name a global stat: mines, turrets, traps, monsters, scrapamount,
        // scrapvalue, prices, scanner, fines, quotagrowth, weather, battery, weight, stamina,
        // daylength, rpgxp, rpgcooldown.
        static float CustomFactor(string stat)
        {
            // Starts at 1 so a stat with no matching stacks leaves the product unchanged.
            var factor = 1f;
            foreach (var debuff in Cards.Debuffs)
            {
                // A debuff counts only when its CustomStat matches the stat key exactly.
                if (string.IsNullOrEmpty(debuff.CustomStat) || debuff.CustomStat != stat)
                    continue;
                // Debuffs the run doesn't carry are skipped, so their formula is never called.
                var count = Client.Run.Count(debuff.Id);
                if (count <= 0)
                    continue;
                if (debuff.CustomFactor != null)
                {
                    // Each formula's result is floored at 0.05 per debuff, so no single entry can
                    // zero out or flip the stat.
                    try { factor *= Mathf.Max(0.05f, debuff.CustomFactor(count)); }
                    catch { /* a bad formula is skipped */ }
                }
                else
                {
                    // Example: CustomPercent 20 with 3 stacks gives 1 + 0.2 * 3 = 1.6, added
                    // linearly. CustomPercent -20 with 2 stacks gives 0.8^2 = 0.64, compounded,
                    // and the base is floored at 0.1, so -95 gives 0.1 per stack.
                    var rate = debuff.CustomPercent / 100f;
                    factor *= rate >= 0 ? 1f + rate * count : Mathf.Pow(Mathf.Max(0.1f, 1f + rate), count);
                }
            }
            return factor;
        }

        /// <summary>
        /// Example: 3 stacks of mines_n and 2 of mines_b give (1 + 0.3) * 0.85^2 = 1.3 * 0.7225 ≈
        /// 0.94.
        /// </summary>
        internal static float Mines => Up("mines_n", .1f) * Up("mines_j", .15f) * Up("mines_c", .25f) * Down("mines_b", .85f) * Down("mines_l", .9f) * CustomFactor("mines");
        internal static float Turrets => Up("turrets_n", .1f) * Up("turrets_j", .15f) * Up("turrets_c", .25f) * Down("turrets_b", .85f) * CustomFactor("turrets");
        internal static float Traps => Up("spikes", .25f) * Up("traps_h", .4f) * CustomFactor("traps");
        internal static float Monsters => Up("monsters_c", .15f) * Up("monsters_h", .25f) * Up("monsters_d", .4f) * Down("monsters_b", .9f) * Down("monsters_m", .75f) * CustomFactor("monsters");
        /// <summary>
        /// Unlike the hazards, the Down terms here come before the Up terms; multiplication order
        /// doesn't change the result.
        /// </summary>
        internal static float Scrap => Down("scrap_c", .9f) * Down("scrap_h", .85f) * Down("scrap_d", .7f) * Up("scrap_b", .1f) * Up("scrap_l", .05f) * Up("scrap_m", .25f) * CustomFactor("scrapamount");
        internal static float GlobalScrapValue => Down("value_c", .9f) * Down("value_h", .85f) * Up("value_b", .1f) * Up("value_m", .25f) * CustomFactor("scrapvalue");

        // Moon hoards: the rest of the run only, every stack counts fully.
        internal static float ScrapValueFactor(SelectableLevel level)
            => GlobalScrapValue * (1 + Client.Run.ScrapBonus(Moons.NameOf(level)) / 100f);

        /// <summary>
        /// Each line multiplies independent stack terms, so two debuffs on the same stat compound
        /// rather than add.
        /// </summary>
        internal static float QuotaGrowth => Up("quota", .3f) * Up("quota_h", .1f) * Down("quota_m", .85f) * CustomFactor("quotagrowth");
        internal static float PriceFactor => Up("prices", .1f) * Up("prices_j", .15f) * Down("prices_b", .9f) * Down("prices_l", .95f) * Down("prices_m", .75f) * CustomFactor("prices");
        internal static float ScanFactor => Down("scanner", .8f) * Down("scanner_j", .7f) * Up("scanner_b", .25f) * Up("scanner_l", .1f) * CustomFactor("scanner");
        internal static float FineFactor => Up("fines", .5f) * Down("fines_b", .75f) * CustomFactor("fines");
        internal static float WeatherFactor => Up("weathers", .5f) * CustomFactor("weather");
        internal static float BatteryFactor => Down("battery_n", .85f) * Down("battery_j", .75f) * Up("battery_l", .15f) * Up("battery_b", .25f) * CustomFactor("battery");
        internal static float WeightFactor => Up("weight_n", .15f) * Down("weight_l", .85f) * CustomFactor("weight");
        internal static float StaminaFactor => Down("stamina_j", .85f) * Up("stamina_l", .15f) * Up("stamina_b", .25f) * CustomFactor("stamina");
        /// <summary>
        /// Example: if a custom debuff brings the product to 0.8, the max still returns 1, so day
        /// length can only grow.
        /// </summary>
        internal static float DayLengthFactor => Mathf.Max(1f, Up("day_b", .15f) * Up("day_m", .3f) * CustomFactor("daylength"));   // longer days: never shorter than 1

        // Sales, deals and XP are short bonuses: until the next quota, not forever.
        internal static int Sale => Client.Run.SaleUntil <= Cards.Quotas ? 0 : Client.Run.SalePercent;
        /// <summary>
        /// Expiry works as with Sale: a bonus set at quota 2 stores 3 and reads 0 once Cards.Quotas
        /// reaches 3.
        /// </summary>
        internal static int XpBoost => Client.Run.XpUntil <= Cards.Quotas ? 0 : Client.Run.XpPercent;
        /// <summary>
        /// Zero while expired, so callers can add the value without checking the expiry themselves.
        /// </summary>
        internal static int BuyRateBonus => Client.Run.BuyRateUntil <= Cards.Quotas ? 0 : Client.Run.BuyRateBonus;
        internal static int CooldownBoost => Client.Run.CooldownUntil <= Cards.Quotas ? 0 : Client.Run.CooldownPercent;
        /// <summary>
        /// The XP boost and the hazard pay add up before they multiply. Example: XpBoost 20 and
        /// HazardPay 10 give 1.3 times the stack terms.
        /// </summary>
        internal static float RpgXpFactor => (1f + (XpBoost + HazardPay) / 100f) * Down("rpg_xp_n", .9f) * Up("rpg_xp_b", .15f) * Up("rpg_xp_m", .3f) * CustomFactor("rpgxp");
        /// <summary>
        /// The cooldown boost subtracts. Example: CooldownBoost 20 gives 0.8 times the stack terms,
        /// which makes waits shorter.
        /// </summary>
        internal static float RpgCooldownFactor => (1f - CooldownBoost / 100f) * Up("rpg_cd_j", .15f) * Up("rpg_cd_c", .25f) * Down("rpg_cd_b", .85f) * Down("rpg_cd_m", .75f) * CustomFactor("rpgcooldown");
        internal static int HazardPay
        {
            get
            {
                // Sums stack count times the tier rate over every stack the run carries.
                var pay = 0;
                foreach (var stack in Client.Run.Debuffs)
                {
                    // Null stacks and ids unknown to Cards yield a null debuff and are skipped on
                    // the next line.
                    var debuff = stack == null ? null : Cards.Debuff(stack.Id);
                    if (debuff == null || stack.Count <= 0)
                        continue;
                    pay += stack.Count * HazardPerTier[Cards.IsTier(debuff.Tier) ? debuff.Tier : 0];
                }
                // Example: 70 raw gives 50 + (20 / 2) = 60. The division is integer, so 71 also
                // gives 60.
                return pay <= HazardFull ? pay : HazardFull + (pay - HazardFull) / 2;   // half past the cap
            }
        }

        /// <summary>
        /// Marks positive lines; Details also compares against this exact value to pick out buff
        /// lines.
        /// </summary>
        internal static readonly Color Good = new Color(0.4f, 1f, 0.5f);

        // Clicking a card: unlocks, Blessings, and the bonuses.
        internal static void Reward(RunState run, Card card)
        {
            // Opens each moon once; ids already in Opened are not added again.
            foreach (var moon in card.AllMoons())
                if (!run.Opened.Contains(moon))
                    run.Opened.Add(moon);
            // A card with an empty Blessing adds no stack.
            if (!string.IsNullOrEmpty(card.Blessing))
                AddStack(run, card.Blessing);
            foreach (var bonus in card.Bonuses)
            {
                // A failing bonus is logged and skipped, so the card's other bonuses still apply.
                try { Give(run, bonus); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Cards: the {bonus.Kind} bonus failed: {ex}"); }
            }
            // Raised only after every unlock and bonus has been applied.
            CardsApi.RaiseRewardPicked(card);
        }

        static void Give(RunState run, Bonus bonus)
        {
            // Bonus kinds are matched exactly; any kind not listed here falls through to the
            // custom bonus table.
            switch (bonus.Kind)
            {
                case "credits":
                    // Applied at once, with no expiry.
                    Store.AddCredits(bonus.Amount);
                    break;
                case "delivery":
                    // Amount is used as an index and clamped into the Deliveries range, so
                    // out-of-range values pick the first or last delivery.
                    var index = Mathf.Clamp(bonus.Amount, 0, Cards.Deliveries.Length - 1);
                    // A non-empty custom delivery registered for that index replaces the built-in
                    // one.
                    if (CardsCustom.CustomDeliveries.TryGetValue(index, out var names) && names != null && names.Length > 0)
                        Store.DeliverByNames(names);
                    else
                        Store.Deliver(Cards.Deliveries[index]);
                    break;
                case "sale":
                    // Replaces any current sale rather than adding to it; the newest card wins.
                    run.SalePercent = bonus.Amount;
                    // Stores Quotas + 1, which keeps Sale nonzero until Cards.Quotas moves past
                    // the current value.
                    run.SaleUntil = Cards.Quotas + 1;             // until the next quota
                    break;
                case "rebate":
                    QuotaRebate(bonus.Amount);
                    break;
                case "buyrate":
                    run.BuyRateBonus = bonus.Amount;
                    run.BuyRateUntil = Cards.Quotas + 1;
                    // Refreshed now so the new rate takes effect without waiting for a later
                    // update.
                    Store.RefreshBuyingRate();
                    break;
                case "clearweather":
                    // At least one day per card, even when Amount is 0 or negative.
                    run.ClearSkiesDays += Mathf.Max(1, bonus.Amount);
                    break;
                case "discount":
                    if (run.FuelDiscounts == null)
                        run.FuelDiscounts = new List<MoonBonus>();
                    // An empty target is stored as "*", which Summary shows as a discount on all
                    // trips.
                    var target = string.IsNullOrEmpty(bonus.Target) ? "*" : bonus.Target;
                    // Moon names are matched ignoring case, so one moon keeps a single entry.
                    var discount = run.FuelDiscounts.Find(item => string.Equals(item.Moon, target, StringComparison.OrdinalIgnoreCase));
                    // Merging into an existing entry caps it at 80; a new entry takes Amount as
                    // is.
                    if (discount != null) discount.Percent = Mathf.Min(80, discount.Percent + bonus.Amount);
                    else run.FuelDiscounts.Add(new MoonBonus { Moon = target, Percent = bonus.Amount });
                    break;
                case "insurance":
                    // Adds at least one insurance per card.
                    run.Insurance += Mathf.Max(1, bonus.Amount);
                    break;
                case "shipitem":
                    Store.GrantShipGear(bonus.Target, bonus.Amount);
                    break;
                case "cardreroll":
                    // Adds at least one reroll and never holds more than 9.
                    run.Rerolls = Mathf.Min(9, run.Rerolls + Mathf.Max(1, bonus.Amount));
                    break;
                case "xp":
                    // Replaces the current XP boost and expiry, the same way sale does.
                    run.XpPercent = bonus.Amount;
                    run.XpUntil = Cards.Quotas + 1;
                    break;
                case "scrap":
                    // Percentages for the same moon add up for the rest of the run, with no cap
                    // and no expiry.
                    var moonBonus = run.ScrapBonuses.Find(item => string.Equals(item.Moon, bonus.Target, StringComparison.OrdinalIgnoreCase));
                    if (moonBonus != null) moonBonus.Percent += bonus.Amount;
                    else run.ScrapBonuses.Add(new MoonBonus { Moon = bonus.Target, Percent = bonus.Amount });
                    break;
                case "upgrade":
                    LguLink.Rankup(bonus.Target, bonus.Amount);
                    break;
                // RPG rewards: talent XP, skill points, perk drafts, re-rolls.
                case "xpnow":
                    // These kinds pass Amount straight to RpgLink along with a label for the
                    // grant.
                    RpgLink.GiveXp(bonus.Amount, "Free XP card");
                    break;
                case "point":
                    RpgLink.GivePoints(bonus.Amount, "Skill point card");
                    break;
                case "rpg_perk":
                    RpgLink.GivePerks(bonus.Amount, "Perk draft card");
                    break;
                case "rpg_rerolls":
                    RpgLink.GiveRerolls(bonus.Amount, "Career reroll card");
                    break;
                case "rpg_overcharge":
                    // Replaces the cooldown boost, expiring at the next quota as with sale.
                    run.CooldownPercent = bonus.Amount;
                    run.CooldownUntil = Cards.Quotas + 1;
                    break;
                case "rpg_cleanpip":
                    RpgLink.ClearPips("Clean Record card");
                    // XP is given only when Amount is positive; the pips are cleared either way.
                    if (bonus.Amount > 0) RpgLink.GiveXp(bonus.Amount, "Clean Record bonus");
                    break;
                case "cleanse":
                    Cleanse(run, bonus.Target);
                    break;
                case "overtime":
                    Overtime(bonus.Amount);
                    break;
                case "extra":
                    // Takes the larger of the two values, so extra picks never add up across
                    // cards.
                    run.ExtraRewards = Mathf.Max(run.ExtraRewards, bonus.Amount);
                    break;
                case "charm":
                    // Target names a debuff id; the stack follows the same cap rules as a
                    // Blessing.
                    AddStack(run, bonus.Target);
                    break;
                default:
                    // Custom bonuses are looked up by their Id against the kind; an unknown kind
                    // or a null Apply does nothing.
                    var custom = CardsCustom.CustomBonuses.Find(entry => entry.Id == bonus.Kind);
                    if (custom != null)
                        custom.Apply?.Invoke(run, bonus);
                    break;
            }
        }

        // Forgive part of the current quota, at once: a chunk of the quota worth `percent`%,
        // rounded to the fives. No rate to budget around.
        static void QuotaRebate(int percent)
        {
            // Returns early without a TimeOfDay instance or for a percent of 0 or less.
            var time = TimeOfDay.Instance;
            if (time == null || percent <= 0) return;
            // Rounds to the nearest 5, with at least 10. Example: a quota of 300 at 15% gives 45 /
            // 5 = 9, so 45 is added; a quota of 40 at 10% rounds to 5 and is raised to 10.
            var added = Mathf.Max(10, Mathf.RoundToInt(time.profitQuota * (percent / 100f) / 5) * 5);
            // Capped at the quota, so the rebate never overfills it.
            time.quotaFulfilled = Mathf.Min(time.profitQuota, time.quotaFulfilled + added);
            time.UpdateProfitQuotaCurrentTime();
            // Sends the new fulfilled amount to clients after the local update.
            time.SyncNewProfitQuotaClientRpc(time.profitQuota, time.quotaFulfilled, time.timesFulfilledQuota);
            Plugin.Log.LogInfo($"Cards: Quota Rebate added ${added} ({percent}%) toward quota ({time.quotaFulfilled}/{time.profitQuota})");
        }

        // Admin test: apply debuff/buff/xp/point effects right away, on the host. Deliveries are
        // left out: they spawn items and leave real charges.
        internal static string TestBonuses()
        {
            // Works on the local run and the live TimeOfDay; time may be null, which is shown as
            // -1 days.
            var run = Client.Run;
            var time = TimeOfDay.Instance;
            var done = new List<string>();

            // Makes sure a monsters_d stack exists, so the cleanse on the next line has its named
            // target.
            if (run.Count("monsters_d") <= 0)
                AddStack(run, "monsters_d");
            Give(run, new Bonus { Kind = "cleanse", Target = "monsters_d" });
            // Expected to report 0 stacks if monsters_d is a debuff and was removed.
            done.Add($"cleanse: Swarm stacks {run.Count("monsters_d")}");

            // Saves the deadline first so the line can show before and after.
            var wasDays = time != null ? time.daysUntilDeadline : -1;
            Give(run, new Bonus { Kind = "overtime", Amount = 1 });
            done.Add($"overtime: deadline {wasDays} -> {(time != null ? time.daysUntilDeadline : -1)} days");

            // Saved before the charm so the line shows the stack change, or no change when the cap
            // is reached.
            var wasStacks = run.Count("prices_l");
            Give(run, new Bonus { Kind = "charm", Target = "prices_l" });
            done.Add($"charm: Coupon stacks {wasStacks} -> {run.Count("prices_l")}");

            Give(run, new Bonus { Kind = "xpnow", Amount = 100 });
            Give(run, new Bonus { Kind = "point", Amount = 1 });
            // Reports whether RpgLink could give these at all, not the amounts given.
            done.Add($"free XP and skill point given: {RpgLink.CanGive}");

            Give(run, new Bonus { Kind = "extra", Amount = 1 });
            done.Add($"extra pick: {run.ExtraRewards} more at the next deal");

            done.Add($"hazard pay {HazardPay}%");
            // Called once after all test bonuses, then the results are joined into one line.
            Host.Changed();
            return string.Join("; ", done);
        }

        // Tidy one debuff off the run: the named one if it's on it and bad, otherwise the worst
        // one the run carries.
        static void Cleanse(RunState run, string id)
        {
            // Falls back to Cards.Worst when the id is unknown, the run doesn't carry it, or its
            // tier is a buff.
            var target = Cards.Debuff(id);
            if (target == null || run.Count(target.Id) <= 0 || Cards.IsBuff(target.Tier))
                target = Cards.Worst(run);
            // Nothing happens when no fallback exists either.
            if (target == null) return;
            // Removes every stack of that debuff, not just one.
            run.Debuffs.RemoveAll(stack => stack.Id == target.Id);
            Plugin.Log.LogInfo($"Cards: the Cleanse card took {target.Name} off the run");
        }

        // Put the deadline `days` days out. The quota stays what it was; the buying rate is
        // reset for the new stretch. Extends the old deadline by whole days.
        static void Overtime(int days)
        {
            var time = TimeOfDay.Instance;
            var round = StartOfRound.Instance;
            // Does nothing without both game instances or for zero or negative days.
            if (time == null || round == null || days <= 0) return;
            time.timeUntilDeadline += time.totalTime * days;   // N whole days past the old deadline
            // The buying rate is recalculated for the longer stretch before it is sent to clients.
            time.SetBuyingRateForDay();
            time.UpdateProfitQuotaCurrentTime();
            // The deadline is sent as an int, so any fraction is dropped for clients.
            time.SyncTimeClientRpc(time.globalTime, (int)time.timeUntilDeadline);
            round.SyncCompanyBuyingRateClientRpc(round.companyBuyingRate);
            // Saved at once so the later deadline persists.
            GameNetworkManager.Instance.SaveGame();
            Plugin.Log.LogInfo($"Cards: the Overtime card puts the deadline {time.daysUntilDeadline} days out");
        }

        // A mystery: the debuffs are added at once, the Blessing stays a card until y/n.
        internal static void Mystery(RunState run, Card card)
        {
            // Each debuff id adds one stack through AddStack, so unknown ids are skipped and caps
            // hold.
            foreach (var id in card.AllDebuffs())
                AddStack(run, id);
            // Raised after all debuffs are in place.
            CardsApi.RaiseMysteryPicked(card);
        }

        static void AddStack(RunState run, string id)
        {
            var debuff = Cards.Debuff(id);
            // Unknown ids add nothing.
            if (debuff == null) return;
            // Example: MaxStacks 5 with Settings.MaxStacks 3 caps at 3, while MaxStacks 1 always
            // caps at 1 whatever the setting.
            var max = debuff.MaxStacks == 1 ? 1 : Mathf.Min(debuff.MaxStacks, Settings.MaxStacks);   // unlocks stack once each
            var stack = run.Debuffs.Find(item => item.Id == debuff.Id);
            // A new entry starts at 1 stack; later adds raise it up to the cap, and any extra is
            // dropped.
            if (stack == null) run.Debuffs.Add(new Stack { Id = debuff.Id, Count = 1 });
            else stack.Count = Mathf.Min(max, stack.Count + 1);
        }

        // What the run is suffering or enjoying: summary clauses front and center, then details.
        internal static List<EffectLine> Summary()
        {
            // Positive clause lines come first and carry a Detail; the stat lines from Change come
            // next, then unique debuffs.
            var run = Client.Run;
            var lines = new List<EffectLine>();

            if (Sale > 0)
                lines.Add(new EffectLine { Text = $"SALE {Sale}%", Color = Good, Detail = "Everything in the store, until the next quota." });
            if (BuyRateBonus > 0)
                lines.Add(new EffectLine { Text = $"COMPANY FAVOR +{BuyRateBonus}%", Color = Good, Detail = "Higher Company buying rate (up to 130%), until the next quota." });
            if (run.ClearSkiesDays > 0)
                lines.Add(new EffectLine { Text = $"CLEAR SKIES ({run.ClearSkiesDays}d)", Color = Good, Detail = "Guaranteed clear weather on every moon." });
            if (run.Insurance > 0)
                lines.Add(new EffectLine { Text = $"INSURANCE x{run.Insurance}", Color = Good, Detail = "Waives the recovery fine for the next dead employee(s)." });
            // Shown only when the cooldown boost is active and RpgLink reports cooldown support.
            if (CooldownBoost > 0 && RpgLink.CanCooldown)
                lines.Add(new EffectLine { Text = $"SKILL COOLDOWNS -{CooldownBoost}%", Color = Good, Detail = "Faster department skill recharge, until the next quota." });
            if (XpBoost > 0)
                lines.Add(new EffectLine { Text = $"XP +{XpBoost}%", Color = Good, Detail = "For everyone, until the next quota." });
            // Hazard pay is shown only with RpgLink installed, though RpgXpFactor counts it either
            // way.
            var pay = RpgLink.Installed ? HazardPay : 0;
            if (pay > 0)
                lines.Add(new EffectLine { Text = $"HAZARD PAY XP +{pay}%", Color = Good, Detail = $"For everyone: 2% normal, 3% jinxed, 4% cursed, 5% hexed, 8% doomed. Past {HazardFull}%, half." });
            foreach (var bonus in run.ScrapBonuses)
                lines.Add(new EffectLine { Text = $"{bonus.Moon.ToUpperInvariant()} SCRAP +{bonus.Percent}%", Color = Good, Detail = $"Scrap on {bonus.Moon} is worth more, for the rest of the run." });
            // FuelDiscounts can be null until the first discount card.
            if (run.FuelDiscounts != null)
                foreach (var discount in run.FuelDiscounts)
                    lines.Add(new EffectLine { Text = discount.Moon == "*" ? $"ALL TRIPS -{discount.Percent}%" : $"{discount.Moon.ToUpperInvariant()} TRIP -{discount.Percent}%", Color = Good, Detail = "Discounted route cost for the rest of the run." });

            // Each call passes the combined factor and the stack ids that feed it; the ids decide
            // the line's color.
            Change(lines, "PRICES", PriceFactor, "prices", "prices_j", "prices_b", "prices_l", "prices_m");
            Change(lines, "SCANNER", ScanFactor, "scanner", "scanner_j", "scanner_b", "scanner_l");
            Change(lines, "MINES", Mines, "mines_n", "mines_j", "mines_c", "mines_b", "mines_l");
            Change(lines, "TURRETS", Turrets, "turrets_n", "turrets_j", "turrets_c", "turrets_b");
            Change(lines, "SPIKE TRAPS", Traps, "spikes", "traps_h");
            Change(lines, "MONSTERS", Monsters, "monsters_c", "monsters_h", "monsters_d", "monsters_b", "monsters_m");
            Change(lines, "SCRAP AMOUNT", Scrap, "scrap_c", "scrap_h", "scrap_d", "scrap_b", "scrap_l", "scrap_m");
            Change(lines, "SCRAP VALUE", GlobalScrapValue, "value_c", "value_h", "value_b", "value_m");
            Change(lines, "BATTERY LIFE", BatteryFactor, "battery_n", "battery_j", "battery_l", "battery_b");
            Change(lines, "ITEM WEIGHT", WeightFactor, "weight_n", "weight_l");
            Change(lines, "STAMINA", StaminaFactor, "stamina_j", "stamina_l", "stamina_b");
            Change(lines, "DAY LENGTH", DayLengthFactor, "day_b", "day_m");
            Change(lines, "FINES", FineFactor, "fines", "fines_b");
            Change(lines, "QUOTA GROWTH", QuotaGrowth, "quota", "quota_h", "quota_m");
            Change(lines, "BAD WEATHER", WeatherFactor, "weathers");
            // The factors built here leave out the XP boost, hazard pay and cooldown boost, since
            // those have their own clause lines above.
            if (RpgLink.Installed)
            {
                Change(lines, "RUN XP", Down("rpg_xp_n", 0.9f) * Up("rpg_xp_b", 0.15f) * Up("rpg_xp_m", 0.3f) * CustomFactor("rpgxp"), "rpg_xp_n", "rpg_xp_b", "rpg_xp_m");
                if (RpgLink.CanCooldown)
                    Change(lines, "SKILL WAITS", Up("rpg_cd_j", 0.15f) * Up("rpg_cd_c", 0.25f) * Down("rpg_cd_b", 0.85f) * Down("rpg_cd_m", 0.75f) * CustomFactor("rpgcooldown"), "rpg_cd_j", "rpg_cd_c", "rpg_cd_b", "rpg_cd_m");
            }

            // Debuffs that stack only once are listed by name, in their tier color.
            foreach (var debuff in Cards.Debuffs)
                if (debuff.MaxStacks == 1 && run.Count(debuff.Id) > 0)
                    lines.Add(new EffectLine { Text = debuff.Name.ToUpperInvariant(), Color = Cards.TierColors[debuff.Tier], Detail = debuff.Description });
            return lines;
        }

        static void Change(List<EffectLine> lines, string what, float factor, params string[] debuffs)
        {
            // Tier of the worst non-buff debuff present, or -1 when there is none.
            var worst = -1;
            var buffed = false;
            // Only ids the run carries and Cards knows are counted.
            foreach (var id in debuffs)
            {
                if (Client.Run.Count(id) <= 0)
                    continue;
                var debuff = Cards.Debuff(id);
                if (debuff == null)
                    continue;
                var tier = debuff.Tier;
                if (Cards.IsBuff(tier)) buffed = true;
                else if (worst < 0 || Cards.Rank(tier) > Cards.Rank(worst)) worst = tier;
            }
            // With no stacks and a factor within half a percent of 1, no line is added.
            if (worst < 0 && !buffed && Mathf.Abs(factor - 1f) < 0.005f) return;
            // Example: 1.3 gives +30%; 0.7225 gives -27.75, which rounds to -28%.
            var percent = Mathf.RoundToInt((factor - 1f) * 100f);
            // With no debuff tier found, the line uses Good, including factors moved only by
            // custom stats.
            lines.Add(new EffectLine { Text = $"{what} {(percent >= 0 ? "+" : "")}{percent}%", Color = worst >= 0 ? Cards.TierColors[worst] : Good });
        }

        // The debuffs the run carries, every stack and tier (buffs with their clause above).
        internal static List<EffectLine> Details()
        {
            var run = Client.Run;
            var lines = new List<EffectLine>();
            // Only Good lines with a Detail are kept; Change lines carry no Detail and are left
            // out.
            foreach (var line in Summary())
                if (line.Color == Good && line.Detail != null)   // buffs show with their clauses
                    lines.Add(line);
            foreach (var stack in run.Debuffs)
            {
                var debuff = Cards.Debuff(stack.Id);
                // Unknown ids and empty stacks are skipped.
                if (debuff == null || stack.Count <= 0) continue;
                // A count is shown only past one stack. Example: 3 stacks print " x3".
                var count = stack.Count > 1 ? $" x{stack.Count}" : "";
                lines.Add(new EffectLine { Text = debuff.Name.ToUpperInvariant() + count, Color = Cards.TierColors[debuff.Tier], Tag = Cards.TierNames[debuff.Tier], Detail = debuff.Description });
            }
            return lines;
        }
    }
}
