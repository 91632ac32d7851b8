/*
 * Temporarily rescales the local player's carry weight and sprint time, and an in-use battery
 * item's drain rate, for the length of one game Update call, then restores the real values in
 * finalizers so they are unscaled outside that call. The day clock is slowed by a tracked factor
 * that can later be changed or undone. On landing, the host counts down clear-skies days and may
 * trip the breaker. The cards terminal commands answer with a dossier of the run and its active
 * effects. Each Update prefix shares static fields with its finalizer, so the pair relies on
 * running around the same call.
 */
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace CalvoTec
{
    [HarmonyPatch]
    // Per-player physical effects.
    internal static class PlayerEffects
    {
        /// <summary>
        /// Player whose carry weight the prefix scaled, kept with the factor used so the finalizer
        /// can undo exactly that scaling.
        /// </summary>
        private static PlayerControllerB _weighed;
        private static PlayerControllerB _staminaPlayer;
        /// <summary>
        /// A value of -1 in either real-value field marks that nothing is pending restore.
        /// </summary>
        private static float _realWeight = -1f;
        private static float _weightFactor = 1f;
        private static float _realSprintTime = -1f;

        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void BeforePlayerUpdate(PlayerControllerB __instance)
        {
            // Only the owning client's player is altered, so remote copies of other players keep
            // their values.
            if (!__instance.IsOwner) return;
            float w = Effects.WeightFactor;
            // A carryWeight of 1 means nothing extra is carried, so only the part above 1 is
            // scaled. For example, a real weight of 1.5 with factor 2 gives 1 + 0.5 × 2 = 2.0, and
            // the floor of 1 keeps the result from dropping below empty.
            if (__instance.carryWeight > 1f && !Mathf.Approximately(w, 1f))
            {
                _weighed = __instance;
                _weightFactor = w;
                _realWeight = __instance.carryWeight;
                __instance.carryWeight = Mathf.Max(1f, 1f + (_realWeight - 1f) * w);
            }

            float s = Effects.StaminaFactor;
            if (!Mathf.Approximately(s, 1f))
            {
                _staminaPlayer = __instance;
                _realSprintTime = __instance.sprintTime;
                // Sprint time is scaled, then clamped to 2..45. For example, 11 with factor 0.5
                // gives 5.5.
                __instance.sprintTime = Mathf.Clamp(_realSprintTime * s, 2f, 45f);
            }
        }

        /// <summary>
        /// As a finalizer this runs even when Update throws, so the scaled values are never left in
        /// place.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void AfterPlayerUpdate(PlayerControllerB __instance)
        {
            if (_weighed == __instance && _realWeight >= 0f)
            {
                float scaled = Mathf.Max(1f, 1f + (_realWeight - 1f) * _weightFactor);
                // Any change Update made is kept by carrying over its difference from the scaled
                // value. With a real weight of 1.5 scaled to 2.0, an Update that leaves 2.2
                // restores 1.5 + 0.2 = 1.7.
                __instance.carryWeight = Mathf.Max(1f, _realWeight + (__instance.carryWeight - scaled));
                _weighed = null;
                _realWeight = -1f;
            }
            if (_staminaPlayer == __instance && _realSprintTime >= 0f)
            {
                // Sprint time is put back outright, so any change made to it during Update is
                // discarded.
                __instance.sprintTime = _realSprintTime;
                _staminaPlayer = null;
                _realSprintTime = -1f;
            }
        }

        // Held-item battery drain.
        [HarmonyPrefix, HarmonyPatch(typeof(GrabbableObject), "Update")]
        private static void BeforeItemUpdate(GrabbableObject __instance, out float __state)
        {
            // Returns the original usage so the finalizer can restore it.
            __state = -1f;
            // Only items in use that require a battery and have a positive usage are scaled.
            if (__instance == null || !__instance.isBeingUsed || __instance.itemProperties == null ||
                !__instance.itemProperties.requiresBattery) return;
            float f = Effects.BatteryFactor;
            if (Mathf.Approximately(f, 1f) || __instance.itemProperties.batteryUsage <= 0f) return;
            __state = __instance.itemProperties.batteryUsage;
            // The original usage goes to the finalizer through __state, and the scaled value is
            // floored at 1. For example, 100 × 0.5 gives 50.
            __instance.itemProperties.batteryUsage = Mathf.Max(1f, __state * f);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(GrabbableObject), "Update")]
        private static void AfterItemUpdate(GrabbableObject __instance, float __state)
        {
            // A __state of -1 means the prefix changed nothing.
            if (__state > 0f && __instance != null && __instance.itemProperties != null)
                __instance.itemProperties.batteryUsage = __state;
        }

        // Day length is scaled through the vanilla TimeOfDay speed multiplier;
        // only the factor applied here is tracked and undone.
        internal static void ResetDayClock()
        {
            // Multiplying by the applied factor undoes the earlier division, and tracking is then
            // cleared so the next sync starts from an unscaled clock.
            if (_dayTimeOfDay != null && !Mathf.Approximately(_dayAppliedFactor, 1f))
                _dayTimeOfDay.globalTimeSpeedMultiplier *= _dayAppliedFactor;
            _dayAppliedFactor = 1f;
            _dayTimeOfDay = null;
        }

        internal static void SyncDayClock()
        {
            var t = TimeOfDay.Instance;
            if (t == null) return;
            // A new TimeOfDay instance has not been scaled yet, so tracking restarts at 1 for it.
            if (_dayTimeOfDay != t)
            {
                _dayTimeOfDay = t;
                _dayAppliedFactor = 1f;
            }
            // The clamp means the day is only ever lengthened, by at most three times.
            float factor = Mathf.Clamp(Effects.DayLengthFactor, 1f, 3f);
            if (Mathf.Approximately(factor, _dayAppliedFactor)) return;
            // The old factor is undone and the new one applied in one step. A multiplier of 1 with
            // factor 2 becomes 0.5, and a later factor of 3 gives 0.5 × 2 / 3 ≈ 0.33.
            t.globalTimeSpeedMultiplier = t.globalTimeSpeedMultiplier * _dayAppliedFactor / factor;
            _dayAppliedFactor = factor;
        }
        private static TimeOfDay _dayTimeOfDay;
        private static float _dayAppliedFactor = 1f;

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
        private static void OnLanded()
        {
            // Only the host changes run state, and Host.Changed() follows the change.
            if (!Host.IsHost) return;
            var r = Client.Run;
            if (r.ClearSkiesDays > 0)
            {
                r.ClearSkiesDays = Mathf.Max(0, r.ClearSkiesDays - 1);
                Host.Changed();
            }
            // Blown Fuse: 50/50 breaker trip on landing.
            if (r.Count("blackout_c") > 0)
            {
                var start = StartOfRound.Instance;
                var rm = RoundManager.Instance;
                // Seeding with the map seed plus a fixed offset gives the same coin flip for a
                // given seed. It applies only on levels that spawn enemies and scrap, and only
                // trips a breaker box that exists and has power on.
                if (start != null && rm != null && start.currentLevel != null && start.currentLevel.spawnEnemiesAndScrap &&
                    new System.Random(start.randomMapSeed + 613).Next(100) < 50)
                {
                    BreakerBox box = Object.FindObjectOfType<BreakerBox>();
                    if (box != null && box.isPowerOn)
                    {
                        rm.SwitchPower(false);
                        Plugin.Log.LogInfo("Cards: Blown Fuse tripped the facility breaker on landing");
                    }
                }
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        private static void ParseCardsCommand(Terminal __instance, ref TerminalNode __result)
        {
            if (__instance == null || __instance.screenText == null) return;
            string text = __instance.screenText.text ?? "";
            // textAdded counts the characters typed since the prompt, so the command is the tail
            // of the screen text. The clamp guards against a count larger than the text.
            int start = Mathf.Clamp(text.Length - __instance.textAdded, 0, text.Length);
            string command = text.Substring(start).Trim().ToLowerInvariant();
            if (command != "cards" && command != "cards reload" && command != "quotacards") return;
            string body;
            if (command == "cards reload")
            {
                // Reload runs on the host, or when no round exists; a client in a round only gets
                // a refusal message.
                if (Host.IsHost || StartOfRound.Instance == null)
                {
                    CardsCustom.Load();
                    if (Host.IsHost) Host.Broadcast(); // Push Custom Effects config
                    body = "\n\nCALVOTEC CUSTOM CONFIG RELOADED\n\n" + BuildDossier();
                }
                else
                    body = "\n\nOnly the host can reload CalvoTec custom configs.\n\n";
            }
            else
                body = "\n\n" + BuildDossier();
            // The node is created once and reused, and DontUnloadUnusedAsset keeps it between
            // commands. Each call only replaces its text.
            if (_cardsNode == null)
            {
                _cardsNode = ScriptableObject.CreateInstance<TerminalNode>();
                _cardsNode.name = "CalvoTecDossier";
                _cardsNode.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _cardsNode.clearPreviousText = true;
                _cardsNode.maxCharactersToType = 45;
                _cardsNode.buyItemIndex = _cardsNode.buyRerouteToMoon =
                    _cardsNode.displayPlanetInfo = _cardsNode.shipUnlockableID = -1;
            }
            _cardsNode.displayText = body;
            __result = _cardsNode;
        }

        private static TerminalNode _cardsNode;

        internal static string BuildDossier()
        {
            var sb = new StringBuilder();
            var r = Client.Run;
            sb.AppendLine("== QUOTA CARDS RUN DOSSIER ==");
            sb.AppendLine(Moons.Summary());
            sb.AppendLine($"Card Rerolls: {r.Rerolls}   |   Insurance: {r.Insurance}   |   Clear Skies: {r.ClearSkiesDays}d");
            sb.AppendLine();
            var lines = Effects.Details();
            // With no active effects, a single hint line replaces the effect list.
            if (lines.Count == 0)
                sb.AppendLine("No active bonuses or debuffs yet. Meet a quota to draw cards.");
            else
            {
                sb.AppendLine("ACTIVE EFFECTS:");
                foreach (var e in lines)
                {
                    string src = string.IsNullOrEmpty(e.Tag) ? "" : " [" + e.Tag + "]";
                    sb.AppendLine("  * " + e.Text + src);
                    if (!string.IsNullOrEmpty(e.Detail)) sb.AppendLine("    " + e.Detail);
                }
            }
            sb.AppendLine();
            sb.AppendLine("Tip: Host can run 'cards reload' after editing BepInEx/config/CalvoTec/cards_custom.json");
            return sb.ToString();
        }
    }
}
