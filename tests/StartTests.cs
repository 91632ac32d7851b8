/*
 * Checks a plain start: the version and empty run are logged, a Runner exists, and no log line
 * reports a failure.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace CalvoTec.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAndShipStartSetsUpTheRun()
        {
            var ship = Ship.Start();
            Assert.True(Ship.Logged("CalvoTec 2.0.0 loaded"));
            Assert.True(Ship.Logged("Run: 0 moons opened by cards, 0 debuffs, step 0"));
            Assert.NotNull(Object.FindObjectOfType<Runner>());
            Assert.DoesNotContain(Ship.Log(), line => line.Contains("failed"));
        }
    }
}
