using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WildHorses;

namespace WildHorses.Patches.Creature.AI
{
    /// <summary>
    /// Aggression patches for custom creatures.
    /// Handles faction-based aggression prevention and aggro timeout mechanics.
    /// </summary>
    public static class Aggression
    {
        /// <summary>
        /// Display creature message using Valheim's Chat.SetNpcText()
        /// Creates speech bubbles above the creature's HEAD
        /// </summary>
        private static void ShowCreatureMessage(Character character, string message, float duration = 5f)
        {
            if (character == null || Chat.instance == null)
                return;
            
            // Get creature name from character name
            string creatureName = character.m_name ?? character.name.Replace("(Clone)", "").Trim();
            
            // Get head position and apply offset to show ABOVE head
            Vector3 headPosition = character.GetHeadPoint();
            // The offset is relative to the creature root. Example: a head 1.8 m above the root
            // gives an upward offset of 2.3 m.
            Vector3 offset = headPosition - character.transform.position + Vector3.up * 0.5f;
            
            // Use Valheim's built-in speech bubble system (30f range, ABOVE head with 0.5f offset)
            Chat.instance.SetNpcText(
                character.gameObject,
                offset,
                30f,            // Range (30m)
                duration,       // Timeout
                creatureName,   // Creature name
                message,        // Message text
                false           // useCameraTimer
            );
        }

        /// <summary>
        /// Prefix patch to override IsEnemy method with faction-based aggression + Aggravated check.
        /// A custom creature that is not aggravated does not treat the other character as an enemy when:
        /// - It is tamed and the other character is not a player
        /// - The other character is a player
        /// - The other character is not a player
        /// Otherwise AnimalsVeg and ForestMonsters characters are never enemies of each other.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        public static class ForceAggravatedOnly
        {
            private static bool Prefix(Character a, Character b, ref bool __result)
            {
                // QUICK EXIT: If neither creature is a custom creature, allow normal behavior
                string prefabA = a?.name.Replace("(Clone)", "").Trim() ?? "";
                string prefabB = b?.name.Replace("(Clone)", "").Trim() ?? "";
                
                bool aIsCustomCreature = prefabA.StartsWith("wh_");
                bool bIsCustomCreature = prefabB.StartsWith("wh_");
                
                // If neither is a custom creature, allow normal behavior
                if (!aIsCustomCreature && !bIsCustomCreature)
                    return true;
                
                // RULE 1: Tamed custom creature + Non-player, while not aggravated = NO AGGRESSION
                if (aIsCustomCreature && a != null && a.IsTamed() && b != null && !b.IsPlayer() && a.GetBaseAI() != null && !a.GetBaseAI().IsAggravated())
                {
                    __result = false;
                    return false;
                }
                
                // RULE 1b: Non-player + Tamed custom creature, while not aggravated = NO AGGRESSION
                if (bIsCustomCreature && b != null && b.IsTamed() && a != null && !a.IsPlayer() && b.GetBaseAI() != null && !b.GetBaseAI().IsAggravated())
                {
                    __result = false;
                    return false;
                }

                // RULE 2: Custom creature + Player = NO AGGRESSION unless the creature is aggravated (apply on BOTH sides)
                if (aIsCustomCreature && a != null && b != null && b.IsPlayer() && a.GetBaseAI() != null && !a.GetBaseAI().IsAggravated())
                {
                    __result = false;
                    return false;
                }
                
                // Check if creature B is custom and aggravation state allows it
                if (bIsCustomCreature && b != null && a != null && a.IsPlayer() && b.GetBaseAI() != null && !b.GetBaseAI().IsAggravated())
                {
                    __result = false;
                    return false;
                }
                
                // RULE 3: Custom creature + Non-player = NO AGGRESSION (apply on BOTH sides - creatures MUST be aggravated to attack each other)
                if (aIsCustomCreature && a != null && b != null && !b.IsPlayer() && a.GetBaseAI() != null && !a.GetBaseAI().IsAggravated())
                {
                    if (a.m_faction == b.m_faction || 
                        (a.m_faction == Character.Faction.AnimalsVeg && b.m_faction == Character.Faction.ForestMonsters) ||
                        (a.m_faction == Character.Faction.ForestMonsters && b.m_faction == Character.Faction.AnimalsVeg))
                    {
                        __result = false;
                        return false;
                    }
                    __result = false;
                    return false;
                }
                
                // Check if creature B is custom and aggravation state allows it
                if (bIsCustomCreature && b != null && a != null && !a.IsPlayer() && b.GetBaseAI() != null && !b.GetBaseAI().IsAggravated())
                {
                    if (a.m_faction == b.m_faction || 
                        (a.m_faction == Character.Faction.AnimalsVeg && b.m_faction == Character.Faction.ForestMonsters) ||
                        (a.m_faction == Character.Faction.ForestMonsters && b.m_faction == Character.Faction.AnimalsVeg))
                    {
                        __result = false;
                        return false;
                    }
                    __result = false;
                    return false;
                }

                // Faction pairs that never attack each other
                if ( a == null || b == null )
                    return true;

                Character.Faction factionA = a.GetFaction();
                Character.Faction factionB = b.GetFaction();
                
                // Define your specific combinations here (faction pairs that need special handling)
                if ((factionA == Character.Faction.AnimalsVeg && factionB == Character.Faction.ForestMonsters) ||
                    (factionA == Character.Faction.ForestMonsters && factionB == Character.Faction.AnimalsVeg) ||
                    (factionA == Character.Faction.AnimalsVeg && factionB == Character.Faction.AnimalsVeg) ||
                    (factionA == Character.Faction.ForestMonsters && factionB == Character.Faction.ForestMonsters))
                {
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Postfix patch to clear aggro when custom creatures exceed max chase distance.
        /// Creatures will stop attacking and return to idle wandering when they move too far from their spawn point.
        /// Apply to ALL custom creatures (prefaced with wh_)
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        public static class ClearAggroOnGiveUp
        {
            private static void Postfix(MonsterAI __instance)
            {
                // Check if this is a custom creature (starts with wh_)
                string prefabName = __instance.name.Replace("(Clone)", "").Trim();
                // The prefix check runs first because this postfix fires for every MonsterAI on
                // every update.
                if (!prefabName.StartsWith("wh_"))
                    return;
                
                // Check if creature is aggravated
                if (!__instance.IsAggravated())
                    return;
                
                // Access m_spawnPoint via reflection
                var spawnPointField = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
                if (spawnPointField == null)
                    return;
                
                // Distance is measured from the spawn point, not from the target. Example: with
                // m_maxChaseDistance 30, a creature 31 m from spawn gives up.
                Vector3 spawnPoint = (Vector3)spawnPointField.GetValue(__instance);
                float distanceFromSpawn = Vector3.Distance(spawnPoint, __instance.transform.position);
                
                // A max chase distance of zero or less disables giving up.
                if (__instance.m_maxChaseDistance > 0f && distanceFromSpawn > __instance.m_maxChaseDistance)
                {
                    var targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                    
                    // Clear target and reset aggro - creature gives up
                    if (targetCreatureField != null)
                        targetCreatureField.SetValue(__instance, null);
                    // The target is cleared before aggravation is reset, so the creature is not
                    // left chasing a stored target.
                    __instance.SetAggravated(false, BaseAI.AggravatedReason.Damage);
                    
                    // Clear alert state
                    __instance.SetAlerted(false);

                    // Display message when giving up
                    Character character = __instance.GetComponent<Character>();
                    string[] messages = new string[] {
                        "You're too far... I give up.",
                        "I'm going back home now.",
                        "This isn't worth it anymore...",
                        "Fine, you win. I'm tired."
                    };
                    // Random.Range with int arguments excludes the upper bound, so the index is 0
                    // to 3.
                    string randomMessage = messages[UnityEngine.Random.Range(0, messages.Length)];
                    Aggression.ShowCreatureMessage(character, randomMessage);
                }
                else
                {
                    var targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                    if (targetCreatureField == null)
                        return;
                    
                    // Within range, an aggravated creature that has no target is also calmed, but
                    // without a message.
                    Character target = targetCreatureField.GetValue(__instance) as Character;
                    
                    // If no target, clear aggression
                    if (target == null)
                    {
                        __instance.SetAggravated(false, BaseAI.AggravatedReason.Damage);
                    }
                }
            }
        }
        
        /// <summary>
        /// Postfix patch to calm down aggravated custom creatures with food.
        /// Hooks into MonsterAI::UpdateAI to check for nearby food items the creature can eat.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        public static class FoodCalmDown
        {
            private static void Postfix(MonsterAI __instance, float dt)
            {
                // Check if this is a custom creature (starts with wh_)
                string prefabName = __instance.name.Replace("(Clone)", "").Trim();
                if (!prefabName.StartsWith("wh_"))
                    return;
                
                // Skip if no aggression to calm down
                if (!__instance.IsAggravated())
                    return;
                
                // Get target through reflection
                var targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                if (targetCreatureField == null)
                    return;
                
                Character target = targetCreatureField.GetValue(__instance) as Character;

                // Creatures with no consume items can never be calmed by food.
                if (__instance.m_consumeItems == null || __instance.m_consumeItems.Count == 0)
                    return;

                // Access s_instances of ItemDrop through reflection
                var itemDropField = AccessTools.Field(typeof(ItemDrop), "s_instances");
                if (itemDropField == null)
                    return;

                // The live list of dropped items is scanned in full on every update of every
                // aggravated custom creature.
                var itemDropList = itemDropField.GetValue(null) as List<ItemDrop>;
                if (itemDropList == null)
                    return;

                // Iterate through each item to find nearby consumables
                foreach (ItemDrop item in itemDropList)
                {
                    if (item == null || item.m_itemData == null)
                        continue;
                    
                    // Check if item is within 5m of creature
                    if (Vector3.Distance(item.transform.position, __instance.transform.position) > 5.0f)
                        continue;
                    
                    // Check if this food is edible for the creature
                    foreach (ItemDrop consumeItem in __instance.m_consumeItems)
                    {
                        // Items are matched by their shared name token, not by object reference,
                        // so any drop of the same item type counts.
                        if (consumeItem != null && item.m_itemData.m_shared.m_name == consumeItem.m_itemData.m_shared.m_name)
                        {
                            // Item is nearby and edible - immediate aggression reset
                            __instance.SetAggravated(false, BaseAI.AggravatedReason.Damage);
                            if (targetCreatureField != null)
                                targetCreatureField.SetValue(__instance, null);
                            __instance.SetAlerted(false);

                            // Destroy the consumed food item
                            ZNetScene.instance.Destroy(item.gameObject);

                            // Display message when calming down
                            Character character = __instance.GetComponent<Character>();
                            string[] messages = new string[] {
                                "You're forgiven, don't hit me again...",
                                "Okay, I'll calm down now...",
                                "That was tasty! I'm not angry anymore.",
                                "Fine, you win this time..."
                            };
                            string randomMessage = messages[UnityEngine.Random.Range(0, messages.Length)];
                            Aggression.ShowCreatureMessage(character, randomMessage);
                            
                            // At most one item is consumed per update. Returning here also stops
                            // the outer scan.
                            return; // Exit after finding and processing first valid food
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefix patch on Character.Damage to protect tamed custom creatures (prefix "wh_") from players.
        /// Players only damage them with PvP enabled or when using the butcher knife.
        /// Non-player attackers deal normal damage.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class PreventTamedDamage
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Check if the damaged character is a custom creature (starts with wh_)
                string prefabName = __instance.name.Replace("(Clone)", "").Trim();
                // Only tamed "wh_" creatures are protected. Untamed ones take damage normally.
                if (!prefabName.StartsWith("wh_"))
                    return true; // Allow normal damage for non-custom creatures
                
                // Only tamed creatures are protected
                if (!__instance.IsTamed())
                    return true;
                
                // Get attacker using GetAttacker() method
                var attacker = hit?.GetAttacker();
                
                // Check if attacker is a player
                if (attacker is Player player)
                {
                    // If player has PvP enabled, allow damage
                    if (player.IsPVPEnabled())
                        return true;
                    
                    // Check if player is using butcher's knife
                    ItemDrop.ItemData currentWeapon = player.GetCurrentWeapon();
                    // Returning false skips Character.Damage entirely, so the hit is dropped. Any
                    // other weapon, or none, gives no damage from a non-PvP player.
                    if (currentWeapon != null && currentWeapon.m_shared.m_name == "$item_knife_butcher")
                        return true; // Allow damage when using the butcher knife
                    else
                        return false;
                }
                
                // Allow normal damage for non-player attackers (vanilla creatures)
                return true;
            }
        }
    }
}
