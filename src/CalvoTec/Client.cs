/*
 * Holds this machine's copy of the run state and patches the game so that a new round resets it,
 * host frames replace it on clients, and the ship lever opens the card screen while a choice is
 * pending. Refresh pushes the current state into the store, gates, day clock and card screen, and
 * OnState calls it after every accepted frame.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CalvoTec;

/// <summary>The run state as this machine sees it right now; on clients the host's frames replace it.</summary>
[HarmonyPatch]
static class Client
{
    /// <summary>
    /// Reset and each host frame replace this whole object; nothing in this class changes it in
    /// place.
    /// </summary>
    internal static RunState Run = new();

    /// <summary>
    /// Null until the network manager exists.
    /// </summary>
    internal static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    /// <summary>A fresh StartOfRound Awake: forget the last run because a new one just started.</summary>
    [HarmonyPatch(typeof(StartOfRound), "Awake"), HarmonyPrefix]
    internal static void Reset()
    {
        // This runs as a prefix, before the game's own StartOfRound.Awake, so the dependent
        // systems begin the new run from cleared state.
        Run = new RunState();
        Store.Reset();
        Gates.Reset();
        PlayerEffects.ResetDayClock();
        CardScreen.Reset();
        Hud.Reset();
    }

    /// <summary>A frame arrived from the host (clients only ever use the host's serialization).</summary>
    internal static void OnState(string json)
    {
        // The host keeps its own state and ignores frames; a frame that fails to parse leaves the
        // current state in place.
        if (Host.IsHost) return;
        RunState state = Net.Parse<RunState>(json);
        if (state == null) return;
        Run = state;
        Refresh();
    }

    /// <summary>Re-apply everything that depends on the run state, right now.</summary>
    internal static void Refresh(bool look = true)
    {
        Store.Apply();
        Gates.Apply(look);
        PlayerEffects.SyncDayClock();
        CardScreen.OnState(Run);
    }

    /// <summary>While a pick (or a vote) is pending, pulling the ship lever opens the card screen instead.</summary>
    [HarmonyPatch(typeof(StartMatchLever), "LeverAnimation"), HarmonyPrefix]
    static bool LeverPulled()
    {
        StartOfRound round = StartOfRound.Instance;
        // Returning true lets the original lever animation run, which happens outside the ship
        // phase or when Step is 0.
        if (round == null || !round.inShipPhase || Run.Step == Steps.None) return true;
        // Step 3 is the missed-deadline choice, and any other nonzero Step is the quota card pick.
        // The tip text depends on whether this is a vote and whether this machine is the host.
        if (Run.Step == Steps.Bailout)
            HUDManager.Instance.DisplayTip("DEADLINE MISSED", Run.Vote ? "Vote on the bailout first." : Host.IsHost ? "Choose the bailout or the firing first." : "The host is choosing the bailout or the firing.");
        else
            HUDManager.Instance.DisplayTip("QUOTA CARDS", Run.Vote ? "Vote on the quota cards first." : Host.IsHost ? "Pick the quota cards first." : "The host is picking the quota cards.");
        CardScreen.Open();
        // Returning false from a Harmony prefix skips the original method, so the lever does not
        // start the game.
        return false;
    }
}
