/*
 * Serializable records of the host's run: cards with their moons, debuffs and bonuses, player
 * votes, debuff stack counts and per-moon scrap bonuses. Card merges its single and extra fields
 * into one list each, and RunState looks up a debuff's count by id and a moon's bonus by name.
 */
using System.Collections.Generic;

namespace CalvoTec
{
    [System.Serializable]
    internal class Bonus
    {
        public string Kind;
        public string Target;
        public int Amount;
    }

    // One quota's card: its moon(s), debuff(s), bonuses, level and kind.
    [System.Serializable]
    internal class Card
    {
        public string Choice;
        public string Moon;
        public List<string> MoreMoons = new List<string>();
        public string Debuff;
        public int Rarity = -1;
        public List<Bonus> Bonuses = new List<Bonus>();
        public string Blessing;
        public List<string> MoreDebuffs = new List<string>();
        public int Tier = -1;

        /// <summary>
        /// The main Moon comes first, then the extra moons; empty names are skipped, and a null
        /// MoreMoons list adds nothing.
        /// </summary>
        internal List<string> AllMoons()
        {
            List<string> all = new List<string>();
            if (!string.IsNullOrEmpty(Moon))
            {
                all.Add(Moon);
            }
            if (MoreMoons != null)
            {
                all.AddRange(MoreMoons.FindAll(moon => !string.IsNullOrEmpty(moon)));
            }
            return all;
        }

        /// <summary>
        /// Unlike AllMoons, entries of MoreDebuffs are added unfiltered, so empty or null ones pass
        /// through.
        /// </summary>
        internal List<string> AllDebuffs()
        {
            List<string> all = new List<string>();
            if (!string.IsNullOrEmpty(Debuff))
            {
                all.Add(Debuff);
            }
            if (MoreDebuffs != null)
            {
                all.AddRange(MoreDebuffs);
            }
            return all;
        }
    }

    // A player's vote on an offer.
    [System.Serializable]
    internal class CardVote
    {
        public string Name;
        public ulong Client;
        public int Card;
    }

    // How many times a debuff was taken.
    [System.Serializable]
    internal class Stack
    {
        public string Id;
        public int Count;
    }

    // A moon's scrap bonus, in percent.
    [System.Serializable]
    internal class MoonBonus
    {
        public string Moon;
        public int Percent;
    }

    // The host's record for this run.
    [System.Serializable]
    internal class RunState
    {
        public int Version = 2;
        public List<string> Opened = new List<string>();
        public List<Stack> Debuffs = new List<Stack>();
        public int SalePercent;
        public int SaleUntil;
        public int XpPercent;
        public int XpUntil;
        public List<MoonBonus> ScrapBonuses = new List<MoonBonus>();
        public List<Card> Offers = new List<Card>();
        /// <summary>
        /// Both default to -1, below any list index.
        /// </summary>
        public int Hover = -1;
        public int Picked = -1;
        public List<Card> PickedFrom = new List<Card>();
        public int Step;
        public bool BailoutUsed;
        public int ExtraRewards;
        public int PickedStep;
        public List<CardVote> Votes = new List<CardVote>();
        public int Dealt;
        public bool Vote;
        public float VoteLeft;

        /// <summary>
        /// Exact, case-sensitive match on Id; the first entry wins if an id repeats, and an absent
        /// debuff counts 0.
        /// </summary>
        internal int Count(string debuff)
        {
            foreach (Stack entry in Debuffs)
            {
                if (entry.Id == debuff)
                {
                    return entry.Count;
                }
            }
            return 0;
        }

        /// <summary>
        /// Moon names match ignoring case, with the first entry winning; a moon with no entry has a
        /// 0% bonus.
        /// </summary>
        internal int ScrapBonus(string moon)
        {
            foreach (MoonBonus entry in ScrapBonuses)
            {
                if (string.Equals(entry.Moon, moon, System.StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Percent;
                }
            }
            return 0;
        }
    }
}
