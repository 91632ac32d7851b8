/*
 * Checks the calvotec.cfg settings: every section is written, hand-edited values are clamped and
 * used on the next deal, in-game changes apply at once, and per-save-file choices fall back to
 * File 1 or are offered through BaconGameRules.
 */
using System.IO;
using System.Linq;
using DradeBex;
using Example;
using Xunit;

namespace CalvoTec.Tests
{
    public class SettingsTests
    {
        private const string ConfigFile = "BepInEx/config/calvotec.cfg";

        [Fact]
        public void TheConfigFileIsWrittenWithEverySection()
        {
            Ship.Start();
            var text = File.ReadAllText(ConfigFile);
            foreach (var section in new[] { "[Interface]", "[Gameplay]", "[File 1]", "[File 2]", "[File 3]" })
                Assert.Contains(section, text);
            Assert.Contains("RewardCardCount = 3", text);
        }

        [Fact]
        public void EditedValuesChangeTheNextDealAndAreClamped()
        {
            Ship.Fresh();
            Directory.CreateDirectory("BepInEx/config");
            // Nine reward cards and weights that allow only the fifth rarity.
            File.WriteAllText(ConfigFile, "[Gameplay]\nRewardCardCount = 9\nRarityWeights = 0,0,0,0,1\n");
            var ship = GameHost.Start(new string[0]);
            ship.QuotaMet();
            // The count is clamped to 5 and written back to the file, and every card dealt is
            // Legendary.
            Assert.Equal(5, Client.Run.Offers.Count);
            Assert.All(Client.Run.Offers, card => Assert.Equal(Cards.Legendary, card.Rarity));
            Assert.Contains("RewardCardCount = 5", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void AChangedSettingIsAppliedAtOnce()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "Interface", "Animations", FxMode.Off);
            Ship.Set(ship, "Interface", "UI sound volume", 40);
            Assert.Equal(FxMode.Off, Fx.Mode);
            Assert.Equal(0.4f, Sfx.Volume, 3);
            Ship.Set(ship, "Gameplay", "RarityWeights", "50,x,10");
            // From 50,x,10, 50 and 10 are kept, the unreadable x falls back to 25, and the missing
            // fourth and fifth take 11 and 3.
            Assert.Equal(new[] { 50, 25, 10, 11, 3 }, Settings.RarityWeights);
            Ship.Set(ship, "Gameplay", "RarityWeights", "-4;0 0,0,0");
            // Semicolons and spaces also separate and -4 becomes 0; with every weight at 0, all
            // five defaults 43,25,18,11,3 return.
            Assert.Equal(new[] { 43, 25, 18, 11, 3 }, Settings.RarityWeights);
            Ship.Set(ship, "Gameplay", "RarityWeights", "-4;0 0,0,2");
            // One weight above 0 is enough for the parsed list to stand.
            Assert.Equal(new[] { 0, 0, 0, 0, 2 }, Settings.RarityWeights);
        }

        [Fact]
        public void EachSaveFileReadsItsOwnChoicesAndOthersFallBackToTheFirst()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "File 3", "Card picks", 0);
            Ship.Set(ship, "File 1", "Moon progression", 4);
            // saveFileNum 2 reads File 3 (host picks, Auto tiers); 5 has no section of its own, so
            // it falls back to File 1, where the value 4 reads as Off.
            ship.Net.saveFileNum = 2;
            Assert.False(Settings.Votes);
            Assert.Equal(MoonTierMode.Auto, Settings.ActiveMoonTierMode);
            ship.Net.saveFileNum = 5;
            Assert.True(Settings.Votes);
            Assert.Equal(MoonTierMode.Off, Settings.ActiveMoonTierMode);
        }

        [Fact]
        public void TheGameRulesCardCarriesThePerFileChoices()
        {
            var ship = Ship.Start("bacongamerules");
            var choices = BaconGameRules.RulesApi.Choices;
            Assert.Equal(new[] { "Card picks", "Mystery cards", "Bailout", "Moon progression", "Custom interiors", "Expanded interiors" }, choices.Select(c => c.Label));
            var picks = choices[0];
            Assert.Equal(new[] { "Host picks", "Crew votes" }, picks.Options);
            // Entries are indexed by save file, so entry 1 is what saveFileNum 1 reads.
            picks.Entry(1).Value = 0;
            ship.Net.saveFileNum = 1;
            Assert.False(Settings.Votes);
            Ship.Start();
            // A start without BaconGameRules leaves no choices registered.
            Assert.Empty(BaconGameRules.RulesApi.Choices);
        }
    }
}
