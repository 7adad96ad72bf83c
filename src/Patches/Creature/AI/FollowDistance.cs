/*
 * Replaces BaseAI.Follow for every tamed character with a configured keep-away distance; untamed
 * characters fall through to the game's own follow.
 */
using HarmonyLib;
using UnityEngine;
using WildHorses.Registration;

namespace WildHorses.Patches.Creature.AI
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
    public static class FollowDistance
    {
        [HarmonyPrefix]
        public static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            if (!__instance.m_character.IsTamed()) return true;

            float distance = Config.FollowDistance.Value;
            float targetDistance = Vector3.Distance(go.transform.position, __instance.transform.position);
            // With a distance of 3, the creature stops within 3m, walks between 3m and 6m and runs
            // beyond 6m; returning false skips the original method.
            bool run = targetDistance > distance * 2f;
            
            if (targetDistance <= distance)
            {
                __instance.StopMoving();
                return false;
            }
            
            __instance.MoveTo(dt, go.transform.position, distance, run);
            return false;
        }
    }
}
