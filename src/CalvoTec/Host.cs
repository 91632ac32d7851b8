/*
 * Runs the card game on the host: deals reward, mystery and deadline hands, runs a timed vote
 * among players and applies the winning card. The run lives in Client.Run, is saved through ES3
 * under one key in the current save file, and is sent to clients as JSON on each change and every
 * 5 seconds. Tick drives the vote clock, drops votes from players who left and calls Resolve when
 * time is up, which calls Pick. Pick applies the card and then either deals the next hand or
 * closes the step, so Deal, Pick and Resolve all end by calling Changed.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CalvoTec
{
    [HarmonyPatch]
    internal static class Host
    {
        private const string SaveKey = "CalvoTec";
        internal const float VoteSeconds = 30f;
        internal const float MysteryVoteSeconds = 15f;

        /// <summary>
        /// One shared random source for dealing and for breaking vote ties.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();

        /// <summary>
        /// Time of the next heartbeat broadcast.
        /// </summary>
        private static float _nextBroadcast;
        /// <summary>
        /// Time the open vote closes, shared by StartVote, EndWhenAllVoted, Tick and Broadcast.
        /// </summary>
        private static float _voteEnds;
        private static float _nextLeaverCheck;
        /// <summary>
        /// Set when a saved run reopens with a vote pending, so the countdown waits for other
        /// players to connect.
        /// </summary>
        private static bool _waitForCrew;

        /// <summary>
        /// Mystery steps use their own setting; every other step uses the reward setting.
        /// </summary>
        internal static float VoteLength(int step)
        {
            return step == Steps.Mystery ? Settings.MysteryVoteSeconds : Settings.RewardVoteSeconds;
        }

        /// <summary>
        /// True on the server, so on a listen server the player who hosts counts as the host.
        /// </summary>
        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Challenge files never load or save the run; they start a fresh one.
        /// </summary>
        private static bool Challenge => StartOfRound.Instance != null && StartOfRound.Instance.isChallengeFile;

        /// <summary>
        /// Runs after the Mimics plugin's own patch. Net and Runner are set up on every machine;
        /// only the host loads the run and reopens a pending vote with a 7 second lead.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyAfter("x753.Mimics")]
        private static void ShipLoaded()
        {
            Net.Register();
            Runner.Create();
            if (!IsHost)
                return;

            RunState run = Challenge ? new RunState() : Load();
            // Hover is not carried over from the save.
            run.Hover = -1;
            GiveStartingRerolls(run);
            // A saved run that stopped mid-step gets a new vote clock, since the old one is gone.
            if (run.Step != Steps.None)
                StartVote(run, 7f);
            _waitForCrew = run.Step != Steps.None && run.Vote;
            Client.Run = run;
            Plugin.Log.LogInfo(string.Format("Run: {0} moons opened by cards, {1} debuffs, step {2}", run.Opened.Count, run.Debuffs.Count, run.Step));
            Changed();
        }

        /// <summary>
        /// A new quota means the last one was met, so the host deals reward cards, except on
        /// challenge files.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TimeOfDay), "SetNewProfitQuota")]
        private static void QuotaMet()
        {
            if (IsHost && !Challenge)
                Deal(Steps.Reward);
        }

        /// <summary>
        /// Replaces the open hand with a fresh deal of the given step and counts the deal. Reward
        /// votes start after 7 seconds, others after 1.
        /// </summary>
        internal static void Deal(int step)
        {
            RunState run = Client.Run;
            run.Step = step;
            run.Offers = step == Steps.Bailout ? Cards.DealBailout(run, Dice)
                       : step == Steps.Reward ? Cards.DealRewards(run, Dice)
                       : Cards.DealMystery(run, Dice);
            run.Hover = -1;
            run.Dealt++;
            StartVote(run, step == Steps.Reward ? 7f : 1f);

            string kind = step == Steps.Bailout ? "deadline" : step == Steps.Reward ? "reward" : "mystery";
            Plugin.Log.LogInfo("Cards: dealt " + kind + " cards: " + Describe(run.Offers));
            Changed();
        }

        /// <summary>
        /// Spends one reroll on the reward step and deals a fresh hand in place of the open one.
        /// </summary>
        internal static void Reroll()
        {
            RunState run = Client.Run;
            if (!IsHost || run.Step != Steps.Reward || run.Rerolls <= 0)
                return;
            run.Rerolls--;
            // The fresh hand is as big as the open one: owe again the extra picks it held.
            run.ExtraRewards = run.Offers.Count - Settings.RewardCardCount;
            run.Offers = Cards.DealRewards(run, Dice);
            run.Hover = -1;
            run.Picked = -1;
            run.PickedStep = Steps.None;
            run.Dealt++;
            StartVote(run, 7f);
            Plugin.Log.LogInfo("Cards: rerolled the reward cards (" + run.Rerolls + " left): " + Describe(run.Offers));
            Changed();
        }

        // A run gets the starting rerolls once; RerollsInit keeps a reload from adding them again.
        private static void GiveStartingRerolls(RunState run)
        {
            if (run.RerollsInit != 0)
                return;
            run.Rerolls += Settings.StartingRerolls;
            run.RerollsInit = 1;
        }

        /// <summary>
        /// Only a real change is broadcast, so repeated hovers on the same card cost nothing.
        /// </summary>
        internal static void SetHover(int index)
        {
            RunState run = Client.Run;
            if (!IsHost || run.Step == Steps.None || run.Hover == index)
                return;
            run.Hover = index;
            Broadcast();
        }

        /// <summary>
        /// Host only, with an open step and a valid index. Records the pick with the hand it came
        /// from, logs it, applies its effects, then moves to the next step.
        /// </summary>
        internal static void Pick(int index)
        {
            RunState run = Client.Run;
            if (!IsHost || run.Step == Steps.None || index < 0 || index >= run.Offers.Count)
                return;

            Card card = run.Offers[index];
            int step = run.Step;
            // A deadline hand holds the bailout and the firing; only the bailout card counts as
            // taken.
            bool bailout = step == Steps.Bailout && card.Choice == Bailout.Take;
            run.PickedFrom = run.Offers;
            run.Picked = index;
            run.PickedStep = step;
            run.Hover = -1;
            Plugin.Log.LogInfo("Cards: picked " + Describe(card));

            // Debuff and bonus names feed the line sent to RpgLink; a debuff id with no entry is
            // shown as the id.
            List<string> debuffs = card.AllDebuffs().ConvertAll(id => Cards.Debuff(id)?.Name ?? id);
            string debuffText = debuffs.Count == 0 ? "" : ", " + string.Join(", ", debuffs);
            List<string> titles = card.Bonuses.ConvertAll<string>(Cards.Title);
            DebuffInfo blessing = Cards.Debuff(card.Blessing);
            if (blessing != null)
                titles.Insert(0, blessing.Name);

            // Deadline picks log the bailout or the firing; mystery cards (Tier 0 or more) log
            // their tier; reward cards log their bonus titles, with any blessing first.
            RpgLink.Log(step == Steps.Bailout
                ? (bailout ? "Deadline missed: the crew took the bailout" + debuffText : "Deadline missed: the crew took the firing")
                : card.Tier >= 0
                    ? "Quota card: " + Cards.TierNames[card.Tier].ToLowerInvariant() + " mystery card" + debuffText
                    : "Quota card: " + string.Join(", ", titles));

            // Reward effects belong to reward cards; mystery effects cover mystery cards and a
            // taken bailout.
            if (step == Steps.Reward)
                Effects.Reward(run, card);
            else if (step == Steps.Mystery || bailout)
                Effects.Mystery(run, card);

            if (step == Steps.Bailout)
                run.BailoutUsed = true;

            // With mystery cards on, a reward pick leads straight into a mystery hand after 2.5
            // seconds; otherwise the step closes and the hand is emptied.
            if (step == Steps.Reward && Settings.MysteryCards)
            {
                run.Offers = Cards.DealMystery(run, Dice);
                run.Step = Steps.Mystery;
                run.Dealt++;
                StartVote(run, 2.5f);
            }
            else
            {
                run.Offers = new List<Card>();
                run.Step = Steps.None;
                run.Vote = false;
            }

            // State is saved and broadcast before the bailout or the firing runs.
            Changed();

            if (bailout)
            {
                Bailout.Grant();
                return;
            }
            if (step == Steps.Bailout)
                Bailout.Fire();
        }

        /// <summary>
        /// Voting follows the Votes setting, old votes are discarded, and the clock ends delay plus
        /// the step's vote length from now.
        /// </summary>
        private static void StartVote(RunState run, float delay)
        {
            run.Vote = Settings.Votes;
            run.Votes = new List<CardVote>();
            _voteEnds = Time.realtimeSinceStartup + delay + VoteLength(run.Step);
        }

        /// <summary>
        /// Host only, with an open vote, a valid card and a sender still in the game; voting for
        /// the same card again does nothing.
        /// </summary>
        internal static void Vote(ulong client, int card)
        {
            RunState run = Client.Run;
            if (!IsHost || run.Step == Steps.None || !run.Vote || card < 0 || card >= run.Offers.Count || !InGame(client))
                return;
            if (run.Votes.Exists(vote => vote.Client == client && vote.Card == card))
                return;

            StartOfRound round = StartOfRound.Instance;
            string name = "Player";
            if (round != null)
            {
                // The name of the player with this client id, alive or dead; it stays "Player"
                // when none matches.
                foreach (PlayerControllerB player in round.allPlayerScripts)
                {
                    if (player != null && player.actualClientId == client && (player.isPlayerControlled || player.isPlayerDead))
                        name = player.playerUsername;
                }
            }

            // Each client keeps one vote: the new one replaces any earlier one.
            run.Votes.RemoveAll(vote => vote.Client == client);
            run.Votes.Add(new CardVote { Client = client, Name = name, Card = card });
            EndWhenAllVoted(run);
            Broadcast();
        }

        /// <summary>
        /// With no round or player list yet, every client counts as in the game so votes are not
        /// dropped early.
        /// </summary>
        private static bool InGame(ulong client)
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null || round.ClientPlayerList == null || round.ClientPlayerList.ContainsKey(client);
        }

        /// <summary>
        /// Counts the host plus connected players; for example 3 connected means 4 votes are
        /// needed. Once all are in, the vote ends within 1.5 seconds, and Min keeps an earlier end.
        /// </summary>
        private static void EndWhenAllVoted(RunState run)
        {
            StartOfRound round = StartOfRound.Instance;
            int players = round != null ? round.connectedPlayersAmount + 1 : 1;
            if (run.Votes.Count >= players)
                _voteEnds = Mathf.Min(_voteEnds, Time.realtimeSinceStartup + 1.5f);
        }

        /// <summary>
        /// True when votes were dropped or the end moved earlier, so the caller knows to broadcast.
        /// </summary>
        private static bool DropLeavers(RunState run)
        {
            float endsBefore = _voteEnds;
            int dropped = run.Votes.RemoveAll(vote => !InGame(vote.Client));
            EndWhenAllVoted(run);
            return dropped > 0 || _voteEnds < endsBefore;
        }

        /// <summary>
        /// Tallies votes per card, skipping out-of-range ones, and picks at random among the cards
        /// with the most votes.
        /// </summary>
        private static void Resolve()
        {
            RunState run = Client.Run;
            if (run.Step == Steps.None)
                return;

            DropLeavers(run);
            int[] counts = new int[run.Offers.Count];
            foreach (CardVote vote in run.Votes)
            {
                if (vote.Card >= 0 && vote.Card < counts.Length)
                    counts[vote.Card]++;
            }

            int most = 0;
            foreach (int count in counts)
                most = Math.Max(most, count);

            List<int> leaders = new List<int>();
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] == most)
                    leaders.Add(i);
            }

            // With no votes every card ties, so a random one is picked, except in a deadline hand
            // where card 0 is taken. Counts of [2, 0, 2] give leaders 0 and 2.
            int chosen = run.Step == Steps.Bailout && most == 0 ? 0 : leaders[Dice.Next(leaders.Count)];
            Plugin.Log.LogInfo(string.Format("Cards: the vote picked card {0} with {1} of {2} votes", chosen + 1, most, run.Votes.Count));
            Pick(chosen);
        }

        /// <summary>
        /// ResetShip means the crew was fired, so the host starts a new run with its starting
        /// rerolls and tells listeners the run was reset.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
        private static void Fired()
        {
            if (!IsHost)
                return;
            Client.Run = new RunState();
            GiveStartingRerolls(Client.Run);
            Plugin.Log.LogInfo("Run: fired, so the cards start over");
            Changed();
            CardsApi.RaiseRunReset();
        }

        /// <summary>
        /// A game save forces the run into the file even when it did not exist yet.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
        private static void GameSaved()
        {
            if (IsHost)
                Save(true);
        }

        /// <summary>
        /// Every state change both saves and broadcasts.
        /// </summary>
        internal static void Changed()
        {
            Save(false);
            Broadcast();
        }

        internal static void Broadcast()
        {
            Broadcast(true);
        }

        /// <summary>
        /// Resets the 5 second heartbeat, stamps the time left in the vote, refreshes the host's
        /// own view, then sends the whole run as JSON. The heartbeat passes false so the view knows
        /// nothing changed.
        /// </summary>
        private static void Broadcast(bool changed)
        {
            if (!IsHost)
                return;
            _nextBroadcast = Time.realtimeSinceStartup + 5f;
            Client.Run.VoteLeft = Mathf.Max(0f, _voteEnds - Time.realtimeSinceStartup);
            Client.Refresh(changed);
            Net.State(JsonUtility.ToJson(Client.Run));
        }

        /// <summary>
        /// Called repeatedly on every machine; only the host acts. The vote work runs only while a
        /// step is open and voting is on.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (IsHost && Client.Run.Step != Steps.None && Client.Run.Vote)
            {
                // While fewer than 2 clients are listed and nobody has voted, the end keeps moving
                // to 7 seconds plus the vote length from now; once either happens the wait stops
                // for good.
                if (_waitForCrew)
                {
                    StartOfRound round = StartOfRound.Instance;
                    bool crewHere = round != null && round.ClientPlayerList != null && round.ClientPlayerList.Count >= 2;
                    if (!crewHere && Client.Run.Votes.Count == 0)
                        _voteEnds = now + 7f + VoteLength(Client.Run.Step);
                    else
                        _waitForCrew = false;
                }

                // Leaver checks run every half second.
                if (now >= _nextLeaverCheck)
                {
                    _nextLeaverCheck = now + 0.5f;
                    if (DropLeavers(Client.Run))
                        Broadcast();
                }

                if (now >= _voteEnds)
                    Resolve();
            }

            // A heartbeat every 5 seconds keeps clients in sync when nothing changed.
            if (IsHost && now >= _nextBroadcast)
                Broadcast(false);
        }

        /// <summary>
        /// A run missing Opened or Debuffs is treated as unreadable; any failure gives a fresh run.
        /// </summary>
        private static RunState Load()
        {
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                if (ES3.FileExists(file) && ES3.KeyExists(SaveKey, file))
                {
                    RunState run = JsonUtility.FromJson<RunState>(ES3.Load<string>(SaveKey, file));
                    if (run != null && run.Opened != null && run.Debuffs != null)
                    {
                        Upgrade(run);
                        return run;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Run: couldn't read the cards from the save: " + ex.Message);
            }
            return new RunState();
        }

        /// <summary>
        /// Runs older than Version 2 get each reward card with Rarity 1 or more moved up one
        /// rarity, with its delivery bonuses of 1 or more raised by one; Rarity 1 becomes 2, and
        /// the run is marked Version 2.
        /// </summary>
        private static void Upgrade(RunState run)
        {
            if (run.Version >= 2)
                return;

            foreach (List<Card> cards in new[] { run.Offers, run.PickedFrom })
            {
                foreach (Card card in cards ?? new List<Card>())
                {
                    if (card == null || card.Tier >= 0 || card.Rarity < 1)
                        continue;
                    card.Rarity++;
                    foreach (Bonus bonus in card.Bonuses ?? new List<Bonus>())
                    {
                        if (bonus != null && bonus.Kind == "delivery" && bonus.Amount >= 1)
                            bonus.Amount++;
                    }
                }
            }

            run.Version = 2;
            Plugin.Log.LogInfo("Run: the save's reward cards moved to 1.7.0's rarities (Uncommon came in)");
        }

        /// <summary>
        /// Host only, never on challenge files. Without force the file must already exist, so
        /// changes before the game's first save are not written.
        /// </summary>
        private static void Save(bool force = false)
        {
            if (!IsHost || Challenge || GameNetworkManager.Instance == null)
                return;
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                if (!force && !ES3.FileExists(file))
                    return;
                ES3.Save<string>(SaveKey, JsonUtility.ToJson(Client.Run), file);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Run: couldn't save the cards: " + ex.Message);
            }
        }

        private static string Describe(List<Card> cards)
        {
            return string.Join(" | ", cards.ConvertAll<string>(Describe));
        }

        /// <summary>
        /// A one-line summary for the log: the bailout or the firing, a mystery card's tier and
        /// debuffs, or a reward card's rarity, moons, blessing and bonuses.
        /// </summary>
        private static string Describe(Card card)
        {
            if (card.Choice == Bailout.Take)
                return "bailout with " + (card.Debuff ?? "no debuff");
            if (card.Choice == Bailout.Fired)
                return "firing";
            if (card.Tier >= 0)
                return Cards.TierNames[card.Tier] + " " + (card.Debuff == null ? "blank" : string.Join("+", card.AllDebuffs()));

            // Bonuses with an empty target would leave a double space, which is collapsed.
            string bonuses = string.Join(", ", card.Bonuses.ConvertAll(bonus => string.Format("{0} {1} {2}", bonus.Kind, bonus.Target, bonus.Amount).Replace("  ", " ")));
            List<string> moons = card.AllMoons();
            string blessed = string.IsNullOrEmpty(card.Blessing) ? "" : ", blessed " + card.Blessing;
            return Cards.RarityNames[card.Rarity] + " " + (moons.Count == 0 ? "no moon" : string.Join("+", moons)) + blessed + ": " + bonuses;
        }
    }
}
