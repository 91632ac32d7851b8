/*
 * Keeps gated add-on content out of rounds on the host until the crew holds the matching card.
 * Tables tie each card id to a plugin guid, a plugin display name, enemy names or weather names,
 * and custom gates come from CardsCustom. Apply sweeps every loaded EnemyType when a sweep is due,
 * caches each gated type with its card in Known, remembers its own spawningDisabled in Original,
 * and then rewrites spawningDisabled on every pass. Scene changes, RebuildCustomGates and Reset
 * mark a sweep due; otherwise one runs every LookEvery seconds. Gated traps are held for one
 * SpawnMapObjects call by swapping their spawn curve in a prefix and restoring it in a finalizer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTec
{
    /// <summary>Which mods own the card ids. A monster, trap or weather of a gated mod stays out of the run
    /// until the crew has drawn its card.</summary>
    [HarmonyPatch]
    internal static class Gates
    {
        /// <summary>
        /// Kept as constants because Register and Apply test for these plugins directly, besides
        /// their use in the Mods table.
        /// </summary>
        internal const string MimicsGuid = "x753.Mimics";
        internal const string PeepersGuid = "x753.Peepers";

        // Plugin guids, by card id.
        private static readonly Dictionary<string, string> Mods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["peepers"]   = PeepersGuid,
            ["mimics"]    = MimicsGuid,
            ["lockers"]   = "com.zealsprince.locker",
            ["elements"]  = "voxx.LethalElementsPlugin",
            ["snail"]     = "ImmortalSnail",
            ["legend"]    = "zigzag.legendweathers",
            ["wildlife"]  = "com.github.biodiversitylc.Biodiversity",
        };

        // Enemy names, by card id.
        private static readonly Dictionary<string, string[]> Monsters = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["peepers"]   = new[] { "Peeper" },
            ["lockers"]   = new[] { "Locker" },
            ["snail"]     = new[] { "ImmortalSnail" },
            ["wildlife"]  = new[] { "Aloe", "Ogopogo", "Vermin", "Boom bird", "Coil Crab", "Rock" },
        };

        // Biodiversity AI types that aren't gated.
        private static readonly HashSet<string> NeutralBiodiversityAI = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LeafBoyAI", "LeafyBoiAI", "FungiAI", "PrototaxAI",
        };

        // Weather names, by card id.
        private static readonly Dictionary<string, string[]> Weathers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["wesley"]   = new[] { "Hurricane", "Minefield", "Earthquakes", "Forsaken", "Hallowed" },
            ["elements"] = new[] { "Heatwave", "Solar Flare", "Blizzard", "Snowfall", "Toxic Smog", "Eclipsed Flare", "Aurora Borealis", "Solar Flare > Heatwave", "Snowfall > Rainy" },
            ["legend"]   = new[] { "Majora Moon", "Blood Moon" },
        };

        // Plugin display names whose assembly holds the monsters and traps, by card id.
        private static readonly Dictionary<string, string> MonsterMods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["surfaced"] = "Surfaced",
        };

        // The gates read from the custom gate file.
        private static readonly List<CardsCustom.CustomGateDef> ActiveCustomGates = new List<CardsCustom.CustomGateDef>();

        // Each gated enemy's own spawningDisabled, remembered the first time it comes up.
        private static readonly Dictionary<EnemyType, bool> Original = new Dictionary<EnemyType, bool>();

        // The gate of each trap prefab. null caches a miss.
        private static readonly Dictionary<GameObject, string> TrapGates = new Dictionary<GameObject, string>();

        // A curve that's flat at 0, put in place of a held-back trap's numberToSpawn.
        private static readonly AnimationCurve NoTraps = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(1f, 0f));

        // Once per trap prefab, not per level.
        private static readonly HashSet<string> AnnouncedTraps = new HashSet<string>();

        // Set once the Mimics weights couldn't be written, so it isn't tried again.
        private static bool _mimicsFailed;

        // Seconds between sweeps over every enemy type.
        private const float LookEvery = 60f;

        // The last sweep's hits, reapplying the roll without the walk.
        private static readonly List<KeyValuePair<EnemyType, string>> Known = new List<KeyValuePair<EnemyType, string>>();

        // A sweep is due after a scene change or a rebuild of the custom gates.
        private static bool _lookDue = true;
        /// <summary>
        /// Realtime when the interval sweep comes due; each sweep sets it LookEvery seconds ahead.
        /// It starts at zero, but _lookDue already forces the first sweep.
        /// </summary>
        private static float _nextLook;

        /// <summary>Takes the custom gates again; the trap cache and the sweep start over.</summary>
        internal static void RebuildCustomGates()
        {
            // The gates are copied into this list, so later changes to CardsCustom.CustomGates
            // take effect only at the next rebuild.
            ActiveCustomGates.Clear();
            ActiveCustomGates.AddRange(CardsCustom.CustomGates);
            // Cached trap answers, misses included, may depend on the old custom gates, so all are
            // dropped. Original is kept, so each enemy's remembered setting survives a rebuild.
            TrapGates.Clear();
            // Enemy gates aren't cached per type; the next Apply walks every EnemyType again with
            // the new gates.
            _lookDue = true;
        }

        /// <summary>Is this card's thing here on this client? False when the gates are off.</summary>
        internal static bool Has(string id)
        {
            if (!Settings.EnableContentGates) return false;
            string plugin;
            // The tables are tried in order and the first one holding the id decides, even when
            // its answer is false: an id in Mods is judged only by its guid being loaded.
            if (Mods.TryGetValue(id, out plugin)) return Chainloader.PluginInfos.ContainsKey(plugin);
            string modAssembly;
            if (MonsterMods.TryGetValue(id, out modAssembly)) return AssemblyOf(modAssembly) != null;
            string[] weathers;
            // Weather-only ids such as wesley, absent from Mods and MonsterMods, land here and
            // count as present once any of their weathers is registered.
            if (Weathers.TryGetValue(id, out weathers)) return WeatherLink.HasAnyRegistered(weathers);
            // Custom gates come last, so a custom id that repeats a built-in one never reaches
            // here; among duplicated custom ids the first in the list wins.
            foreach (CardsCustom.CustomGateDef cg in ActiveCustomGates)
                if (string.Equals(cg.Id, id, StringComparison.OrdinalIgnoreCase)) return HasCustomGate(cg);
            return false;
        }

        /// <summary>Is a custom gate's thing here — by plugin guid, plugin name, weather or enemy?</summary>
        internal static bool HasCustomGate(CardsCustom.CustomGateDef cg)
        {
            if (cg == null || !Settings.EnableContentGates) return false;
            // A set guid settles the answer on its own; PluginName is then not looked at, even
            // when the guid isn't loaded.
            if (!string.IsNullOrEmpty(cg.PluginGuid)) return Chainloader.PluginInfos.ContainsKey(cg.PluginGuid);
            if (!string.IsNullOrEmpty(cg.PluginName)) return AssemblyOf(cg.PluginName) != null;
            // A weather miss falls through to the enemy check rather than returning false, so a
            // gate naming both weathers and enemies is present if either is found.
            if (cg.Weathers != null && cg.Weathers.Length != 0 && WeatherLink.HasAnyRegistered(cg.Weathers)) return true;
            // FindObjectsOfTypeAll also returns loaded assets that aren't in any scene, so an
            // enemy can count here before one has spawned.
            if (cg.Enemies != null && cg.Enemies.Length != 0)
                foreach (EnemyType type in Resources.FindObjectsOfTypeAll<EnemyType>())
                    if (type != null && MatchesAny(type.enemyName, cg.Enemies)) return true;
            return false;
        }

        private static bool MatchesAny(string value, string[] list)
        {
            // Matching is whole-string and case-insensitive: "coil crab" matches "Coil Crab",
            // "Coil" does not. A null list or an empty value matches nothing.
            if (string.IsNullOrEmpty(value) || list == null) return false;
            for (int i = 0; i < list.Length; i++)
                if (string.Equals(value, list[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The assembly of the first loaded plugin whose display name is pluginName, or null.</summary>
        private static Assembly AssemblyOf(string pluginName)
        {
            if (string.IsNullOrEmpty(pluginName)) return null;
            // Enumeration order decides between plugins sharing a display name; a plugin with no
            // Instance is skipped and so reads as absent.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (info?.Metadata != null
                    && string.Equals(info.Metadata.Name, pluginName, StringComparison.OrdinalIgnoreCase)
                    && info.Instance != null)
                    return info.Instance.GetType().Assembly;
            return null;
        }

        /// <summary>The assembly of the plugin with exactly this guid, or null when it isn't installed.</summary>
        private static Assembly AssemblyByGuid(string guid)
        {
            PluginInfo info;
            // Unlike AssemblyOf this looks the guid up as a PluginInfos key instead of comparing
            // names, and answers null for an empty guid, an unknown one or one without an
            // Instance.
            return !string.IsNullOrEmpty(guid)
                && Chainloader.PluginInfos.TryGetValue(guid, out info) && info?.Instance != null
                ? info.Instance.GetType().Assembly : null;
        }

        /// <summary>Which gate keeps this enemy off the rolls, or null when none does.</summary>
        private static string GateOf(EnemyType type)
        {
            if (type == null) return null;

            // Matched by name before the assembly.
            foreach (KeyValuePair<string, string[]> pair in Monsters)
                if (MatchesAny(type.enemyName, pair.Value)) return pair.Key;

            // The assembly declaring the prefab's EnemyAI ties the enemy to the plugin that
            // shipped it; an enemy without a prefab or AI skips the assembly checks and can only
            // be matched by name.
            EnemyAI ai = type.enemyPrefab != null ? type.enemyPrefab.GetComponent<EnemyAI>() : null;
            Assembly assembly = ai != null ? ai.GetType().Assembly : null;
            if (assembly != null)
            {
                // Biodiversity's AI is gated unless it's one of the neutral types.
                Assembly biodiversity = AssemblyOf("Biodiversity") ?? AssemblyByGuid("com.github.biodiversitylc.Biodiversity");
                // A neutral Biodiversity type returns null right here, so neither MonsterMods nor
                // a custom gate can claim it later; every other AI class from that assembly gets
                // the wildlife card even when its enemyName isn't in Monsters.
                if (biodiversity != null && assembly == biodiversity)
                    return NeutralBiodiversityAI.Contains(ai.GetType().Name) ? null : "wildlife";

                // Each display name is resolved against the loaded plugins on every call; when
                // that plugin is missing the lookup is null and can't match.
                foreach (KeyValuePair<string, string> pair in MonsterMods)
                    if (assembly == AssemblyOf(pair.Value)) return pair.Key;
            }

            // A custom gate names its enemies, or else owns them by its plugin's assembly.
            foreach (CardsCustom.CustomGateDef cg in ActiveCustomGates)
                if (cg.Enemies != null && cg.Enemies.Length > 0)
                {
                    // A gate listing enemies claims only those names; a gate with no enemy list
                    // claims every enemy whose AI comes from its plugin, found by guid first, then
                    // by display name. The first matching gate wins.
                    if (MatchesAny(type.enemyName, cg.Enemies)) return cg.Id;
                }
                else if (assembly != null && assembly == (AssemblyByGuid(cg.PluginGuid) ?? AssemblyOf(cg.PluginName)))
                    return cg.Id;
            return null;
        }

        /// <summary>Which gate keeps this trap prefab off the rolls, or null when none does. Cached per prefab.</summary>
        private static string GateOf(GameObject trap)
        {
            if (trap == null) return null;
            string cached;
            // A cached null is returned too, so a prefab with no gate is scanned once until
            // RebuildCustomGates clears the cache.
            if (TrapGates.TryGetValue(trap, out cached)) return cached;

            string gate = null;
            foreach (KeyValuePair<string, string> pair in MonsterMods)
            {
                Assembly assembly = AssemblyOf(pair.Value);
                if (assembly == null) continue;
                // The true argument includes inactive children, so a trap whose script sits on a
                // disabled child still counts.
                foreach (MonoBehaviour behaviour in trap.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour != null && behaviour.GetType().Assembly == assembly) { gate = pair.Key; break; }
                if (gate != null) break;
            }

            // A custom gate's trap is named by the prefab, or owned by a plugin-only gate's assembly.
            if (gate == null)
                foreach (CardsCustom.CustomGateDef cg in ActiveCustomGates)
                {
                    // A gate with a Traps list judges the prefab by name only; the assembly scan
                    // below applies just to a gate listing no enemies, weathers or traps, so a
                    // weather-only gate never claims traps.
                    if (cg.Traps != null && cg.Traps.Length > 0 && MatchesAny(trap.name, cg.Traps))
                        gate = cg.Id;
                    else if ((cg.Enemies == null || cg.Enemies.Length == 0)
                        && (cg.Weathers == null || cg.Weathers.Length == 0)
                        && (cg.Traps == null || cg.Traps.Length == 0))
                    {
                        // Guid before display name, as for enemies; a gate with neither set
                        // resolves to no assembly and claims nothing here.
                        Assembly assembly = AssemblyByGuid(cg.PluginGuid) ?? AssemblyOf(cg.PluginName);
                        if (assembly != null)
                            foreach (MonoBehaviour behaviour in trap.GetComponentsInChildren<MonoBehaviour>(true))
                                if (behaviour != null && behaviour.GetType().Assembly == assembly) { gate = cg.Id; break; }
                    }
                    if (gate != null) break;
                }

            // Hits and misses alike are stored, keyed by the prefab object.
            TrapGates[trap] = gate;
            return gate;
        }

        /// <summary>Is this weather kept off the cycle until its card is drawn?</summary>
        internal static bool IsWeatherBlocked(string weatherName)
        {
            // With the gates off no weather is blocked, and an empty name never is.
            if (!Settings.EnableContentGates || string.IsNullOrEmpty(weatherName)) return false;
            // A weather is blocked when any gate naming it lacks its card, so a weather listed
            // under two cards needs both.
            foreach (KeyValuePair<string, string[]> pair in Weathers)
                if (!On(pair.Key) && MatchesAny(weatherName, pair.Value)) return true;
            foreach (CardsCustom.CustomGateDef cg in ActiveCustomGates)
                if (!On(cg.Id) && cg.Weathers != null && cg.Weathers.Length > 0 && MatchesAny(weatherName, cg.Weathers)) return true;
            return false;
        }

        /// <summary>Has this client drawn (and not lost) the card?</summary>
        private static bool On(string id)
        {
            // Gates off make every card count as drawn, letting everything through. Apply runs
            // only on the host, so there the host's own count decides.
            return !Settings.EnableContentGates || Client.Run.Count(id) > 0;
        }

        /// <summary>A scene change makes the next pass sweep again; when Peepers is installed, its hourly
        /// spawner is held until the peepers card is drawn.</summary>
        internal static void Register(Harmony harmony)
        {
            // These handlers only mark a sweep due; the walk waits for the next Apply on the host.
            SceneManager.sceneLoaded += (scene, mode) => _lookDue = true;
            SceneManager.sceneUnloaded += scene => _lookDue = true;
            // Without Peepers the scene hooks are still added; only the spawner patch is skipped.
            if (!Chainloader.PluginInfos.ContainsKey(PeepersGuid)) return;

            // Found by type and method name at runtime, so this code needs no compile-time
            // reference to the other plugin; null means it couldn't be found.
            MethodInfo spawner = AccessTools.Method(AccessTools.TypeByName("LCPeeper.RoundManagerPatch"), "AdvanceHourAndSpawnNewBatchOfEnemiesPatch");
            if (spawner == null)
            {
                Plugin.Log.LogWarning("Gates: Peepers is installed but its hourly spawner wasn't found, so Peepers can show up without their card");
                return;
            }
            try
            {
                // PeepersHour returns false while the card is missing, and a prefix returning
                // false makes Harmony skip the spawner's body.
                harmony.Patch(spawner, new HarmonyMethod(typeof(Gates), nameof(PeepersHour)));
                Plugin.Log.LogInfo("Gates: Peepers' hourly spawner waits for the peepers card too");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gates: couldn't hold Peepers' spawner: " + e.Message);
            }
        }

        // Prefix on Peepers' hourly spawner: it runs only once this client has the peepers card.
        private static bool PeepersHour() => On("peepers");

        // Forgets the last sweep, so the next pass looks again.
        internal static void Reset()
        {
            Known.Clear();
            _lookDue = true;
        }

        internal static void Apply()
        {
            Apply(true);
        }

        /// <summary>On the host: sweeps the enemy types when asked, due or past the interval, then sets each
        /// gated enemy's spawning, announces gated traps and sets the Mimics weights.</summary>
        internal static void Apply(bool look)
        {
            // Only the host writes spawning flags and weights; elsewhere the call returns here
            // with the sweep state untouched.
            if (!Host.IsHost) return;

            float now = Time.realtimeSinceStartup;
            // A forced call, the due flag or the interval each start a full sweep; otherwise Known
            // is reused. A sweep at 100 s sets the next for 160 s, so a call at 130 s just
            // reapplies.
            if (look || _lookDue || now >= _nextLook)
            {
                _lookDue = false;
                _nextLook = now + LookEvery;
                // Known is rebuilt from scratch, so a type no longer gated or no longer loaded
                // drops out of it.
                Known.Clear();
                foreach (EnemyType type in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (type == null) continue;
                    string gate = GateOf(type);
                    if (gate == null) continue;
                    // Remembered only the first time, before this code has changed it; reading it
                    // later would take the gated true as the enemy's own setting. Original is
                    // never cleared.
                    if (!Original.ContainsKey(type))
                    {
                        Original[type] = type.spawningDisabled;
                        Plugin.Log.LogInfo("Gates: " + type.enemyName + " waits for the " + gate + " card");
                    }
                    Known.Add(new KeyValuePair<EnemyType, string>(type, gate));
                }
            }

            // Disabled means no card, or disabled on its own: without the card true; with it the
            // remembered value, so an enemy off by itself stays off. Destroyed types compare null
            // and are skipped.
            foreach (KeyValuePair<EnemyType, string> pair in Known)
                if (pair.Key != null)
                    pair.Key.spawningDisabled = !On(pair.Value) || Original[pair.Key];

            StartOfRound round = StartOfRound.Instance;
            // This loop only logs, the traps are held in HoldTraps; walking every level also fills
            // TrapGates ahead of landing.
            if (round != null && round.levels != null)
                foreach (SelectableLevel level in round.levels)
                {
                    if (level == null || level.indoorMapHazards == null) continue;
                    foreach (IndoorMapHazard hazard in level.indoorMapHazards)
                    {
                        string gate = GateOf(hazard?.hazardType?.prefabToSpawn);
                        // Keyed on the prefab name, so each gated trap is logged once per session
                        // however many levels use it.
                        if (gate != null && AnnouncedTraps.Add(hazard.hazardType.prefabToSpawn.name))
                            Plugin.Log.LogInfo("Gates: the " + hazard.hazardType.prefabToSpawn.name + " trap waits for the " + gate + " card");
                    }
                }

            // After a failed write the weights are left alone for the session; a missing networker
            // isn't a failure and is retried next pass.
            if (Chainloader.PluginInfos.ContainsKey(MimicsGuid) && !_mimicsFailed)
            {
                try
                {
                    SetMimics(On("mimics"));
                }
                catch (Exception e)
                {
                    _mimicsFailed = true;
                    Plugin.Log.LogWarning("Gates: couldn't set the Mimics spawn weights: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A forced sweep before StartGame runs, so the flags are current when the round begins.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        private static void Landing() => Apply();

        // Before the map objects spawn, a gated trap whose card isn't drawn gets a flat zero curve.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        private static void HoldTraps(RoundManager __instance, out List<KeyValuePair<IndoorMapHazard, AnimationCurve>> __state)
        {
            // __state carries the original curves to PutTrapsBack; it stays null when nothing is
            // held.
            __state = null;
            IndoorMapHazard[] hazards = __instance.currentLevel != null ? __instance.currentLevel.indoorMapHazards : null;
            // Priority.First runs this ahead of other prefixes on SpawnMapObjects, so they already
            // see the zero curve.
            if (!Host.IsHost || hazards == null || !Settings.EnableContentGates) return;

            foreach (IndoorMapHazard hazard in hazards)
            {
                string gate = GateOf(hazard?.hazardType?.prefabToSpawn);
                // A trap with no gate, or whose card is held, keeps its curve.
                if (gate == null || On(gate)) continue;
                if (__state == null) __state = new List<KeyValuePair<IndoorMapHazard, AnimationCurve>>();
                __state.Add(new KeyValuePair<IndoorMapHazard, AnimationCurve>(hazard, hazard.numberToSpawn));
                // The original curve is stored first; every held hazard then shares the one
                // NoTraps curve, zero at both its keys.
                hazard.numberToSpawn = NoTraps;
            }

            if (__state != null)
                Plugin.Log.LogInfo("Gates: held back "
                    + string.Join(", ", __state.ConvertAll(pair => pair.Key.hazardType.prefabToSpawn.name))
                    + " on " + __instance.currentLevel.PlanetName + ", waiting for their card");
        }

        // After the map objects spawn (or fail to), the held-back curves go back.
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        private static void PutTrapsBack(List<KeyValuePair<IndoorMapHazard, AnimationCurve>> __state)
        {
            // Null when nothing was held or the prefix returned early, as on a client.
            if (__state == null) return;
            // As a finalizer this runs even when SpawnMapObjects throws, so the zero curve doesn't
            // stay on the level into later rounds. Priority.Last puts it after other finalizers.
            foreach (KeyValuePair<IndoorMapHazard, AnimationCurve> pair in __state)
                pair.Key.numberToSpawn = pair.Value;
        }

        // Kept out of line so the Mimics assembly is only touched when it's installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetMimics(bool on)
        {
            // Null while the networker isn't up yet; the next Apply tries again.
            Mimics.MimicNetworker networker = Mimics.MimicNetworker.Instance;
            if (networker == null) return;
            // Read fresh on each call; with fewer than six entries the index throws and Apply
            // stops further attempts.
            int[] rates = Mimics.Mimics.SpawnRates;
            // Without the card all weight goes to SpawnWeight0 and the dynamic rate is off; with
            // it the plugin's own rates and dynamic setting are copied back slot by slot.
            networker.SpawnWeight0.Value = on ? rates[0] : 1;
            networker.SpawnWeight1.Value = on ? rates[1] : 0;
            networker.SpawnWeight2.Value = on ? rates[2] : 0;
            networker.SpawnWeight3.Value = on ? rates[3] : 0;
            networker.SpawnWeight4.Value = on ? rates[4] : 0;
            networker.SpawnWeightMax.Value = on ? rates[5] : 0;
            networker.SpawnRateDynamic.Value = on && Mimics.Mimics.DynamicSpawnRate;
        }
    }
}
