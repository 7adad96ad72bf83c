/*
 * Lets an Armor component on wh_ creatures soak up incoming hits before the game applies them. A
 * prefix on Character.RPC_Damage, registered at first priority, asks the armor how much of the
 * hit's total damage is left. It then zeroes every damage type and skips the original call, scales
 * all types down by the same factor, or leaves the hit unchanged. In each case the armor is told
 * that combat began.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace WildHorses.Patches.Creature.Systems
{
    [HarmonyPatch]
    public static class Damage
    {
        // Intercept at high priority - before other patches on RPC_Damage
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool RPC_DamagePrefix(Character __instance, ref HitData hit)
        {
            if (!__instance || hit == null)
                return true;

            string prefabName = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            if (!prefabName.StartsWith("wh_"))
                return true;

            Armor armorComponent = __instance.GetComponent<Armor>();
            if (armorComponent == null)
                return true;

            float totalDamage = hit.GetTotalDamage();

            // Zero or negative totals bypass the armor entirely, which also keeps the later
            // division from dividing by zero.
            if (totalDamage <= 0)
                return true;

            float remainingDamage = armorComponent.AbsorbDamage(totalDamage);

            // The value AbsorbDamage returns is treated as the damage still to be applied.
            if (remainingDamage == 0)
            {
                hit.m_damage.m_blunt = 0;
                hit.m_damage.m_slash = 0;
                hit.m_damage.m_pierce = 0;
                hit.m_damage.m_chop = 0;
                hit.m_damage.m_pickaxe = 0;
                hit.m_damage.m_fire = 0;
                hit.m_damage.m_frost = 0;
                hit.m_damage.m_lightning = 0;
                hit.m_damage.m_poison = 0;
                hit.m_damage.m_spirit = 0;

                armorComponent.OnEnteredCombat();
                // Returning false stops the original RPC_Damage from running, so a fully absorbed
                // hit deals nothing.
                return false;
            }
            else if (remainingDamage < totalDamage)
            {
                // Scaling every type by one ratio keeps the hit's mix of types: 60 slash plus 40
                // fire with 25 of 100 left gives mult 0.25, so 15 slash and 10 fire.
                float mult = remainingDamage / totalDamage;
                hit.m_damage.m_blunt *= mult;
                hit.m_damage.m_slash *= mult;
                hit.m_damage.m_pierce *= mult;
                hit.m_damage.m_chop *= mult;
                hit.m_damage.m_pickaxe *= mult;
                hit.m_damage.m_fire *= mult;
                hit.m_damage.m_frost *= mult;
                hit.m_damage.m_lightning *= mult;
                hit.m_damage.m_poison *= mult;
                hit.m_damage.m_spirit *= mult;
            }

            armorComponent.OnEnteredCombat();
            return true;
        }
    }
}
