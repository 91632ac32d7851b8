/*
 * Builds the three hands a player can be dealt and the text shown on them. A reward hand rolls
 * each card's rarity, shares out a batch of moons, and rolls one or two bonuses per card. A
 * mystery hand rolls a tier per slot and then debuffs from that tier, and a bailout hand offers a
 * Doomed debuff or getting fired. Every debuff choice goes through Pool, which filters the shared
 * Debuffs list. That list is built from the built-ins plus the registered custom entries, and
 * RebuildPool must run again after new registrations for them to be seen. Title, Detail and
 * DeliveryText turn a rolled Bonus back into card text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace CalvoTec
{
    // Everything about the cards themselves: the five rarities and colors, the eight
    // tiers, the pool behind each one, and how a reward card's bonus gets rolled.
    static partial class Cards
    {
        /// <summary>
        /// These values index every per-rarity array below, and RollRarity returns Legendary for
        /// whatever weight is left after the first four, so Legendary must stay the last index.
        /// </summary>
        internal const int Common = 0, Uncommon = 1, Rare = 2, Epic = 3, Legendary = 4;

        /// <summary>
        /// Its length sizes the tally in TestRarityOdds, one slot per rarity.
        /// </summary>
        internal static readonly string[] RarityNames =
            { "COMMON", "UNCOMMON", "RARE", "EPIC", "LEGENDARY" };

        // Each rarity's color.
        internal static readonly Color[] RarityColors =
        {
            new Color(0.78f, 0.80f, 0.84f),   // common: cool gray
            new Color(0.42f, 0.86f, 0.46f),   // uncommon: green
            new Color(0.30f, 0.60f, 1.00f),   // rare: blue
            new Color(0.72f, 0.38f, 1.00f),   // epic: purple
            new Color(1.00f, 0.76f, 0.18f),   // legendary: gold
        };

        // The eight tiers. Everything paired below them reads straight off against the
        // same index.
        internal const int Normal = 0, Cursed = 1, Doomed = 2, Blessed = 3,
            Hexed = 4, Jinxed = 5, Lucky = 6, Miracle = 7;

        /// <summary>
        /// Its length is the bound IsTier checks, so every per-tier array must have at least this
        /// many entries.
        /// </summary>
        internal static readonly string[] TierNames =
            { "NORMAL", "CURSED", "DOOMED", "BLESSED", "HEXED", "JINXED", "LUCKY", "MIRACLE" };

        /// <summary>
        /// Read by tier index, so the order must match the tier constants.
        /// </summary>
        internal static readonly Color[] TierColors =
        {
            new Color(0.90f, 0.90f, 0.35f),   // normal: yellow
            new Color(1.00f, 0.50f, 0.15f),   // cursed: orange
            new Color(0.95f, 0.12f, 0.15f),   // doomed: red
            new Color(0.40f, 1.00f, 0.50f),   // blessed: green
            new Color(0.88f, 0.20f, 0.52f),   // hexed: crimson
            new Color(1.00f, 0.72f, 0.22f),   // jinxed: amber
            new Color(0.72f, 1.00f, 0.45f),   // lucky: sour green
            new Color(0.42f, 0.90f, 1.00f),   // miracle: clear light blue
        };

        // How harsh a tier is, on one scale: buffs below zero (Miracle the best), Normal
        // at zero, and Doomed the harshest at four.
        static readonly int[] RankOf = { 0, 2, 4, -2, 3, 1, -1, -3 };

        /// <summary>
        /// An out-of-range tier ranks 0, the same as Normal, so a modifier with a bad tier value
        /// lands in Normal-rank pools. For example, Rank(Doomed) is 4 and Rank(Miracle) is -3.
        /// </summary>
        internal static int Rank(int tier) => IsTier(tier) ? RankOf[tier] : 0;

        // Tiers ranked below zero are buffs.
        internal static bool IsBuff(int tier) => Rank(tier) < 0;

        /// <summary>
        /// Only 0 to 7 pass, which keeps RankOf from being indexed out of range.
        /// </summary>
        internal static bool IsTier(int tier) => tier >= 0 && tier < TierNames.Length;

        // The tier chances a mystery card rolls from, one row per slot. Below them, per
        // tier, the chance of one or two extra debuffs on top.
        static readonly (int tier, int chance)[][] Ranges =
        {
            new[] { (Cursed, 30), (Hexed, 40), (Doomed, 30) },
            new[] { (Cursed, 30), (Jinxed, 40), (Normal, 30) },
            new[] { (Normal, 40), (Lucky, 30), (Blessed, 25), (Miracle, 5) },
            new[] { (Jinxed, 30), (Normal, 40), (Lucky, 20), (Blessed, 10) },
        };
        /// <summary>
        /// Indexed by tier. The buff tiers hold zero here and in TwoMore, but DealMystery only
        /// reads them for non-buff tiers anyway.
        /// </summary>
        static readonly int[] OneMore = { 30, 35, 35, 0, 35, 30, 0, 0 };
        /// <summary>
        /// A roll below TwoMore gives two extras, and a roll below TwoMore plus OneMore gives one.
        /// For Doomed, rolls 0-19 give two extras, 20-54 give one and 55-99 give none.
        /// </summary>
        static readonly int[] TwoMore = { 0, 15, 20, 0, 18, 5, 0, 0 };

        // The built-in debuffs and buffs, grouped by tier.
        static readonly List<DebuffInfo> BuiltinDebuffs = new List<DebuffInfo>
        {
            // Normal.
            D(Normal, "prices", "Inflation", "Store prices +10%."),
            D(Normal, "scanner", "Budget Scanner", "The scanner reaches 20% less far."),
            D(Normal, "mines_n", "Extra Mines", "10% more mines."),
            D(Normal, "turrets_n", "Extra Turrets", "10% more turrets."),
            D(Normal, "fines", "Stricter Fines", "The fine for each dead employee is 50% bigger."),
            D(Normal, "battery_n", "Cheap Cells", "Equipment batteries drain 15% faster."),
            D(Normal, "weight_n", "Heavy Haul", "Carried items weigh 15% more."),
            R(Normal, "rpg_xp_n", "Red Tape", "Everyone earns 10% less XP.",
                () => RpgLink.Installed),
            C(Normal, "peepers", "Peepers Move In", "Peepers can show up on the moons.",
                () => Gates.Has("peepers"), true),
            // Jinxed.
            D(Jinxed, "prices_j", "Price Hike", "Store prices +15%."),
            D(Jinxed, "scanner_j", "Foggy Scanner", "The scanner reaches 30% less far."),
            D(Jinxed, "mines_j", "Loose Mines", "15% more mines."),
            D(Jinxed, "turrets_j", "Spare Turrets", "15% more turrets."),
            D(Jinxed, "battery_j", "Power Leak", "Equipment batteries drain 25% faster."),
            D(Jinxed, "stamina_j", "Thin Air", "Sprint stamina drains 15% faster."),
            R(Jinxed, "rpg_cd_j", "Signal Jam", "Department skill cooldowns are 15% longer.",
                () => RpgLink.CanCooldown),
            // Cursed.
            D(Cursed, "turrets_c", "Turret Surplus", "25% more turrets."),
            D(Cursed, "mines_c", "Minefield", "25% more mines."),
            D(Cursed, "spikes", "Spike Season", "25% more spike traps and other traps."),
            D(Cursed, "monsters_c", "Infestation", "15% more monsters."),
            D(Cursed, "scrap_c", "Picked Clean", "10% less scrap."),
            D(Cursed, "value_c", "Scrap Rust", "Scrap sells for 10% less."),
            C(Cursed, "blackout_c", "Blown Fuse", "50% chance the facility breaker starts switched off.",
                () => true, false),
            R(Cursed, "rpg_cd_c", "Tablet Throttle", "Department skill cooldowns are 25% longer.",
                () => RpgLink.CanCooldown),
            // Cursed content gates: one stack each.
            C(Cursed, "mimics", "Mimics", "Some doors are Mimics now.",
                () => Gates.Has("mimics"), true),
            C(Cursed, "lockers", "Lockers", "Lockers can show up in the facilities.",
                () => Gates.Has("lockers"), true),
            C(Cursed, "wildlife", "Wildlife",
                "Aloes, Ogopogos, Coil Crabs, Rocks and Boom birds can show up on the moons.",
                () => Gates.Has("wildlife"), true),
            C(Cursed, "surfaced", "Sea Creatures Surface",
                "Bell Crabs, Bruce, Mantis Shrimp, Urchins and other sea creatures can show " +
                "up, with sea mines and Big Bertha.",
                () => Gates.Has("surfaced"), true),
            C(Cursed, "elements", "Harsh Elements",
                "Heatwave, Blizzard, Toxic Smog and other harsh weathers can roll.",
                () => Gates.Has("elements"), true),
            C(Cursed, "wesley", "Wild Weather",
                "Hurricanes, Earthquakes, Minefields, Forsaken and Hallowed can roll.",
                () => Gates.Has("wesley"), true),
            // Hexed.
            D(Hexed, "monsters_h", "Haunted", "25% more monsters."),
            D(Hexed, "scrap_h", "Scrap Famine", "15% less scrap."),
            D(Hexed, "value_h", "Market Crash", "Scrap sells for 15% less."),
            D(Hexed, "quota_h", "Overdue Bills", "The quota grows 10% faster."),
            D(Hexed, "traps_h", "Booby Traps", "40% more spike traps and other traps."),
            // Doomed: the harshest.
            D(Doomed, "monsters_d", "Swarm", "40% more monsters."),
            D(Doomed, "quota", "Greedy Company", "The quota grows 30% faster."),
            D(Doomed, "weathers", "Bad Forecast", "Bad weather comes much more often."),
            D(Doomed, "scrap_d", "Slim Pickings", "30% less scrap."),
            C(Doomed, "snail", "The Immortal Snail",
                "It's coming. It never stops.", () => Gates.Has("snail"), true),
            C(Doomed, "legend", "Blood and Majora Moons",
                "Blood Moons and Majora Moons can rise.", () => Gates.Has("legend"), true),
            // Lucky.
            D(Lucky, "prices_l", "Coupon", "Store prices -5%."),
            D(Lucky, "scanner_l", "Tuned Scanner", "The scanner reaches 10% further."),
            D(Lucky, "mines_l", "Duds", "10% fewer mines."),
            D(Lucky, "scrap_l", "Lucky Finds", "5% more scrap."),
            D(Lucky, "battery_l", "Fresh Cells", "Equipment batteries last 15% longer."),
            D(Lucky, "weight_l", "Light Load", "Carried items weigh 15% less."),
            D(Lucky, "stamina_l", "Second Wind", "15% more sprint stamina."),
            // Blessed.
            D(Blessed, "prices_b", "Bulk Discount", "Store prices -10%."),
            D(Blessed, "scanner_b", "Sharp Scanner", "The scanner reaches 25% further."),
            D(Blessed, "mines_b", "Mine Sweep", "15% fewer mines."),
            D(Blessed, "turrets_b", "Power Cuts", "15% fewer turrets."),
            D(Blessed, "scrap_b", "Rich Veins", "10% more scrap."),
            D(Blessed, "value_b", "High Grade", "Scrap sells for 10% more."),
            D(Blessed, "monsters_b", "Quiet Moons", "10% fewer monsters."),
            D(Blessed, "fines_b", "Lenient Fines", "The fine for each dead employee is 25% smaller."),
            D(Blessed, "battery_b", "Lithium Pack", "Equipment batteries last 25% longer."),
            D(Blessed, "stamina_b", "Adrenaline", "25% more sprint stamina."),
            D(Blessed, "day_b", "Long Shift", "Days last 15% longer."),
            R(Blessed, "rpg_xp_b", "Fast-Track", "Everyone earns 15% more XP for the rest of the run.",
                () => RpgLink.Installed),
            R(Blessed, "rpg_cd_b", "Overclocked", "Department skill cooldowns are 15% shorter.",
                () => RpgLink.CanCooldown),
            // Miracle.
            D(Miracle, "scrap_m", "Mother Lode", "25% more scrap."),
            D(Miracle, "value_m", "Gold Rush", "Scrap sells for 25% more."),
            D(Miracle, "monsters_m", "Ghost Town", "25% fewer monsters."),
            D(Miracle, "prices_m", "Clearance", "Store prices -25%."),
            D(Miracle, "quota_m", "Grace Period", "The quota grows 15% slower."),
            D(Miracle, "day_m", "Endless Sun", "Days last 30% longer."),
            R(Miracle, "rpg_xp_m", "Executive Track", "Everyone earns 30% more XP for the rest of the run.",
                () => RpgLink.Installed),
            R(Miracle, "rpg_cd_m", "Hyperclocked", "Department skill cooldowns are 25% shorter.",
                () => RpgLink.CanCooldown),
        };

        // The pool every roll and every overlap draws from: the built-ins, then every
        // registered custom gate and modifier. Rebuilt fresh every time, so re-running it
        // can't stack duplicates.
        internal static readonly List<DebuffInfo> Debuffs = new List<DebuffInfo>();

        // Each bonus's size by rarity, common first.
        static readonly int[] SalePercents = { 20, 25, 30, 40, 50 };
        /// <summary>
        /// Percent sizes read by rarity index, so each needs five entries. XpPercents is used only
        /// by the xp bonus.
        /// </summary>
        static readonly int[] XpPercents = { 15, 20, 25, 40, 60 };
        /// <summary>
        /// Read for the scrap bonus, which only rolls on a card that has a moon.
        /// </summary>
        static readonly int[] ScrapPercents = { 10, 12, 15, 20, 30 };
        static readonly int[] RebatePercents = { 10, 12, 15, 20, 30 };
        static readonly int[] BuyRatePercents = { 10, 15, 20, 25, 35 };
        /// <summary>
        /// Counts rather than percents: the number of landings with clear weather.
        /// </summary>
        static readonly int[] ClearSkiesCounts = { 1, 1, 2, 2, 3 };
        static readonly int[] DiscountPercents = { 25, 30, 35, 40, 50 };
        /// <summary>
        /// Counts of dead employees whose fine is waived.
        /// </summary>
        static readonly int[] InsuranceCounts = { 1, 1, 2, 2, 3 };
        /// <summary>
        /// Read for rpg_overcharge, shown on the card as a cut to skill cooldowns.
        /// </summary>
        static readonly int[] OverclockPercents = { 15, 15, 25, 30, 40 };

        // Levels of the picked Lategame upgrade, by rarity.
        static readonly int[] UpgradeLevels = { 1, 1, 2, 2, 3 };

        // Multipliers on the credits and free-XP amounts, by rarity.
        static readonly float[] CreditFactors = { 1.0f, 1.3f, 1.6f, 2.4f, 3.2f };
        /// <summary>
        /// FreeXpFactors scales only xpnow. CreditFactors scales both credits and rpg_cleanpip.
        /// </summary>
        static readonly float[] FreeXpFactors = { 1.0f, 1.4f, 1.9f, 3.1f, 5.0f };

        // Which tier a Lucky Charm is rolled from, by the card's rarity; Common and
        // Uncommon don't carry one.
        static readonly int[] CharmTiers = { -1, -1, Lucky, Blessed, Miracle };

        // How many of each item the free-delivery bonus rolls, by the card's rarity:
        // shovel, flashlight, pro-flashlight, walkie-talkie, in that order.
        internal static readonly int[][] Deliveries =
        {
            new[] { 1, 1, 0, 0 },
            new[] { 1, 2, 0, 0 },
            new[] { 1, 2, 0, 1 },
            new[] { 1, 0, 2, 2 },
            new[] { 2, 0, 3, 3 },
        };

        // How many moons a card rolls for in all, by its rarity: common always one,
        // uncommon and rare one-to-two, epic two-to-three, legendary always three.
        static readonly int[] MoonsLeast = { 1, 1, 1, 2, 3 };
        /// <summary>
        /// DealRewards passes MoonsMost + 1 because Random.Next's upper bound is exclusive. A rare
        /// card therefore rolls Next(1, 3), which gives 1 or 2.
        /// </summary>
        static readonly int[] MoonsMost = { 1, 2, 2, 3, 3 };

        /// <summary>
        /// Runs once, the first time Cards is touched. Customs registered after that reach the pool
        /// only through another RebuildPool call.
        /// </summary>
        static Cards()
        {
            // Everything that deals or looks up a debuff reads Debuffs, so it has to be filled
            // before any of those calls.
            RebuildPool();
        }

        // Puts the pool back to its built-in contents, then adds every registered custom
        // gate and modifier on top, each replacing any debuff with the same id.
        internal static void RebuildPool()
        {
            // Clearing first is what makes a repeated rebuild start over instead of appending.
            Debuffs.Clear();
            // Each built-in is copied rather than shared. A cap of 1 stays 1, while every other
            // built-in takes Settings.MaxStacks as read at this moment, replacing the 3 that D and
            // R gave it.
            foreach (DebuffInfo builtin in BuiltinDebuffs)
                Debuffs.Add(new DebuffInfo
                {
                    Id = builtin.Id,
                    Name = builtin.Name,
                    Description = builtin.Description,
                    Tier = builtin.Tier,
                    MaxStacks = builtin.MaxStacks == 1 ? 1 : Settings.MaxStacks,
                    Available = builtin.Available,
                    IsContentGate = builtin.IsContentGate,
                });

            // Gates are added after the built-ins, so a gate with a built-in's id replaces it.
            foreach (CardsCustom.CustomGateDef def in CardsCustom.CustomGates)
            {
                // Each closure below keeps its own definition through this copy.
                CardsCustom.CustomGateDef captured = def;
                // Matching ignores case, and an entry registered later with the same id replaces
                // an earlier one.
                Debuffs.RemoveAll(d => string.Equals(d.Id, captured.Id,
                    StringComparison.OrdinalIgnoreCase));
                // Custom gates are always single-stack content gates whose availability is decided
                // by Gates.HasCustomGate.
                Debuffs.Add(new DebuffInfo
                {
                    Id = captured.Id,
                    Name = captured.Name,
                    Description = captured.Description,
                    Tier = captured.Tier,
                    MaxStacks = 1,
                    IsContentGate = true,
                    Available = () => Gates.HasCustomGate(captured),
                });
            }

            // Modifiers come last, so a modifier beats a gate or built-in that shares its id.
            foreach (CardsCustom.CustomModifierDef def in CardsCustom.CustomModifiers)
            {
                // Same per-iteration copy as above, for the Available and factor fields.
                CardsCustom.CustomModifierDef captured = def;
                Debuffs.RemoveAll(d => string.Equals(d.Id, captured.Id,
                    StringComparison.OrdinalIgnoreCase));
                // The stack cap is forced into 1 to 5. A missing Available check is treated as
                // always available.
                Debuffs.Add(new DebuffInfo
                {
                    Id = captured.Id,
                    Name = captured.Name,
                    Description = captured.Description,
                    Tier = captured.Tier,
                    MaxStacks = Mathf.Clamp(captured.MaxStacks, 1, 5),
                    CustomStat = captured.Stat,
                    CustomPercent = captured.Percent,
                    CustomFactor = captured.CustomFactor,
                    Available = captured.Available ?? (() => true),
                });
            }
        }

        /// <summary>
        /// A plain stackable built-in with a cap of 3 (replaced in RebuildPool) that is always
        /// available.
        /// </summary>
        static DebuffInfo D(int tier, string id, string name, string description) =>
            new DebuffInfo
            {
                Tier = tier, Id = id, Name = name, Description = description, MaxStacks = 3,
                Available = () => true,
            };

        /// <summary>
        /// Like D, but its availability depends on the given check, such as RpgLink being
        /// installed.
        /// </summary>
        static DebuffInfo R(int tier, string id, string name, string description,
            Func<bool> available) =>
            new DebuffInfo
            {
                Tier = tier, Id = id, Name = name, Description = description, MaxStacks = 3,
                Available = available,
            };

        /// <summary>
        /// Single-stack entries. isContentGate is false only for Blown Fuse, which is capped at one
        /// stack without counting as a gate.
        /// </summary>
        static DebuffInfo C(int tier, string id, string name, string description,
            Func<bool> available, bool isContentGate = true) =>
            new DebuffInfo
            {
                Tier = tier, Id = id, Name = name, Description = description, MaxStacks = 1,
                Available = available, IsContentGate = isContentGate,
            };

        /// <summary>
        /// Looks an id up in the live pool, ignoring case, and returns the first match.
        /// </summary>
        internal static DebuffInfo Debuff(string id)
        {
            // A null or empty id always gives null, never the first entry.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (DebuffInfo info in Debuffs)
                if (string.Equals(info.Id, id, StringComparison.OrdinalIgnoreCase)) return info;
            // Ids dropped from the pool, or never in it, also give null, so callers must handle
            // that.
            return null;
        }

        // How many quotas have been filled so far, read live; 0 while the game's clock
        // doesn't exist.
        internal static int Quotas =>
            TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0;

        // Draws the reward hand for one quota: the configured count plus any extra picks
        // owed, between two and five cards.
        internal static List<Card> DealRewards(RunState run, Random random)
        {
            // The cards, rolled moon counts and order lists below all share the same index i.
            var cards = new List<Card>();

            // Each card rolls how many moons it gets first; the first moon of the draw
            // goes to each card in turn.
            var rolled = new List<int>();
            int totalMoons = 0;
            // The configured count plus any owed extra picks, kept between 2 and 5. With a count
            // of 3 and ExtraRewards 1 there are 4 cards; 4 plus 3 owed would be capped at 5. A
            // negative ExtraRewards adds nothing.
            int cardCount = Mathf.Clamp(Settings.RewardCardCount + Math.Max(0, run.ExtraRewards), 2, 5);
            // Owed picks are used up by this deal, whatever the clamp cut off.
            run.ExtraRewards = 0;
            for (int i = 0; i < cardCount; i++)
            {
                // Rarity is rolled first because it sets the moon range here and the bonus pool
                // later.
                var card = new Card { Rarity = RollRarity(random) };
                cards.Add(card);
                // Each card's roll is kept in rolled so the later rounds know how many moons it
                // still may take.
                rolled.Add(random.Next(MoonsLeast[card.Rarity], MoonsMost[card.Rarity] + 1));
                totalMoons += rolled[i];
            }

            // NextToOpen is asked for the total, but the code allows it to return fewer, so every
            // use of drawn checks index against drawn.Count.
            List<string> drawn = Moons.NextToOpen(run, totalMoons, random);
            int index = 0;
            // First pass: each card in hand order takes one moon while any remain. A card reached
            // after the list runs out keeps a null Moon and is offered a Blessing below.
            foreach (Card card in cards)
                if (index < drawn.Count) card.Moon = drawn[index++];

            // The rest of the draw, most rare card first, fills out each card's second
            // and third moon round by round rather than dealing one card's whole stack
            // at a time.
            var order = new List<int>();
            // Sorts card indices by rarity, highest first. List.Sort is not stable, so cards of
            // equal rarity have no fixed order.
            for (int i = 0; i < cardCount; i++) order.Add(i);
            order.Sort((a, b) => cards[b].Rarity.CompareTo(cards[a].Rarity));
            // Round 1 gives a second moon to each card that rolled two or more, then round 2 gives
            // a third to those that rolled three. With rolls of 3, 1 and 2 and six moons drawn,
            // the first three go one per card, the next two to the 3- and 2-roll cards, and the
            // last to the 3-roll card. Cards without a first moon get no extra ones.
            for (int round = 1; round < 3; round++)
                foreach (int i in order)
                    if (rolled[i] > round && cards[i].Moon != null && index < drawn.Count)
                        cards[i].MoreMoons.Add(drawn[index++]);

            // A card that got no moon gets a Blessed buff instead, never one another card
            // in the hand already shows.
            foreach (Card card in cards)
                if (card.Moon == null)
                {
                    // Only Blessed entries the run can still stack and that pass their checks
                    // qualify, minus any Blessing another card in this hand already holds. Cards
                    // are handled in order, so later cards see earlier picks.
                    List<DebuffInfo> pool = Pool(run, Cards.Blessed, null).FindAll(info =>
                        !cards.Exists(other => other.Blessing == info.Id));
                    // When every Blessed buff is taken or capped, the card is left with neither a
                    // moon nor a Blessing.
                    if (pool.Count > 0) card.Blessing = pool[random.Next(pool.Count)].Id;
                }

            // One regular bonus, two on a legendary, never the same kind twice on one
            // card.
            var taken = new HashSet<string>();
            // taken is shared across the whole hand, so RollBonus favours kinds no earlier card
            // got.
            foreach (Card card in cards)
                for (int count = card.Rarity == Legendary ? 2 : 1; count > 0; count--)
                {
                    // RollBonus returns null when nothing is eligible, and a legendary can end up
                    // with only one bonus.
                    Bonus bonus = RollBonus(run, card, random, taken);
                    if (bonus != null) card.Bonuses.Add(bonus);
                }

            // Dealing above runs in hand order and by rarity, so the hand is shuffled before it is
            // returned.
            Shuffle(cards, random);
            return cards;
        }

        // The mystery hand: two, three or four cards, each rolling its tier from one row
        // of Ranges, then a debuff from that tier.
        internal static List<Card> DealMystery(RunState run, Random random)
        {
            // Each entry in rows picks one row of Ranges. Row 0 is always a harsh tier, and row 2
            // is Normal or better.
            var cards = new List<Card>();
            int[] rows;
            // 4 uses every row and 2 uses rows 0 and 2. Any other setting, not only 3, falls back
            // to three cards.
            switch (Settings.MysteryCardCount)
            {
                case 4: rows = new[] { 0, 1, 2, 3 }; break;
                case 2: rows = new[] { 0, 2 }; break;
                default: rows = new[] { 0, 1, 2 }; break;
            }
            foreach (int row in rows)
            {
                (int tier, int chance)[] range = Ranges[row];
                // When no tier in the row has an open debuff, this returns the row's first tier.
                // That tier's pool is empty, so the card ends up with no debuff and no extras.
                int tier = RollTier(run, range, random);
                var card = new Card { Tier = tier };
                // The card is still empty here, so only the run's stacks, the caps and the
                // availability checks filter the pool.
                List<DebuffInfo> pool = Pool(run, tier, card);
                if (pool.Count > 0) card.Debuff = pool[random.Next(pool.Count)].Id;

                // One or two extra debuffs, by the tier's chances, only on top of a
                // non-buff roll and never harsher than the card's own tier.
                if (!IsBuff(tier) && card.Debuff != null)
                {
                    // One draw from 0-99 decides both whether extras come and how many.
                    int roll = random.Next(100);
                    // For Hexed, a roll of 0-17 gives two extras, 18-52 gives one and 53-99 gives
                    // none.
                    int extras = roll < TwoMore[tier] ? 2 : roll < TwoMore[tier] + OneMore[tier] ? 1 : 0;
                    for (; extras > 0; extras--)
                    {
                        // The range runs from Normal's rank up to the card's own rank, so a Cursed
                        // card draws from Normal, Jinxed and Cursed. Passing the card keeps its
                        // existing debuffs out, so no extra repeats one.
                        List<DebuffInfo> more = Pool(run, Cards.Rank(Cards.Normal), Cards.Rank(tier), card);
                        // Stops early when the range runs dry, so a card can get fewer extras than
                        // rolled.
                        if (more.Count == 0) break;
                        card.MoreDebuffs.Add(more[random.Next(more.Count)].Id);
                    }
                }

                // Cards are added in row order and then shuffled, so a harsh slot isn't always
                // first.
                cards.Add(card);
            }
            Shuffle(cards, random);
            return cards;
        }

        // Picks one of a row's tiers, weighted by its chance, among those with at least
        // one open debuff; with none open, the row's first tier.
        static int RollTier(RunState run, (int tier, int chance)[] range, Random random)
        {
            // A tier whose pool is empty is dropped along with its weight, and the remaining
            // weights are not rescaled.
            var open = new List<(int tier, int chance)>();
            foreach ((int tier, int chance) in range)
                if (Pool(run, tier, null).Count > 0) open.Add((tier, chance));
            // An all-closed row still returns a tier, and callers find its pool empty.
            if (open.Count == 0) return range[0].tier;

            // Weighted pick: subtract each chance until the pick falls inside one. For row 2 with
            // Miracle closed, the total is 95; a pick of 50 passes Normal's 40, leaving 10, which
            // is below Lucky's 30, so Lucky is chosen.
            int total = 0;
            foreach ((int tier, int chance) in open) total += chance;
            int pick = random.Next(total);
            foreach ((int tier, int chance) in open)
            {
                if (pick < chance) return tier;
                pick -= chance;
            }
            return open[open.Count - 1].tier;
        }

        // The harshest debuff the run is already carrying, most stacks breaking ties.
        // Buffs don't count.
        internal static DebuffInfo Worst(RunState run)
        {
            // stacks holds the count of the current worst so ties can be compared.
            DebuffInfo worst = null;
            int stacks = 0;
            // Reads the run's carried stacks. An entry that is null, has zero stacks, or whose id
            // is no longer in the pool is skipped.
            foreach (Stack carried in run.Debuffs)
            {
                DebuffInfo info = carried != null && carried.Count > 0 ? Debuff(carried.Id) : null;
                if (info == null || IsBuff(info.Tier)) continue;
                int rank = Cards.Rank(info.Tier);
                // A higher rank wins, and equal ranks go to the one with more stacks. Doomed with
                // 1 stack beats Cursed with 3, while Cursed with 3 beats Cursed with 2. With a
                // full tie the first one carried stays.
                if (worst == null || rank > Cards.Rank(worst.Tier)
                    || rank == Cards.Rank(worst.Tier) && carried.Count > stacks)
                {
                    worst = info;
                    stacks = carried.Count;
                }
            }
            // Null when the run carries no non-buff debuff. RollBonus offers cleanse only when
            // this is non-null.
            return worst;
        }

        // The bailout offer: a card that takes a Doomed debuff, and the card that gets
        // the crew fired.
        internal static List<Card> DealBailout(RunState run, Random random)
        {
            // Only Doomed entries the run can still stack and whose checks pass are candidates.
            List<DebuffInfo> pool = Pool(run, Doomed, null);
            var card = new Card { Choice = Bailout.Take };
            // With no Doomed debuff left, the bailout card carries no debuff at all.
            if (pool.Count > 0) card.Debuff = pool[random.Next(pool.Count)].Id;
            // The fired card is always the second card, and this hand is not shuffled.
            return new List<Card> { card, new Card { Choice = Bailout.Fired } };
        }

        // Every enabled, available debuff within the given rank range that the card
        // doesn't already show and the run holds fewer stacks of than its cap. Content
        // gates only ever have one stack.
        static List<DebuffInfo> Pool(RunState run, int tier, Card card) =>
            Pool(run, Rank(tier), Rank(tier), card);

        /// <summary>
        /// mildest and worst are ranks, not tiers, and both ends are inclusive. Passing Rank(tier)
        /// twice selects exactly one tier's rank.
        /// </summary>
        static List<DebuffInfo> Pool(RunState run, int mildest, int worst, Card card)
        {
            var result = new List<DebuffInfo>();
            // With a card given, ids from its AllDebuffs are excluded. Without one, nothing is
            // excluded on card grounds.
            var prohibited = card != null ? card.AllDebuffs() : new List<string>();
            foreach (DebuffInfo info in Debuffs)
            {
                // A disabled id is skipped before anything else is checked.
                if (CardsCustom.IsDisabled(info.Id)) continue;
                int rank = Rank(info.Tier);
                // Single-stack entries stay capped at 1. Others take the lower of their own cap
                // and the current setting, so lowering the setting takes effect without a rebuild.
                int cap = info.MaxStacks == 1 ? 1 : Mathf.Min(info.MaxStacks, Settings.MaxStacks);
                // run.Count must be below the cap, so an id at its cap drops out. The availability
                // check runs last, through Safe, so a throwing check just hides the entry.
                if (rank >= mildest && rank <= worst
                    && !prohibited.Contains(info.Id)
                    && run.Count(info.Id) < cap
                    && Safe(info.Available)) result.Add(info);
            }
            return result;
        }

        // Rolls the rarity the given number of times with a fixed seed and reports how
        // the five rarities came out.
        internal static string TestRarityOdds(int rolls)
        {
            // The seed is fixed, so the same settings and roll count always give the same report.
            var random = new Random(7);
            var counts = new int[RarityNames.Length];
            // Uses the same weighted roll as real deals, driven by the current
            // Settings.RarityWeights.
            for (int i = 0; i < rolls; i++) counts[RollRarity(random)]++;
            var parts = new List<string>();
            for (int r = 0; r <= Legendary; r++)
                parts.Add(string.Format("{0} {1:0.0}%", RarityNames[r], counts[r] * 100f / rolls));
            return string.Join(", ", parts);
        }

        static int RollRarity(Random random)
        {
            // Entries are read by rarity index.
            int[] weights = Settings.RarityWeights;
            int total = 0;
            for (int i = 0; i < weights.Length; i++) total += weights[i];
            // With all weights zero, or a negative total, every card is Common instead of
            // Random.Next getting a non-positive bound.
            if (total <= 0) return Common;

            // Walks the first four weights, subtracting each; whatever is left falls to Legendary.
            // With weights 50, 30, 12, 6, 2 and a pick of 85, subtracting 50 then 30 leaves 5,
            // which is below 12, so the card is Rare.
            int pick = random.Next(total);
            for (int r = Common; r < Legendary; r++)
            {
                if (pick < weights[r]) return r;
                pick -= weights[r];
            }
            return Legendary;
        }

        // Rolls one bonus for a card, never a kind the card already has. Which kinds
        // exist at all depends on the run's state and which mods are installed, so the
        // pool is built here rather than being one fixed list of kinds.
        static Bonus RollBonus(RunState run, Card card, Random random,
            HashSet<string> taken)
        {
            // Every per-rarity array below is indexed by this value.
            int rarity = card.Rarity;
            // Five kinds are always offered. The rest depend on the run's state, the card's rarity
            // and moon, and the linked mods.
            var eligible = new List<string> { "credits", "delivery", "rebate", "insurance", "clearweather" };
            // Timed bonuses like sale, buyrate, xp and overcharge only roll once the last one's
            // end quota has been reached.
            if (run.SaleUntil <= Quotas) eligible.Add("sale");
            if (run.BuyRateUntil <= Quotas) eligible.Add("buyrate");
            if (card.Moon != null) eligible.Add("scrap");
            // Discount needs a moon to target, except on a legendary, which discounts every moon.
            if (card.Moon != null || rarity == Legendary) eligible.Add("discount");
            // Ship gear is eligible only if the store can pick something for this rarity at the
            // moment.
            if (rarity >= Uncommon && Store.PickShipGear(rarity, random) != null)
                eligible.Add("shipitem");
            // Card rerolls stop being offered once the run holds 5.
            if (rarity >= Uncommon && run.Rerolls < 5) eligible.Add("cardreroll");
            if (rarity >= Rare && Worst(run) != null) eligible.Add("cleanse");
            if (rarity >= Epic && TimeOfDay.Instance != null) eligible.Add("overtime");
            // Extra pick is offered only when none are already owed and the configured hand isn't
            // already at the maximum of 5.
            if (rarity >= Rare && run.ExtraRewards <= 0 && Settings.RewardCardCount < 5)
                eligible.Add("extra");
            // Common and Uncommon have tier -1 and never get a charm. Otherwise the matching buff
            // tier must still have something to give.
            if (CharmTiers[rarity] >= 0 && Pool(run, CharmTiers[rarity], null).Count > 0)
                eligible.Add("charm");
            if (LguLink.Installed && LguLink.Upgradable().Count > 0) eligible.Add("upgrade");
            if (RpgLink.Installed && run.XpUntil <= Quotas) eligible.Add("xp");
            if (RpgLink.CanGive) eligible.Add("xpnow");
            if (RpgLink.CanGive && rarity >= Epic) eligible.Add("point");
            if (RpgLink.CanPerks && rarity >= Rare) eligible.Add("rpg_perk");
            if (RpgLink.CanPerks && rarity <= Rare) eligible.Add("rpg_rerolls");
            if (RpgLink.CanCooldown && rarity >= Uncommon && run.CooldownUntil <= Quotas)
                eligible.Add("rpg_overcharge");
            if (RpgLink.CanPerks && rarity >= Uncommon && rarity <= Rare && RpgLink.HasAnyPip())
                eligible.Add("rpg_cleanpip");
            // A custom bonus joins when the card meets its minimum rarity and its optional check
            // passes. A check that throws counts as failing.
            foreach (CardsCustom.CustomBonusEntry entry in CardsCustom.CustomBonuses)
            {
                // Each check closure gets its own copy of the entry.
                CardsCustom.CustomBonusEntry cb = entry;
                if (rarity >= cb.MinRarity
                    && (cb.CanRoll == null || Safe(() => cb.CanRoll(run, card))))
                    eligible.Add(cb.Id);
            }
            // Drops disabled kinds and any kind the card already carries, so a legendary's two
            // bonuses always differ.
            eligible.RemoveAll(kind => CardsCustom.IsDisabled(kind)
                || card.Bonuses.Exists(bonus => bonus.Kind == kind));
            if (eligible.Count == 0) return null;

            // Kinds this hand hasn't dealt yet come first.
            List<string> fresh = eligible.FindAll(kind => !taken.Contains(kind));
            List<string> pool = fresh.Count > 0 ? fresh : eligible;
            string chosen = pool[random.Next(pool.Count)];
            // Recorded so later cards in the same hand prefer other kinds.
            taken.Add(chosen);

            switch (chosen)
            {
                case "credits":
                {
                    // Scales with quotas filled and rarity, then rounds to a multiple of 5. A Rare
                    // card after 2 quotas gets (60 + 60) × 1.6 = 192, which is 38.4 fives,
                    // rounding to 38, so 190 credits.
                    int amount = Mathf.RoundToInt((60f + 30f * Quotas)
                        * CreditFactors[rarity] / 5f) * 5;
                    return new Bonus { Kind = chosen, Amount = amount };
                }
                case "delivery":
                    // The amount is the rarity itself, and DeliveryText later uses it as the size
                    // index for Deliveries.
                    return new Bonus { Kind = chosen, Amount = rarity };
                case "sale":
                    return new Bonus { Kind = chosen, Amount = SalePercents[rarity] };
                case "rebate":
                    return new Bonus { Kind = chosen, Amount = RebatePercents[rarity] };
                case "buyrate":
                    return new Bonus { Kind = chosen, Amount = BuyRatePercents[rarity] };
                case "clearweather":
                    return new Bonus { Kind = chosen, Amount = ClearSkiesCounts[rarity] };
                case "discount":
                    return new Bonus
                    {
                        Kind = chosen,
                        Target = rarity == Legendary ? "*" : card.Moon,
                        Amount = DiscountPercents[rarity],
                    };
                case "insurance":
                    return new Bonus { Kind = chosen, Amount = InsuranceCounts[rarity] };
                case "shipitem":
                {
                    // The store is asked again here, separately from the eligibility check. If
                    // this call returns null, a StunGrenade stands in.
                    string item = Store.PickShipGear(rarity, random) ?? "StunGrenade";
                    int count = rarity >= Epic ? 2 : 1;
                    return new Bonus { Kind = chosen, Target = item, Amount = count };
                }
                case "cardreroll":
                    // Epic and Legendary give two rerolls, lower rarities one.
                    return new Bonus { Kind = chosen, Amount = rarity >= Epic ? 2 : 1 };
                case "xp":
                    return new Bonus { Kind = chosen, Amount = XpPercents[rarity] };
                case "scrap":
                    return new Bonus { Kind = chosen, Target = card.Moon, Amount = ScrapPercents[rarity] };
                case "xpnow":
                {
                    // Same rounding as credits, on a different base. An Epic card after 3 quotas
                    // gets (60 + 60) × 3.1 = 372, which is 74.4 fives, so 370 XP.
                    int amount = Mathf.RoundToInt((60f + 20f * Quotas)
                        * FreeXpFactors[rarity] / 5f) * 5;
                    return new Bonus { Kind = chosen, Amount = amount };
                }
                case "point":
                    return new Bonus { Kind = chosen, Amount = 1 };
                case "rpg_perk":
                    return new Bonus { Kind = chosen, Amount = rarity == Legendary ? 2 : 1 };
                case "rpg_rerolls":
                    // Rare gives two rerolls and Uncommon or Common one. Higher rarities never
                    // reach this kind.
                    return new Bonus { Kind = chosen, Amount = rarity >= Rare ? 2 : 1 };
                case "rpg_overcharge":
                    return new Bonus { Kind = chosen, Amount = OverclockPercents[rarity] };
                case "rpg_cleanpip":
                {
                    // Uses the credit factors on a smaller base. An Uncommon card after 1 quota
                    // gets (40 + 15) × 1.3 = 71.5, which is 14.3 fives, so 70.
                    int amount = Mathf.RoundToInt((40f + 15f * Quotas)
                        * CreditFactors[rarity] / 5f) * 5;
                    return new Bonus { Kind = chosen, Amount = amount };
                }
                case "cleanse":
                    // Only eligible when Worst returned an entry, so this id is the harshest
                    // debuff the run carries at roll time.
                    return new Bonus { Kind = chosen, Target = Worst(run).Id };
                case "overtime":
                    return new Bonus { Kind = chosen, Amount = 1 };
                case "extra":
                    return new Bonus { Kind = chosen, Amount = 1 };
                case "charm":
                {
                    // Prefers a buff other than the card's own Blessing.
                    List<DebuffInfo> charmed = Pool(run, CharmTiers[rarity], null);
                    // Falls back to the full list when the Blessing was the only buff left.
                    // Eligibility already ensured the list isn't empty.
                    List<DebuffInfo> others = charmed.FindAll(info => info.Id != card.Blessing);
                    if (others.Count > 0) charmed = others;
                    return new Bonus { Kind = chosen, Target = charmed[random.Next(charmed.Count)].Id };
                }
                case "upgrade":
                {
                    List<string> candidates = LguLink.Upgradable();
                    string pick = candidates[random.Next(candidates.Count)];
                    // The upgrade can't exceed the levels left: a Legendary's 3 becomes 2 if only
                    // 2 remain.
                    int levels = Mathf.Clamp(UpgradeLevels[rarity], 1, LguLink.LevelsLeft(pick));
                    return new Bonus { Kind = chosen, Target = pick, Amount = levels };
                }
                default:
                {
                    // Custom kinds are matched by exact, case-sensitive id. Without a roll
                    // function the amount is 1, and an unknown kind gives no bonus.
                    CardsCustom.CustomBonusEntry cb = CardsCustom.CustomBonuses.Find(
                        x => x.Id == chosen);
                    return cb != null
                        ? new Bonus
                        {
                            Kind = chosen,
                            Amount = cb.RollAmount != null
                                ? cb.RollAmount(run, card, random) : 1,
                        }
                        : null;
                }
            }
        }

        /// <summary>
        /// A missing check counts as passing. Any exception counts as failing rather than escaping
        /// into the deal.
        /// </summary>
        static bool Safe(Func<bool> check)
        {
            try { return check == null || check(); } catch { return false; }
        }

        static void Shuffle<T>(List<T> list, Random random)
        {
            // Fisher-Yates shuffle: each position from the end swaps with a random index at or
            // before it, which shuffles the list in place.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T swap = list[i]; list[i] = list[j]; list[j] = swap;
            }
        }

        // The large print on a card.
        internal static string Title(Bonus bonus)
        {
            // Kinds are matched exactly, so custom ids must match their registration to get their
            // own title.
            switch (bonus.Kind)
            {
                case "credits": return "+" + bonus.Amount + " CREDITS";
                case "delivery": return "FREE DELIVERY";
                case "sale": return bonus.Amount + "% OFF THE STORE";
                case "rebate": return bonus.Amount + "% QUOTA REBATE";
                case "buyrate": return "+" + bonus.Amount + "% COMPANY FAVOR";
                case "clearweather": return "CLEAR SKIES";
                case "discount":
                    // "*" marks a legendary's discount on all moons.
                    return bonus.Target == "*" ? bonus.Amount + "% CHEAPER FLIGHTS" : bonus.Amount + "% OFF TRIPS";
                case "insurance": return "CREW INSURANCE";
                case "shipitem": return Store.ShipGearTitle(bonus.Target, bonus.Amount);
                case "cardreroll": return bonus.Amount == 1 ? "+1 CARD REROLL" : "+" + bonus.Amount + " CARD REROLLS";
                case "xp": return "+" + bonus.Amount + "% XP";
                case "xpnow": return "FREE " + bonus.Amount + " XP";
                case "point": return bonus.Amount == 1 ? "+1 SKILL POINT" : "+" + bonus.Amount + " SKILL POINTS";
                case "rpg_perk": return bonus.Amount == 1 ? "FREE PERK DRAFT" : bonus.Amount + " FREE PERK DRAFTS";
                case "rpg_rerolls": return bonus.Amount == 1 ? "+1 CAREER REROLL" : "+" + bonus.Amount + " CAREER REROLLS";
                case "rpg_overcharge": return "-" + bonus.Amount + "% SKILL COOLDOWNS";
                case "rpg_cleanpip": return "CLEAN RECORD";
                case "scrap": return "+" + bonus.Amount + "% SCRAP VALUE";
                case "cleanse": return "CLEANSE";
                // Target holds the upgrade name picked from LguLink, shown in capitals.
                case "upgrade": return "FREE " + bonus.Target.ToUpperInvariant();
                case "overtime": return "OVERTIME";
                case "extra": return "EXTRA PICK";
                case "charm": return "LUCKY CHARM";
                default:
                    // A custom kind without a title function just shows its id in capitals.
                    CardsCustom.CustomBonusEntry cb = CardsCustom.CustomBonuses.Find(x => x.Id == bonus.Kind);
                    return cb != null && cb.TitleFor != null
                        ? cb.TitleFor(bonus) : bonus.Kind.ToUpperInvariant();
            }
        }

        // The small sentence under it.
        internal static string Detail(Bonus bonus)
        {
            // Detail is the line shown under the Title for the same kind.
            switch (bonus.Kind)
            {
                case "credits": return "Paid to the ship right away.";
                // Amount is the card's rarity, which DeliveryText clamps onto a Deliveries row.
                case "delivery": return DeliveryText(bonus.Amount) + " come down with the next landing.";
                case "sale": return "On everything in the store, until the next quota.";
                case "rebate": return "Applied immediately as fulfilled progress toward the new quota.";
                case "buyrate": return "Higher Company scrap buying rate (up to 130%), until the next quota.";
                case "clearweather":
                    return bonus.Amount == 1
                        ? "Clear weather on every moon for the next landing."
                        : "Clear weather on every moon for the next " + bonus.Amount + " landings.";
                case "discount":
                    return bonus.Target == "*"
                        ? "Every moon's trip costs less, for the rest of the run."
                        : "Trips to " + bonus.Target + " cost less, for the rest of the run.";
                case "insurance":
                    return bonus.Amount == 1
                        ? "Waives the recovery fine for the next dead employee."
                        : "Waives the recovery fines for the next " + bonus.Amount + " dead employees.";
                case "shipitem": return Store.ShipGearDetail(bonus.Target, bonus.Amount);
                case "cardreroll": return "Redeal a fresh hand of reward cards on any future quota.";
                case "xp": return "For everyone, until the next quota.";
                case "xpnow": return "For everyone, right away.";
                case "point": return "For everyone, right away. In a random draft, a card pick each.";
                case "rpg_perk": return "Every crewmate gets an immediate Perk Draft hand in BaconRPG.";
                case "rpg_rerolls": return "Extra Career Draft rerolls for every crewmate in BaconRPG.";
                case "rpg_overcharge": return "Faster department skill recharge for everyone, until the next quota.";
                case "rpg_cleanpip": return "Clears all PIPs & write-ups on the crew and awards +" + bonus.Amount + " morale XP.";
                case "scrap": return "On " + bonus.Target + ", for the rest of the run.";
                case "upgrade":
                    return bonus.Amount + " " + (bonus.Amount == 1 ? "level" : "levels")
                        + " of this Lategame Upgrades crew upgrade.";
                case "cleanse":
                    // Looks the target up again at display time. If it has left the pool since the
                    // roll, a generic line is shown.
                    DebuffInfo worst = Debuff(bonus.Target);
                    return worst == null ? "Takes the run's worst debuff off." : "Takes " + worst.Name + " off the run.";
                case "overtime":
                    return bonus.Amount == 1 ? "One more day before the next deadline."
                        : bonus.Amount + " more days before the next deadline.";
                case "extra": return "One extra reward card to pick from at the next quota.";
                case "charm":
                    // Same late lookup as cleanse. The buff's tier name is shown in lower case.
                    DebuffInfo charm = Debuff(bonus.Target);
                    return charm == null ? "A free buff." : "A " + TierNames[charm.Tier].ToLowerInvariant()
                        + " buff, " + charm.Name + ": " + charm.Description;
                default:
                    CardsCustom.CustomBonusEntry cb = CardsCustom.CustomBonuses.Find(x => x.Id == bonus.Kind);
                    // A custom kind without a detail function gets an empty line rather than a
                    // fallback.
                    return cb == null || cb.DetailFor == null ? "" : cb.DetailFor(bonus);
            }
        }

        // What the free-delivery bonus actually brings: a registered list for that size
        // wins outright, counted per key; otherwise the built-in tool counts.
        internal static string DeliveryText(int size)
        {
            // Clamped into 0 to 4, so any size maps to a Deliveries row.
            int index = Mathf.Clamp(size, 0, Deliveries.Length - 1);
            string[] custom;
            // A registered list for this size replaces the built-in counts entirely. Null or empty
            // lists are ignored.
            if (CardsCustom.CustomDeliveries.TryGetValue(index, out custom)
                && custom != null && custom.Length > 0)
            {
                // Keys are counted ignoring case, and the spelling seen first becomes the shown
                // name.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string key in custom)
                {
                    int existing;
                    counts.TryGetValue(key, out existing);
                    counts[key] = existing + 1;
                }
                var bits = new List<string>();
                foreach (KeyValuePair<string, int> kv in counts)
                    bits.Add(kv.Value == 1 ? "a " + kv.Key : kv.Value + " " + kv.Key + "s");
                // Items are joined with commas and a final "and", without a serial comma.
                string phrase = bits.Count == 1
                    ? bits[0]
                    : string.Join(", ", bits.GetRange(0, bits.Count - 1).ToArray())
                        + " and " + bits[bits.Count - 1];
                // Only the first letter is capitalised.
                return char.ToUpperInvariant(phrase[0]) + phrase.Substring(1);
            }

            // Row order matches names: shovel, flashlight, pro-flashlight, walkie-talkie. Zero
            // counts are skipped.
            var items = new List<string>();
            int[] amounts = Deliveries[index];
            string[] names = { "shovel", "flashlight", "pro-flashlight", "walkie-talkie" };
            for (int i = 0; i < amounts.Length; i++)
                if (amounts[i] > 0)
                    items.Add(amounts[i] == 1 ? "a " + names[i] : amounts[i] + " " + names[i] + "s");

            // Size 2 gives amounts 1, 2, 0, 1, so the text reads "A shovel, 2 flashlights and a
            // walkie-talkie".
            string sentence = items.Count == 1
                ? items[0]
                : string.Join(", ", items.GetRange(0, items.Count - 1).ToArray()) + " and " + items[items.Count - 1];
            return char.ToUpperInvariant(sentence[0]) + sentence.Substring(1);
        }
    }
}
