/*
 * Gives other add-ons one static entry point over the mod's internal state. Moon tier settings,
 * moon exclusions and card disabling are passed on to CardsCustom. Tier and lock queries read
 * Moons, and run queries read Client.Run. The registration methods check and normalize the
 * caller's definition objects, then hand converted entries to CardsCustom. The Raise methods are
 * internal, so only the mod's own assembly can fire the events, and each subscriber is invoked
 * separately so that one failing listener is logged while the rest still run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTec
{
    // Public API for other mods: moon tiers, content gates, extra reward cards
    // and run events.
    public static class CardsApi
    {
        // ---------- Moons ----------
        public static void SetMoonTier(string moonName, int tier)
        {
            CardsCustom.AddApiMoonTier(moonName, tier);
        }

        public static void ExcludeMoon(string moonName, bool exclude = true)
        {
            CardsCustom.AddApiExcludeMoon(moonName, exclude);
        }

        public static int GetMoonTier(string moonName)
        {
            return Moons.TierOf(moonName);
        }

        public static bool IsMoonLocked(string moonName)
        {
            return Moons.IsLocked(moonName);
        }

        // ---------- Run (host) ----------
        // Opens a moon for this run. Host only.
        public static bool UnlockMoon(string moonName)
        {
            // Non-host callers and blank names get false and nothing changes, so only the host
            // ever adds to the opened list.
            if (!Host.IsHost || string.IsNullOrWhiteSpace(moonName)) return false;
            string clean = moonName.Trim();
            // The duplicate check ignores case, so unlocking "titan" after "Titan" returns false
            // and keeps the first spelling. Otherwise the trimmed name is the one stored.
            if (Client.Run.Opened.Exists(m => string.Equals(m, clean, StringComparison.OrdinalIgnoreCase))) return false;
            Client.Run.Opened.Add(clean);
            // Host.Changed is reached only after a real addition, not on the early false returns.
            Host.Changed();
            return true;
        }

        public static IReadOnlyList<string> GetOpenedMoons()
        {
            // AsReadOnly wraps the live list rather than copying it, so later unlocks show up in a
            // view already returned, and callers cannot add through it.
            return Client.Run.Opened.AsReadOnly();
        }

        // Stacks of a card active for this run (0 if not active).
        public static int GetActiveStacks(string cardId)
        {
            return Client.Run.Count(cardId);
        }

        public static bool HasActiveCard(string cardId)
        {
            // Any positive stack count counts as active, using the same lookup as GetActiveStacks.
            return Client.Run.Count(cardId) > 0;
        }

        public static void DisableCard(string cardId)
        {
            CardsCustom.AddApiDisableCard(cardId);
        }

        // ---------- Cards ----------
        public static void RegisterModifierCard(ModifierCardDef def)
        {
            // A definition with no usable id is dropped silently and no error is reported.
            if (def == null || string.IsNullOrWhiteSpace(def.Id)) return;
            // Worked example: Id " speed " with a null Name stores "speed" as both Id and Name.
            // Stat is trimmed and lowercased, and MaxStacks 0 becomes 1 while 9 becomes 5. Tier
            // text goes through CardsCustom.ParseTier with 0 passed in.
            CardsCustom.AddApiModifier(new CardsCustom.CustomModifierDef
            {
                Id = def.Id.Trim(),
                Name = string.IsNullOrWhiteSpace(def.Name) ? def.Id.Trim() : def.Name.Trim(),
                Description = def.Description ?? "",
                Stat = (def.Stat ?? "").Trim().ToLowerInvariant(),
                Tier = CardsCustom.ParseTier(def.Tier, Cards.Normal),
                MaxStacks = Mathf.Clamp(def.MaxStacks, 1, 5),
                Percent = def.Percent,
                Available = def.Available,
                CustomFactor = def.CustomFactor
            });
        }

        public static void RegisterContentGate(ContentGateDef def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.Id)) return;
            // Unlike modifier cards, gates pass 1 to ParseTier. Null enemy, weather and trap
            // arrays become empty arrays, so consumers can iterate them without null checks.
            CardsCustom.AddApiGate(new CardsCustom.CustomGateDef
            {
                Id = def.Id.Trim(),
                Name = string.IsNullOrWhiteSpace(def.Name) ? def.Id.Trim() : def.Name.Trim(),
                Description = def.Description ?? "",
                Tier = CardsCustom.ParseTier(def.Tier, Cards.Cursed),
                PluginGuid = def.PluginGuid, PluginName = def.PluginName,
                Enemies = def.Enemies ?? Array.Empty<string>(),
                Weathers = def.Weathers ?? Array.Empty<string>(),
                Traps = def.Traps ?? Array.Empty<string>()
            });
        }

        // Registers a custom bonus-card effect (extra reward).
        public static void RegisterBonus(CustomBonusDef def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.Id)) return;
            string id = def.Id.Trim();
            // Caller callbacks are adapted to the internal delegate shapes. Only card.Rarity and
            // Cards.Quotas reach RollAmount, and run, rng and card are otherwise not forwarded. A
            // missing CanRoll means always rollable, and a throwing one means not rollable. A
            // missing or throwing RollAmount yields 1. MinRarity -2 becomes 0 and 7 becomes 4.
            // Title, Detail and Apply are called directly without a try/catch. With no Title, the
            // title is the uppercased id.
            CardsCustom.AddApiBonus(new CardsCustom.CustomBonusEntry
            {
                Id = id,
                MinRarity = Mathf.Clamp(def.MinRarity, Cards.Common, Cards.Legendary),
                CanRoll = (run, card) => def.CanRoll == null || SafeBool(def.CanRoll),
                RollAmount = (run, card, rng) => def.RollAmount == null ? 1 : SafeInt(() => def.RollAmount(card.Rarity, Cards.Quotas)),
                TitleFor = bonus => def.Title != null ? def.Title(bonus.Amount) : id.ToUpperInvariant(),
                DetailFor = bonus => def.Detail != null ? def.Detail(bonus.Amount) : "",
                Apply = (run, bonus) => { if (def.Apply != null) def.Apply(bonus.Amount); }
            });
        }

        /// <summary>
        /// Both helpers swallow any exception and return a fixed fallback: false for SafeBool and 1
        /// for SafeInt.
        /// </summary>
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return 1; } }

        // ---------- Events ----------
        // Args: the moons of the picked card and the kind of each bonus in it.
        public static event Action<IReadOnlyList<string>, IReadOnlyList<string>> OnRewardPicked;
        internal static void RaiseRewardPicked(Card card)
        {
            // Returns at once when there are no subscribers or no card, so card data is only built
            // when someone listens.
            if (OnRewardPicked == null || card == null) return;
            // The moon list and the bonus kinds are built once and shared by every listener.
            var moons = card.AllMoons();
            var bonuses = card.Bonuses.ConvertAll(b => b.Kind);
            // Calling each delegate in its own try/catch, instead of invoking the multicast event,
            // keeps one throwing listener from stopping the ones after it.
            foreach (var d in OnRewardPicked.GetInvocationList())
            {
                try { ((Action<IReadOnlyList<string>, IReadOnlyList<string>>)d)(moons, bonuses); }
                catch (Exception e) { Plugin.Log.LogWarning("CardsApi.OnRewardPicked listener failed: " + e.Message); }
            }
        }

        // Args: tier name of the picked card and its debuffs.
        public static event Action<string, IReadOnlyList<string>> OnMysteryPicked;
        internal static void RaiseMysteryPicked(Card card)
        {
            if (OnMysteryPicked == null || card == null) return;
            // The tier name is looked up only when Cards.IsTier accepts the value; any other tier
            // is reported as "NORMAL".
            string tier = Cards.IsTier(card.Tier) ? Cards.TierNames[card.Tier] : "NORMAL";
            var debuffs = card.AllDebuffs();
            foreach (var d in OnMysteryPicked.GetInvocationList())
            {
                try { ((Action<string, IReadOnlyList<string>>)d)(tier, debuffs); }
                catch (Exception e) { Plugin.Log.LogWarning("CardsApi.OnMysteryPicked listener failed: " + e.Message); }
            }
        }

        public static event Action OnRunReset;

        internal static void RaiseRunReset()
        {
            if (OnRunReset == null) return;
            // Listeners are isolated the same way here, and each failure is logged as a warning.
            foreach (var d in OnRunReset.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception e) { Plugin.Log.LogWarning("CardsApi.OnRunReset listener failed: " + e.Message); }
            }
        }

        // ---------- Convention types ----------
        public sealed class ModifierCardDef
        {
            public string Id;
            public string Name;
            public string Description;
            public string Stat;
            public string Tier = "Normal";
            /// <summary>
            /// Values outside 1..5 are clamped when the card is registered, so 0 becomes 1.
            /// </summary>
            public int MaxStacks = 3;    // 1..5
            public float Percent;
            public Func<bool> Available;
            public Func<int, float> CustomFactor;
        }

        public sealed class ContentGateDef
        {
            public string Id;
            public string Name;
            public string Description;
            /// <summary>
            /// This text goes through ParseTier at registration, where 1 is passed for gates.
            /// </summary>
            public string Tier = "Cursed";
            public string PluginGuid;
            public string PluginName;
            public string[] Enemies;
            public string[] Weathers;
            public string[] Traps;
        }

        // Custom reward-card bonus.
        public sealed class CustomBonusDef
        {
            public string Id;
            public int MinRarity;         // 0..4
            public Func<bool> CanRoll;    // pool condition (optional)
            /// <summary>
            /// Receives the card's rarity first and Cards.Quotas second.
            /// </summary>
            public Func<int, int, int> RollAmount; // (cardRarity, quotas) -> amount (default 1)
            public Func<int, string> Title;        // amount -> title
            public Func<int, string> Detail;       // amount -> sub-detail
            public Action<int> Apply;     // amount -> effect
        }
    }
}
