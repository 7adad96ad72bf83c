/*
 * Stops the listed foal prefabs from growing up while the PreventGrowth config is on, by skipping
 * Growup.GrowUpdate for them. Other code can add more names through the two register methods,
 * which skip duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WildHorses.Registration;

namespace WildHorses.Patches.Creature.Systems
{
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    public static class Growup_GrowUpdate_Patch
    {
        /// <summary>
        /// Names are matched as prefixes, so an entry here also blocks any prefab whose name starts
        /// with it.
        /// </summary>
        public static readonly List<string> NeverGrowPrefabs = new List<string>()
        {
            "wh_horse_foal_white_wild",
            "wh_horse_foal_black_wild",
            "wh_horse_foal_gray_wild",
            "wh_horse_foal_brown_wild",
            "wh_horse_foal_palomino_wild",
            "wh_horse_foal_cosmic_wild",
            "wh_horse_foal_ruby_wild"
        };

        public static void RegisterNeverGrowPrefab(string prefabName)
        {
            if (!NeverGrowPrefabs.Contains(prefabName))
            {
                NeverGrowPrefabs.Add(prefabName);
            }
        }

        public static void RegisterNeverGrowPrefabs(IEnumerable<string> prefabNames)
        {
            foreach (var name in prefabNames)
            {
                RegisterNeverGrowPrefab(name);
            }
        }

        [HarmonyPrefix]
        public static bool Prefix(Growup __instance)
        {
            if (!Config.PreventGrowth.Value) return true;

            string prefabName = __instance.gameObject.name;
            // Seven is the length of "(Clone)", so only that suffix is cut off.
            if (prefabName.EndsWith("(Clone)"))
                prefabName = prefabName.Substring(0, prefabName.Length - 7);

            foreach (var neverGrowName in NeverGrowPrefabs)
            {
                if (prefabName.StartsWith(neverGrowName))
                {
                    // Returning false skips GrowUpdate for this call, so the creature stays a
                    // foal.
                    return false;
                }
            }

            return true;
        }
    }
}
