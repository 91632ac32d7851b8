/*
 * Decides, on the host, whether content from other installed plugins may appear, based on which
 * cards the current run holds. Each gate id is matched to a plugin by GUID, by plugin display
 * name, or by registered weather names. Apply rescans the loaded enemy types, keeps each gated
 * one's spawningDisabled tied to its card, and sets the Mimics spawn weights. The Harmony patches
 * zero the spawn curves of gated traps for the length of SpawnMapObjects, skip the peepers hourly
 * spawner, and drop the weight of gated weathers. All state is static and shared by Apply and the
 * patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using WeatherRegistry;
using WeatherRegistry.Enums;

namespace CalvoTec
{
    [HarmonyPatch]
    internal static class Gates
    {
        /// <summary>
        /// Plugin GUIDs, compared against the keys of Chainloader.PluginInfos.
        /// </summary>
        internal const string MimicsGuid = "x753.Mimics";
        internal const string PeepersGuid = "x753.Peepers";
        /// <summary>
        /// Seconds between rescans of the loaded enemy types when nothing else asks for one.
        /// </summary>
        private const float LookEvery = 60f;

        /// <summary>
        /// Gate id to plugin GUID; Has checks these first.
        /// </summary>
        private static readonly Dictionary<string, string> Mods = new Dictionary<string, string>
        {
            ["peepers"] = PeepersGuid,
            ["mimics"] = MimicsGuid,
            ["lockers"] = "com.zealsprince.locker",
            ["elements"] = "voxx.LethalElementsPlugin",
            ["snail"] = "ImmortalSnail",
            ["legend"] = "zigzag.legendweathers",
            ["wildlife"] = "com.github.biodiversitylc.Biodiversity"
        };

        /// <summary>
        /// Gate id to the enemyName values that belong to it; GateOf(EnemyType) checks these before
        /// any assembly match.
        /// </summary>
        private static readonly Dictionary<string, string[]> Monsters = new Dictionary<string, string[]>
        {
            ["peepers"] = new[] { "Peeper" },
            ["lockers"] = new[] { "Locker" },
            ["snail"] = new[] { "ImmortalSnail" },
            ["wildlife"] = new[] { "Aloe", "Ogopogo", "Vermin", "Boom bird" }
        };

        /// <summary>
        /// Gate id to weather names; these ids count as installed when any of the names is
        /// registered, and Weight zeroes them while their card is missing.
        /// </summary>
        private static readonly Dictionary<string, string[]> Weathers = new Dictionary<string, string[]>
        {
            ["wesley"] = new[] { "Hurricane", "Minefield", "Earthquakes", "Forsaken", "Hallowed" },
            ["elements"] = new[] { "Heatwave", "Solar Flare", "Blizzard", "Snowfall", "Toxic Smog", "Eclipsed Flare", "Aurora Borealis", "Solar Flare > Heatwave", "Snowfall > Rainy" },
            ["legend"] = new[] { "Majora Moon", "Blood Moon" }
        };

        /// <summary>
        /// Gate id to plugin display name, used to find that plugin's assembly so enemies and traps
        /// can be matched by the assembly their behaviours come from.
        /// </summary>
        private static readonly Dictionary<string, string> MonsterMods = new Dictionary<string, string>
        {
            ["surfaced"] = "Surfaced"
        };

        /// <summary>
        /// Each gated enemy type's own spawningDisabled, recorded the first time it is seen, so
        /// gating never turns on an enemy that was already off.
        /// </summary>
        private static readonly Dictionary<EnemyType, bool> Original = new Dictionary<EnemyType, bool>();
        /// <summary>
        /// Cache per trap prefab, including a null result, so components are scanned once per
        /// prefab.
        /// </summary>
        private static readonly Dictionary<GameObject, string> TrapGates = new Dictionary<GameObject, string>();
        /// <summary>
        /// A curve that is 0 at both ends, put in place of a held trap's numberToSpawn so it spawns
        /// none.
        /// </summary>
        private static readonly AnimationCurve NoTraps = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f));
        /// <summary>
        /// Trap prefab names that have already been logged, so each is announced once.
        /// </summary>
        private static readonly HashSet<string> AnnouncedTraps = new HashSet<string>();
        /// <summary>
        /// Gated enemy types found by the last rescan with their gate id; Apply reapplies these on
        /// every call without a new scan.
        /// </summary>
        private static readonly List<KeyValuePair<EnemyType, string>> Known = new List<KeyValuePair<EnemyType, string>>();

        /// <summary>
        /// Set after the first exception from SetMimics, after which it is never tried again.
        /// </summary>
        private static bool _mimicsFailed;
        /// <summary>
        /// Starts true so the first Apply always scans; scene changes and Reset set it again.
        /// </summary>
        private static bool _lookDue = true;
        private static float _nextLook;

        /// <summary>
        /// Lookup order is GUID, then plugin name, then weather registry, so an id listed under
        /// weathers is installed only if one of its weathers is registered.
        /// </summary>
        internal static bool Has(string id)
        {
            if (Mods.TryGetValue(id, out string guid))
                return Chainloader.PluginInfos.ContainsKey(guid);
            if (MonsterMods.TryGetValue(id, out string pluginName))
                return AssemblyOf(pluginName) != null;
            return Registered(id);
        }

        /// <summary>
        /// Finds the assembly of a loaded plugin whose metadata name matches; returns null when
        /// none matches or its instance is not created yet.
        /// </summary>
        private static Assembly AssemblyOf(string pluginName)
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info?.Metadata != null && info.Metadata.Name == pluginName && info.Instance != null)
                    return info.Instance.GetType().Assembly;
            }
            return null;
        }

        /// <summary>
        /// Name lists win over assembly matching; for the assembly match, an enemy prefab without
        /// an EnemyAI component has no gate.
        /// </summary>
        private static string GateOf(EnemyType type)
        {
            foreach (KeyValuePair<string, string[]> entry in Monsters)
            {
                if (Array.IndexOf(entry.Value, type.enemyName) >= 0)
                    return entry.Key;
            }

            EnemyAI ai = type.enemyPrefab != null ? type.enemyPrefab.GetComponent<EnemyAI>() : null;
            if (ai == null)
                return null;

            foreach (KeyValuePair<string, string> mod in MonsterMods)
            {
                if (ai.GetType().Assembly == AssemblyOf(mod.Value))
                    return mod.Key;
            }
            return null;
        }

        /// <summary>
        /// Null prefabs have no gate; the first gate id whose assembly supplies any behaviour on
        /// the prefab or its children, inactive ones included, is cached and returned.
        /// </summary>
        private static string GateOf(GameObject trap)
        {
            if (trap == null)
                return null;
            if (TrapGates.TryGetValue(trap, out string known))
                return known;

            string gate = null;
            foreach (KeyValuePair<string, string> mod in MonsterMods)
            {
                Assembly assembly = AssemblyOf(mod.Value);
                if (assembly == null)
                    continue;
                foreach (MonoBehaviour behaviour in trap.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour != null && behaviour.GetType().Assembly == assembly)
                        gate = mod.Key;
                }
                if (gate != null)
                    break;
            }

            TrapGates[trap] = gate;
            return gate;
        }

        /// <summary>
        /// True only for ids in the weather table when at least one of their weather names is
        /// registered.
        /// </summary>
        private static bool Registered(string id)
        {
            return Weathers.TryGetValue(id, out string[] names)
                && WeatherManager.RegisteredWeathers.Exists(weather => weather != null && Array.IndexOf(names, weather.Name) >= 0);
        }

        /// <summary>
        /// A gate is open while the run holds at least one card with that id.
        /// </summary>
        private static bool On(string id)
        {
            return Client.Run.Count(id) > 0;
        }

        /// <summary>
        /// Scene loads and unloads force a rescan on the next Apply, since new enemy types may be
        /// loaded; only then is the peepers spawner looked up and patched.
        /// </summary>
        internal static void Register(Harmony harmony)
        {
            SceneManager.sceneLoaded += (scene, mode) => _lookDue = true;
            SceneManager.sceneUnloaded += scene => _lookDue = true;

            if (!Has("peepers"))
                return;

            MethodInfo spawner = AccessTools.Method(AccessTools.TypeByName("LCPeeper.RoundManagerPatch"), "AdvanceHourAndSpawnNewBatchOfEnemiesPatch");
            if (spawner == null)
            {
                Plugin.Log.LogWarning("Gates: Peepers is installed but its hourly spawner wasn't found, so Peepers can show up without their card");
                return;
            }

            try
            {
                // The prefix returns a bool, so Harmony skips the spawner whenever PeepersHour
                // returns false.
                harmony.Patch(spawner, new HarmonyMethod(typeof(Gates), nameof(PeepersHour)));
                Plugin.Log.LogInfo("Gates: Peepers' hourly spawner waits for the peepers card too");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Gates: couldn't hold Peepers' spawner: " + ex.Message);
            }
        }

        /// <summary>
        /// Lets the hourly spawner run only while the peepers card is held.
        /// </summary>
        private static bool PeepersHour()
        {
            return On("peepers");
        }

        /// <summary>
        /// Empties the cached list and forces the next Apply to scan again.
        /// </summary>
        internal static void Reset()
        {
            Known.Clear();
            _lookDue = true;
        }

        internal static void Apply()
        {
            Apply(true);
        }

        /// <summary>
        /// Host only. The scan runs when asked for, when a scene change or Reset flagged it, or
        /// once 60 seconds have passed; between scans only the cached list is reapplied.
        /// </summary>
        internal static void Apply(bool look)
        {
            if (!Host.IsHost)
                return;

            float now = Time.realtimeSinceStartup;
            if (look || _lookDue || now >= _nextLook)
            {
                _lookDue = false;
                _nextLook = now + LookEvery;
                Known.Clear();
                foreach (EnemyType type in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (type == null)
                        continue;
                    string gate = GateOf(type);
                    if (gate == null)
                        continue;
                    if (!Original.ContainsKey(type))
                    {
                        Original[type] = type.spawningDisabled;
                        Plugin.Log.LogInfo("Gates: " + type.enemyName + " waits for the " + gate + " card");
                    }
                    Known.Add(new KeyValuePair<EnemyType, string>(type, gate));
                }
            }

            foreach (KeyValuePair<EnemyType, string> pair in Known)
            {
                if (pair.Key != null)
                    pair.Key.spawningDisabled = !On(pair.Value) || Original[pair.Key];
            }

            // This pass only logs which traps are gated; the hold itself happens in HoldTraps.
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.levels != null)
            {
                foreach (SelectableLevel level in round.levels)
                {
                    if (level == null || level.indoorMapHazards == null)
                        continue;
                    foreach (IndoorMapHazard hazard in level.indoorMapHazards)
                    {
                        string gate = GateOf(hazard?.hazardType?.prefabToSpawn);
                        if (gate != null && AnnouncedTraps.Add(hazard.hazardType.prefabToSpawn.name))
                            Plugin.Log.LogInfo("Gates: the " + hazard.hazardType.prefabToSpawn.name + " trap waits for the " + gate + " card");
                    }
                }
            }

            // The Mimics weights are rewritten on every Apply while that plugin is installed,
            // until one attempt throws.
            if (Has("mimics") && !_mimicsFailed)
            {
                try
                {
                    SetMimics(On("mimics"));
                }
                catch (Exception ex)
                {
                    _mimicsFailed = true;
                    Plugin.Log.LogWarning("Gates: couldn't set the Mimics spawn weights: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs before StartGame so the gates match the cards right before a landing.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        private static void Landing()
        {
            Apply();
        }

        /// <summary>
        /// Priority 800 runs this early among prefixes, so other patches see the zeroed curves; the
        /// original curves go to __state for the finalizer.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        private static void HoldTraps(RoundManager __instance, out List<KeyValuePair<IndoorMapHazard, AnimationCurve>> __state)
        {
            __state = null;
            IndoorMapHazard[] hazards = __instance.currentLevel != null ? __instance.currentLevel.indoorMapHazards : null;
            if (!Host.IsHost || hazards == null)
                return;

            foreach (IndoorMapHazard hazard in hazards)
            {
                string gate = GateOf(hazard?.hazardType?.prefabToSpawn);
                // Traps with no gate, or whose card is held, are left alone.
                if (gate == null || On(gate))
                    continue;
                if (__state == null)
                    __state = new List<KeyValuePair<IndoorMapHazard, AnimationCurve>>();
                __state.Add(new KeyValuePair<IndoorMapHazard, AnimationCurve>(hazard, hazard.numberToSpawn));
                hazard.numberToSpawn = NoTraps;
            }

            if (__state != null)
            {
                string held = string.Join(", ", __state.ConvertAll(pair => pair.Key.hazardType.prefabToSpawn.name));
                Plugin.Log.LogInfo("Gates: held back " + held + " on " + __instance.currentLevel.PlanetName + ", waiting for their card");
            }
        }

        /// <summary>
        /// A finalizer with priority 0 runs late and even when SpawnMapObjects throws, so each held
        /// hazard gets its own curve back.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPriority(0)]
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        private static void PutTrapsBack(List<KeyValuePair<IndoorMapHazard, AnimationCurve>> __state)
        {
            if (__state == null)
                return;
            foreach (KeyValuePair<IndoorMapHazard, AnimationCurve> pair in __state)
                pair.Key.numberToSpawn = pair.Value;
        }

        /// <summary>
        /// References to the Mimics types are kept in their own method so they are only loaded when
        /// it is called, and a load failure surfaces inside the caller's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetMimics(bool on)
        {
            // Without the networker instance there is nothing to set yet; the next Apply tries
            // again.
            Mimics.MimicNetworker networker = Mimics.MimicNetworker.Instance;
            if (networker == null)
                return;

            int[] rates = Mimics.Mimics.SpawnRates;
            // With the card the configured rates are copied over; without it all weight goes to
            // the first slot and the rest, including the max slot and the dynamic rate, are off.
            networker.SpawnWeight0.Value = on ? rates[0] : 1;
            networker.SpawnWeight1.Value = on ? rates[1] : 0;
            networker.SpawnWeight2.Value = on ? rates[2] : 0;
            networker.SpawnWeight3.Value = on ? rates[3] : 0;
            networker.SpawnWeight4.Value = on ? rates[4] : 0;
            networker.SpawnWeightMax.Value = on ? rates[5] : 0;
            networker.SpawnRateDynamic.Value = on && Mimics.Mimics.DynamicSpawnRate;
        }

        /// <summary>
        /// Postfix on a weather's weight: a gated weather whose card is missing gets weight 0 and
        /// stops there.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Weather), "GetWeightWithOrigin")]
        private static void Weight(Weather __instance, ref (int, WeatherWeightType) __result)
        {
            foreach (KeyValuePair<string, string[]> entry in Weathers)
            {
                if (!On(entry.Key) && Array.IndexOf(entry.Value, __instance.Name) >= 0)
                {
                    __result.Item1 = 0;
                    return;
                }
            }

            float factor = Effects.WeatherFactor;
            // Factors up to 1.001 change nothing. Clear weather is never scaled; a weight of 40
            // with factor 1.5 becomes 60, capped at 100000.
            if (factor > 1.001f && __instance.Type != WeatherType.Clear)
                __result.Item1 = Mathf.RoundToInt(Mathf.Clamp(__result.Item1 * factor, 0f, 100000f));
        }
    }
}
