using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTec
{
    /// <summary>
    /// MaxStacks caps how many stacks of this debuff a run can carry. Available gates whether it
    /// can roll at all.
    /// </summary>
    internal sealed class DebuffInfo
    {
        internal string Id;
        internal string Name;
        internal string Description;
        internal int Tier;
        internal int MaxStacks;
        internal Func<bool> Available;
    }

    // The draw side: rarities, debuff tiers, which cards roll, and what bonuses they carry.
    internal static class Cards
    {
        internal const int Common = 0, Uncommon = 1, Rare = 2, Epic = 3, Legendary = 4;

        internal static readonly string[] RarityNames = { "COMMON", "UNCOMMON", "RARE", "EPIC", "LEGENDARY" };
        /// <summary>
        /// Indexed by the rarity constants, as are every per-rarity table below. Each needs five
        /// entries.
        /// </summary>
        internal static readonly Color[] RarityColors = { new Color(0.78f, 0.8f, 0.84f), new Color(0.42f, 0.86f, 0.46f), new Color(0.3f, 0.6f, 1f), new Color(0.72f, 0.38f, 1f), new Color(1f, 0.76f, 0.18f) };
        // Out of 100, common to legendary
        private static readonly int[] RarityOdds = { 43, 25, 18, 11, 3 };
        internal static readonly string[] TierNames = { "NORMAL", "CURSED", "DOOMED", "BLESSED", "HEXED", "JINXED", "LUCKY", "MIRACLE" };
        internal static readonly Color[] TierColors = { new Color(0.9f, 0.9f, 0.35f), new Color(1f, 0.5f, 0.15f), new Color(0.95f, 0.12f, 0.15f), new Color(0.4f, 1f, 0.5f), new Color(0.88f, 0.2f, 0.52f), new Color(1f, 0.72f, 0.22f), new Color(0.72f, 1f, 0.45f), new Color(0.42f, 0.9f, 1f) };

        // Severity in one number for sorting - higher is worse, below zero is a buff.
        //   NORMAL 0, CURSED 2, DOOMED 4, BLESSED -2, HEXED 3, JINXED 1, LUCKY -1, MIRACLE -3
        internal const int Normal = 0, Cursed = 1, Doomed = 2, Blessed = 3, Hexed = 4, Jinxed = 5, Lucky = 6, Miracle = 7;
        /// <summary>
        /// Indexed by the tier constants. It must stay the same length and order as TierNames,
        /// TierColors, OneMore and TwoMore.
        /// </summary>
        private static readonly int[] RankOf = { 0, 2, 4, -2, 3, 1, -1, -3 };

        /// <summary>
        /// An out-of-range tier ranks 0, like Normal, so it never counts as a buff.
        /// </summary>
        internal static int Rank(int tier) { return IsTier(tier) ? RankOf[tier] : Normal; }
        internal static bool IsBuff(int tier) { return Rank(tier) < 0; }
        internal static bool IsTier(int tier) { return tier >= 0 && tier < TierNames.Length; }

        private static DebuffInfo D(int tier, string id, string name, string description)
        {
            // Stacks up to three times and can always roll.
            return new DebuffInfo { Tier = tier, Id = id, Name = name, Description = description, MaxStacks = 3, Available = () => true };
        }

        // A debuff that needs another mod's content: it stacks once and only rolls while that content is there.
        private static DebuffInfo C(int tier, string id, string name, string description, Func<bool> available)
        {
            return new DebuffInfo { Tier = tier, Id = id, Name = name, Description = description, MaxStacks = 1, Available = available };
        }

        internal static DebuffInfo Debuff(string id)
        {
            // Null for an unknown id, so callers check before use.
            foreach (DebuffInfo info in Debuffs) if (info.Id == id) return info;
            return null;
        }

        /// <summary>
        /// Ids must be unique, because Debuff returns the first match and stacks are counted by id.
        /// </summary>
        internal static readonly List<DebuffInfo> Debuffs = new List<DebuffInfo>
        {
            D(Normal, "prices", "Inflation", "Store prices +10%."),
            D(Normal, "scanner", "Budget Scanner", "The scanner reaches 20% less far."),
            D(Normal, "mines_n", "Extra Mines", "10% more mines."),
            D(Normal, "turrets_n", "Extra Turrets", "10% more turrets."),
            D(Normal, "fines", "Stricter Fines", "The fine for each dead employee is 50% bigger."),
            C(Normal, "peepers", "Peepers Move In", "Peepers can show up on the moons.", () => Gates.Has("peepers")),
            D(Cursed, "turrets_c", "Turret Surplus", "25% more turrets."),
            D(Cursed, "mines_c", "Minefield", "25% more mines."),
            D(Cursed, "spikes", "Spike Season", "25% more spike traps and other traps."),
            D(Cursed, "monsters_c", "Infestation", "15% more monsters."),
            D(Cursed, "scrap_c", "Picked Clean", "10% less scrap."),
            C(Cursed, "mimics", "Mimics", "Some doors are Mimics now.", () => Gates.Has("mimics")),
            C(Cursed, "lockers", "Lockers", "Lockers can show up in the facilities.", () => Gates.Has("lockers")),
            C(Cursed, "wildlife", "Wildlife", "Aloes, Ogopogos and Boom birds can show up on the moons.", () => Gates.Has("wildlife")),
            C(Cursed, "surfaced", "Sea Creatures Surface", "Bell Crabs, Bruce, Mantis Shrimp, Urchins and the other sea creatures can show up on the moons, with their sea mines and Big Bertha.", () => Gates.Has("surfaced")),
            C(Cursed, "elements", "Harsh Elements", "Heatwave, Blizzard, Toxic Smog and other harsh weathers can roll.", () => Gates.Has("elements")),
            C(Cursed, "wesley", "Wild Weather", "Hurricanes, Earthquakes, Minefields, Forsaken and Hallowed can roll.", () => Gates.Has("wesley")),
            D(Jinxed, "prices_j", "Price Hike", "Store prices +15%."),
            D(Jinxed, "scanner_j", "Foggy Scanner", "The scanner reaches 30% less far."),
            D(Jinxed, "mines_j", "Loose Mines", "15% more mines."),
            D(Jinxed, "turrets_j", "Spare Turrets", "15% more turrets."),
            D(Hexed, "monsters_h", "Haunted", "25% more monsters."),
            D(Hexed, "scrap_h", "Scrap Famine", "15% less scrap."),
            D(Hexed, "quota_h", "Overdue Bills", "The quota grows 10% faster."),
            D(Hexed, "traps_h", "Booby Traps", "40% more spike traps and other traps."),
            D(Doomed, "monsters_d", "Swarm", "40% more monsters."),
            D(Doomed, "quota", "Greedy Company", "The quota grows 30% faster."),
            D(Doomed, "weathers", "Bad Forecast", "Bad weather comes much more often."),
            D(Doomed, "scrap_d", "Slim Pickings", "30% less scrap."),
            C(Doomed, "snail", "The Immortal Snail", "It's coming. It never stops.", () => Gates.Has("snail")),
            C(Doomed, "legend", "Blood and Majora Moons", "Blood Moons and Majora Moons can rise.", () => Gates.Has("legend")),
            D(Blessed, "prices_b", "Bulk Discount", "Store prices -10%."),
            D(Blessed, "scanner_b", "Sharp Scanner", "The scanner reaches 25% further."),
            D(Blessed, "mines_b", "Mine Sweep", "15% fewer mines."),
            D(Blessed, "turrets_b", "Power Cuts", "15% fewer turrets."),
            D(Blessed, "scrap_b", "Rich Veins", "10% more scrap."),
            D(Blessed, "monsters_b", "Quiet Moons", "10% fewer monsters."),
            D(Blessed, "fines_b", "Lenient Fines", "The fine for each dead employee is 25% smaller."),
            D(Lucky, "prices_l", "Coupon", "Store prices -5%."),
            D(Lucky, "scanner_l", "Tuned Scanner", "The scanner reaches 10% further."),
            D(Lucky, "mines_l", "Duds", "10% fewer mines."),
            D(Lucky, "scrap_l", "Lucky Finds", "5% more scrap."),
            D(Miracle, "scrap_m", "Mother Lode", "25% more scrap."),
            D(Miracle, "monsters_m", "Ghost Town", "25% fewer monsters."),
            D(Miracle, "prices_m", "Clearance", "Store prices -25%."),
            D(Miracle, "quota_m", "Grace Period", "The quota grows 15% slower."),
        };

        // The mystery deal's slots, one card each: {tier, weight} for the tiers that slot can roll.
        private static readonly (int, int)[][] Ranges =
        {
            new[] { (Cursed, 30), (Hexed, 40), (Doomed, 30) },
            new[] { (Cursed, 30), (Jinxed, 40), (Normal, 30) },
            new[] { (Normal, 40), (Lucky, 30), (Blessed, 25), (Miracle, 5) },
        };

        // Chance, in percent, by tier, that a mystery card lands with one or two extra debuffs, each no worse than its own.
        private static readonly int[] OneMore = { 30, 35, 35, 0, 35, 30, 0, 0 };
        /// <summary>
        /// Indexed by tier. Doomed rolls 0-19 for two extras, 20-54 for one, and 55-99 for none.
        /// Buff tiers are zero.
        /// </summary>
        private static readonly int[] TwoMore = { 0, 15, 20, 0, 18, 5, 0, 0 };

        // How many quotas the run has met.
        internal static int Quotas { get { return TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0; } }

        internal static List<Card> DealRewards(RunState run, System.Random random)
        {
            List<Card> cards = new List<Card>();
            List<int> want = new List<int>();
            int wanted = 0;
            // The extra reward is spent by this deal. A negative count adds nothing.
            int count = 3 + Math.Max(0, run.ExtraRewards); run.ExtraRewards = 0;
            for (int i = 0; i < count; i++)
            {
                Card card = new Card { Rarity = RollRarity(random) };
                cards.Add(card);
                // Random.Next's upper bound is exclusive, hence the +1. MoonsLeast must never
                // exceed MoonsMost.
                want.Add(random.Next(MoonsLeast[card.Rarity], MoonsMost[card.Rarity] + 1));
                wanted += want[i];
            }

            // Pooled, so the deal opens as many moons as its cards want together.
            List<string> open = Moons.NextToOpen(run, wanted, random);
            int at = 0;
            // Each card takes its first moon in deal order until the opened moons run out. The
            // list may hold fewer than were wanted.
            foreach (Card card in cards) if (at < open.Count) card.Moon = open[at++];
            // The extra moons go to the rarest cards first
            List<int> rarest = new List<int>();
            for (int i = 0; i < count; i++) rarest.Add(i);
            // Rarest first. List.Sort is not stable, so cards of equal rarity come in no set
            // order.
            rarest.Sort((first, second) => cards[second].Rarity.CompareTo(cards[first].Rarity));
            // Pass 1 hands a second moon to cards wanting two or more, and pass 2 a third to cards
            // wanting three. Every second moon goes out before any third, and only to cards that
            // already have a first moon.
            for (int tier = 1; tier < 3; tier++)
                foreach (int index in rarest)
                    if (want[index] > tier && cards[index].Moon != null && at < open.Count) cards[index].MoreMoons.Add(open[at++]);

            // A card that opened no moon carries a blessing instead - a blessed buff no other card in the deal carries.
            foreach (Card card in cards)
                if (card.Moon == null)
                {
                    // Blessed tier only, and no blessing another card here already carries. When
                    // none is left, the card gets neither a moon nor a blessing.
                    List<DebuffInfo> pool = Pool(run, 3, null).FindAll(info => !cards.Exists(other => other.Blessing == info.Id));
                    if (pool.Count > 0) card.Blessing = pool[random.Next(pool.Count)].Id;
                }

            // A Legendary rolls two bonuses, every other card one.
            HashSet<string> taken = new HashSet<string>();
            // taken is shared across the deal. A Legendary's second roll differs from its first
            // because RollBonus drops kinds the card already has.
            foreach (Card card in cards)
                for (int n = card.Rarity == Legendary ? 2 : 1; n > 0; n--)
                {
                    Bonus bonus = RollBonus(run, card, random, taken);
                    // Null when no kind is left for the card.
                    if (bonus != null) card.Bonuses.Add(bonus);
                }

            // Shuffled last, so the order shown does not follow the order moons were handed out
            // in.
            Shuffle(cards, random);
            return cards;
        }

        internal static List<Card> DealMystery(RunState run, System.Random random)
        {
            List<Card> cards = new List<Card>();
            foreach (var range in Ranges)
            {
                // RollTier only picks a tier with something open. Its fallback tier can leave
                // Debuff null here.
                int tier = RollTier(run, range, random);
                Card card = new Card { Tier = tier };
                var opts = Pool(run, tier, card);
                if (opts.Count > 0) card.Debuff = opts[random.Next(opts.Count)].Id;
                // A buff gets no extra debuffs.
                if (!IsBuff(tier) && card.Debuff != null)
                {
                    int roll = random.Next(100);
                    int extras = roll < TwoMore[tier] ? 2 : roll < TwoMore[tier] + OneMore[tier] ? 1 : 0;
                    for (int more = 0; more < extras; more++)
                    {
                        // Extras come from any tier ranked from Normal up to the card's own. A
                        // Doomed card can draw from Normal, Jinxed, Cursed, Hexed or Doomed.
                        // Passing the card keeps each extra distinct from its debuffs.
                        var pool = Pool(run, Rank(Normal), Rank(tier), card);
                        // Stops early when nothing fitting is left.
                        if (pool.Count == 0) break;
                        card.MoreDebuffs.Add(pool[random.Next(pool.Count)].Id);
                    }
                }
                cards.Add(card);
            }
            Shuffle(cards, random);
            return cards;
        }

        /// <summary>
        /// Weighted pick among the tiers with an open debuff. If Doomed is empty in the first slot,
        /// the total is 70: 0-29 is Cursed, 30-69 Hexed. With none open it returns the slot's first
        /// tier.
        /// </summary>
        private static int RollTier(RunState run, (int tier, int weight)[] range, System.Random random)
        {
            List<(int tier, int weight)> viable = new List<(int, int)>();
            foreach (var entry in range) if (Pool(run, entry.tier, null).Count > 0) viable.Add(entry);
            if (viable.Count == 0) return range[0].tier;
            int total = 0;
            foreach (var entry in viable) total += entry.weight;
            int pick = random.Next(total);
            foreach (var entry in viable)
            {
                if (pick < entry.weight) return entry.tier;
                pick -= entry.weight;
            }
            return viable[viable.Count - 1].tier;
        }

        // The run's worst debuff - the one the cleanse takes off.
        internal static DebuffInfo Worst(RunState run)
        {
            DebuffInfo worst = null;
            int stacks = 0;
            foreach (Stack stack in run.Debuffs)
            {
                DebuffInfo info = stack != null && stack.Count > 0 ? Debuff(stack.Id) : null;
                if (info != null && !IsBuff(info.Tier))
                {
                    int rank = Rank(info.Tier);
                    if (worst == null || rank > Rank(worst.Tier) || (rank == Rank(worst.Tier) && stack.Count > stacks)) { worst = info; stacks = stack.Count; }
                }
            }
            return worst;
        }

        // The bailout vote's two cards: the bailout, which carries a doomed debuff when one is open, or the firing.
        internal static List<Card> DealBailout(RunState run, System.Random random)
        {
            List<DebuffInfo> pool = Pool(run, Doomed, null);
            Card take = new Card { Choice = Bailout.Take };
            // With no doomed debuff open, the bailout card carries none.
            if (pool.Count > 0) take.Debuff = pool[random.Next(pool.Count)].Id;
            return new List<Card> { take, new Card { Choice = Bailout.Fired } };
        }

        // Every debuff open to the run whose tier sits between two ranks, and which this card is not facing yet.
        private static List<DebuffInfo> Pool(RunState run, int tier, Card card)
        {
            return Pool(run, Rank(tier), Rank(tier), card);
        }

        private static List<DebuffInfo> Pool(RunState run, int mildest, int worst, Card card)
        {
            List<DebuffInfo> pool = new List<DebuffInfo>();
            // Without a card nothing is excluded. With one, a card never faces the same debuff
            // twice.
            List<string> faced = card != null ? card.AllDebuffs() : new List<string>();
            foreach (DebuffInfo info in Debuffs)
            {
                int rank = Rank(info.Tier);
                // A rank window takes every tier between the two ranks, not just one tier. A
                // throwing Available check counts as unavailable.
                if (rank >= mildest && rank <= worst && !faced.Contains(info.Id) && run.Count(info.Id) < info.MaxStacks && Safe(info.Available)) pool.Add(info);
            }
            return pool;
        }

        // Checks RollRarity against the odds by dealing a lot of cards instead of by eye.
        internal static string TestRarityOdds(int rolls)
        {
            // A fixed seed gives the same figures on every run.
            System.Random random = new System.Random(7);
            int[] counts = new int[RarityNames.Length];
            for (int i = 0; i < rolls; i++) counts[RollRarity(random)]++;
            List<string> parts = new List<string>();
            for (int rarity = 0; rarity <= Legendary; rarity++)
                parts.Add(RarityNames[rarity] + " " + ((float)counts[rarity] * 100f / rolls).ToString("0.0") + "%");
            return string.Join(", ", parts);
        }

        private static int RollRarity(System.Random random)
        {
            int pick = random.Next(100);
            // The first rarity whose band the pick falls in: 0-42 common, 43-67 uncommon, 68-85 rare, 86-96 epic, rest legendary
            for (int rarity = 0; rarity < Legendary; rarity++)
            {
                if (pick < RarityOdds[rarity]) return rarity;
                pick -= RarityOdds[rarity];
            }
            return Legendary;
        }

        // One bonus for the card, of a kind it does not carry yet and, where there is a choice, one no other card in
        // the deal has taken. Amounts climb with the rarity.
        private static Bonus RollBonus(RunState run, Card card, System.Random random, HashSet<string> taken)
        {
            int rarity = card.Rarity;
            List<string> kinds = new List<string> { "credits", "delivery" };
            if (LguLink.Installed && LguLink.Upgradable().Count > 0) kinds.Add("upgrade");
            // A sale or XP boost is offered again only once the previous one has run out at this
            // quota count.
            if (run.SaleUntil <= Quotas) kinds.Add("sale");
            if (RpgLink.Installed && run.XpUntil <= Quotas) kinds.Add("xp");
            if (card.Moon != null) kinds.Add("scrap");
            if (RpgLink.CanGive) kinds.Add("xpnow");
            if (RpgLink.CanGive && rarity >= Epic) kinds.Add("point");
            if (rarity >= Rare && Worst(run) != null) kinds.Add("cleanse");
            if (rarity >= Epic && TimeOfDay.Instance != null) kinds.Add("overtime");
            // Not offered while an extra pick is already waiting.
            if (rarity >= Rare && run.ExtraRewards <= 0) kinds.Add("extra");
            int charmTier = CharmTiers[rarity];
            // CharmTiers is -1 below Rare, so common and uncommon cards never get a charm.
            if (charmTier >= 0 && Pool(run, charmTier, null).Count > 0) kinds.Add("charm");
            // One of each kind per card
            kinds.RemoveAll(kind => card.Bonuses.Exists(bonus => bonus.Kind == kind));
            if (kinds.Count == 0) return null;

            // Cards in one deal get different kinds when there is a choice
            List<string> fresh = kinds.FindAll(kind => !taken.Contains(kind));
            // Once every kind is taken, repeats are allowed rather than giving no bonus.
            var pool = fresh.Count > 0 ? fresh : kinds;
            string picked = pool[random.Next(pool.Count)];
            taken.Add(picked);
            switch (picked)
            {
                case "credits":
                    // Rounded to the nearest 5. For an Epic after 2 quotas: (60 + 60) * 2.4 = 288,
                    // and 288 / 5 = 57.6, which rounds to 58 and gives 290.
                    int amount = Mathf.RoundToInt((60 + 30 * Quotas) * CreditFactors[rarity] / 5f) * 5;
                    return new Bonus { Kind = picked, Amount = amount };
                case "delivery":
                    // The rarity doubles as the Deliveries row.
                    return new Bonus { Kind = picked, Amount = rarity };
                case "sale":
                    return new Bonus { Kind = picked, Amount = SalePercents[rarity] };
                case "xp":
                    return new Bonus { Kind = picked, Amount = XpPercents[rarity] };
                case "scrap":
                    return new Bonus { Kind = picked, Target = card.Moon, Amount = ScrapPercents[rarity] };
                case "xpnow":
                    // For a Rare after 1 quota: (60 + 20) * 1.9 = 152, and 152 / 5 = 30.4, which
                    // rounds to 30 and gives 150.
                    int xp = Mathf.RoundToInt((60 + 20 * Quotas) * FreeXpFactors[rarity] / 5f) * 5;
                    return new Bonus { Kind = picked, Amount = xp };
                case "point":
                    return new Bonus { Kind = picked, Amount = 1 };
                case "cleanse":
                    DebuffInfo curse = Worst(run);
                    return new Bonus { Kind = picked, Target = curse != null ? curse.Id : null };
                case "overtime":
                    return new Bonus { Kind = picked, Amount = 1 };
                case "extra":
                    return new Bonus { Kind = picked, Amount = 1 };
                case "charm":
                    // Non-empty, because the same check let "charm" into kinds.
                    List<DebuffInfo> piece = Pool(run, charmTier, null);
                    List<DebuffInfo> other = piece.FindAll(info => info.Id != card.Blessing); // not the card's own blessing, if the pool has any other
                    if (other.Count > 0) piece = other;
                    return new Bonus { Kind = picked, Target = piece[random.Next(piece.Count)].Id };
                default:
                    // Only "upgrade" reaches here, and it was offered only with something
                    // upgradable.
                    List<string> open = LguLink.Upgradable();
                    string target = open[random.Next(open.Count)];
                    return new Bonus { Kind = picked, Target = target, Amount = Mathf.Clamp(UpgradeLevels[rarity], 1, LguLink.LevelsLeft(target)) };
            }
        }

        private static bool Safe(Func<bool> check) { try { return check(); } catch { return false; } }

        /// <summary>
        /// Fisher-Yates shuffle. Every order is equally likely.
        /// </summary>
        private static void Shuffle<T>(List<T> list, System.Random random)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int swap = random.Next(i + 1);
                T held = list[i]; list[i] = list[swap]; list[swap] = held;
            }
        }

        internal static string Title(Bonus bonus)
        {
            switch (bonus.Kind)
            {
                case "credits": return "+" + bonus.Amount + " CREDITS";
                case "delivery": return "FREE DELIVERY";
                case "sale": return bonus.Amount + "% OFF THE STORE";
                case "xp": return "+" + bonus.Amount + "% XP";
                case "scrap": return "+" + bonus.Amount + "% SCRAP VALUE";
                case "upgrade": return "FREE " + bonus.Target.ToUpperInvariant();
                case "xpnow": return "FREE " + bonus.Amount + " XP";
                case "point": return bonus.Amount != 1 ? "+" + bonus.Amount + " SKILL POINTS" : "+1 SKILL POINT";
                case "cleanse": return "CLEANSE";
                case "overtime": return "OVERTIME";
                case "extra": return "EXTRA PICK";
                case "charm": return "LUCKY CHARM";
                default: return bonus.Kind.ToUpperInvariant();
            }
        }

        internal static string Detail(Bonus bonus)
        {
            switch (bonus.Kind)
            {
                case "credits": return "Paid to the ship right away.";
                case "delivery": return DeliveryText(bonus.Amount) + " come down with the next landing.";
                case "sale": return "On everything in the store, until the next quota.";
                case "xp": return "For everyone, until the next quota.";
                case "scrap": return "On " + bonus.Target + ", for the rest of the run.";
                case "upgrade": return bonus.Amount + " " + (bonus.Amount == 1 ? "level" : "levels") + " of this Lategame Upgrades crew upgrade.";
                case "xpnow": return "For everyone, right away.";
                case "point": return "For everyone, right away. In a random draft, a card pick each.";
                case "cleanse":
                    DebuffInfo curse = bonus.Target != null ? Debuff(bonus.Target) : null;
                    return curse != null ? "Takes " + curse.Name + " off the run." : "Takes the run's worst debuff off.";
                case "overtime": return bonus.Amount != 1 ? bonus.Amount + " more days before the next deadline." : "One more day before the next deadline.";
                case "extra": return "Four reward cards to pick from at the next quota.";
                case "charm":
                    DebuffInfo luck = bonus.Target != null ? Debuff(bonus.Target) : null;
                    return luck != null ? "A " + TierNames[luck.Tier].ToLowerInvariant() + " buff, " + luck.Name + ": " + luck.Description : "A free buff.";
                default: return "";
            }
        }

        /// <summary>
        /// Columns follow the names in DeliveryText: shovel, flashlight, pro-flashlight,
        /// walkie-talkie. Rows follow rarity.
        /// </summary>
        internal static readonly int[][] Deliveries =
        {
            new[] { 1, 1, 0, 0 },   // shovel + flashlight                                   common
            new[] { 1, 2, 0, 0 },   // shovel + two flashlights                              uncommon
            new[] { 1, 2, 0, 1 },   // shovel + two flashlights + walkie-talkie              rare
            new[] { 1, 0, 2, 2 },   // shovel + two pro-flashlights + two walkie-talkies     epic
            new[] { 2, 0, 3, 3 },   // two shovels, three pro, three walkies                 legendary
        };

        internal static string DeliveryText(int size)
        {
            List<string> items = new List<string>();
            // A size outside the table uses the nearest row.
            int[] cart = Deliveries[Mathf.Clamp(size, 0, Deliveries.Length - 1)];
            string[] names = { "shovel", "flashlight", "pro-flashlight", "walkie-talkie" };
            // One item reads as "a shovel", more as "2 flashlights". Rare gives "a shovel, 2
            // flashlights and a walkie-talkie".
            for (int i = 0; i < cart.Length; i++) if (cart[i] > 0) items.Add(cart[i] == 1 ? "a " + names[i] : cart[i] + " " + names[i] + "s");
            // Every row names at least one item, so many is never empty here.
            string many = items.Count == 1 ? items[0] : string.Join(", ", items.GetRange(0, items.Count - 1).ToArray()) + " and " + items[items.Count - 1];
            return char.ToUpperInvariant(many[0]) + many.Substring(1);
        }

        private static readonly float[] CreditFactors = { 1f, 1.3f, 1.6f, 2.4f, 3.2f };
        private static readonly int[] SalePercents = { 20, 25, 30, 40, 50 };
        private static readonly int[] XpPercents = { 15, 20, 25, 40, 60 };
        private static readonly int[] ScrapPercents = { 10, 12, 15, 20, 30 };
        private static readonly int[] UpgradeLevels = { 1, 1, 2, 2, 3 };
        private static readonly float[] FreeXpFactors = { 1f, 1.4f, 1.9f, 3.1f, 5f };
        /// <summary>
        /// -1 marks rarities that never roll a charm.
        /// </summary>
        private static readonly int[] CharmTiers = { -1, -1, Lucky, Blessed, Miracle };
        // How many moons a card of each rarity wants to open, least and most
        private static readonly int[] MoonsLeast = { 1, 1, 1, 2, 3 };
        private static readonly int[] MoonsMost = { 1, 2, 2, 3, 3 };
    }
}
