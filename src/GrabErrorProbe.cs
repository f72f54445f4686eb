/*
 * Harmony runs Finalizer after every OverrideTimersTick call, passing a null exception when it
 * succeeded; returning the same exception makes Harmony rethrow it, so the game sees the original
 * failure.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IxreVia;

// Diagnostics for PhysGrabObject.OverrideTimersTick: logs the failing object's
// components once per object and lets the exception through unchanged.
[HarmonyPatch(typeof(PhysGrabObject), "OverrideTimersTick")]
internal static class GrabErrorProbe
{
    /// <summary>
    /// Keyed by Unity instance ID and never cleared, so each object is reported at most once while
    /// the game runs.
    /// </summary>
    private static readonly HashSet<int> reported = new HashSet<int>();

    private static Exception Finalizer(Exception __exception, PhysGrabObject __instance)
    {
        if (__exception == null || __instance == null) return __exception;
        if (reported.Add(__instance.GetInstanceID()))
        {
            var names = new List<string>();
            foreach (var c in __instance.GetComponents<Component>())
                if (c != null) names.Add(c.GetType().Name);
            bool mimic = __instance.GetComponentInParent<EnemyParent>() is EnemyParent ep
                         && ep.enemyName == MimicBuilder.DisplayName;
            // Only the first stack-trace line is kept; a null trace prints nothing.
            Plugin.Log.LogWarning($"Alter Mimic (diagnostics): OverrideTimersTick failed on " +
                $"'{__instance.transform.root.name}/{__instance.name}' ({(mimic ? "the Alter Mimic" : "not the mimic")}): " +
                $"{string.Join(", ", names)}. {__exception.GetType().Name}: " +
                $"{__exception.StackTrace?.Split('\n')[0]}");
        }
        return __exception;
    }
}
