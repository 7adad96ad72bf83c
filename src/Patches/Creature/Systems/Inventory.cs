/*
 * Adds a storage container to tamed-capable creatures whose prefab has an inventory config, and
 * wires it into their interactions through Harmony patches on Tameable and Character. When a
 * Tameable wakes, a hidden child Container is created and sized from the one-shot
 * NextSpawnInventorySize, else from width and height saved on the creature's ZDO, else from the
 * config default. Using a tamed creature while holding the configured key opens that container
 * instead of the normal interaction. The hover text advertises this. On death the items are
 * dropped unless the creature config keeps them for respawn or a tombstone. NextSpawnInventorySize
 * must be set before the creature's Awake runs to take effect.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using WildHorses.YAML;

namespace WildHorses.Patches.Creature.Systems {
    public static class Inventory {
        /// <summary>
        /// Pending width and height for the next configured creature to wake. The Awake postfix
        /// reads it and clears it, so it sizes exactly one creature. A creature without inventory
        /// config returns before reaching it and leaves it set.
        /// </summary>
        public static (int, int)? NextSpawnInventorySize = null;

        internal static void AddInventoryToGameObject(string goName) {
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static class Tameable_Awake_Patch {
            private static void Postfix(Tameable __instance) {
                string prefabName = global::Utils.GetPrefabName(__instance.gameObject);
                var invConfig = WildHorses.YAML.Inventory.GetConfig(prefabName);
                // Prefabs without inventory config get no container. The other patches here skip
                // them the same way.
                if (invConfig == null) return;

                // Create inventory
                var inventoryObject = new GameObject("inactiveInven");
                inventoryObject.transform.SetParent(__instance.transform);
                inventoryObject.transform.localPosition = Vector3.zero;
                inventoryObject.transform.localRotation = Quaternion.identity;
                inventoryObject.transform.localScale = Vector3.one;
                // The object stays inactive so that Container's Awake is deferred until
                // SetActive(true). By then width, height, name and root override have been
                // assigned.
                inventoryObject.SetActive(false);

                var container = inventoryObject.AddComponent<Container>();

                // Check if this horse has a separate size (breeding)
                if (Inventory.NextSpawnInventorySize != null) {
                    container.m_width = Inventory.NextSpawnInventorySize.Value.Item1;
                    container.m_height = Inventory.NextSpawnInventorySize.Value.Item2;
                    // Cleared right after use, so the next creature falls back to saved or
                    // configured sizes.
                    Inventory.NextSpawnInventorySize = null;
                } else {
                    // Use horse's unique size from ZDO if available, otherwise use default
                    ZDO? zdo = __instance.m_nview?.GetZDO();
                    // A missing view or ZDO, or an absent key, yields 0. Both values must be
                    // positive to be used: for example, width 5 with height 0 falls through to the
                    // config default.
                    int savedWidth = zdo?.GetInt("InventoryWidth", 0) ?? 0;
                    int savedHeight = zdo?.GetInt("InventoryHeight", 0) ?? 0;

                    if (savedWidth > 0 && savedHeight > 0) {
                        container.m_width = savedWidth;
                        container.m_height = savedHeight;
                    } else {
                        // Use configured default for this creature type
                        container.m_width = invConfig.Width;
                        container.m_height = invConfig.Height;
                    }
                }

                container.m_name = Localization.instance.Localize(__instance.m_character.m_name) + " Inventory";
                // Points the container at the creature's own ZNetView instead of one on the child
                // object.
                container.m_rootObjectOverride = __instance.m_nview;

                inventoryObject.SetActive(true);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static class Tameable_Interact_Patch {
            /// <summary>
            /// Returning false skips the original Tameable.Interact. Untamed creatures, use without
            /// the key, and use with the Inventory setting off keep the normal behaviour.
            /// </summary>
            private static bool Prefix(Tameable __instance) {
                if (__instance.m_character == null) return true;
                if (!__instance.m_character.IsTamed()) return true;

                Container? container;
                // The container lookup runs only after the setting and key checks pass, because &&
                // short-circuits.
                if (WildHorses.Registration.Config.Inventory.Value
                    && ZInput.GetKey(WildHorses.Registration.Config.InventoryKey.Value.MainKey, true)
                    && (container = __instance.GetComponentInChildren<Container>()) != null) {
                    // The container is opened for the local player, not for the character passed
                    // to Tameable.Interact.
                    container.Interact(Player.m_localPlayer, false, false);
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class Character_OnDeath_Patch {
            private static void Prefix(Character __instance) {
                string prefabName = global::Utils.GetPrefabName(__instance.gameObject);
                var invConfig = WildHorses.YAML.Inventory.GetConfig(prefabName);
                if (invConfig == null) return;

                // Check if respawn should save inventory (tombstone will have it)
                var creatureConfig = WildHorses.YAML.Creature.GetConfig(prefabName);
                // The flags are compared with == true, so a null value counts as off. Keeping the
                // items here leaves them in the container at death.
                if (creatureConfig != null && (creatureConfig.RespawnSaveInventory == true || creatureConfig.RespawnDropTombstone == true)) {
                    // Don't drop items - keep them for tombstone/respawn saving
                    return;
                }

                // Drop all items normally
                var container = __instance.GetComponentInChildren<Container>();
                // Runs as a prefix, so the container still holds its items when the original death
                // logic runs. A creature with no child Container drops nothing.
                container?.DropAllItems();
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class Tameable_GetHoverText_Patch {
            private static void Postfix(Tameable __instance, ref string __result) {
                string prefabName = global::Utils.GetPrefabName(__instance.gameObject);
                var invConfig = WildHorses.YAML.Inventory.GetConfig(prefabName);
                if (invConfig == null) return;

                if (__instance.m_character != null && __instance.m_character.IsTamed() && WildHorses.Registration.Config.Inventory.Value) {
                    // "L-Alt" is shown only when the InventoryKey entry itself is null.
                    string keyText = WildHorses.Registration.Config.InventoryKey?.Value.MainKey.ToString() ?? "L-Alt";
                    // Localize resolves the $KEY_Use token into the game's use-key name.
                    __result += Localization.instance.Localize($"\n[<color=yellow><b>{keyText} + $KEY_Use</b></color>] Open Inventory");
                }
            }
        }
    }
}
