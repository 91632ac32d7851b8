using System;
using System.IO;
using System.Linq;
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
        }

        internal static string[] Log() { lock (ManualLogSource.Written) return ManualLogSource.Written.ToArray(); }

        internal static bool Logged(string part) => Log().Any(line => line.Contains(part));
    }
}
