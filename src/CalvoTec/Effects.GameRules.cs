/*
 * Feeds the debuff values into the rule system as one factor per rule; each lambda reads its value
 * when a rule is evaluated for a level.
 */
using BaconGameRules;
using UnityEngine;

namespace CalvoTec
{
    // The factors the debuffs put on the next quota, and rewards when one is given out
    internal static partial class Effects
    {
        internal static void Register()
        {
            RulesApi.AddFactor(Rule.MineCount, (level) => Mines);
            RulesApi.AddFactor(Rule.TurretCount, (level) => Turrets);
            RulesApi.AddFactor(Rule.TrapCount, (level) => Traps);
            RulesApi.AddFactor(Rule.InsideMonsterCount, (level) => Monsters);
            RulesApi.AddFactor(Rule.OutsideMonsterCount, (level) => Monsters);
            RulesApi.AddFactor(Rule.ScrapAmount, (level) => Scrap);
            // ScrapBonus is a percentage looked up by the level's moon name, so a bonus of 25
            // gives a factor of 1.25 and 0 leaves scrap value unchanged.
            RulesApi.AddFactor(Rule.ScrapValue, (level) => 1.0f + (Client.Run.ScrapBonus(Moons.NameOf(level)) / 100.0f));
            RulesApi.AddFactor(Rule.QuotaGrowth, (level) => QuotaGrowth);
        }
    }
}
