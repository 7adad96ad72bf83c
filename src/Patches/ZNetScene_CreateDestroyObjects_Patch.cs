/*
 * Before CreateDestroyObjects runs, removes entries with a null ZDO key or a null view from the
 * scene's instance map.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
public static class ZNetScene_CreateDestroyObjects_Patch
{
    static void Prefix(ZNetScene __instance)
    {
        if (__instance.m_instances == null) return;
        // Removals are collected first because changing a dictionary while enumerating it throws.
        var toRemove = new List<ZDO>();
        foreach (var kvp in __instance.m_instances)
        {
            if (kvp.Key == null || kvp.Value == null)
                toRemove.Add(kvp.Key);
        }
        foreach (var zdo in toRemove)
            __instance.m_instances.Remove(zdo);
    }
}
