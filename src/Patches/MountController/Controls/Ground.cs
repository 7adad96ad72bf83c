/*
 * Adds a postfix to Sadle.ApplyControlls that returns early when there is no local player or the
 * saddle is not managed. HarmonyPriority High makes it run before normal-priority postfixes on
 * that method, such as the auto-run one.
 */
using HarmonyLib;
using UnityEngine;
using WildHorses.Registration;
using WildHorses.Registration.Mapping;

namespace WildHorses.Patches.MountController.Controls
{
    public static class Ground
    {
        [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
        [HarmonyPriority(Priority.High)]
        public static class GroundControlsPatch
        {
            private static void Postfix(Sadle __instance, ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool block)
            {
                if (Player.m_localPlayer == null) return;

                if (!Core.MountController.Core.ShouldManageCreature(__instance))
                {
                    return;
                }
            }
        }
    }
}
