/*
 * Redirects a rider's jump and attack input to the managed mount they sit on. A prefix on
 * Player.SetControls zeroes all three inputs while chat, console, text input, menu, inventory,
 * store or map is open. Otherwise it turns jump into a mount jump and drives the mount's attacks
 * either from a per-prefab key map or, without one, from primary and secondary attack. Attack
 * weapons come from a per-humanoid cache that is purged when the character is destroyed. SadleRPC
 * registers, on managed saddles, the "Controls" RPC handler that the auto-run postfix calls.
 */
using HarmonyLib;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using WildHorses.Registration.Mapping;

namespace WildHorses.Patches.MountController
{
    public static class MountAttackJumpControl
    {
        /// <summary>
        /// Per humanoid, the inventory items whose IsWeapon() is true; rebuilt when the stamp in
        /// the next field no longer matches.
        /// </summary>
        private static readonly Dictionary<Humanoid, List<ItemDrop.ItemData>> s_weaponCache = new Dictionary<Humanoid, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Inventory item count used as a version stamp; a change that keeps the count, such as
        /// swapping one item for another, leaves the cached list as it is.
        /// </summary>
        private static readonly Dictionary<Humanoid, int> s_inventoryVersionCache = new Dictionary<Humanoid, int>();

        /// <summary>
        /// A null humanoid or inventory gives a new empty list that is not cached. E.g. a stored
        /// stamp of 3 and an inventory now holding 4 items trigger a rebuild and store 4.
        /// </summary>
        private static List<ItemDrop.ItemData> GetCachedWeapons(Humanoid humanoid)
        {
            if (humanoid == null || humanoid.m_inventory == null) return new List<ItemDrop.ItemData>();

            var currentVersion = humanoid.m_inventory.m_inventory.Count;

            if (!s_weaponCache.ContainsKey(humanoid) || !s_inventoryVersionCache.ContainsKey(humanoid) ||
                s_inventoryVersionCache[humanoid] != currentVersion)
            {
                s_weaponCache[humanoid] = humanoid.m_inventory.GetAllItems().Where(x => x.IsWeapon()).ToList();
                s_inventoryVersionCache[humanoid] = currentVersion;
            }

            return s_weaponCache[humanoid];
        }

        /// <summary>Drops a destroyed humanoid's entries from the caches.</summary>
        [HarmonyPatch(typeof(Character), "OnDestroy")]
        public static class ClearCachesPatch
        {
            /// <summary>
            /// Dictionary.Remove on a missing key does nothing, so humanoids that were never cached
            /// pass through harmlessly.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (__instance is not Humanoid humanoid) return;
                s_weaponCache.Remove(humanoid);
                s_inventoryVersionCache.Remove(humanoid);
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        public static class MountActionsPatch
        {
            /// <summary>
            /// Runs before SetControls and rewrites its ref flags, so the player's own handling
            /// sees the adjusted values.
            /// </summary>
            private static void Prefix(Player __instance, ref bool attack, ref bool secondaryAttack, ref bool jump)
            {
                // Null when the player controls no doodad or one that is not a Sadle.
                Sadle mountComponent = __instance.m_doodadController as Sadle;
                if (mountComponent == null) return;
                if (!__instance.IsRiding()) return;

                if (!Core.MountController.Core.ShouldManageCreature(mountComponent))
                {
                    return;
                }

                // This and each UI check below clear all three flags and return, so no mount jump
                // or attack is issued while that UI is active.
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    attack = false;
                    secondaryAttack = false;
                    jump = false;
                    return;
                }

                if (Console.IsVisible())
                {
                    attack = false;
                    secondaryAttack = false;
                    jump = false;
                    return;
                }

                if (TextInput.IsVisible())
                {
                    attack = false;
                    secondaryAttack = false;
                    jump = false;
                    return;
                }

                if (Menu.IsVisible())
                {
                    attack = false;
                    secondaryAttack = false;
                    jump = false;
                    return;
                }

                if (InventoryGui.IsVisible())
                {
                    attack = false;
                    secondaryAttack = false;
                    jump = false;
                    return;
                }

                if (StoreGui.IsVisible())
                {
                    attack = false;
                    secondaryAttack = false;
                    jump = false;
                    return;
                }

                if (Minimap.IsOpen())
                {
                    attack = false;
                    secondaryAttack = false;
                    jump = false;
                    return;
                }

                // The jump is consumed only when the mount AI has a character; otherwise the flag
                // passes through to the player.
                if (jump)
                {
                    if (mountComponent.m_monsterAI != null && mountComponent.m_monsterAI.m_character != null)
                    {
                        mountComponent.m_monsterAI.m_character.Jump(false);
                        jump = false;
                    }
                }

                // Without a mount character, attacks are cleared but jump keeps whatever value the
                // step above left.
                if (mountComponent.m_character == null)
                {
                    attack = false;
                    secondaryAttack = false;
                    return;
                }

                // An empty string is passed to GetAttackConfig when the mount has no network view
                // or prefab name.
                var prefabName = mountComponent.m_character.m_nview?.GetPrefabName() ?? "";
                var attackConfig = WildHorses.Registration.Mapping.Attack.GetAttackConfig(prefabName);

                if (attackConfig != null)
                {
                    if (Utils.UIInputBlocker.IsUIOpen()) return;

                    // m_flying picks the air or ground key map; the attack and secondaryAttack
                    // flags are ignored on this path, and only the first pressed key, in
                    // enumeration order, fires.
                    var availableAttacks = mountComponent.m_character.m_flying ? attackConfig.AirAttacks : attackConfig.GroundAttacks;
                    foreach (var attackPair in availableAttacks)
                    {
                        if (Input.GetKeyDown(attackPair.Key))
                        {
                            ExecuteAttack(mountComponent, attackPair.Value);
                            break;
                        }
                    }
                }
                else
                {
                    if (attack || secondaryAttack)
                    {
                        if (mountComponent.m_character is Humanoid humanoid)
                        {
                            var weapons = GetCachedWeapons(humanoid);
                            // Primary attack uses the first cached weapon and secondary the
                            // second; e.g. with one weapon, secondary does nothing because Count 1
                            // is not greater than 1.
                            int weaponIndex = attack ? 0 : 1;
                            if (weapons.Count > weaponIndex)
                            {
                                humanoid.EquipItem(weapons[weaponIndex]);
                                humanoid.StartAttack(null, false);
                            }
                        }
                    }
                }

                // Clearing stops the rider from attacking too; the early UI return above leaves
                // the flags unchanged.
                attack = false;
                secondaryAttack = false;
            }

            /// <summary>
            /// Finds the cached weapon whose drop prefab name equals attackName; a non-humanoid
            /// mount, empty name or no match starts no attack.
            /// </summary>
            private static void ExecuteAttack(Sadle controller, string attackName)
            {
                if (!(controller.m_character is Humanoid humanoid) || string.IsNullOrEmpty(attackName)) return;

                var weapons = GetCachedWeapons(humanoid);
                var weapon = weapons.FirstOrDefault(x => x.m_dropPrefab?.name == attackName);

                if (weapon != null)
                {
                    humanoid.EquipItem(weapon);
                    humanoid.StartAttack(null, false);
                }
            }
        }
    }

    /// <summary>
    /// On each managed saddle's Awake, registers the "Controls" RPC under the name from GetRpcName,
    /// the same call the auto-run sender uses, and forwards it to that saddle's RPC_Controls.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "Awake")]
    public static class SadleRPC
    {
        private static void Postfix(Sadle __instance)
        {
            if (__instance == null || __instance.m_nview == null) return;

            if (!Core.MountController.Core.ShouldManageCreature(__instance))
            {
                return;
            }

            string rpcName = Core.MountController.Core.GetRpcName("Controls");
            __instance.m_nview.Register<Vector3, int, float>(rpcName, (sender, dir, speedInt, skillFactor) => {
                __instance.RPC_Controls(sender, dir, speedInt, skillFactor);
            });
        }
    }
}
