using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CalvoTec
{
    // The run as this client knows it, and the ship lever while cards are pending
    [HarmonyPatch]
    internal static class Client
    {
        // The run as this client knows it
        internal static RunState Run = new RunState();

        internal static PlayerControllerB Local
        {
            // This is null until the network manager exists, so callers must check it.
            get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; }
        }

        // Each run starts empty
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        internal static void Reset()
        {
            // Every cached part is reset together with Run, so nothing from the last run leaks
            // into the new one.
            Run = new RunState();
            Store.Reset();
            Gates.Reset();
            CardScreen.Reset();
            Hud.Reset();
        }

        // A message the host sent
        internal static void OnState(String json)
        {
            // The host's own Run is the one it sends, so only clients replace theirs with the
            // parsed copy.
            if (Host.IsHost)
            {
                return;
            }
            var run = Net.Parse<RunState>(json);
            if (run == null)
            {
                // A message that fails to parse leaves the current run as it was.
                return;
            }
            Run = run;
            Refresh();
        }

        internal static void Refresh(Boolean look = true)
        {
            Store.Apply();
            Gates.Apply(look);
            CardScreen.OnState(Run);
        }

        // The lever waits while cards are pending: say what is awaited and open the card screen
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartMatchLever), "LeverAnimation")]
        private static Boolean LeverPulled()
        {
            var start = StartOfRound.Instance;
            // The game's own lever animation runs unless the ship is in orbit and a step is
            // pending. Step 0 means nothing is pending.
            if (start == null || !start.inShipPhase || Run.Step == 0)
            {
                return true;
            }
            // Deadline missed: the bailout or the firing is pending
            if (Run.Step == 3)
            {
                HUDManager.Instance.DisplayTip("DEADLINE MISSED", Run.Vote ? "Vote on the bailout first." : Host.IsHost ? "Choose the bailout or the firing first." : "The host is choosing the bailout or the firing.", false, false, "LC_Tip1");
            }
            else
            {
                HUDManager.Instance.DisplayTip("QUOTA CARDS", Run.Vote ? "Vote on the quota cards first." : Host.IsHost ? "Pick the quota cards first." : "The host is picking the quota cards.", false, false, "LC_Tip1");
            }
            CardScreen.Open();
            // Returning false skips the original animation, so the lever stays put until the step
            // goes back to 0.
            return false;
        }
    }
}
