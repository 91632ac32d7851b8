/*
 * xUnit tests that drive a whole simulated ship through the quota-card flow: reward cards dealt
 * when the quota is met, the card screen, host picks by number key, crew votes and their clock,
 * rerolls, mystery debuff stacking, the effects of reward bonuses, the bailout when the deadline
 * passes, the held lever and the state frames sent to clients. Each test begins with Ship.Start or
 * Ship.Fresh, either directly or through a helper, and then reads its results from the static
 * Client.Run and Host. Time moves forward through Frames, keys are pressed through Key, and
 * network traffic goes through the messaging manager's Receive and Sent.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Unity.Netcode;
using UnityEngine.InputSystem;
using Xunit;

namespace CalvoTec.Tests
{
    public class CardFlowTests
    {
        /// <summary>
        /// Starts a ship with the File 1 "Card picks" setting at 0, under which the host's number
        /// keys pick a card at once in the tests below.
        /// </summary>
        private static GameHost HostPicks()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "File 1", "Card picks", 0);
            return ship;
        }

        /// <summary>
        /// Meeting the quota deals three reward cards, each marked by a negative Tier and at least
        /// one bonus, while the mystery hand that follows has Tier zero or above.
        /// </summary>
        [Fact]
        public void QuotaDealsRewardCards()
        {
            var ship = Ship.Start();
            ship.QuotaMet();
            Assert.Equal(Steps.Reward, Client.Run.Step);
            Assert.Equal(3, Client.Run.Offers.Count);
            Assert.All(Client.Run.Offers, card => Assert.True(card.Tier < 0 && card.Bonuses.Count > 0));
            Assert.True(Ship.Logged("Cards: dealt reward cards"));
        }

        /// <summary>
        /// With every RarityWeights entry but the first at 0, the screen is still hidden two
        /// seconds after the deal and shown by twelve, with one reroll on its button and a clip
        /// named Scan on some AudioSource.
        /// </summary>
        [Fact]
        public void CardScreenOpensOnTheDealAndShowsTheCards()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "Gameplay", "RarityWeights", "1,0,0,0,0");
            ship.QuotaMet();
            ship.Frames(2f);
            Assert.DoesNotContain("QUOTA MET", ship.Screen());
            ship.Frames(10f);
            var screen = ship.Screen();
            Assert.Contains("QUOTA MET", screen);
            Assert.Contains("NEW MOON", screen);
            Assert.Contains("[ REROLL (1) ]", screen);
            Assert.Contains(UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.AudioSource>(), voice => voice.clip != null && voice.clip.name == "Scan");
        }

        [Fact]
        public void HostPickAppliesTheRewardAndDealsTheMystery()
        {
            var ship = HostPicks();
            var picked = new List<string>();
            System.Action<IReadOnlyList<string>, IReadOnlyList<string>> listener = (moons, bonuses) => picked.AddRange(moons);
            // CardsApi events are static, so the listener is removed in finally to keep it from
            // hearing later tests.
            CardsApi.OnRewardPicked += listener;
            try
            {
                Ship.DealAndShow(ship);
                var card = Client.Run.Offers[0];
                // Digit1 picks index 0: the number keys count from one and Picked counts from
                // zero.
                ship.Key(Key.Digit1);
                Assert.Equal(0, Client.Run.Picked);
                Assert.All(card.AllMoons(), moon => Assert.Contains(moon, Client.Run.Opened));
                // The listener receives the card's moons in the same order that AllMoons gives
                // them.
                Assert.Equal(card.AllMoons(), picked);
                Assert.Equal(Steps.Mystery, Client.Run.Step);
                Assert.All(Client.Run.Offers, offer => Assert.True(offer.Tier >= 0));
            }
            finally { CardsApi.OnRewardPicked -= listener; }
        }

        /// <summary>
        /// With Mystery cards at 0 no mystery hand follows, so the pick made with Digit2 closes the
        /// step at once and Step goes back to None.
        /// </summary>
        [Fact]
        public void WithoutMysteryCardsThePickEndsTheStep()
        {
            var ship = HostPicks();
            Ship.Set(ship, "File 1", "Mystery cards", 0);
            Ship.DealAndShow(ship);
            ship.Key(Key.Digit2);
            Assert.Equal(Steps.None, Client.Run.Step);
            Assert.Equal(1, Client.Run.PickedStep);
        }

        /// <summary>
        /// Alice (1) and Bob (2) both vote 3; ship.Vote takes the card number counted from one, so
        /// these votes go to index 2, while Host.Vote takes the index itself.
        /// </summary>
        private static GameHost CrewVotesForCardThree()
        {
            var ship = Ship.Start();
            ship.Join(1, "Alice");
            ship.Join(2, "Bob");
            ship.QuotaMet();
            ship.Vote(1, 3);
            ship.Vote(2, 3);
            return ship;
        }

        /// <summary>
        /// Once the host's vote makes all three votes in, two seconds of frames close the vote:
        /// card 3 leads with 2 of 3 votes, so Picked is 2.
        /// </summary>
        [Fact]
        public void CrewVoteTakesTheMostVotesAndEndsEarlyWhenAllHaveVoted()
        {
            var ship = CrewVotesForCardThree();
            Host.Vote(NetworkManager.ServerClientId, 0);
            Assert.Equal(new[] { "Alice", "Bob", "Host" }, Client.Run.Votes.Select(v => v.Name).OrderBy(n => n));
            ship.Frames(2f);
            Assert.Equal(1, Client.Run.PickedStep);
            Assert.Equal(2, Client.Run.Picked);
            Assert.True(Ship.Logged("the vote picked card 3 with 2 of 3 votes"));
        }

        /// <summary>
        /// RewardVoteSeconds is 10, yet the step is still Reward 16 seconds after the deal and
        /// closed by 18, so the clock does not start at the deal; Alice's lone vote for 2 then
        /// gives Picked 1.
        /// </summary>
        [Fact]
        public void VoteEndsOnTheClockFromTheSettings()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "Gameplay", "RewardVoteSeconds", 10);
            ship.Join(1, "Alice");
            ship.QuotaMet();
            ship.Vote(1, 2);
            ship.Frames(16f);
            Assert.Equal(Steps.Reward, Client.Run.Step);
            ship.Frames(2f);
            Assert.Equal(1, Client.Run.Picked);
            Assert.Equal(10f, Host.VoteLength(Steps.Reward));
        }

        /// <summary>
        /// After both crew members leave, their votes for 3 are dropped and Bob's vote sent after
        /// leaving is not counted, so the host's vote for index 0 is the only one and wins.
        /// </summary>
        [Fact]
        public void LeaversVotesAreDropped()
        {
            var ship = CrewVotesForCardThree();
            ship.Leave(1);
            ship.Leave(2);
            ship.Vote(2, 3);
            Host.Vote(NetworkManager.ServerClientId, 0);
            ship.Frames(2f);
            Assert.Equal(0, Client.Run.Picked);
        }

        /// <summary>
        /// Each round Alice votes 2 (index 1) and the host votes index 2, a one-to-one tie; a fair
        /// draw fails to show both over 14 rounds only with chance 2 in 2^14.
        /// </summary>
        [Fact]
        public void TiesAreDrawnAtRandomAmongTheLeaders()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "File 1", "Mystery cards", 0);
            ship.Join(1, "Alice");
            var chosen = new HashSet<int>();
            for (int round = 0; round < 14; round++)
            {
                Host.Deal(Steps.Reward);
                ship.Vote(1, 2);
                Host.Vote(NetworkManager.ServerClientId, 2);
                ship.Frames(1.6f);
                chosen.Add(Client.Run.Picked);
            }
            Assert.Equal(new HashSet<int> { 1, 2 }, chosen);
        }

        /// <summary>
        /// ExtraRewards 1 makes the hand four cards; R replaces it with a new list of the same
        /// size, spends the single reroll and adds one to Dealt.
        /// </summary>
        [Fact]
        public void RerollDealsAFreshHandOfTheSameSizeOnlyWhileARerollIsLeft()
        {
            var ship = HostPicks();
            Client.Run.ExtraRewards = 1;
            Ship.DealAndShow(ship);
            var first = Client.Run.Offers;
            int dealt = Client.Run.Dealt;
            ship.Key(Key.R);
            Assert.NotSame(first, Client.Run.Offers);
            Assert.Equal(4, Client.Run.Offers.Count);
            Assert.Equal(0, Client.Run.Rerolls);
            Assert.Equal(dealt + 1, Client.Run.Dealt);
            Assert.True(Ship.Logged("rerolled the reward cards (0 left)"));
            var second = Client.Run.Offers;
            ship.Frames(3f);
            // With no reroll left, neither the R key nor Host.Reroll changes the hand.
            ship.Key(Key.R);
            Host.Reroll();
            Assert.Same(second, Client.Run.Offers);
        }

        [Fact]
        public void RerollOnlyOnTheRewardStepAndOnlyFromTheHost()
        {
            var ship = Ship.Start();
            Client.Run.Rerolls = 2;
            Host.Deal(Steps.Mystery);
            var mystery = Client.Run.Offers;
            // A reroll on the Mystery step leaves the hand unchanged, even with two rerolls left.
            Host.Reroll();
            Assert.Same(mystery, Client.Run.Offers);
            Host.Deal(Steps.Reward);
            var reward = Client.Run.Offers;
            // A Reroll message from client 1 is ignored; the same message from the server id
            // rerolls and lowers the count from 2 to 1.
            ship.Network.CustomMessagingManager.Receive("CalvoTec.Reroll", 1, new byte[0]);
            Assert.Same(reward, Client.Run.Offers);
            ship.Network.CustomMessagingManager.Receive("CalvoTec.Reroll", NetworkManager.ServerClientId, new byte[0]);
            Assert.NotSame(reward, Client.Run.Offers);
            Assert.Equal(1, Client.Run.Rerolls);
        }

        /// <summary>
        /// With MaxStacks 2, four copies of the same mystery card leave mines_n at the cap of two,
        /// while mimics, listed in MoreDebuffs, ends at one.
        /// </summary>
        [Fact]
        public void MysteryStacksAreCappedByMaxStacks()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "Gameplay", "MaxStacks", 2);
            for (int i = 0; i < 4; i++)
                Effects.Mystery(Client.Run, new Card { Tier = Cards.Normal, Debuff = "mines_n", MoreDebuffs = new List<string> { "mimics" } });
            Assert.Equal(2, Client.Run.Count("mines_n"));
            Assert.Equal(1, Client.Run.Count("mimics"));
        }

        [Fact]
        public void RewardBonusesChangeTheRun()
        {
            var ship = Ship.Start();
            int credits = ship.Terminal.groupCredits;
            ship.Time.profitQuota = 300;
            float deadline = ship.Time.timeUntilDeadline;
            // monsters_d is stacked first so that the cleanse bonus has a stack to remove.
            Ship.Stack("monsters_d", 1);
            Effects.Reward(Client.Run, new Card
            {
                Moon = "Rend",
                Bonuses = new List<Bonus>
                {
                    new Bonus { Kind = "credits", Amount = 150 }, new Bonus { Kind = "discount", Target = "Rend", Amount = 25 },
                    new Bonus { Kind = "insurance", Amount = 1 }, new Bonus { Kind = "cardreroll", Amount = 2 },
                    new Bonus { Kind = "clearweather", Amount = 2 }, new Bonus { Kind = "rebate", Amount = 15 },
                    new Bonus { Kind = "extra", Amount = 1 }, new Bonus { Kind = "delivery", Amount = 0 },
                    new Bonus { Kind = "shipitem", Target = "unlock:Teleporter" }, new Bonus { Kind = "sale", Amount = 20 },
                    new Bonus { Kind = "cleanse", Target = "monsters_d" }, new Bonus { Kind = "overtime", Amount = 1 },
                    new Bonus { Kind = "scrap", Target = "Rend", Amount = 10 }, new Bonus { Kind = "xp", Amount = 20 },
                },
            });
            var run = Client.Run;
            // Worked results: cardreroll 2 lifts Rerolls from 1 to 3, rebate 15 on a quota of 300
            // fulfils 45, overtime 1 adds one totalTime to the deadline, and scrap aimed at "Rend"
            // is found under "rend".
            Assert.Contains("Rend", run.Opened);
            Assert.Equal(credits + 150, ship.Terminal.groupCredits);
            Assert.Equal(25, run.FuelDiscount("Rend"));
            Assert.Equal(1, run.Insurance);
            Assert.Equal(3, run.Rerolls);
            Assert.Equal(2, run.ClearSkiesDays);
            Assert.Equal(45, ship.Time.quotaFulfilled);
            Assert.Equal(1, run.ExtraRewards);
            Assert.True(ship.Terminal.numberOfItemsInDropship > 0);
            Assert.True(ship.Round.unlockablesList.unlockables[0].hasBeenUnlockedByPlayer);
            Assert.Equal(20, Effects.Sale);
            Assert.Equal(0, run.Count("monsters_d"));
            Assert.Equal(deadline + ship.Time.totalTime, ship.Time.timeUntilDeadline);
            Assert.Equal(10, run.ScrapBonus("rend"));
            Assert.Equal(20, Effects.XpBoost);
        }

        [Fact]
        public void BailoutIsOfferedOnceARunAndPushesTheDeadlineOut()
        {
            var ship = Ship.Start();
            ship.Time.timeUntilDeadline = 0f;
            ship.DeadlinePassed();
            Assert.Equal(Steps.Bailout, Client.Run.Step);
            Assert.Equal(new[] { "bailout", "fired" }, Client.Run.Offers.Select(c => c.Choice).OrderBy(c => c));
            // Picking the bailout card moves the deadline to three times totalTime and leaves at
            // least one debuff on the run.
            Host.Pick(Client.Run.Offers.FindIndex(c => c.Choice == "bailout"));
            Assert.True(Client.Run.BailoutUsed);
            Assert.Equal(ship.Time.totalTime * 3, ship.Time.timeUntilDeadline);
            Assert.NotEmpty(Client.Run.Debuffs);
            var stats = ship.Round.gameStats;
            // A second deadline pass offers no bailout: the firing goes ahead, which the test sees
            // as a new gameStats object, and BailoutUsed is cleared with it.
            ship.DeadlinePassed();
            Assert.NotSame(stats, ship.Round.gameStats);
            Assert.False(Client.Run.BailoutUsed);
        }

        [Fact]
        public void TheFiringCardLetsTheFiringGoAhead()
        {
            var ship = Ship.Start();
            ship.DeadlinePassed();
            var stats = ship.Round.gameStats;
            Host.Pick(Client.Run.Offers.FindIndex(c => c.Choice == "fired"));
            Assert.NotSame(stats, ship.Round.gameStats);
            Assert.True(Ship.Logged("Bailout: the crew took the firing"));
        }

        /// <summary>
        /// With the File 1 Bailout setting at 0, the deadline pass opens no step and the firing
        /// happens at once.
        /// </summary>
        [Fact]
        public void WithTheBailoutOffTheFiringIsNotHeld()
        {
            var ship = Ship.Start();
            Ship.Set(ship, "File 1", "Bailout", 0);
            var stats = ship.Round.gameStats;
            ship.DeadlinePassed();
            Assert.Equal(Steps.None, Client.Run.Step);
            Assert.NotSame(stats, ship.Round.gameStats);
        }

        /// <summary>
        /// The first pull counts; while a quota pick is pending, a second pull leaves timesPulled
        /// at 1, shows a tip and keeps the card screen open.
        /// </summary>
        [Fact]
        public void TheLeverIsHeldWhileAPickIsPending()
        {
            var ship = Ship.Start();
            ship.Lever.LeverAnimation();
            Assert.Equal(1, ship.Lever.timesPulled);
            ship.QuotaMet();
            ship.Lever.LeverAnimation();
            Assert.Equal(1, ship.Lever.timesPulled);
            Assert.Equal("QUOTA CARDS: Vote on the quota cards first.", ship.Hud.LastTip);
            Assert.True(CardScreen.IsOpen);
        }

        [Fact]
        public void HostFramesGoToTheCrewAndAClientTakesThem()
        {
            var ship = Ship.Start();
            ship.Join(1, "Alice");
            ship.QuotaMet();
            // The host's state frame goes to client 1 alone, not to the server's own id.
            var frame = ship.Network.CustomMessagingManager.Sent.Last(m => m.Name == "CalvoTec.State");
            Assert.Equal(new ulong[] { 1 }, frame.Clients);
            var offers = Client.Run.Offers.Select(c => c.Moon).ToList();

            // A second host started as a client reads the same payload and ends up with the same
            // offers in Client.Run.
            var client = GameHost.Start(new string[0], client: true);
            client.Network.CustomMessagingManager.Receive("CalvoTec.State", NetworkManager.ServerClientId, frame.Payload);
            Assert.Equal(offers, Client.Run.Offers.Select(c => c.Moon));
            client.Frames(12f);
            Assert.Contains("QUOTA MET", client.Screen());
            // On the client, Digit2 sends a Vote message to the server only, carrying index 1.
            client.Key(Key.Digit2);
            var vote = client.Network.CustomMessagingManager.Sent.Last(m => m.Name == "CalvoTec.Vote");
            Assert.Equal(new[] { NetworkManager.ServerClientId }, vote.Clients);
            new FastBufferReader(vote.Payload).ReadValueSafe(out int card);
            Assert.Equal(1, card);
        }

        [Fact]
        public void ANewSessionShowsAClientOnlyTheNewHandTurnedUnderTheHostsPointer()
        {
            var ship = HostPicks();
            ship.Join(1, "Alice");
            ship.QuotaMet();
            Host.SetHover(0);
            var frame = ship.Network.CustomMessagingManager.Sent.Last(m => m.Name == "CalvoTec.State").Payload;

            var client = GameHost.Start(new string[0], client: true);
            client.Network.CustomMessagingManager.Receive("CalvoTec.State", NetworkManager.ServerClientId, frame);
            client.Frames(12f);
            // The next session: StartOfRound wakes in the ship with the quick menu free, the card canvas kept.
            new UnityEngine.GameObject("StartOfRound").AddComponent<StartOfRound>().inShipPhase = true;
            client.Menu.isMenuOpen = false;
            // The same frame arrives a second time, and the client must show the three new-moon
            // cards again without any "QUOTA CARD" text.
            client.Network.CustomMessagingManager.Receive("CalvoTec.State", NetworkManager.ServerClientId, frame);
            client.Frames(12f);
            var screen = client.Screen();
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(screen, "NEW MOON").Count);
            Assert.DoesNotContain("QUOTA CARD", screen);
        }

        [Fact]
        public void ABrokenFrameIsReportedAndTheClientKeepsItsRun()
        {
            Ship.Fresh();
            var client = GameHost.Start(new string[0], client: true);
            var run = Client.Run;
            // FastBufferWriter writes a string that isn't JSON, so reading the frame fails;
            // Client.Run stays the same object and the failure is logged.
            using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe("{ not json");
            client.Network.CustomMessagingManager.Receive("CalvoTec.State", NetworkManager.ServerClientId, writer.ToArray());
            Assert.Same(run, Client.Run);
            Assert.True(Ship.Logged("Net: a RunState message couldn't be read"));
        }

        [Fact]
        public void ATimeSyncInOrbitRefreshesTheDeadline()
        {
            var ship = Ship.Start();
            // In the ship phase, a sync of two totalTimes sets daysUntilDeadline to 2; out of the
            // ship phase, the later sync of one totalTime leaves it at 2.
            ship.Time.SyncTimeClientRpc(0f, (int)(ship.Time.totalTime * 2));
            Assert.Equal(2, ship.Time.daysUntilDeadline);
            ship.Round.inShipPhase = false;
            ship.Time.SyncTimeClientRpc(0f, (int)(ship.Time.totalTime * 1));
            Assert.Equal(2, ship.Time.daysUntilDeadline);
        }
    }
}
