/*
 * Runs the plugin's per-frame ticks on one Unity object, created only once. Each tick is wrapped
 * so that an exception is logged once per tick method and the other ticks still run that frame.
 */
using System;
using System.Collections.Generic;
using DradeBex;
using UnityEngine;

namespace CalvoTec;

/// <summary>Class-per-feature ticking: an exception is logged once instead of ending the plugin's Update.</summary>
internal class Runner : MonoBehaviour
{
    private static readonly HashSet<string> Reported = new();
    private static Runner _instance;

    internal static void Create()
    {
        if (_instance != null) return;
        // A new GameObject is created only when none exists, so repeated Create calls reuse the
        // first one.
        _instance = new GameObject("CalvoTec").AddComponent<Runner>();
        Sfx.Attach(_instance.transform); // UI sounds ride on this object (DradeBex.Sfx)
    }

    private void Update()
    {
        Step(Host.Tick);
        Step(CardScreen.Tick);
        Step(Hud.Tick);
        Step(Fx.Tick);
        Step(Sfx.Tick);
    }

    private static void Step(Action step)
    {
        try { step(); }
        catch (Exception e)
        {
            var name = step.Method.DeclaringType?.Name + "." + step.Method.Name;
            // The declaring type and method name form the key, so each failing tick is logged once
            // even if it throws every frame.
            if (Reported.Add(name)) Plugin.Log.LogWarning($"{name} failed: {e}");
        }
    }
}
