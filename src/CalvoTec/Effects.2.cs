using System;
using System.Collections.Generic;
using System.Linq;
using BaconGameRules;
using UnityEngine;

namespace CalvoTec
{
    // A line for the summary and the details screen; Tag is a tier word, Detail a longer note
    internal sealed class EffectLine
    {
        internal String Text;
        internal String Detail;
        internal String Tag;
        internal Color Color;
    }

    // The factors the debuffs put on the next quota, and rewards when one is given out
    internal static class Effects
    {
        internal static readonly Color Good = new Color(0.4f, 1.0f, 0.5f);

        // XP percent a debuff in each tier adds to hazard pay
        private static readonly Int32[] HazardPerTier = { 2, 4, 8, 0, 5, 3, 0, 0 };

        // Past this much, more hazard counts for half
        private const Int32 HazardFull = 50;

        internal static void Register()
        {
            // The lambdas read Client.Run when called, not now, so later picks change the factors
            // without registering again.
            RulesApi.AddFactor(Rule.MineCount, (level) => Mines);
            RulesApi.AddFactor(Rule.TurretCount, (level) => Turrets);
            RulesApi.AddFactor(Rule.TrapCount, (level) => Traps);
            RulesApi.AddFactor(Rule.InsideMonsterCount, (level) => Monsters);
            // Inside and outside monster counts share one factor.
            RulesApi.AddFactor(Rule.OutsideMonsterCount, (level) => Monsters);
            RulesApi.AddFactor(Rule.ScrapAmount, (level) => Scrap);
            // The moon's percent becomes a multiplier: 25 gives 1.25, and no bonus gives 1.
            RulesApi.AddFactor(Rule.ScrapValue, (level) => 1.0f + (Client.Run.ScrapBonus(Moons.NameOf(level)) / 100.0f));
            RulesApi.AddFactor(Rule.QuotaGrowth, (level) => QuotaGrowth);
        }

        // Each stack adds a step, or multiplies by the factor once more
        private static Single Up(String debuff, Single step) { return 1.0f + (step * Client.Run.Count(debuff)); }
        /// <summary>
        /// Stacks compound: two stacks at 0.85 give 0.7225, so the factor shrinks but never reaches
        /// zero.
        /// </summary>
        private static Single Down(String debuff, Single factor) { return Mathf.Pow(factor, Client.Run.Count(debuff)); }

        /// <summary>
        /// Groups multiply together: two mines_n and one mines_b give 1.2 × 0.85 = 1.02.
        /// </summary>
        private static Single Mines { get { return Up("mines_n", 0.1f) * Up("mines_j", 0.15f) * Up("mines_c", 0.25f) * Down("mines_b", 0.85f) * Down("mines_l", 0.9f); } }
        private static Single Turrets { get { return Up("turrets_n", 0.1f) * Up("turrets_j", 0.15f) * Up("turrets_c", 0.25f) * Down("turrets_b", 0.85f); } }
        private static Single Traps { get { return Up("spikes", 0.25f) * Up("traps_h", 0.4f); } }
        private static Single Monsters { get { return Up("monsters_c", 0.15f) * Up("monsters_h", 0.25f) * Up("monsters_d", 0.4f) * Down("monsters_b", 0.9f) * Down("monsters_m", 0.75f); } }
        private static Single Scrap { get { return Down("scrap_c", 0.9f) * Down("scrap_h", 0.85f) * Down("scrap_d", 0.7f) * Up("scrap_b", 0.1f) * Up("scrap_l", 0.05f) * Up("scrap_m", 0.25f); } }
        private static Single QuotaGrowth { get { return Up("quota", 0.3f) * Up("quota_h", 0.1f) * Down("quota_m", 0.85f); } }

        // Store prices, scanner range and fines
        internal static Single PriceFactor { get { return Up("prices", 0.1f) * Up("prices_j", 0.15f) * Down("prices_b", 0.9f) * Down("prices_l", 0.95f) * Down("prices_m", 0.75f); } }
        internal static Single ScanFactor { get { return Down("scanner", 0.8f) * Down("scanner_j", 0.7f) * Up("scanner_b", 0.25f) * Up("scanner_l", 0.1f); } }
        internal static Single FineFactor { get { return Up("fines", 0.5f) * Down("fines_b", 0.75f); } }
        // Bad weather
        internal static Single WeatherFactor { get { return Up("weathers", 0.5f); } }

        /// <summary>
        /// Give sets SaleUntil to Quotas + 1, so the sale holds only until the quota count moves on
        /// once.
        /// </summary>
        internal static Int32 Sale { get { return Client.Run.SaleUntil > Cards.Quotas ? Client.Run.SalePercent : 0; } }
        internal static Int32 XpBoost { get { return Client.Run.XpUntil > Cards.Quotas ? Client.Run.XpPercent : 0; } }
        // Hazard pay in XP; past HazardFull, each point counts half
        internal static Int32 HazardPay
        {
            get
            {
                var pay = 0;
                foreach (var stack in Client.Run.Debuffs)
                {
                    var debuff = stack != null ? Cards.Debuff(stack.Id) : null;
                    if (debuff == null || stack.Count <= 0)
                    {
                        continue;
                    }
                    // Debuffs are indexed by tier, and a tier that fails Cards.IsTier counts as
                    // tier 0. Stale or unknown ids and empty stacks are skipped.
                    pay += stack.Count * HazardPerTier[Cards.IsTier(debuff.Tier) ? debuff.Tier : 0];
                }
                // For example, 70 becomes 50 + 10 = 60. Integer division drops the odd half, so 71
                // also gives 60.
                return pay > HazardFull ? HazardFull + (pay - HazardFull) / 2 : pay;
            }
        }

        // A card's reward: its moons, its blessing and its bonuses
        internal static void Reward(RunState run, Card card)
        {
            // The card's moons stay open for the rest of the run
            foreach (var name in card.AllMoons())
            {
                // This keeps Opened free of duplicates when cards share moons.
                if (!run.Opened.Contains(name))
                {
                    run.Opened.Add(name);
                }
            }
            if (!String.IsNullOrEmpty(card.Blessing))
            {
                AddStack(run, card.Blessing);
            }
            foreach (var bonus in card.Bonuses)
            {
                // Each bonus is tried on its own, so one failure does not stop the rest or undo
                // the moons and blessing already given.
                try { Give(run, bonus); }
                catch (Exception caught) { Plugin.Log.LogWarning("Cards: the " + bonus.Kind + " bonus failed: " + caught); }
            }
        }

        private static void Give(RunState run, Bonus bonus)
        {
            switch (bonus.Kind)
            {
            case "credits":
                Store.AddCredits(bonus.Amount);
                break;
            case "delivery":
                // An out-of-range amount picks the first or last delivery instead of throwing.
                Store.Deliver(Cards.Deliveries[Mathf.Clamp(bonus.Amount, 0, Cards.Deliveries.Length - 1)]);
                break;
            case "sale":
                // A new sale replaces the old percent rather than adding to it. The XP boost works
                // the same way.
                run.SalePercent = bonus.Amount;
                run.SaleUntil = Cards.Quotas + 1;
                break;
            case "xp":
                run.XpPercent = bonus.Amount;
                run.XpUntil = Cards.Quotas + 1;
                break;
            case "scrap":
                var bonuses = run.ScrapBonuses.Find(item => String.Equals(item.Moon, bonus.Target, StringComparison.OrdinalIgnoreCase));
                if (bonuses != null)
                {
                    // Bonuses on the same moon add up. Moon names match without regard to case.
                    bonuses.Percent += bonus.Amount;
                }
                else
                {
                    run.ScrapBonuses.Add(new MoonBonus { Moon = bonus.Target, Percent = bonus.Amount });
                }
                break;
            case "upgrade":
                LguLink.Rankup(bonus.Target, bonus.Amount);
                break;
            case "xpnow":
                RpgLink.GiveXp(bonus.Amount, "Free XP card");
                break;
            case "point":
                RpgLink.GivePoints(bonus.Amount, "Skill point card");
                break;
            case "cleanse":
                Cleanse(run, bonus.Target);
                break;
            case "overtime":
                Overtime(bonus.Amount);
                break;
            case "extra":
                // The largest extra count wins; repeats do not add up.
                run.ExtraRewards = Mathf.Max(run.ExtraRewards, bonus.Amount);
                break;
            case "charm":
                AddStack(run, bonus.Target);
                break;
            }
        }

        // Runs one bonus of each kind now to try the reward handling
        internal static String TestBonuses()
        {
            var run = Client.Run;
            var time = TimeOfDay.Instance;
            var lines = new List<String>();
            if (run.Count("monsters_d") <= 0)
            {
                // A stack is added first so the cleanse has something to remove.
                AddStack(run, "monsters_d");
            }
            Give(run, new Bonus { Kind = "cleanse", Target = "monsters_d" });
            lines.Add("cleanse: Swarm stacks " + run.Count("monsters_d"));
            var days = time != null ? time.daysUntilDeadline : -1;
            Give(run, new Bonus { Kind = "overtime", Amount = 1 });
            lines.Add("overtime: deadline " + days + " -> " + (time != null ? time.daysUntilDeadline : -1) + " days");
            var charms = run.Count("prices_l");
            Give(run, new Bonus { Kind = "charm", Target = "prices_l" });
            lines.Add("charm: Coupon stacks " + charms + " -> " + run.Count("prices_l"));
            Give(run, new Bonus { Kind = "xpnow", Amount = 100 });
            Give(run, new Bonus { Kind = "point", Amount = 1 });
            lines.Add("free XP and skill point given: " + RpgLink.CanGive);
            Give(run, new Bonus { Kind = "extra", Amount = 1 });
            lines.Add("extra pick: " + run.ExtraRewards + " more at the next deal");
            lines.Add("hazard pay " + HazardPay + "%");
            // These bonuses changed the live run, so it is sent out like any pick.
            Host.Changed();
            return String.Join("; ", lines);
        }

        // Cleanse: a named debuff if it is there, else the worst one
        private static void Cleanse(RunState run, String id)
        {
            var debuff = Cards.Debuff(id);
            // The code falls back to Cards.Worst when the id is unknown, has no stacks, or names a
            // buff.
            if (debuff == null || run.Count(debuff.Id) <= 0 || Cards.IsBuff(debuff.Tier))
            {
                debuff = Cards.Worst(run);
            }
            if (debuff == null)
            {
                return;
            }
            // This drops every stack of that debuff at once, not a single count.
            run.Debuffs.RemoveAll(stack => stack.Id == debuff.Id);
            Plugin.Log.LogInfo("Cards: the Cleanse card took " + debuff.Name + " off the run");
        }

        // Overtime: the deadline moves out by whole days; rate and quota time are updated and synced
        private static void Overtime(Int32 days)
        {
            var time = TimeOfDay.Instance;
            var start = StartOfRound.Instance;
            // Zero or negative days do nothing.
            if (time == null || start == null || days <= 0)
            {
                return;
            }
            // Each day adds totalTime to the time left.
            time.timeUntilDeadline += time.totalTime * days;
            time.SetBuyingRateForDay();
            time.UpdateProfitQuotaCurrentTime();
            // Clients get the new time through the RPC. The cast drops any fraction of the
            // remaining time.
            time.SyncTimeClientRpc(time.globalTime, (Int32)time.timeUntilDeadline);
            start.SyncCompanyBuyingRateClientRpc(start.companyBuyingRate);
            // Saving keeps the moved deadline across a reload.
            GameNetworkManager.Instance.SaveGame();
            Plugin.Log.LogInfo("Cards: the Overtime card puts the deadline " + time.daysUntilDeadline + " days out");
        }

        // Mystery: every debuff on the card is stacked onto the run
        internal static void Mystery(RunState run, Card card)
        {
            foreach (var id in card.AllDebuffs())
            {
                AddStack(run, id);
            }
        }

        private static void AddStack(RunState run, String id)
        {
            var debuff = Cards.Debuff(id);
            if (debuff == null)
            {
                // Unknown ids are dropped without a log.
                return;
            }
            var stack = run.Debuffs.Find(item => item.Id == debuff.Id);
            if (stack == null)
            {
                run.Debuffs.Add(new Stack { Id = debuff.Id, Count = 1 });
                return;
            }
            // The count is capped at MaxStacks, so a stack at the cap stays there. A debuff with
            // no stack yet starts at 1.
            stack.Count = Mathf.Min(debuff.MaxStacks, stack.Count + 1);
        }

        // The run at a glance: bonuses, then a line per factor, then the single-stack debuffs
        internal static List<EffectLine> Summary()
        {
            var run = Client.Run;
            var summary = new List<EffectLine>();
            if (Sale > 0)
            {
                summary.Add(new EffectLine { Text = "SALE " + Sale + "%", Color = Good, Detail = "Everything in the store, until the next quota." });
            }
            if (XpBoost > 0)
            {
                summary.Add(new EffectLine { Text = "XP +" + XpBoost + "%", Color = Good, Detail = "For everyone, until the next quota." });
            }
            // Hazard pay is listed only when RpgLink is installed.
            var pay = RpgLink.Installed ? HazardPay : 0;
            if (pay > 0)
            {
                summary.Add(new EffectLine { Text = "HAZARD PAY XP +" + pay + "%", Color = Good, Detail = "For everyone: 2% for each normal debuff, 3% for each jinxed one, 4% cursed, 5% hexed and 8% doomed. Past " + HazardFull + "%, each counts half." });
            }
            foreach (var bonus in run.ScrapBonuses)
            {
                summary.Add(new EffectLine { Text = bonus.Moon.ToUpperInvariant() + " SCRAP +" + bonus.Percent + "%", Color = Good, Detail = "Scrap on " + bonus.Moon + " is worth more, for the rest of the run." });
            }
            // Each factor reads as a percent change, the worst tier in the group colours it
            Change(summary, "PRICES", PriceFactor, "prices", "prices_j", "prices_b", "prices_l", "prices_m");
            Change(summary, "SCANNER", ScanFactor, "scanner", "scanner_j", "scanner_b", "scanner_l");
            Change(summary, "MINES", Mines, "mines_n", "mines_j", "mines_c", "mines_b", "mines_l");
            Change(summary, "TURRETS", Turrets, "turrets_n", "turrets_j", "turrets_c", "turrets_b");
            Change(summary, "SPIKE TRAPS", Traps, "spikes", "traps_h");
            Change(summary, "MONSTERS", Monsters, "monsters_c", "monsters_h", "monsters_d", "monsters_b", "monsters_m");
            Change(summary, "SCRAP", Scrap, "scrap_c", "scrap_h", "scrap_d", "scrap_b", "scrap_l", "scrap_m");
            Change(summary, "FINES", FineFactor, "fines", "fines_b");
            Change(summary, "QUOTA GROWTH", QuotaGrowth, "quota", "quota_h", "quota_m");
            Change(summary, "BAD WEATHER", WeatherFactor, "weathers");
            // Single-stack debuffs that are on, one line each
            foreach (var debuff in Cards.Debuffs)
            {
                // Single-stack debuffs have no factor line of their own, so each gets its own line
                // here.
                if (debuff.MaxStacks == 1 && run.Count(debuff.Id) > 0)
                {
                    summary.Add(new EffectLine { Text = debuff.Name.ToUpperInvariant(), Color = Cards.TierColors[debuff.Tier], Detail = debuff.Description });
                }
            }
            return summary;
        }

        // One line for a factor, coloured by the worst tier among the debuffs behind it; buffs alone colour it good
        private static void Change(List<EffectLine> lines, String what, Single factor, params String[] debuffs)
        {
            // -1 means no debuff tier has been seen yet.
            var worst = -1;
            var buff = false;
            foreach (var id in debuffs)
            {
                if (Client.Run.Count(id) <= 0)
                {
                    continue;
                }
                // Ids listed here must be ones Cards.Debuff knows once they have stacks.
                var tier = Cards.Debuff(id).Tier;
                if (Cards.IsBuff(tier))
                {
                    buff = true;
                }
                else if (worst < 0 || Cards.Rank(tier) > Cards.Rank(worst))
                {
                    worst = tier;
                }
            }
            // There is no line when nothing behind the factor is stacked.
            if (worst < 0 && !buff)
            {
                return;
            }
            // For example, a factor of 0.85 reads -15% and 1.02 reads +2%, rounded to whole
            // percents.
            var percent = Mathf.RoundToInt((factor - 1.0f) * 100.0f);
            lines.Add(new EffectLine { Text = what + " " + (percent >= 0 ? "+" : "") + percent + "%", Color = worst >= 0 ? Cards.TierColors[worst] : Good });
        }

        // The card screen's details panel: the bonuses that still pay out, then the debuff cards with their effect
        internal static List<EffectLine> Details()
        {
            var run = Client.Run;
            var details = new List<EffectLine>();
            foreach (var line in Summary())
            {
                // Factor lines carry no Detail, so only the sale, XP, hazard pay and scrap bonus
                // lines are copied over.
                if (line.Color == Good && line.Detail != null)
                {
                    details.Add(line);
                }
            }
            foreach (var stack in run.Debuffs)
            {
                var debuff = Cards.Debuff(stack.Id);
                if (debuff == null || stack.Count <= 0)
                {
                    continue;
                }
                var count = stack.Count > 1 ? " x" + stack.Count : "";
                details.Add(new EffectLine { Text = debuff.Name.ToUpperInvariant() + count, Tag = Cards.TierNames[debuff.Tier], Color = Cards.TierColors[debuff.Tier], Detail = debuff.Description });
            }
            return details;
        }
    }
}
