using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WildHorses.Patches.Creature.Systems
{
    public static class CrossBreed
    {
        /// <summary>
        /// Postfix on SpawnSystem.GetNrOfInstances. For procreation counts it adds the ready horses
        /// of the other colours in the same group within maxRange of center, so mixed colours count
        /// as partners.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "GetNrOfInstances", new Type[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) })]
        private static class SpawnSystem_GetNrOfInstances_Patch
        {
            private static readonly List<List<string>> _creatureGroups = new List<List<string>>
            {
                new List<string>
                {
                    "wh_horse_white_wild",
                    "wh_horse_black_wild",
                    "wh_horse_brown_wild",
                    "wh_horse_gray_wild",
                    "wh_horse_palomino_wild",
                    "wh_horse_cosmic_wild",
                    "wh_horse_ruby_wild"
                }
            };

            private static void Postfix(SpawnSystem __instance, GameObject prefab, Vector3 center, float maxRange, bool procreationOnly, ref int __result)
            {
                // Counts that are not for procreation are left unchanged.
                if (!procreationOnly) return;

                if (prefab == null) return;
                string prefabName = prefab.name;

                List<string> group = _creatureGroups.FirstOrDefault(g => g.Contains(prefabName));
                if (group == null) return;

                // The prefab's own colour is removed because the original method has already
                // counted it; keeping it would count those horses twice.
                group = group.Where(x => x != prefabName).ToList();

                if (BaseAI.BaseAIInstances == null) return;

                foreach (BaseAI baseAI in BaseAI.BaseAIInstances)
                {
                    if (baseAI == null)
                        continue;

                    var procreation = baseAI.GetComponent<Procreation>();
                    if (procreation == null || !procreation.ReadyForProcreation())
                        continue;

                    if (baseAI.gameObject == null || Vector3.Distance(baseAI.transform.position, center) >= maxRange)
                        continue;

                    string otherPrefabName = global::Utils.GetPrefabName(baseAI.gameObject);
                    // For example, a white horse with one ready black and one ready brown horse in
                    // range adds 2 to the result.
                    if (group.Contains(otherPrefabName))
                        __result++;
                }
            }
        }
    }
}
