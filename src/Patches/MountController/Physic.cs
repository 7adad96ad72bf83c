/*
 * Holds a private helper that passes a saddle to Core.MountController.Core.ShouldManageCreature
 * and returns its answer.
 */
using HarmonyLib;
using UnityEngine;

namespace WildHorses.Patches.MountController
{
    public static class Physic
    {
        private static bool ShouldManageCreature(Sadle instance)
        {
            return Core.MountController.Core.ShouldManageCreature(instance);
        }
    }
}
