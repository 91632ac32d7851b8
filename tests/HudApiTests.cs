/*
 * xUnit tests for the parts of the card code that face players and other plug-ins: the ship HUD
 * list and the pause-menu panel under their Interface settings, the CardsApi calls and events a
 * companion plug-in uses, custom card JSON files read from disk, hover sounds under the Animations
 * setting, and a failing host tick. OtherMod registers a moon tier, a moon exclusion, a disabled
 * card, a cursed modifier card and a custom bonus through CardsApi, as an outside plug-in would.
 * Each test begins with Ship.Start or Ship.Fresh and then reads back the static Client.Run,
 * Effects and CardsApi state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace CalvoTec.Tests
{
    /// <summary>Another plug-in using the card API, as a companion mod would.</summary>
    internal static class OtherMod
    {
        /// <summary>
        /// Adds up every amount the gift bonus applies; because it is static, it keeps its value
        /// for the rest of the test process.
        /// </summary>
        internal static int Gifts;

        /// <summary>
        /// These calls change CardsApi's shared state, and the test that calls this undoes only the
        /// Sector-0 exclusion at its end.
        /// </summary>
        internal static void Register()
        {
            CardsApi.SetMoonTier("Titan", 1);
            CardsApi.ExcludeMoon("Sector-0");
            CardsApi.DisableCard("snail");
            CardsApi.RegisterModifierCard(new CardsApi.ModifierCardDef { Id = "glass_prices", Name = "Glass Prices", Stat = "prices", Percent = 50, Tier = "Cursed" });
            CardsApi.RegisterBonus(new CardsApi.CustomBonusDef { Id = "gift", Title = amount => "GIFT " + amount, Apply = amount => Gifts += amount });
        }
    }

    public class HudApiTests
    {
        [Fact]
        public void TheShipListAndThePausePanelShowTheEffectsWhileTheirSettingsAreOn()
        {
            var ship = Ship.Start();
            ship.Frames(6f);
            // One fines stack is enough for the ship list to show FINES +50% and to log one new
            // line.
            Ship.Stack("fines", 1);
            ship.Frames(1f);
            Assert.Contains("FINES +50%", ship.Screen());
            Assert.True(Ship.Logged("Cards HUD: 1 new line(s): FINES +50%"));
            ship.Menu.ToggleMenu();
            ship.Frames(1f);
            var panel = ship.Screen();
            Assert.Contains("QUOTA CARDS", panel);
            Assert.Contains("NEW", panel);
            Assert.Contains("STRICTER FINES", panel);
            // Turning the Escape menu list off hides the panel while the menu is still open; the
            // ship HUD setting then hides the list line.
            Ship.Set(ship, "Interface", "Show Escape menu list", false);
            ship.Frames(1f);
            Assert.DoesNotContain("QUOTA CARDS", ship.Screen());
            ship.Menu.ToggleMenu();
            Ship.Set(ship, "Interface", "Show ship HUD", false);
            ship.Frames(1f);
            Assert.DoesNotContain("FINES +50%", ship.Screen());
        }

        [Fact]
        public void AnotherModDrivesTheCardsThroughTheApi()
        {
            var ship = Ship.Start();
            OtherMod.Register();
            Assert.Equal(1, CardsApi.GetMoonTier("Titan"));
            Assert.True(Moons.IsLeftOut("Sector-0"));
            // UnlockMoon returns true only for the call that does the unlocking; "rend" and "Rend"
            // name the same moon, and GetOpenedMoons keeps the spelling given first.
            Assert.True(CardsApi.IsMoonLocked("Rend"));
            Assert.True(CardsApi.UnlockMoon("rend"));
            Assert.False(CardsApi.UnlockMoon("Rend"));
            Assert.False(CardsApi.IsMoonLocked("Rend"));
            Assert.Equal(new[] { "rend" }, CardsApi.GetOpenedMoons());
            Ship.Stack("glass_prices", 2);
            Assert.Equal(2, CardsApi.GetActiveStacks("glass_prices"));
            Assert.True(CardsApi.HasActiveCard("glass_prices"));
            // Two stacks of the 50 per cent price card give a price factor of 1 + 2 × 0.5 = 2.
            Assert.Equal(2f, Effects.PriceFactor, 3);
            Client.Run.Debuffs.Clear();
            var dealt = new List<Card>();
            // Three hundred rounds of a mystery deal and a reward deal make it near certain that
            // the cursed card and the custom bonus both turn up, and that the disabled snail card
            // would show if it could.
            for (int i = 0; i < 300; i++) { Host.Deal(Steps.Mystery); dealt.AddRange(Client.Run.Offers); Host.Deal(Steps.Reward); dealt.AddRange(Client.Run.Offers); }
            Assert.Contains(dealt, card => card.AllDebuffs().Contains("glass_prices"));
            Assert.DoesNotContain(dealt, card => card.AllDebuffs().Contains("snail"));
            var gift = dealt.SelectMany(card => card.Bonuses).First(bonus => bonus.Kind == "gift");
            // The title comes from the registered Title function given the amount 1, and applying
            // the card once runs Apply once.
            Assert.Equal("GIFT 1", Cards.Title(gift));
            Effects.Reward(Client.Run, new Card { Bonuses = { gift } });
            Assert.Equal(1, OtherMod.Gifts);
            CardsApi.ExcludeMoon("Sector-0", false);
        }

        [Fact]
        public void TheEventsAreRaisedOnceEachAndAThrowingListenerIsLogged()
        {
            var ship = Ship.Start();
            var heard = new List<string>();
            Action<IReadOnlyList<string>, IReadOnlyList<string>> broken = (moons, bonuses) => throw new InvalidOperationException("boom");
            Action<IReadOnlyList<string>, IReadOnlyList<string>> reward = (moons, bonuses) => heard.Add("reward " + string.Join("+", moons));
            Action<string, IReadOnlyList<string>> mystery = (tier, debuffs) => heard.Add(tier + " " + string.Join("+", debuffs));
            Action reset = () => heard.Add("reset");
            // The throwing listener is added first, yet the reward listener after it is still
            // heard and the failure is logged; each event fires once, in the order reward,
            // mystery, reset, with the tier shown as CURSED.
            CardsApi.OnRewardPicked += broken;
            CardsApi.OnRewardPicked += reward;
            CardsApi.OnMysteryPicked += mystery;
            CardsApi.OnRunReset += reset;
            try
            {
                Effects.Reward(Client.Run, new Card { Moon = "Rend" });
                Effects.Mystery(Client.Run, new Card { Tier = Cards.Cursed, Debuff = "fines" });
                ship.Round.ResetShip();
            }
            finally
            {
                CardsApi.OnRewardPicked -= broken;
                CardsApi.OnRewardPicked -= reward;
                CardsApi.OnMysteryPicked -= mystery;
                CardsApi.OnRunReset -= reset;
            }
            Assert.Equal(new[] { "reward Rend", "CURSED fines", "reset" }, heard);
            Assert.True(Ship.Logged("CardsApi.OnRewardPicked listener failed: boom"));
        }

        [Fact]
        public void CustomCardFilesAreReadInOrderWithCommentsAndABrokenOneIsSkipped()
        {
            Ship.Fresh();
            Directory.CreateDirectory("BepInEx/plugins/b");
            Directory.CreateDirectory("BepInEx/plugins/a");
            Directory.CreateDirectory("BepInEx/config/CalvoTec");
            // Folder a is read before b, so b's Titan tier 3 overrides a's tier 1;
            // cards_custom.json in the config folder then sets Vow to 0 and leaves Rend out.
            // Comments and a trailing comma are accepted.
            File.WriteAllText("BepInEx/plugins/a/first.calvotec.json", "{ // a mod's own file\n \"moons\": { \"Titan\": 1, \"Vow\": 2 }, \"disableCards\": [\"rebate\"], }");
            File.WriteAllText("BepInEx/plugins/b/second.calvotec.json", "{ /* later */ \"moons\": { \"Titan\": { \"tier\": 3 } }, \"customDeliveries\": { \"0\": [\"Jetpack\"] } }");
            // This file is not an object, so it is skipped and the log counts three loaded files:
            // first, second and cards_custom.
            File.WriteAllText("BepInEx/plugins/b/broken.calvotec.json", "[ this is not an object");
            File.WriteAllText("BepInEx/config/CalvoTec/cards_custom.json", "{ \"moons\": { \"Vow\": { \"tier\": 0 }, \"Rend\": { \"exclude\": true } }, \"customCards\": [ { \"id\": \"lead_boots\", \"stat\": \"weight\", \"percent\": 40 } ] }");
            File.WriteAllText("BepInEx/config/CalvoTec/cards_example.json", "kept");
            var ship = GameHost.Start(new string[0]);
            Assert.Equal(3, Moons.TierOf("Titan"));
            Assert.Equal(0, Moons.TierOf("Vow"));
            Assert.True(Moons.IsLeftOut("Rend"));
            Assert.True(CardsCustom.IsDisabled("rebate"));
            Ship.Stack("lead_boots", 1);
            // One stack of lead_boots at 40 per cent gives a weight factor of 1.4.
            Assert.Equal(1.4f, Effects.WeightFactor, 3);
            Effects.Reward(Client.Run, new Card { Bonuses = { new Bonus { Kind = "delivery", Amount = 0 } } });
            // A delivery of amount 0 orders the single item listed under "0" in second's
            // customDeliveries.
            Assert.Equal(9, ship.Terminal.orderedItemsFromTerminal.Single());
            Assert.True(Ship.Logged("CardsCustom: loaded 3 JSON file(s)"));
            // The example file's text is left as it was.
            Assert.Equal("kept", File.ReadAllText("BepInEx/config/CalvoTec/cards_example.json"));
        }

        [Fact]
        public void HoverSoundsPlayUnlessAnimationsAreOff()
        {
            var ship = Ship.Start();
            bool Playing() => UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.AudioSource>().Any(voice => voice.isPlaying && voice.clip == ship.Net.buttonSelectSFX);
            // With Animations Off the hover plays nothing; Reduced is enough for the select clip
            // to play.
            Ship.Set(ship, "Interface", "Animations", DradeBex.FxMode.Off);
            DradeBex.Sfx.Hover();
            Assert.False(Playing());
            Ship.Set(ship, "Interface", "Animations", DradeBex.FxMode.Reduced);
            DradeBex.Sfx.Hover();
            Assert.True(Playing());
        }

        [Fact]
        public void AFailingTickIsLoggedOnceAndTheOtherTicksGoOn()
        {
            var ship = Ship.Start();
            ship.Frames(6f);
            Host.Deal(Steps.Reward);
            // Null votes make each host tick on the reward step fail; over two seconds of frames
            // the failure is logged only once, and the HUD tick still logs its new line.
            Client.Run.Votes = null;
            Ship.Stack("fines", 1);
            ship.Frames(2f);
            Assert.Single(Ship.Log(), line => line.Contains("Host.Tick failed"));
            Assert.True(Ship.Logged("Cards HUD: 1 new line(s)"));
        }
    }
}
