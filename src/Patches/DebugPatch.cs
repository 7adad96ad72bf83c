/*
 * Suppresses Debug.Log(object) calls whose text contains "PlatformUserID"; returning false skips
 * the original log call.
 */
using JetBrains.Annotations;
using HarmonyLib;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(UnityEngine.Debug))]
static class DebugPatch
{
    // ReSharper disable once InconsistentNaming
    [HarmonyPatch("Log", new[] { typeof(object) })]
    internal static bool Prefix(object message)
    {
        if (message?.ToString().Contains("PlatformUserID") ?? false)
        {
            return false;
        }

        return true;
    }
}
