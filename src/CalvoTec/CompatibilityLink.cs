/*
 * Registers the mod with Lobby Compatibility only when that plugin is loaded, and logs a warning
 * instead of throwing if registration fails.
 */
using System;
using BepInEx.Bootstrap;
using System.Runtime.CompilerServices;

namespace CalvoTec;

/// <summary>
/// The soft link to Lobby Compatibility (BMX.LobbyCompatibility), kept apart from Plugin so
/// the optional dependency never leaks into the rest of the mod. Called only behind a
/// ContainsKey check, so LobbyCompatibility is never loaded in its absence.
/// </summary>
static class CompatibilityLink
{
    internal const string Guid = "BMX.LobbyCompatibility";

    internal static void Register()
    {
        // The presence check runs before the only method that touches Lobby Compatibility types is
        // called, so that assembly is needed only when the plugin is present.
        if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
        try { RegisterPlugin(); }
        catch (Exception e) { Plugin.Log.LogWarning("LobbyCompatibility registration failed: " + e.Message); }
    }

    // NoInlining keeps the Lobby Compatibility types out of the caller's frame entirely.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RegisterPlugin()
        => LobbyCompatibility.Features.PluginHelper.RegisterPlugin(Plugin.Guid, new Version(Plugin.Version), LobbyCompatibility.Enums.CompatibilityLevel.Everyone, LobbyCompatibility.Enums.VersionStrictness.Minor);
}
