/*
 * Starts the plugin. Awake keeps the logger, then applies each class's Harmony patches one type at
 * a time so a failing class doesn't stop the rest. After that it binds settings and registers
 * effects, gates, store patches and the links to other plugins. RpgLink reaches the optional
 * "baconrpg" plugin only through NoInlining wrappers inside try blocks, so a missing assembly
 * fails only inside those methods. Runner is a single GameObject whose Update ticks the host, card
 * screen, HUD and both effect players every frame, logging each failing tick once.
 */
using DradeBex;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CalvoTec
{
    /// <summary>
    /// BepInEx loads hard dependencies first and won't load this plugin without them; soft ones
    /// only set load order when present.
    /// </summary>
    [BepInPlugin(Guid, "CalvoTec", Version)]
    [BepInDependency("bacongamerules", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("baconrpg", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.malco.lethalcompany.moreshipupgrades",
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BMX.LobbyCompatibility", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("x753.Mimics", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("x753.Peepers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("baconterminal", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "calvotec";
        internal const string Version = "1.7.2";
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Harmony harmony = new Harmony(Guid);
            foreach (Type type in new[] { typeof(Host), typeof(Client), typeof(Store),
                typeof(Gates), typeof(Moons), typeof(Hud), typeof(Interiors), typeof(Bailout), typeof(PlayerEffects) })
            {
                try { harmony.PatchAll(type); }
                catch (Exception e) { Log.LogWarning($"{type.Name} failed: {e}"); }
            }
            Settings.Bind(Config);
            Effects.Register();
            Gates.Register(harmony);
            Store.PatchFormatter(harmony);
            Store.PatchScanner(harmony);
            RpgLink.Register();
            LguLink.Register();
            CompatibilityLink.Register();
            TerminalLink.Register();
            Log.LogInfo($"CalvoTec {Version} loaded");
        }
    }

    internal static class RpgLink
    {
        internal const string Guid = "baconrpg";

        /// <summary>
        /// Set from the chainloader's plugin list in Register; every other RpgLink call checks it
        /// or CanGive first.
        /// </summary>
        internal static bool Installed;
        internal static bool CanGive;

        /// <summary>
        /// AddFactor runs unguarded once the plugin is found. The gates are added inside a try and
        /// only logged on failure. CanGive comes from a reflection probe and is false on any error.
        /// </summary>
        internal static void Register()
        {
            Installed = Chainloader.PluginInfos.ContainsKey(Guid);
            if (!Installed) return;
            AddFactor();
            try { AddGates(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"RpgLink: this BaconRPG is older than 1.1.0, so the cards' screen and scanner don't reach it: {e.Message}");
            }
            try { CanGive = HasGive(); } catch (Exception) { CanGive = false; }
            if (!CanGive)
                Plugin.Log.LogInfo(
                    "RpgLink: this BaconRPG is older than 1.4.0, so no Free XP or Skill point cards");
        }

        // The seams arrived in BaconRPG 1.1; the giving ones in 1.4.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasGive()
            => typeof(BaconRPG.RpgApi).GetMethod("GiveXp") != null
            && typeof(BaconRPG.RpgApi).GetMethod("GivePoints") != null;

        internal static void GiveXp(int xp, string label)
        {
            // Silently skipped when the give methods weren't found; a failing call is logged and
            // not rethrown.
            if (!CanGive) return;
            try { GiveXpNow(xp, label); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"RpgLink: the free XP failed: {e.Message}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GiveXpNow(int xp, string label) => BaconRPG.RpgApi.GiveXp(xp, label);

        internal static void GivePoints(int points, string label)
        {
            if (!CanGive) return;
            try { GivePointsNow(points, label); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"RpgLink: the skill points failed: {e.Message}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GivePointsNow(int points, string label)
            => BaconRPG.RpgApi.GivePoints(points, label);

        /// <summary>
        /// The XP multiplier read by the RPG plugin is 1 plus the summed percentages, so XpBoost 10
        /// and HazardPay 15 give 1.25.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddFactor()
            => BaconRPG.RpgApi.AddXpFactor(
                () => 1f + (Effects.XpBoost + Effects.HazardPay) / 100f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddGates()
        {
            // Reports busy whenever Client.Run.Step isn't 0.
            BaconRPG.RpgApi.AddBusyGate(() => Client.Run.Step != 0);
            BaconRPG.RpgApi.AddScanFactor(() => Effects.ScanFactor);
        }

        /// <summary>
        /// Set after the first failed log call, so later calls skip the RPG plugin entirely.
        /// </summary>
        private static bool _noLog;

        internal static void Log(string text)
        {
            if (!Installed || _noLog) return;
            try { LogNow(text); }
            catch (Exception) { _noLog = true; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogNow(string text) => BaconRPG.RpgApi.Log(text);
    }

    internal class Runner : MonoBehaviour
    {
        private static Runner _instance;

        /// <summary>
        /// Calling it again does nothing while the instance exists. Sfx is attached to the runner's
        /// transform.
        /// </summary>
        internal static void Create()
        {
            if (_instance != null) return;
            _instance = new GameObject("CalvoTec").AddComponent<Runner>();
            Sfx.Attach(_instance.transform);
        }

        /// <summary>
        /// Each tick is wrapped on its own, so one that throws doesn't stop the others in the same
        /// frame.
        /// </summary>
        private void Update()
        {
            Step(Host.Tick);
            Step(CardScreen.Tick);
            Step(Hud.Tick);
            Step(Fx.Tick);
            Step(Sfx.Tick);
        }

        /// <summary>
        /// Holds "Type.Method" keys, so a failing step is logged on its first failure only and
        /// retried quietly every frame after.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        private static void Step(System.Action step)
        {
            try { step(); }
            catch (Exception e)
            {
                string where = step.Method.DeclaringType?.Name + "." + step.Method.Name;
                if (Reported.Add(where))
                    Plugin.Log.LogWarning($"{where} failed: {e}");
            }
        }
    }
}
