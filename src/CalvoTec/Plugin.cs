/*
 * Entry point that detects optional companion mods, binds settings and loads custom card configs.
 * It then applies every Harmony patch under one Harmony ID before registering the optional
 * bridges.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace CalvoTec
{
    /// <summary>
    /// Soft dependencies only make this plugin load after those plugins when they are present; none
    /// of them is required.
    /// </summary>
    [BepInPlugin(Guid, "CalvoTec", Version)]
    [BepInDependency("bacongamerules", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("baconrpg", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BMX.LobbyCompatibility", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("x753.Mimics", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("x753.Peepers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("baconterminal", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "calvotec";
        internal const string Version = "2.0.0";
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            RulesLink.Detect();
            Settings.Bind(Config);
            CardsCustom.Load();
            var harmony = new Harmony(Guid);
            // Each class is patched on its own, so a failure in one is logged and the other
            // classes still get patched.
            foreach (var t in new[] { typeof(Host), typeof(Client), typeof(Store), typeof(Gates),
                                       typeof(Moons), typeof(Hud), typeof(Bailout), typeof(PlayerEffects) })
            {
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogWarning($"{t.Name} failed: {e}"); }
            }
            // These registrations run after the attribute patches and share the same Harmony
            // instance, so every patch carries the plugin's ID.
            RulesLink.RegisterFactors(harmony);
            LllLink.Register(harmony);
            WeatherLink.Register(harmony);
            Gates.Register(harmony);
            Store.PatchFormatter(harmony);
            Store.PatchScanner(harmony);
            RpgLink.Register();
            LguLink.Register();
            CompatibilityLink.Register();
            TerminalLink.Register();
            Log.LogInfo($"CalvoTec {Version} loaded (standalone-ready)");
        }
    }
}
