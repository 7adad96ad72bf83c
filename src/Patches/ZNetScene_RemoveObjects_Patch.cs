/*
 * Before RemoveObjects runs, strips null ZDOs from the near and distant lists in place; a null
 * list is skipped.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
public static class ZNetScene_RemoveObjects_Patch
{
    static void Prefix(List<ZDO>? currentNearObjects, List<ZDO>? currentDistantObjects)
    {
        currentNearObjects?.RemoveAll(zdo => zdo == null);
        currentDistantObjects?.RemoveAll(zdo => zdo == null);
    }
}
