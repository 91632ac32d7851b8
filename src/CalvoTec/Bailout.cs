using HarmonyLib;
using UnityEngine;

namespace CalvoTec
{
    // When the deadline passes with the quota short, the crew can vote once per run on a bailout: either the
    // deadline is pushed out again for the same quota, or the firing goes ahead.
    [HarmonyPatch]
    internal static class Bailout
    {
        internal const string Take = "bailout";
        internal const string Fired = "fired";

        internal static int Days
        {
            // Falls back to 3 days while there is no TimeOfDay.
            get { return TimeOfDay.Instance != null ? TimeOfDay.Instance.quotaVariables.deadlineDaysAmount : 3; }
        }

        // Host: while the bailout vote is on and unused, the firing is held and the vote is dealt instead.
        [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "FirePlayersAfterDeadlineClientRpc")]
        private static bool Hold(StartOfRound __instance)
        {
            // Each of these lets the game's own firing run. Fire sets firingPlayersCutsceneRunning
            // before it calls the RPC, so that call passes here instead of being held again.
            if (!Host.IsHost || __instance.isChallengeFile || __instance.firingPlayersCutsceneRunning || Client.Run.BailoutUsed || !Settings.BailoutVote) return true;
            Plugin.Log.LogInfo("Bailout: the deadline passed with the quota short, so the crew votes on a bailout before the firing");
            __instance.AllPlayersHaveRevivedClientRpc();
            Host.Deal(Steps.Bailout);
            // Returning false skips the original RPC, so nobody is fired while the vote runs.
            return false;
        }

        // Host: resets the deadline for the same quota and syncs the time and buying rate to everyone.
        internal static void Grant()
        {
            TimeOfDay time = TimeOfDay.Instance;
            StartOfRound round = StartOfRound.Instance;
            // A full deadline again, counted from now, e.g. totalTime * 3 for a three-day
            // deadline.
            time.timeUntilDeadline = time.totalTime * Days;
            time.SetBuyingRateForDay();
            time.UpdateProfitQuotaCurrentTime();
            time.SyncTimeClientRpc(time.globalTime, (int)time.timeUntilDeadline);
            round.SyncCompanyBuyingRateClientRpc(round.companyBuyingRate);
            // Saved so the new deadline survives a reload.
            GameNetworkManager.Instance.SaveGame();
            Plugin.Log.LogInfo("Bailout: taken, so the deadline is " + time.daysUntilDeadline + " days out for the same quota, " + time.quotaFulfilled + " of " + time.profitQuota + " sold");
        }

        // Host: lets the held firing go ahead.
        internal static void Fire()
        {
            StartOfRound round = StartOfRound.Instance;
            EndOfGameStats stats = round.gameStats;
            GameNetworkManager.Instance.gameHasStarted = true;
            // Must be set before the RPC below, or Hold would catch the firing again.
            round.firingPlayersCutsceneRunning = true;
            round.FirePlayersAfterDeadlineClientRpc(new int[] { stats.daysSpent, stats.scrapValueCollected, stats.deaths, stats.allStepsTaken }, false);
            Plugin.Log.LogInfo("Bailout: the crew took the firing");
        }

        // Refreshes the quota display when the time is synced while the ship is in orbit.
        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), "SyncTimeClientRpc")]
        private static void ShowDeadline(TimeOfDay __instance)
        {
            // Only in orbit. On a moon the quota display is left alone.
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase) __instance.UpdateProfitQuotaCurrentTime();
        }
    }
}
