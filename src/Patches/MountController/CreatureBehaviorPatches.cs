/*
 * Hooks Humanoid.Start for non-player creatures and passes them through the shared
 * ShouldManageCreature check. The class also holds helpers that classify a creature by prefab name
 * and strip weapon-like items from a humanoid's inventory.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using WildHorses.Registration;

namespace WildHorses.Patches.MountController
{
    public static class CreatureBehaviorPatches
    {
        [HarmonyPatch(typeof(Humanoid), "Start")]
        public static class CreatureBehaviorPatch
        {
            private static void Postfix(Humanoid __instance)
            {
                if (__instance.IsPlayer()) return;

                if (!Core.MountController.Core.ShouldManageCreature(__instance.gameObject))
                {
                    return;
                }
            }

            /// <summary>
            /// The name must start with "wh_" and contain "_horse_" or "_foal_"; e.g.
            /// "wh_horse_brown" gives Horse and "horse_brown" gives None. Horse is tested first, so
            /// a name containing both gives Horse.
            /// </summary>
            private static CreatureType GetCreatureTypeFromName(string prefabName)
            {
                if (!prefabName.StartsWith("wh_")) return CreatureType.None;

                if (prefabName.Contains("_horse_")) return CreatureType.Horse;
                if (prefabName.Contains("_foal_")) return CreatureType.Foal;

                return CreatureType.None;
            }

            private static void RemoveWeaponsFromInventory(Humanoid humanoid)
            {
                var inventory = humanoid.GetInventory();
                if (inventory == null) return;

                // Removal is deferred to a second loop so the collection from GetAllItems is not
                // changed while it is being enumerated.
                var weaponsToRemove = new List<ItemDrop.ItemData>();
                foreach (var item in inventory.GetAllItems())
                {
                    if (item != null && IsWeapon(item))
                    {
                        weaponsToRemove.Add(item);
                    }
                }

                foreach (var weapon in weaponsToRemove)
                {
                    inventory.RemoveItem(weapon);
                }

                // Runs once after all removals, with zero elapsed time, so equipment is refreshed
                // against the trimmed inventory.
                humanoid.UpdateEquipment(0f);
            }

            private static bool IsWeapon(ItemDrop.ItemData item)
            {
                if (item == null) return false;

                // Matches substrings of the enum value's name instead of comparing enum values, so
                // any item type whose name contains one of these six words counts.
                string itemType = item.m_shared.m_itemType.ToString();
                return itemType.Contains("OneHandedWeapon") || 
                       itemType.Contains("TwoHandedWeapon") || 
                       itemType.Contains("Bow") ||
                       itemType.Contains("Torch") ||
                       itemType.Contains("Atgeir") ||
                       itemType.Contains("Tool");
            }
        }
    }
}
