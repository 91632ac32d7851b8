/*
 * Registers the mod with LobbyCompatibility only when the BepInEx chainloader lists that plugin's
 * id; Register checks for it first, then calls RegisterPlugin, and any exception is logged as a
 * warning.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using LobbyCompatibility.Enums;
using LobbyCompatibility.Features;
using UnityEngine;

namespace CalvoTec
{
    // Registers the mod with LobbyCompatibility if it is installed
    internal static class CompatibilityLink
    {
        internal const String Guid = "BMX.LobbyCompatibility";

        internal static void Register()
        {
            if (!Chainloader.PluginInfos.ContainsKey(Guid))
            {
                return;
            }
            try
            {
                RegisterPlugin();
            }
            catch (Exception caught)
            {
                Plugin.Log.LogWarning("LobbyCompatibility registration failed: " + caught.Message);
            }
        }

        /// <summary>
        /// Kept separate and not inlined so the LobbyCompatibility types are resolved only when
        /// this runs, which is after the presence check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterPlugin()
        {
            PluginHelper.RegisterPlugin("calvotec", new Version("1.7.2"), CompatibilityLevel.Everyone, VersionStrictness.Minor);
        }
    }
}
