/*
 * Lets tamed creatures be healed with food, either automatically from the creature's own container
 * or when the player presses the feed key while looking at it. Both paths pick the first
 * acceptable item by the same blacklist and whitelist rules. The heal is a flat configured amount
 * or the item's food value times a multiplier. Both record the time in LastHealTime, so the two
 * paths share one cooldown per creature. Only the client that owns the creature's network view
 * acts, and the per-instance dictionaries are emptied for a creature in the Character.OnDestroy
 * postfix.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WildHorses.Registration;
using WildHorses.YAML;

namespace WildHorses.Patches.Creature.Systems
{
    [HarmonyPatch]
    public static class Feed
    {
        // Track last heal time per creature instance
        private static readonly Dictionary<int, float> LastHealTime = new Dictionary<int, float>();
        /// <summary>
        /// Time of the last automatic feeding check per creature, used only to limit
        /// HumanoidCustomFixedUpdate to one pass every five seconds.
        /// </summary>
        private static readonly Dictionary<int, float> LastAutoConsumeCheck = new Dictionary<int, float>();

        // Automatic food consumption when tamed creature is in inventory
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate))]
        [HarmonyPostfix]
        private static void HumanoidCustomFixedUpdate(Humanoid __instance)
        {
            // Runs every fixed update for each Humanoid; players, untamed creatures and non-owners
            // leave at once, so only one client consumes the food.
            if (!__instance || __instance.IsPlayer())
                return;

            var tameable = __instance.GetComponent<global::Tameable>();
            if (!tameable || !tameable.IsTamed())
                return;

            var nview = __instance.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner())
                return;

            // Only check every 5 seconds to avoid excessive processing
            int instanceId = __instance.GetInstanceID();
            if (LastAutoConsumeCheck.TryGetValue(instanceId, out float lastCheck))
            {
                if (Time.time - lastCheck < 5f)
                    return;
            }
            // The check time is stored before the later exits, so a creature at high health or
            // with no food is still only looked at again five seconds later.
            LastAutoConsumeCheck[instanceId] = Time.time;

            // The name without the "(Clone)" suffix is the key for the YAML creature config;
            // creatures without an entry are never fed.
            string creatureName = __instance.gameObject.name.Replace("(Clone)", "");
            CreatureConfig creatureConfig = WildHorses.YAML.Creature.GetConfig(creatureName);
            if (creatureConfig == null)
                return;

            // Example: 150 of 200 health is 0.75, below the 0.8 threshold, so feeding continues;
            // 170 of 200 is 0.85 and stops here.
            float healthPercent = __instance.GetHealth() / __instance.GetMaxHealth();

            // Only heal if below 80% health
            if (healthPercent >= 0.8f)
                return;

            // Check cooldown
            if (LastHealTime.TryGetValue(instanceId, out float lastHeal))
            {
                // LastHealTime is also set by manual feeding, so feeding by hand starts this same
                // cooldown.
                if (Time.time - lastHeal < creatureConfig.FoodHealCooldown.Value)
                    return;
            }

            // Find valid food in creature's Container component
            var container = __instance.GetComponentInChildren<Container>();
            // Food comes from the first Container found on the creature or its children, not from
            // the player's inventory.
            if (container == null) return;

            global::Inventory inventory = container.GetInventory();
            if (inventory == null) return;

            ItemDrop.ItemData foodItem = null;
            // foodPrefabName is rewritten for each item examined; because the loop breaks on the
            // chosen item, afterwards it holds that item's name, which the heal amount lookup
            // depends on.
            string foodPrefabName = "";

            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null)
                    continue;

                foodPrefabName = item.m_dropPrefab.name;

                if (string.IsNullOrEmpty(foodPrefabName))
                    continue;

                // Check blacklist first
                if (creatureConfig.FoodBlacklist != null && creatureConfig.FoodBlacklist.Contains(foodPrefabName))
                    continue;

                // A whitelist counts as active only when it has entries; an empty list behaves
                // like no whitelist.
                bool whitelistActive = creatureConfig.FoodWhitelist != null && creatureConfig.FoodWhitelist.Count > 0;
                bool isWhitelisted = whitelistActive && creatureConfig.FoodWhitelist.Contains(foodPrefabName);

                bool hasFlatAmount = creatureConfig.FlatHealItems != null && creatureConfig.FlatHealItems.ContainsKey(foodPrefabName);
                bool hasFoodValue = item.m_shared.m_food > 0;

                // If whitelist is active, check compatibility or flat amount
                if (whitelistActive)
                {
                    // With a whitelist, food value alone is not enough: the item must be
                    // whitelisted or have a flat heal amount, and the blacklist check above wins
                    // over both.
                    if (isWhitelisted || hasFlatAmount)
                    {
                        foodItem = item;
                        break;
                    }
                }
                else
                {
                    // No whitelist, accept flat amount items or items with food values
                    if (hasFlatAmount || hasFoodValue)
                    {
                        foodItem = item;
                        break;
                    }
                }
            }

            if (foodItem == null)
                return;

            // Calculate heal amount
            float healAmount = 0;
            // A flat amount overrides the food-based heal; example: food value 20 with
            // FoodHealMultiplier 0.5 heals 10, unless the item has a flat entry.
            if (creatureConfig.FlatHealItems != null && creatureConfig.FlatHealItems.ContainsKey(foodPrefabName))
            {
                healAmount = creatureConfig.FlatHealItems[foodPrefabName];
            }
            else if (foodItem.m_shared.m_food > 0)
            {
                healAmount = foodItem.m_shared.m_food * creatureConfig.FoodHealMultiplier.Value;
            }

            // A zero or negative heal consumes nothing and does not start the cooldown.
            if (healAmount > 0)
            {
                __instance.Heal(healAmount, true);
                LastHealTime[instanceId] = Time.time;

                inventory.RemoveItem(foodItem, 1);

                // Play eating animation and effects
                if (__instance.m_animator != null)
                    __instance.m_animator.SetTrigger("consume");

                // Play consume effect if exists
                if (__instance.m_consumeItemEffects != null &&
                    __instance.m_consumeItemEffects.m_effectPrefabs != null &&
                    __instance.m_consumeItemEffects.m_effectPrefabs.Length > 0)
                {
                    // The effects are created only if at least one entry has a prefab; a list of
                    // empty entries produces nothing.
                    bool hasValidEffect = false;
                    foreach (var effectData in __instance.m_consumeItemEffects.m_effectPrefabs)
                    {
                        if (effectData.m_prefab != null)
                        {
                            hasValidEffect = true;
                            break;
                        }
                    }

                    if (hasValidEffect)
                    {
                        __instance.m_consumeItemEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1);
                    }
                }
            }
        }

        // Manual feeding with F key for tamed creatures
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        private static void PlayerUpdate(Player __instance)
        {
            if (!__instance) return;

            // Runs every frame for each Player; the rest only happens on the frame the configured
            // feed key is pressed.
            if (!Config.FeedKey.Value.IsDown())
                return;

            Player player = __instance;

            GameObject hoverObject = player.GetHoverObject();
            if (hoverObject == null) return;

            // The hovered object may be a child collider, so the Tameable is searched up the
            // parent chain; the Humanoid and ZNetView must then sit on that same object.
            var tameable = hoverObject.GetComponentInParent<global::Tameable>();
            if (!tameable || !tameable.IsTamed())
                return;

            var character = tameable.GetComponent<Humanoid>();
            if (character == null) return;

            var nview = tameable.GetComponent<ZNetView>();
            // Only the owner of the creature's network view can feed it; for other players the key
            // press does nothing and shows no message.
            if (!nview || !nview.IsValid() || !nview.IsOwner())
                return;

            string creatureName = character.gameObject.name.Replace("(Clone)", "");
            CreatureConfig creatureConfig = WildHorses.YAML.Creature.GetConfig(creatureName);

            if (creatureConfig == null)
                return;

            var playerInventory = player.GetInventory();
            if (playerInventory == null) return;

            // Find valid food in hotbar (row 0, slots 0-7)
            ItemDrop.ItemData foodItem = null;
            string foodPrefabName = "";

            // Only hotbar slots are searched, columns 0 to 7 of row 0 from left to right, and the
            // first item accepted by the same rules as automatic feeding wins.
            for (int i = 0; i < 8; i++)
            {
                ItemDrop.ItemData item = playerInventory.GetItemAt(i, 0);

                if (item == null || item.m_dropPrefab == null)
                    continue;

                foodPrefabName = item.m_dropPrefab.name;

                if (string.IsNullOrEmpty(foodPrefabName))
                    continue;

                // Check blacklist first
                if (creatureConfig.FoodBlacklist != null && creatureConfig.FoodBlacklist.Contains(foodPrefabName))
                    continue;

                bool whitelistActive = creatureConfig.FoodWhitelist != null && creatureConfig.FoodWhitelist.Count > 0;
                bool isWhitelisted = whitelistActive && creatureConfig.FoodWhitelist.Contains(foodPrefabName);

                bool hasFlatAmount = creatureConfig.FlatHealItems != null && creatureConfig.FlatHealItems.ContainsKey(foodPrefabName);
                bool hasFoodValue = item.m_shared.m_food > 0;

                // If whitelist is active, check compatibility or flat amount
                if (whitelistActive)
                {
                    if (isWhitelisted || hasFlatAmount)
                    {
                        foodItem = item;
                        break;
                    }
                }
                else
                {
                    // No whitelist, accept flat amount items or items with food values
                    if (hasFlatAmount || hasFoodValue)
                    {
                        foodItem = item;
                        break;
                    }
                }
            }

            // Unlike the automatic path, the manual path tells the player why nothing happened.
            if (foodItem == null)
            {
                player.Message(MessageHud.MessageType.Center, "No food in hotbar");
                return;
            }

            // Check cooldown
            int instanceId = character.GetInstanceID();
            if (LastHealTime.TryGetValue(instanceId, out float lastHeal))
            {
                if (Time.time - lastHeal < creatureConfig.FoodHealCooldown.Value)
                {
                    // Rounded up so the message never shows 0 while still cooling down: a 30 s
                    // cooldown with 12.3 s elapsed shows 18s.
                    int remainingSeconds = Mathf.CeilToInt(creatureConfig.FoodHealCooldown.Value - (Time.time - lastHeal));
                    player.Message(MessageHud.MessageType.Center, $"Healing cooldown: {remainingSeconds}s");
                    return;
                }
            }

            // Calculate heal amount
            float healAmount = 0;
            if (creatureConfig.FlatHealItems != null && creatureConfig.FlatHealItems.ContainsKey(foodPrefabName))
            {
                healAmount = creatureConfig.FlatHealItems[foodPrefabName];
            }
            else if (foodItem.m_shared.m_food > 0)
            {
                healAmount = foodItem.m_shared.m_food * creatureConfig.FoodHealMultiplier.Value;
            }

            // Feeding at full health does nothing and shows no message; the food is kept and the
            // cooldown is not started.
            if (healAmount > 0 && character.GetHealth() < character.GetMaxHealth())
            {
                // Apply heal
                character.Heal(healAmount, true);
                LastHealTime[instanceId] = Time.time;

                playerInventory.RemoveItem(foodItem, 1);

                // Play eating animation and effects
                if (character.m_animator != null)
                    character.m_animator.SetTrigger("consume");

                // Play consume effect if exists
                if (character.m_consumeItemEffects != null &&
                    character.m_consumeItemEffects.m_effectPrefabs != null &&
                    character.m_consumeItemEffects.m_effectPrefabs.Length > 0)
                {
                    bool hasValidEffect = false;
                    foreach (var effectData in character.m_consumeItemEffects.m_effectPrefabs)
                    {
                        if (effectData.m_prefab != null)
                        {
                            hasValidEffect = true;
                            break;
                        }
                    }

                    if (hasValidEffect)
                    {
                        character.m_consumeItemEffects.Create(character.transform.position, Quaternion.identity, null, 1f, -1);
                    }
                }

                // The shown amount is the requested heal rounded up, so a heal of 10.2 shows +11
                // HP.
                player.Message(MessageHud.MessageType.Center, $"Fed {character.GetHoverName()} (+{Mathf.CeilToInt(healAmount)} HP)");
            }
        }

        // Add custom hover text for tamed horses
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyPostfix]
        private static void GetHoverText(Tameable __instance, ref string __result)
        {
            // Adds the feed key prompt to the hover text only for tamed wh_ creatures that have a
            // creature config.
            if (__instance == null || !__instance.IsTamed())
                return;

            var character = __instance.GetComponent<Humanoid>();
            if (character == null)
                return;

            string creatureName = character.gameObject.name.Replace("(Clone)", "");
            if (!creatureName.StartsWith("wh_"))
                return;

            var creatureConfig = WildHorses.YAML.Creature.GetConfig(creatureName);
            if (creatureConfig == null)
                return;

            // Shows F when the FeedKey config entry is null.
            string keyName = Config.FeedKey != null ? Config.FeedKey.Value.MainKey.ToString() : "F";

            __result += Localization.instance.Localize("\n[<color=yellow><b>" + keyName + "</b></color>] Feed");
        }

        // Clean up dictionary entries when creatures are destroyed
        [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
        [HarmonyPostfix]
        private static void OnDestroy(Character __instance)
        {
            if (__instance == null)
                return;

            // Removes the feeding timestamps of a destroyed character so the dictionaries keep no
            // entries for instance IDs that are gone.
            int instanceId = __instance.GetInstanceID();
            if (LastHealTime.ContainsKey(instanceId))
                LastHealTime.Remove(instanceId);
            if (LastAutoConsumeCheck.ContainsKey(instanceId))
                LastAutoConsumeCheck.Remove(instanceId);
        }
    }
}
