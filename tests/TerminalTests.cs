/*
 * Checks the terminal and economy hooks: locked routes, moon tiers by mode, free modded moons,
 * fuel discounts, store factors and sales, TerminalFormatter pages, the buying rate, fines and
 * insurance, scanner range, shotgun shells with LethalLib, the dossier commands and
 * BaconTerminal's moon list. Most tests drive the terminal through ship.Type and read credits,
 * prices and page text.
 */
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace CalvoTec.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void ALockedRouteShowsTheLockedPageUntilACardOpensIt()
        {
            var ship = Ship.Start();
            ship.Terminal.groupCredits = 1000;
            var page = ship.Type("rend");
            // Typing a locked moon shows the locked page with its tier and charges nothing.
            Assert.Contains("ROUTE LOCKED", page);
            Assert.Contains("Rend is a tier 1 moon", page);
            Assert.Equal(1000, ship.Terminal.groupCredits);
            Assert.Contains("There was no action", ship.Type("route nowhere"));
            Effects.Reward(Client.Run, new Card { Moon = "Rend" });
            // Once a card opens Rend, the full $550 route is charged, 1000 down to 450.
            Assert.Contains("Routing autopilot to 85 Rend for $550", ship.Type("route rend"));
            Assert.Equal(450, ship.Terminal.groupCredits);
            Assert.Equal("85 Rend", ship.Round.currentLevel.PlanetName);
        }

        /// <summary>
        /// Expected tiers for Vow, Rend, Sector-0, Titan and Artifice in each mode; Off gives every
        /// moon tier 0.
        /// </summary>
        [Theory]
        [InlineData(MoonTierMode.Auto, 0, 1, 1, 2, 3)]
        [InlineData(MoonTierMode.Curated, 0, 1, 0, 2, 3)]
        [InlineData(MoonTierMode.PriceOnly, 0, 2, 1, 3, 4)]
        [InlineData(MoonTierMode.Off, 0, 0, 0, 0, 0)]
        public void MoonsAreTieredByTheMode(MoonTierMode mode, int vow, int rend, int sector, int titan, int artifice)
        {
            var ship = Ship.Start();
            Ship.Set(ship, "Gameplay", "MoonTierMode", mode);
            Assert.Equal(new[] { vow, rend, sector, titan, artifice }, new[] { "Vow", "Rend", "Sector-0", "Titan", "Artifice" }.Select(Moons.TierOf));
            // Rend is locked in every mode but Off.
            Assert.Equal(mode != MoonTierMode.Off, Moons.IsLocked("Rend"));
        }

        [Fact]
        public void FreeModdedMoonsOpenOnlyUpToTheStarterCap()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "Gameplay", "StarterFreeMoonCap", 6);
            // Two modded moons are added, with number prefixes as the game's own names have.
            ship.Round.levels = ship.Round.levels.Concat(new[] { "9 Beta", "8 Alpha" }.Select(name =>
            {
                var level = UnityEngine.ScriptableObject.CreateInstance<SelectableLevel>();
                level.PlanetName = name;
                return level;
            })).ToArray();
            // With a cap of 6, Alpha is free and Beta is tier 1; with the cap set to 0, Beta reads
            // tier 0.
            Assert.Equal(0, Moons.TierOf("Alpha"));
            Assert.Equal(1, Moons.TierOf("Beta"));
            Ship.Set(ship, "Gameplay", "StarterFreeMoonCap", 0);
            Assert.Equal(0, Moons.TierOf("Beta"));
        }

        [Fact]
        public void FuelDiscountsLowerTheRouteAndStopAtEightyPercent()
        {
            var ship = Ship.Start();
            ship.Terminal.groupCredits = 1000;
            Client.Run.Opened.Add("Rend");
            // A 50 percent discount for every moon and 60 for rend, written in lower case.
            Client.Run.FuelDiscounts.Add(new MoonBonus { Moon = "*", Percent = 50 });
            Client.Run.FuelDiscounts.Add(new MoonBonus { Moon = "rend", Percent = 60 });
            // Dine gets only the wildcard 50.
            Assert.Equal(50, Client.Run.FuelDiscount("Dine"));
            // Rend is charged $110, 20 percent of 550, because the discount stops at 80 percent.
            Assert.Contains("for $110", ship.Type("rend"));
            Assert.Equal(890, ship.Terminal.groupCredits);
            var route = ship.Terminal.terminalNodes.allKeywords[0].compatibleNouns.First(n => n.noun.word == "rend").result;
            // The route node keeps its 550 cost, so the discount is applied only to the charge.
            Assert.Equal(550, route.itemCost);
        }

        [Fact]
        public void StorePricesFollowThePriceFactorAndTheSale()
        {
            var ship = Ship.Start();
            // Copy of the rolled sale percentages before any factor.
            var rolled = (int[])ship.Terminal.itemSalesPercentages.Clone();
            Assert.Contains("OFF!", ship.Type("store"));
            Ship.Stack("prices", 2);
            Client.Refresh();
            // Two price stacks scale each percentage by 1.2, rounded.
            Assert.Equal(rolled.Select(p => UnityEngine.Mathf.RoundToInt(p * 1.2f)), ship.Terminal.itemSalesPercentages);
            ship.Terminal.SetItemSales();
            // Rolling the sales twice more does not compound the factor.
            ship.Terminal.SetItemSales();
            Assert.Equal(rolled.Select(p => UnityEngine.Mathf.RoundToInt(p * 1.2f)), ship.Terminal.itemSalesPercentages);
            var page = ship.Type("store");
            Assert.Contains("Flashlight  //  Price: $9   (40% OFF!)", page);
            // A line shows OFF! exactly when its percentage is under 100, so a marked-up item gets
            // no sale label.
            for (int i = 0; i < rolled.Length; i++)
                Assert.Equal(ship.Terminal.itemSalesPercentages[i] < 100, page.Split('\n').Single(line => line.StartsWith("* " + ship.Terminal.buyableItemsList[i].itemName + "  ")).Contains("OFF!"));
            // The Jetpack price is 700 times the scaled percentage over 100, rounded.
            Assert.Contains($"Jetpack  //  Price: ${UnityEngine.Mathf.RoundToInt(700 * UnityEngine.Mathf.RoundToInt(rolled[9] * 1.2f) / 100f)}", page);
            Client.Run.SalePercent = 50;
            Client.Run.SaleUntil = Cards.Quotas + 1;
            Client.Refresh();
            // A 50 percent sale on top of the 1.2 factor leaves 0.6 of each rolled percentage.
            Assert.Equal(rolled.Select(p => UnityEngine.Mathf.RoundToInt(p * 0.6f)), ship.Terminal.itemSalesPercentages);
            Assert.Contains("OFF!", ship.Type("store"));
        }

        [Fact]
        public void TerminalFormatterPagesGetTheSameLabels()
        {
            var ship = Ship.Start();
            ship.Terminal.itemSalesPercentages = Enumerable.Repeat(90, ship.Terminal.buyableItemsList.Length).ToArray();
            // Every item at 90 percent, the Shovel at 80.
            ship.Terminal.itemSalesPercentages[2] = 80;
            Store.Reset();
            var node = UnityEngine.ScriptableObject.CreateInstance<TerminalNode>();
            node.buyItemIndex = 2;
            // At 80 percent both formatter pages show the Shovel at $24 with 20 percent off.
            Assert.Contains("Shovel  $24 -20%", new TerminalFormatter.Nodes.Store().GetNodeText(node, ship.Terminal));
            Assert.Contains("DISCOUNT: 20%", new TerminalFormatter.Nodes.Buy().GetNodeText(node, ship.Terminal));
            Ship.Stack("prices", 2);
            Client.Refresh();
            var page = new TerminalFormatter.Nodes.Store().GetNodeText(node, ship.Terminal);
            // Scaled by 1.2 the Shovel is at 96 percent, $29 and -4%, and the page has no doubled
            // minus sign.
            Assert.Contains("Shovel  $29 -4%", page);
            Assert.DoesNotContain("--", page);
            Assert.EndsWith("BUYING Shovel  $29\nDISCOUNT: 4%", new TerminalFormatter.Nodes.Buy().GetNodeText(node, ship.Terminal));
            node.buyItemIndex = 3;
            // The Pro-flashlight at 90 times 1.2, 108 percent, shows as a +8% markup at $27.
            Assert.EndsWith("BUYING Pro-flashlight  $27\nMARKUP: +8%", new TerminalFormatter.Nodes.Buy().GetNodeText(node, ship.Terminal));
        }

        [Fact]
        public void TheBuyingRateBonusStaysWithinTheCompanyRange()
        {
            var ship = Ship.Start();
            Client.Run.BuyRateBonus = 25;
            Client.Run.BuyRateUntil = Cards.Quotas + 1;
            ship.Time.daysUntilDeadline = 3;
            ship.Time.SetBuyingRateForDay();
            // Three days before the deadline the bonus gives 0.55.
            Assert.Equal(0.55f, ship.Round.companyBuyingRate, 3);
            ship.Time.daysUntilDeadline = 0;
            ship.Time.SetBuyingRateForDay();
            // On deadline day the 25 bonus takes the rate to 1.25.
            Assert.Equal(1.25f, ship.Round.companyBuyingRate, 3);
            Client.Run.BuyRateBonus = 50;
            ship.Time.SetBuyingRateForDay();
            // A 50 bonus is held at 1.3.
            Assert.Equal(1.3f, ship.Round.companyBuyingRate, 3);
            Client.Run.BuyRateUntil = Cards.Quotas;
            ship.Time.SetBuyingRateForDay();
            // When BuyRateUntil equals Cards.Quotas the bonus has run out and the rate is back to
            // 1.
            Assert.Equal(1f, ship.Round.companyBuyingRate, 3);
        }

        [Fact]
        public void FinesAreScaledAndAnInsuredDeathIsWaived()
        {
            var ship = Ship.Start();
            ship.Terminal.groupCredits = 1000;
            Ship.Stack("fines", 1);
            ship.Hud.ApplyPenalty(1, 0);
            // One death under one fines stack costs 300 of the 1000 credits.
            Assert.Equal(700, ship.Terminal.groupCredits);
            Assert.Equal("DUE: $300", ship.Hud.statsUIElements.penaltyTotal.text);
            Client.Run.Insurance = 1;
            ship.Hud.ApplyPenalty(1, 0);
            Assert.Equal(700, ship.Terminal.groupCredits);
            Assert.Equal("DUE: $0 (INSURED)", ship.Hud.statsUIElements.penaltyTotal.text);
            // Insurance waives the next fine, shows INSURED and is used up.
            Assert.Equal(0, Client.Run.Insurance);
        }

        [Fact]
        public void TheScannerRangeIsScaledForTheCheckOnly()
        {
            var ship = Ship.Start();
            var node = new UnityEngine.GameObject("Scrap").AddComponent<ScanNodeProperties>();
            node.distanceFromPlayer = 70f;
            Assert.Single(ship.Hud.Scan(new[] { node }, ship.Local));
            Ship.Stack("scanner", 1);
            // A node 70 away is seen, and with the scanner stack it is out of range.
            Assert.Empty(ship.Hud.Scan(new[] { node }, ship.Local));
            Assert.Equal(80, node.maxRange);
            Assert.False(GoodItemScan.ScanValidator.IsNodeVisible(node, 70f));
            // maxRange is still 80 after the scan and after GoodItemScan's check, so the scaled
            // range is not left on the node.
            Assert.Equal(80, node.maxRange);
        }

        [Fact]
        public void ShotgunShellsAreListedWithLethalLibWhenTheSettingIsOn()
        {
            Ship.Fresh();
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/calvotec.cfg", "[Gameplay]\nSellShotgunShells = false\n");
            Assert.DoesNotContain("Ammo", GameHost.Start(new[] { "evaisa.lethallib" }).Type("store"));
            // Shells are not sold with the setting off, nor without LethalLib.
            Assert.DoesNotContain("Ammo", Ship.Start().Type("store"));
            var ship = Ship.Start("evaisa.lethallib");
            Assert.Contains("* Ammo  //  Price: $", ship.Type("store"));
            Assert.True(Ship.Logged("Store: shotgun shells for sale at 20 credits"));
        }

        [Fact]
        public void TheDossierCommandsAnswerAndTheHostReloadsTheCardFiles()
        {
            var ship = Ship.Start();
            Ship.Stack("fines", 1);
            Assert.Contains("== QUOTA CARDS RUN DOSSIER ==", ship.Type("cards"));
            Assert.Contains("STRICTER FINES [NORMAL]", ship.Type("quotacards"));
            Assert.True(Moons.IsLocked("Rend"));
            // A custom file making Rend tier 0 is written while the game runs.
            File.WriteAllText("BepInEx/config/CalvoTec/cards_custom.json", "{ \"moons\": { \"Rend\": { \"tier\": 0 } } }");
            Assert.Contains("CALVOTEC CUSTOM CONFIG RELOADED", ship.Type("cards reload"));
            Assert.False(Moons.IsLocked("Rend"));
            var client = GameHost.Start(new string[0], client: true);
            // A client's reload is refused.
            Assert.Contains("Only the host can reload", client.Type("cards reload"));
        }

        [Fact]
        public void BaconTerminalGroupsTheMoonsByTierAndHidesLockedDetails()
        {
            var plain = Ship.Start().Type("moons");
            Assert.Contains("* 85 Rend [", plain);
            // Without BaconTerminal the moon list has no tier headings.
            Assert.DoesNotContain("Tier 1", plain);
            var page = Ship.Start("baconterminal").Type("moons");
            Assert.Contains("Open from the start\n* 41 Experimentation [", page);
            Assert.Contains("Tier 1\n* 85 Rend [???]", page);
            // With BaconTerminal, free moons come first, Rend sits under Tier 1 with its details
            // shown as ???, and the tiers run in order.
            Assert.True(page.IndexOf("Tier 1") < page.IndexOf("Tier 3"));
        }
    }
}
