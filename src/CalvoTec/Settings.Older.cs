/*
 * Holds per-save-file config for the quota-card rules, plus two global interface settings. Bind
 * creates each rule once for each of the three save files, in sections "File 1" to "File 3". It
 * then registers a matching choice with RulesApi, passing a lookup from file index to entry. The
 * properties read the entry for GameNetworkManager's current saveFileNum and fall back to a fixed
 * default when there is no manager or the number is outside 0 to 2. Animation mode and sound
 * volume are pushed to Fx and Sfx at bind time and on every setting change.
 */
using BepInEx.Configuration;
using DradeBex;
using UnityEngine;

namespace CalvoTec
{
    internal static class Settings
    {
        /// <summary>
        /// The number of save slots; each per-file array has one entry per slot, indexed by
        /// saveFileNum.
        /// </summary>
        private const int Files = 3;

        private static readonly ConfigEntry<int>[] Picks = new ConfigEntry<int>[Files];
        private static readonly ConfigEntry<int>[] RampUp = new ConfigEntry<int>[Files];
        private static readonly ConfigEntry<int>[] Mystery = new ConfigEntry<int>[Files];
        private static readonly ConfigEntry<int>[] Expanded = new ConfigEntry<int>[Files];
        private static readonly ConfigEntry<int>[] Bailouts = new ConfigEntry<int>[Files];
        private static ConfigEntry<FxMode> _animations;
        private static ConfigEntry<int> _volume;

        /// <summary>
        /// Must run before any property below is read, since until then the arrays hold only null
        /// entries.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _animations = config.Bind("Interface", "Animations", FxMode.Full,
                "Full: every animation. Reduced: quick fades and moves only, with no flicker, shaking, particles or typing. Off: the card screen changes at once.");
            _volume = config.Bind("Interface", "UI sound volume", 70,
                new ConfigDescription(
                    "The volume of the card screen's sounds, from 0 to 100. They go through the game's UI audio, so its master volume applies too.",
                    new AcceptableValueRange<int>(0, 100)));
            // Applied once now and again after any setting in this config file changes, so
            // interface edits take effect while running.
            ApplyFeel();
            config.SettingChanged += (_, _) => ApplyFeel();
            for (int file = 0; file < Files; file++)
            {
                Picks[file] = config.Bind($"File {file + 1}", "Card picks", 1,
                    "0: the host picks the quota cards. 1: the crew votes, and the most votes wins.");
            }
            // The labels follow the values in the descriptions' order, so "Host picks" is 0 and
            // "Crew votes" is 1. The lambda gives RulesApi the entry for a file index.
            BaconGameRules.RulesApi.AddChoice("QUOTA CARDS (CALVOTEC)", "Card picks",
                "Who picks the quota cards: the host alone, or the whole crew by vote. " +
                "A vote ends when everyone has voted or after 30 seconds " +
                "(15 for the face-down mystery cards), and a tie is drawn at random.",
                file => Picks[file], "Host picks", "Crew votes");

            for (int file = 0; file < Files; file++)
            {
                Mystery[file] = config.Bind($"File {file + 1}", "Mystery cards", 1,
                    "1: a mystery card follows each reward card. 0: no mystery cards, only the reward card.");
            }
            BaconGameRules.RulesApi.AddChoice("QUOTA CARDS (CALVOTEC)", "Mystery cards",
                "On: after the reward card the crew picks a mystery card blind, anything from a " +
                "Doomed debuff to a Miracle buff. Off: only the reward card, and the debuffs " +
                "already in the run stay.",
                file => Mystery[file], "Off", "On");

            for (int file = 0; file < Files; file++)
            {
                Bailouts[file] = config.Bind($"File {file + 1}", "Bailout", 1,
                    "1: the first time a run misses the deadline, the crew chooses before the firing: the bailout, a full quota period more for the same quota with a Doomed debuff, or the firing. 0: a missed deadline fires the crew as usual.");
            }
            BaconGameRules.RulesApi.AddChoice("QUOTA CARDS (CALVOTEC)", "Bailout",
                "On: the first time a run misses the deadline, the crew chooses before the firing, " +
                "the way it picks the quota cards. The bailout moves the deadline a full quota " +
                "period out, for the same quota with what was sold still counting, and brings a " +
                "Doomed debuff. Or the crew takes the firing. Once a run. Off: a missed deadline " +
                "fires the crew as usual.",
                file => Bailouts[file], "Off", "On");

            for (int file = 0; file < Files; file++)
            {
                // 0 means by tier, which InteriorsByTier reads as true; 1 leaves the mods' own
                // chances.
                RampUp[file] = config.Bind($"File {file + 1}", "Custom interiors", 0,
                    "0: by moon tier: the higher the moon's tier, the less the game's own Facility, Mansion and Mineshaft (and their expanded versions) come up, none on tier 4, and the more the other interiors' chances even out. 1: every interior at its mods' own chance.");
            }
            BaconGameRules.RulesApi.AddChoice("QUOTA CARDS (CALVOTEC)", "Custom interiors",
                "By moon tier: the free moons get every interior at its mods' own chance. Each tier " +
                "up, the game's own Facility, Mansion and Mineshaft and their expanded versions come " +
                "up less (70%, 40%, 15%, then not at all on tier 4), and the other interiors' chances " +
                "even out, so rare ones come up about as often as the rest. Mods' own: every interior " +
                "at its mods' own chance.",
                file => RampUp[file], "By moon tier", "Mods' own");

            for (int file = 0; file < Files; file++)
            {
                Expanded[file] = config.Bind($"File {file + 1}", "Expanded interiors", 2,
                    "With Wesley's Expanded Facility and Expanded Mineshaft installed, the game's own interiors with more rooms. 2: they get all of each moon's Facility and Mineshaft chance, so the game's own versions don't come up. 1: they get half of it on the first quota, falling to 15% from the sixth. 0: their chances as the mods set them.");
            }
            // Three labels for the values 0, 1 and 2, in the same order as the entry's
            // description.
            BaconGameRules.RulesApi.AddChoice("QUOTA CARDS (CALVOTEC)", "Expanded interiors",
                "With Expanded Facility and Expanded Mineshaft installed: the game's own interiors with more rooms. Replace gives them all of each moon's Facility and Mineshaft chance, so the game's own versions don't come up. Follow the run gives them half of it on the first quota, falling to 15% from the sixth. Mods' own: their chances as the mods set them.",
                file => Expanded[file], "Mods' own", "Follow the run", "Replace");

        }

        internal static bool Votes
        {
            get
            {
                int file = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.saveFileNum : -1;
                // Outside a valid file this is false, unlike the other rules, which default on. In
                // a file, only exactly 1 means the crew votes.
                return file >= 0 && file < Files && Picks[file].Value == 1;
            }
        }

        internal static bool MysteryCards
        {
            get
            {
                int file = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.saveFileNum : -1;
                // Defaults on outside a valid file; in a file, only exactly 1 turns mystery cards
                // on.
                return file < 0 || file >= Files || Mystery[file].Value == 1;
            }
        }

        internal static int ExpandedInteriors
        {
            get
            {
                int file = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.saveFileNum : -1;
                // The clamp keeps hand-edited values in range, so 5 reads as 2; with no valid file
                // the result is 2.
                return file >= 0 && file < Files ? Mathf.Clamp(Expanded[file].Value, 0, 2) : 2;
            }
        }

        internal static bool InteriorsByTier
        {
            get
            {
                int file = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.saveFileNum : -1;
                // Defaults on outside a valid file; in a file only 0 means by tier, so any other
                // value means the mods' own chances.
                return file < 0 || file >= Files || RampUp[file].Value == 0;
            }
        }

        private static void ApplyFeel()
        {
            Fx.Mode = _animations.Value;
            // The volume is clamped, then scaled to 0–1, so 70 gives 0.7 and 150 gives 1.
            Sfx.Volume = Mathf.Clamp(_volume.Value, 0, 100) / 100f;
        }

        internal static bool BailoutVote
        {
            get
            {
                int file = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.saveFileNum : -1;
                // Defaults on outside a valid file; in a file, only exactly 1 turns the bailout
                // vote on.
                return file < 0 || file >= Files || Bailouts[file].Value == 1;
            }
        }
    }
}
