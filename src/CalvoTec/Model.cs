/*
 * Serializable data for the card system: cards on offer with their moons, debuffs and bonuses,
 * players' votes, and RunState, the single record kept per save. RunState holds counters and
 * lists, plus lookups that read them: debuff levels by id, a moon's scrap bonus and its summed
 * fuel discount. Lists start empty rather than null, but the lookups still guard against null
 * lists and null entries.
 */
using System;
using System.Collections.Generic;

namespace CalvoTec;

// One card on offer.
[Serializable]
class Card {
    public string Choice;
    public string Moon;     // the first moon, when there are more
    public string Debuff;
    public string Blessing;

    // The card's moons and debuffs, the single one and the further ones together.
    internal List<string> AllMoons() {
        var all = new List<string>();
        // Empty names are skipped here and in MoreMoons, so a card with no moons yields an empty
        // list.
        if (!string.IsNullOrEmpty(Moon))
            all.Add(Moon);
        if (MoreMoons != null)
            all.AddRange(MoreMoons.FindAll(moon => !string.IsNullOrEmpty(moon)));
        return all;
    }

    internal List<string> AllDebuffs() {
        var all = new List<string>();
        if (!string.IsNullOrEmpty(Debuff))
            all.Add(Debuff);
        // MoreDebuffs entries are copied as they are, without the empty-name filter that AllMoons
        // applies.
        if (MoreDebuffs != null)
            all.AddRange(MoreDebuffs);
        return all;
    }

    public List<string> MoreMoons = new List<string>();
    public int Rarity = -1;
    public List<Bonus> Bonuses = new List<Bonus>();
    public List<string> MoreDebuffs = new List<string>();
    public int Tier = -1;
}

// One consequence a card carries.
[Serializable]
class Bonus {
    public string Kind;
    public string Target;
    public int Amount;
}

// One player's vote on the open offers.
[Serializable]
class CardVote {
    public string Name;
    public ulong Client;
    public int Card;
}

// How many levels of one debuff the crew holds.
[Serializable]
class Stack {
    public string Id;
    public int Count;
}

// One percentage a card grants on one moon.
[Serializable]
class MoonBonus {
    public string Moon;
    public int Percent;
}

// The persistent record: one per save.
[Serializable]
class RunState {
    public int Version = 3;
    public int Step;
    public List<string> Opened = new List<string>();
    public bool BailoutUsed;
    public int ExtraRewards;
    public List<Stack> Debuffs = new List<Stack>(); // how many levels of each debuff are held
    public List<MoonBonus> ScrapBonuses = new List<MoonBonus>(); // percent bonus to a moon's scrap value
    public List<MoonBonus> FuelDiscounts = new List<MoonBonus>(); // percent off a moon's route, "*" for every moon
    public int SalePercent;
    public int SaleUntil;
    public int XpPercent;
    public int XpUntil;
    public int BuyRateBonus;
    public int BuyRateUntil;
    public int CooldownPercent;
    public int CooldownUntil;
    public int Rerolls;
    public int RerollsInit;
    public int Insurance;
    public int ClearSkiesDays;
    public List<Card> Offers = new List<Card>(); // the cards on offer
    public int Hover = -1; // which offer the pointer is on while the pick screen is open
    /// <summary>
    /// Picked indexes PickedFrom rather than Offers, and its -1 default lies outside any list.
    /// </summary>
    public int Picked = -1;
    public List<Card> PickedFrom = new List<Card>(); // the cards Picked indexes into
    public int PickedStep;
    public int Dealt;
    public List<CardVote> Votes = new List<CardVote>();
    public bool Vote;
    public float VoteLeft;

    // Levels held of one debuff.
    internal int Count(string debuff) {
        // Ids match exactly and case-sensitively, unlike the moon lookups below, and only the
        // first stack with a given id is read.
        if (Debuffs == null)
            return 0;
        foreach (var stack in Debuffs) {
            if (stack != null && stack.Id == debuff)
                return stack.Count;
        }
        return 0;
    }

    // The first scrap bonus listed for the moon.
    internal int ScrapBonus(string moon) {
        if (ScrapBonuses == null || string.IsNullOrEmpty(moon))
            return 0;
        foreach (var bonus in ScrapBonuses) {
            // Only the first entry for a moon counts, and later entries for the same moon are
            // ignored. Fuel discounts below instead add up.
            if (bonus != null && string.Equals(bonus.Moon, moon, StringComparison.OrdinalIgnoreCase))
                return bonus.Percent;
        }
        return 0;
    }

    // Every fuel discount for the moon or for all moons, added up and capped at 80 percent.
    internal int FuelDiscount(string moon) {
        if (FuelDiscounts == null || string.IsNullOrEmpty(moon))
            return 0;
        var total = 0;
        foreach (var discount in FuelDiscounts) {
            // Example: a "*" discount of 30 and one of 60 for this moon total 90, which is
            // returned as 80. The "*" match is exact, not case-folded.
            if (discount != null && (discount.Moon == "*" || string.Equals(discount.Moon, moon, StringComparison.OrdinalIgnoreCase)))
                total += discount.Percent;
        }
        return total <= 80 ? total : 80;
    }
}
