/*
 * Checks how the run of cards is stored under the CalvoTec key of the game save and read back on
 * the next GameHost.Start. Each test saves with ship.Net.SaveGame, changes or restarts, and then
 * checks Client.Run: what survives a restart, when a save is written at all, what a challenge file
 * or a firing resets, and how old or broken saves are upgraded or replaced by a fresh run.
 */
using System.IO;
using Example;
using Xunit;

namespace CalvoTec.Tests
{
    public class RunTests
    {
        [Fact]
        public void TheGameSaveKeepsTheRunForTheNextStart()
        {
            var ship = Ship.Start();
            Client.Run.Opened.Add("Rend");
            Ship.Stack("fines", 2);
            ship.Net.SaveGame();
            // Starting again without Fresh keeps the same folder, so this start reads the save
            // just written.
            GameHost.Start(new string[0]);
            Assert.Contains("Rend", Client.Run.Opened);
            Assert.Equal(2, Client.Run.Count("fines"));
            Assert.True(Ship.Logged("Run: 1 moons opened by cards, 1 debuffs, step 0"));
        }

        [Fact]
        public void AnOpenVoteReopensAfterALoad()
        {
            var ship = Ship.Start();
            ship.Net.SaveGame();
            // The quota is met after the save exists, so the open vote and its offers are written
            // and must come back in the same order.
            ship.QuotaMet();
            var offers = Client.Run.Offers.ConvertAll(card => card.Moon);
            GameHost.Start(new string[0]);
            Assert.Equal(Steps.Reward, Client.Run.Step);
            Assert.True(Client.Run.Vote);
            Assert.Equal(offers, Client.Run.Offers.ConvertAll(card => card.Moon));
        }

        [Fact]
        public void ChangesAreSavedOnlyIntoASaveThatExists()
        {
            var ship = Ship.Start();
            ship.QuotaMet();
            // There is no save yet, so meeting the quota writes no file.
            Assert.False(File.Exists("LCSaveFile1"));
            ship.Net.SaveGame();
            Assert.True(ES3.KeyExists("CalvoTec", "LCSaveFile1"));
            // Once the save exists, dealing the mystery step goes straight into it as Step 2.
            Host.Deal(Steps.Mystery);
            Assert.Contains("\"Step\":2", ES3.Load<string>("CalvoTec", "LCSaveFile1"));
        }

        [Fact]
        public void AChallengeFileStartsFreshAndIsNeverSaved()
        {
            var ship = Ship.Start();
            Client.Run.Opened.Add("Rend");
            ship.Net.SaveGame();
            ship.Round.isChallengeFile = true;
            // Starting a round on a challenge file clears the run in memory.
            ship.Round.Start();
            Assert.Empty(Client.Run.Opened);
            ship.QuotaMet();
            Assert.Equal(Steps.None, Client.Run.Step);
            // The Rend saved earlier is still in the file, since a challenge file never writes.
            Assert.Contains("\"Rend\"", ES3.Load<string>("CalvoTec", "LCSaveFile1"));
        }

        [Fact]
        public void AFiringStartsTheCardsOverWithTheStartingRerolls()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "Gameplay", "StartingRerolls", 3);
            Client.Run.Opened.Add("Rend");
            // Rerolls are drained first, so the 3 after the reset can only come from
            // StartingRerolls.
            Client.Run.Rerolls = 0;
            int resets = 0;
            System.Action listener = () => resets++;
            CardsApi.OnRunReset += listener;
            // The listener is removed in finally so it cannot count resets from later tests.
            try { ship.Round.ResetShip(); }
            finally { CardsApi.OnRunReset -= listener; }
            Assert.Empty(Client.Run.Opened);
            Assert.Equal(3, Client.Run.Rerolls);
            Assert.Equal(1, resets);
            Assert.True(Ship.Logged("Run: fired, so the cards start over"));
        }

        [Fact]
        public void TheStartingRerollsComeOnceARun()
        {
            var ship = Ship.Start();
            Assert.Equal(1, Client.Run.Rerolls);
            ship.Net.SaveGame();
            GameHost.Start(new string[0]);
            // Loading the saved run does not grant the starting reroll a second time.
            Assert.Equal(1, Client.Run.Rerolls);
        }

        [Fact]
        public void AnOldSaveMovesItsRewardCardsUpARarity()
        {
            Ship.Fresh();
            // A version 1 save: first offer rarity 1 with a delivery bonus of 1, second rarity 0,
            // third with no rarity.
            ES3.Save("CalvoTec", "{\"Version\":1,\"Step\":1,\"Opened\":[],\"Debuffs\":[],\"Offers\":[{\"Rarity\":1,\"Tier\":-1,\"Bonuses\":[{\"Kind\":\"delivery\",\"Amount\":1}]},{\"Rarity\":0,\"Tier\":-1},{\"Tier\":2}]}", "LCSaveFile1");
            GameHost.Start(new string[0]);
            Assert.Equal(2, Client.Run.Version);
            // After migration rarity 1 becomes 2, 0 stays 0 and the card without one reads -1,
            // while the delivery bonus doubles to 2.
            Assert.Equal(new[] { 2, 0, -1 }, Client.Run.Offers.ConvertAll(card => card.Rarity));
            Assert.Equal(2, Client.Run.Offers[0].Bonuses[0].Amount);
        }

        [Fact]
        public void ASaveWithoutItsListsOrUnreadableStartsAFreshRun()
        {
            Ship.Fresh();
            // Opened is null and the other lists are missing, which counts as unreadable.
            ES3.Save("CalvoTec", "{\"Step\":1,\"Opened\":null}", "LCSaveFile1");
            GameHost.Start(new string[0]);
            Assert.Equal(Steps.None, Client.Run.Step);
            ES3.Save("CalvoTec", "not json", "LCSaveFile1");
            GameHost.Start(new string[0]);
            Assert.Equal(Steps.None, Client.Run.Step);
            Assert.True(Ship.Logged("Run: couldn't read the cards from the save"));
        }
    }
}
