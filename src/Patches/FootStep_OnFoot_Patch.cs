/*
 * Lets a footstep run normally unless the footstep config is off and the object's prefab is one of
 * the mod's footstep prefabs.
 */
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(FootStep), nameof(FootStep.OnFoot), new[] { typeof(Transform) })]
public static class FootStep_OnFoot_Patch
{
    // Read once, when the patch type is first initialised.
    private static readonly string[] Prefabs = Registration.Footstep.GetAllPrefabs();

    [UsedImplicitly]
    static bool Prefix(FootStep __instance)
    {
        return Registration.Config.Footstep.Value || !Prefabs.Contains(__instance.gameObject.GetPrefabName());
    }
}
