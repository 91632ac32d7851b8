using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoTec.Tests
{
    /// <summary>A fresh game folder and a fresh ship for each test, as the example sets it up.</summary>
    internal static class Ship
    {
        internal static GameHost Start(params string[] companions)
        {
            Fresh();
            return GameHost.Start(companions);
        }

        internal static void Fresh()
        {
            var folder = Path.Combine(Path.GetTempPath(), "calvotec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            lock (ManualLogSource.Written) ManualLogSource.Written.Clear();
            // Other mods' API registrations last as long as the game process; each test is a new one.
            foreach (var field in typeof(CardsCustom).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => f.Name.StartsWith("Api")))
                field.FieldType.GetMethod("Clear").Invoke(field.GetValue(null), null);
        }

        internal static string[] Log() { lock (ManualLogSource.Written) return ManualLogSource.Written.ToArray(); }

        internal static bool Logged(string part) => Log().Any(line => line.Contains(part));

        /// <summary>Sets a config entry as a player editing it in game would.</summary>
        internal static void Set<T>(GameHost ship, string section, string key, T value)
        {
            Assert.True(ship.Plugin.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry), key);
            entry.Value = value;
        }

        internal static void Stack(string id, int count) => Client.Run.Debuffs.Add(new Stack { Id = id, Count = count });

        /// <summary>Meets the quota and waits until the reward screen has dealt and flipped its cards.</summary>
        internal static void DealAndShow(GameHost ship)
        {
            ship.QuotaMet();
            ship.Frames(12f);
        }
    }
}
