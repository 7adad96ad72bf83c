/*
 * Makes tamed characters keep the velocity they had before sliding and always able to wall-run.
 * Harmony hands the velocity saved by the prefix to the postfix of the same call through __state.
 */
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.ApplySlide))]
public static class Character_ApplySlide_Patch
{
    [UsedImplicitly]
    static void Prefix(ref Vector3 currentVel, out Vector3 __state)
    {
        __state = currentVel;
    }

    [UsedImplicitly]
    static void Postfix(Character __instance, ref Vector3 currentVel, Vector3 __state)
    {
        if (!__instance.IsTamed())
        {
            return;
        }

        __instance.m_slippage = 0f;
        __instance.m_wallRunning = true;
        __instance.m_sliding = false;
        // Restoring the saved value discards whatever change ApplySlide made to the velocity.
        currentVel = __state;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CanWallRun))]
public static class Character_CanWallRun_Patch
{
    [UsedImplicitly]
    static void Postfix(Character __instance, ref bool __result)
    {
        __result |= __instance.IsTamed();
    }
}
