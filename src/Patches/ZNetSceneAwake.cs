/*
 * After each ZNetScene wake, registers every effect-like scene prefab for shader fixes.
 */
using HarmonyLib;
using WildHorses.Utils;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
public static class ZNetSceneAwake
{
    static void Postfix()
    {
        VanillaShaders.AutoRegisterAllEffects();
    }
}
