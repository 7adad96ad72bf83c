using UnityEngine;
using System.Collections.Generic;
using HarmonyLib;
using WildHorses.YAML;
using System.Linq;
using System;

namespace WildHorses.Patches.Creature.Systems
{
    [HarmonyPatch]
    public static class SaddleUpgrade
    {
        /// <summary>
        /// Every read uses GetBool with default false. Renaming this key makes creatures saved
        /// under the old key load as unarmoured.
        /// </summary>
        private const string ZDO_KEY_HAS_ARMOR = "SaddleUpgrade_HasArmor";
        /// <summary>
        /// Holds the ZDOIDs of loaded armoured creatures. Entries are added on upgrade and in
        /// Awake, and removed on saddle removal and Character destroy. The ZDO flag, not this set,
        /// is what persists.
        /// </summary>
        private static readonly HashSet<ZDOID> armoredCreatures = new();

        /// <summary>
        /// Describes one saddle family: base saddle prefab, upgrade item prefab, armour child name
        /// and the creature prefabs it fits. Messages are string.Format templates whose placeholder
        /// count must match the call that uses them.
        /// </summary>
        private class SaddleMapping
        {
            public string BaseSaddlePrefab { get; }
            public string BaseSaddleDisplayName { get; }
            public string UpgradeItemPrefab { get; }
            public string UpgradeItemDisplayName { get; set; }
            public string VisualChildName { get; }
            public List<string> ValidPrefabs { get; }
            public string ApplySaddleMessage { get; set; }
            public string ApplyUpgradeMessage { get; set; }
            public string MissingSaddleMessage { get; set; }
            public string AlreadyHasSaddleMessage { get; set; }
            public string InvalidCreatureForSaddleMessage { get; set; }
            public string InvalidCreatureForUpgradeMessage { get; set; }
            public string MissingMappingMessage { get; set; }

            public SaddleMapping(string baseSaddlePrefab, string baseSaddleDisplayName, string upgradeItemPrefab, 
                               string upgradeItemDisplayName, string visualChildName, List<string> validPrefabs, 
                               string applySaddleMessage = null, string applyUpgradeMessage = null,
                               string missingSaddleMessage = null, string alreadyHasSaddleMessage = null,
                               string invalidCreatureForSaddleMessage = null, string invalidCreatureForUpgradeMessage = null,
                               string missingMappingMessage = null)
            {
                BaseSaddlePrefab = baseSaddlePrefab;
                BaseSaddleDisplayName = baseSaddleDisplayName;
                UpgradeItemPrefab = upgradeItemPrefab;
                UpgradeItemDisplayName = upgradeItemDisplayName;
                VisualChildName = visualChildName;
                ValidPrefabs = validPrefabs;
                ApplySaddleMessage = applySaddleMessage ?? "{0} applied to {1}";
                ApplyUpgradeMessage = applyUpgradeMessage ?? "{0} upgraded with {1}";
                MissingSaddleMessage = missingSaddleMessage ?? "Cannot apply {0} - {1} needs a {2} first!";
                AlreadyHasSaddleMessage = alreadyHasSaddleMessage ?? "{0} already has a {1}";
                InvalidCreatureForSaddleMessage = invalidCreatureForSaddleMessage ?? "This {0} cannot be used on {1}";
                InvalidCreatureForUpgradeMessage = invalidCreatureForUpgradeMessage ?? "This {0} upgrade cannot be used on {1}";
                MissingMappingMessage = missingMappingMessage ?? "Could not find saddle mapping for {0}";
            }
        }

        /// <summary>
        /// Keyed by upgrade item prefab name, which the TryUseItemOnInteractable prefix relies on
        /// through ContainsKey. Lookups by creature prefab stop at the first mapping whose
        /// ValidPrefabs contains it, so each creature prefab should be listed in only one mapping.
        /// </summary>
        private static readonly Dictionary<string, SaddleMapping> SaddleMappings = new()
        {
            // We do not put their Upgraded Version because they need to Wild to be **tamed**, so they can have their armor equipped.
            { "mm_horse_saddle_armor", new SaddleMapping(
                "mm_horse_saddle", 
                "Horse Saddle", 
                "mm_horse_saddle_armor", 
                "Armored Horse Saddle", 
                "saddlearmor",
                new List<string> { "mm_horse_black_wild", "mm_horse_white_wild", "mm_horse_brown_wild", "mm_horse_gray_wild", "mm_horse_palomino_wild", "mm_horse_cosmic_wild", "mm_unicorn_white_wild", "mm_unicorn_black_wild", "mm_pegasus_white_wild", "mm_pegasus_black_wild" }
            )},
            { "mm_undead_saddle_armor", new SaddleMapping(
                "mm_undead_saddle", 
                "Undead Horse Saddle", 
                "mm_undead_saddle_armor", 
                "Armored Undead Horse Saddle", 
                "saddlearmor",
                new List<string> { "mm_undead_fire_wild", "mm_undead_ice_wild", "mm_undead_toxic_wild", "mm_undead_rotten_wild", "mm_undead_cosmic_wild" }
            )},
            { "mm_deer_saddle_armor", new SaddleMapping(
                "mm_deer_saddle", 
                "Deer Saddle", 
                "mm_deer_saddle_armor", 
                "Armored Deer Saddle", 
                "saddlearmor",
                new List<string> { "mm_deer_white_wild", "mm_deer_black_wild", "mm_deer_red_wild", "mm_deer_brown_wild", "mm_deer_white_magic_wild", "mm_deer_black_magic_wild", "mm_deer_red_magic_wild", "mm_deer_cosmic_wild" }
            )},
            { "mm_wolf_saddle_armor", new SaddleMapping(
                "mm_wolf_saddle", 
                "Wolf Saddle", 
                "mm_wolf_saddle_armor", 
                "Armored Wolf Saddle", 
                "saddlearmor",
                new List<string> { "mm_wolf_white_wild", "mm_wolf_black_wild", "mm_wolf_gray_wild", "mm_wolf_timber_wild", "mm_wolf_star_wild", "mm_wolf_cosmic_wild" }
            )},
            { "mm_dragon_saddle_armor", new SaddleMapping(
                "mm_dragon_saddle", 
                "Dragon Saddle", 
                "mm_dragon_saddle_armor", 
                "Armored Dragon Saddle", 
                "saddlearmor",
                new List<string> { "mm_dragon_red_wild", "mm_dragon_black_wild", "mm_dragon_green_wild", "mm_dragon_brown_wild", "mm_dragon_cosmic_wild" }
            )},
            { "wh_horse_saddle_armor", new SaddleMapping(
                "wh_horse_saddle", 
                "Horse Saddle", 
                "wh_horse_saddle_armor", 
                "Armored Horse Saddle", 
                "saddlearmor",
                new List<string> { "wh_horse_black_wild", "wh_horse_white_wild", "wh_horse_brown_wild", "wh_horse_gray_wild", "wh_horse_palomino_wild", "wh_horse_cosmic_wild", "wh_horse_ruby_wild" }
            )},
            { "wb_pusheen_armor", new SaddleMapping(
                "wb_pusheen", 
                "Bear Saddle",
                "wb_pusheen_armor", 
                "Armored Bear Saddle",
                "saddlearmor",
                new List<string> { "wb_pandabear", "wb_blackbear", "wb_brownbear", "wb_grizzlybear", "wb_cosmicbear", "wb_polarbear" }
            )}
        };

        // Validate all saddle mappings
        private static void ValidateSaddleMappings()
        {
            // The constructor only covers null. This also replaces empty strings. It runs once,
            // from the static constructor, so setting a message later bypasses it.
            foreach (var mapping in SaddleMappings.Values)
            {
                // Ensure no null or empty messages
                if (string.IsNullOrEmpty(mapping.ApplySaddleMessage))
                    mapping.ApplySaddleMessage = "{0} applied to {1}";
                
                if (string.IsNullOrEmpty(mapping.ApplyUpgradeMessage))
                    mapping.ApplyUpgradeMessage = "{0} upgraded with {1}";
                
                if (string.IsNullOrEmpty(mapping.MissingSaddleMessage))
                    mapping.MissingSaddleMessage = "Cannot apply {0} - {1} needs a {2} first!";
                
                if (string.IsNullOrEmpty(mapping.AlreadyHasSaddleMessage))
                    mapping.AlreadyHasSaddleMessage = "{0} already has a {1}";
                
                if (string.IsNullOrEmpty(mapping.InvalidCreatureForSaddleMessage))
                    mapping.InvalidCreatureForSaddleMessage = "This {0} cannot be used on {1}";
                
                if (string.IsNullOrEmpty(mapping.InvalidCreatureForUpgradeMessage))
                    mapping.InvalidCreatureForUpgradeMessage = "This {0} upgrade cannot be used on {1}";
                
                if (string.IsNullOrEmpty(mapping.MissingMappingMessage))
                    mapping.MissingMappingMessage = "Could not find saddle mapping for {0}";
            }
        }

        /// <summary>
        /// The static constructor runs before any member is first used, so the patch methods always
        /// see filled messages.
        /// </summary>
        static SaddleUpgrade()
        {
            // Validate all mappings when the class is first loaded
            ValidateSaddleMappings();
        }

        // Helper method to get clean prefab name without (Clone) suffix
        private static string GetCleanPrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return string.Empty;
            
            // Unity names spawned instances "<prefab>(Clone)", and 7 is the length of that suffix.
            // For example, "mm_horse_black_wild(Clone)" becomes "mm_horse_black_wild". Only one
            // trailing suffix is removed.
            if (prefabName.EndsWith("(Clone)"))
            {
                return prefabName.Substring(0, prefabName.Length - 7); // Remove "(Clone)"
            }
            
            return prefabName;
        }

        /// <summary>
        /// Returning false skips vanilla UseItem, and __result becomes its return value. The only
        /// path that returns true is an item that is neither a mapped saddle, a mapped upgrade nor
        /// the creature's own vanilla saddle item.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        [HarmonyPrefix]
        public static bool Tameable_UseItem_Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(user is Player player))
            {
                __result = false;
                return false;
            }

            if (item?.m_dropPrefab == null)
            {
                __result = false;
                return false;
            }

            // Check if the creature is tamed
            if (!__instance.m_character.IsTamed())
            {
                // Any item on an untamed creature ends here, not just saddles, and vanilla UseItem
                // is skipped.
                player.Message(MessageHud.MessageType.Center, "You must tame this creature first!", 0, null);
                __result = false;
                return false;
            }

            // This is the prefab name, not the localized m_shared.m_name, because the mappings
            // store prefab names.
            string itemPrefabName = item.m_dropPrefab.name;
            
            // Get the actual clean prefab name
            string instancePrefabName = GetCleanPrefabName(__instance.gameObject.name);

            // Is this item an upgrade item for any saddle?
            bool isUpgradeItem = false;
            // The upgrade scan runs first, so if a name were in both sets the upgrade branch would
            // win. In the table the two sets of names are distinct.
            foreach (var mapping in SaddleMappings.Values)
            {
                if (mapping.UpgradeItemPrefab == itemPrefabName)
                {
                    isUpgradeItem = true;
                    break;
                }
            }

            // Is this item a base saddle item? (check against all mappings)
            bool isBaseSaddle = false;
            SaddleMapping matchedSaddleMapping = null;
            foreach (var mapping in SaddleMappings.Values)
            {
                if (mapping.BaseSaddlePrefab == itemPrefabName)
                {
                    isBaseSaddle = true;
                    matchedSaddleMapping = mapping;
                    break;
                }
            }

            // Base saddle item check
            if (!isUpgradeItem && !isBaseSaddle)
            {
                // Check the original saddle item
                if (__instance.m_saddleItem != null && 
                    item.m_shared.m_name == __instance.m_saddleItem.m_itemData.m_shared.m_name)
                {
                    // This is the vanilla saddle path, matched by shared item name against this
                    // creature's own m_saddleItem. A true __result tells the caller the item was
                    // used.
                    if (__instance.HaveSaddle())
                    {
                        string message = $"{__instance.GetHoverName()} already has a saddle";
                        player.Message(MessageHud.MessageType.Center, message, 0, null);
                        __result = true;
                        return false;
                    }

                    __instance.m_nview.InvokeRPC("AddSaddle");
                    user.GetInventory().RemoveOneItem(item);
                    string saddleAppliedMessage = $"Saddle applied to {__instance.GetHoverName()}";
                    player.Message(MessageHud.MessageType.Center, saddleAppliedMessage, 0, null);
                    __result = true;

                    return false;
                }
                
                // Let vanilla code handle other cases (eating, etc.)
                __result = false;
                // Vanilla UseItem runs after this, and its return value replaces the false set
                // here.
                return true;
            }

            // Handle upgrade items for base saddles
            if (isUpgradeItem)
            {
                // Find the mapping for this upgrade item
                SaddleMapping upgradeMapping = null;
                foreach (var mapping in SaddleMappings.Values)
                {
                    if (mapping.UpgradeItemPrefab == itemPrefabName)
                    {
                        upgradeMapping = mapping;
                        break;
                    }
                }
                
                if (upgradeMapping == null)
                {
                    string mappingErrorMessage = $"Could not find saddle mapping for {item.m_shared.m_name}";
                    player.Message(MessageHud.MessageType.Center, mappingErrorMessage, 0, null);
                    __result = true;
                    return false;
                }
                
                // First check if the creature has the base saddle
                if (!__instance.HaveSaddle())
                {
                    string missingSaddleMessage = string.Format(upgradeMapping.MissingSaddleMessage, 
                        item.m_shared.m_name, 
                        __instance.GetHoverName(), 
                        upgradeMapping.BaseSaddleDisplayName);
                    
                    player.Message(MessageHud.MessageType.Center, missingSaddleMessage, 0, null);
                    __result = true;
                    return false;
                }

                // Then check if the creature is valid for this upgrade
                if (!upgradeMapping.ValidPrefabs.Contains(instancePrefabName))
                {
                    string invalidCreatureMessage = $"{string.Format(upgradeMapping.InvalidCreatureForUpgradeMessage, item.m_shared.m_name, __instance.GetHoverName())}";
                    player.Message(MessageHud.MessageType.Center, invalidCreatureMessage, 0, null);
                    __result = true;
                    return false;
                }

                // Apply the upgrade
                HandleArmorUpgrade(__instance, player, item);
                __result = true;

                return false;
            }

            // Handle base saddle items (from other mods)
            if (isBaseSaddle)
            {
                // First check if creature already has a saddle
                if (__instance.HaveSaddle())
                {
                    if (matchedSaddleMapping != null)
                    {
                        string alreadyHasSaddleMessage = string.Format(matchedSaddleMapping.AlreadyHasSaddleMessage, __instance.GetHoverName(), matchedSaddleMapping.BaseSaddleDisplayName);
                        player.Message(MessageHud.MessageType.Center, alreadyHasSaddleMessage, 0, null);
                    }
                    else
                    {
                        string message = $"{__instance.GetHoverName()} already has a saddle";
                        player.Message(MessageHud.MessageType.Center, message, 0, null);
                    }

                    __result = true;
                    return false;
                }
                
                // Then check if the creature type is compatible
                if (matchedSaddleMapping != null && !matchedSaddleMapping.ValidPrefabs.Contains(instancePrefabName))
                {
                    string invalidCreatureMessage = $"{string.Format(matchedSaddleMapping.InvalidCreatureForSaddleMessage, item.m_shared.m_name, __instance.GetHoverName())}";
                    player.Message(MessageHud.MessageType.Center, invalidCreatureMessage, 0, null);
                    __result = true;
                    return false;
                }
                
                // Apply the base saddle to the creature
                __instance.m_nview.InvokeRPC("AddSaddle");
                user.GetInventory().RemoveOneItem(item);
                
                // Apply the appropriate saddle message
                if (matchedSaddleMapping != null)
                {
                    string saddleAppliedMessage = string.Format(matchedSaddleMapping.ApplySaddleMessage, item.m_shared.m_name, __instance.GetHoverName());
                    player.Message(MessageHud.MessageType.Center, saddleAppliedMessage, 0, null);
                }
                else
                {
                    string saddleAppliedMessage = $"Saddle applied to {__instance.GetHoverName()}";
                    player.Message(MessageHud.MessageType.Center, saddleAppliedMessage, 0, null);
                }

                // Restore armor visually after saddle added via vanilla RPC
                RestoreArmorVisualIfNeeded(__instance);

                __result = true;
                return false;
            }
            
            __result = false;
            return false;
        }

        /// <summary>
        /// The armour child is looked up first. If it is missing, or the creature already wears
        /// the armour, the method returns before any ZDO, Armor or inventory change, and the item
        /// is not consumed. With an invalid view the
        /// item is still removed and the message shown, but no armoured state is stored. The
        /// message receives {0} as the base saddle display name and {1} as the item name.
        /// </summary>
        private static void HandleArmorUpgrade(Tameable tameable, Player player, ItemDrop.ItemData item)
        {
            string itemPrefabName = item.m_dropPrefab.name;
            
            // Get the actual clean prefab name for consistency
            string instancePrefabName = GetCleanPrefabName(tameable.gameObject.name);
            
            // Find the correct mapping directly
            SaddleMapping matchingMapping = null;
            foreach (var mapping in SaddleMappings.Values)
            {
                if (mapping.UpgradeItemPrefab == itemPrefabName)
                {
                    matchingMapping = mapping;
                    break;
                }
            }
            
            if (matchingMapping == null)
            {
                player.Message(MessageHud.MessageType.Center, $"Could not find saddle mapping for {item.m_shared.m_name}" , 0, null);
                return;
            }
            
            // Get the specific visual child name for this saddle type
            string visualName = matchingMapping.VisualChildName;
            
            // Find the specific saddle visual
            Transform saddleVisual = global::Utils.FindChild(tameable.transform, visualName);
            if (saddleVisual == null)
            {
                player.Message(MessageHud.MessageType.Center, $"Could not find visual {visualName} on {tameable.GetHoverName()}", 0, null);
                return;
            }
            if (tameable.m_nview.IsValid() && tameable.m_nview.GetZDO().GetBool(ZDO_KEY_HAS_ARMOR, false))
            {
                player.Message(MessageHud.MessageType.Center, string.Format(matchingMapping.AlreadyHasSaddleMessage, tameable.GetHoverName(), matchingMapping.UpgradeItemDisplayName), 0, null);
                return;
            }

            // Show the armored visual
            saddleVisual.gameObject.SetActive(true);
            
            // Mark creature as armored (persistent via ZDO)
            if (tameable.m_nview.IsValid())
            {
                ZDO zdo = tameable.m_nview.GetZDO();
                // This flag is the persistent state read by the Awake, RPC_AddSaddle and
                // RemoveSaddle patches and by HideBaseSaddleVisuals.
                zdo.Set(ZDO_KEY_HAS_ARMOR, true);
                armoredCreatures.Add(zdo.m_uid);
                
                // Attach Armor component
                Armor armorComp = tameable.GetComponent<Armor>();
                // An existing Armor component is reused, so repeat calls don't stack components.
                // Initialize only runs when a Creature config exists for the clean prefab name.
                if (armorComp == null) armorComp = tameable.gameObject.AddComponent<Armor>();
                var config = WildHorses.YAML.Creature.GetConfig(GetCleanPrefabName(tameable.gameObject.name));
                if (config != null)
                    armorComp.Initialize(config.ArmorBufferAmount.Value, config.ArmorRegenRate.Value, config.ArmorRegenDelay.Value);
                
                // Update inventory size for armored status
                ResizeInventoryForArmor(tameable, true);
            }
            
            // Remove the item from player's inventory
            player.GetInventory().RemoveOneItem(item);
            
            // Send armor message
            player.Message(MessageHud.MessageType.Center, $"{string.Format(matchingMapping.ApplyUpgradeMessage, matchingMapping.BaseSaddleDisplayName, item.m_shared.m_name)}", 0, null);
        }

        /// <summary>
        /// Sizes come from the per-prefab Inventory config. With no config, or no Container with an
        /// inventory, nothing changes. Items whose slot lies inside the new grid keep it. Shrinking
        /// 5x3 to 4x2, for example, keeps the slots of items at x &lt; 4 and y &lt; 2; the others
        /// take a free slot, or drop beside the creature when none is left.
        /// </summary>
        private static void ResizeInventoryForArmor(Tameable tameable, bool hasArmor)
        {
            if (tameable == null) return;
            
            Container container = tameable.GetComponentInChildren<Container>();
            if (container == null || container.m_inventory == null) return;
            
            string prefabName = GetCleanPrefabName(tameable.gameObject.name);
            
            // Define inventory sizes for creatures (base size, armored size)
            var inventoryConfig = WildHorses.YAML.Inventory.GetConfig(prefabName);
            if (inventoryConfig == null) return;
            
            // With armour the Armored sizes are used, otherwise the base Width and Height.
            int newWidth = hasArmor ? inventoryConfig.ArmoredWidth : inventoryConfig.Width;
            int newHeight = hasArmor ? inventoryConfig.ArmoredHeight : inventoryConfig.Height;
            
            // Don't resize if already correct
            if (container.m_inventory.GetWidth() == newWidth && container.m_inventory.GetHeight() == newHeight)
                return;
            
            // Store current items
            global::Inventory oldInventory = container.m_inventory;
            
            // Create new inventory with new size
            container.m_inventory = new global::Inventory(container.m_name, null, newWidth, newHeight);
            
            // Move existing items (if they fit)
            for (int y = 0; y < oldInventory.GetHeight(); y++)
            {
                for (int x = 0; x < oldInventory.GetWidth(); x++)
                {
                    if (x < newWidth && y < newHeight)
                    {
                        ItemDrop.ItemData item = oldInventory.GetItemAt(x, y);
                        if (item != null)
                        {
                            // The same x, y is used as the target, so surviving items keep their
                            // slot.
                            container.m_inventory.MoveItemToThis(oldInventory, item, item.m_stack, x, y);
                        }
                    }
                }
            }
            foreach (ItemDrop.ItemData item in oldInventory.GetAllItems().ToList())
            {
                if (!container.m_inventory.AddItem(item))
                    ItemDrop.DropItem(item, item.m_stack, tameable.transform.position + Vector3.up, Quaternion.identity);
            }
            
            // Update the container's width and height
            container.m_width = newWidth;
            // The container's own size fields are kept in step with the new inventory.
            container.m_height = newHeight;
            
            // Save the new size to ZDO so it persists
            ZNetView netView = tameable.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                // These keys are written on the creature's ZDO and only when the view is valid.
                // Anything reading the saved size must use the same names.
                netView.GetZDO().Set("InventoryWidth", newWidth);
                netView.GetZDO().Set("InventoryHeight", newHeight);
            }
        }

        /// <summary>
        /// Only the first mapping listing this prefab is tried. If its child is missing, the search
        /// stops.
        /// </summary>
        private static void RestoreArmorVisualIfNeeded(Tameable tameable)
        {
            if (tameable.m_nview.IsValid() && tameable.m_nview.GetZDO().GetBool(ZDO_KEY_HAS_ARMOR, false))
            {
                // Restore specific armored visual
                string prefabName = GetCleanPrefabName(tameable.gameObject.name);
                
                // Find the mapping for this creature type
                foreach (var mapping in SaddleMappings.Values)
                {
                    if (mapping.ValidPrefabs.Contains(prefabName))
                    {
                        Transform armoredVisual = global::Utils.FindChild(tameable.transform, mapping.VisualChildName);
                        if (armoredVisual != null)
                        {
                            armoredVisual.gameObject.SetActive(true);
                            return;
                        }
                        
                        break;
                    }
                }
            }
        }

        // Method that other mods can call to hide their base saddle visual when armor is added
        public static void HideBaseSaddleVisuals(Tameable tameable)
        {
            if (tameable == null) return;
            
            // Check if creature has armor via ZDO
            if (!tameable.m_nview.IsValid() || !tameable.m_nview.GetZDO().GetBool(ZDO_KEY_HAS_ARMOR, false))
                return;
            
            // Find and hide the base saddle visual
            Sadle saddle = tameable.GetComponentInChildren<Sadle>();
            if (saddle == null) return;
            
            saddle.gameObject.SetActive(false);
        }

        // Method that other mods can call to show their base saddle visual when armor is removed
        public static void ShowBaseSaddleVisuals(Tameable tameable)
        {
            if (tameable == null) return;
            
            // Find and show the base saddle visual
            Sadle saddle = tameable.GetComponentInChildren<Sadle>();
            if (saddle == null) return;
            
            saddle.gameObject.SetActive(true);
        }

        /// <summary>
        /// This handles upgrade items aimed at the Sadle object itself rather than the creature.
        /// Items that are not mapping keys fall through to vanilla.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.TryUseItemOnInteractable))]
        [HarmonyPrefix]
        public static bool Humanoid_TryUseItemOnInteractable_Prefix(Humanoid __instance, ItemDrop.ItemData item, GameObject hoverObject, bool fromInventoryGui)
        {
            // Check if this is a Sadle component being interacted with
            Sadle sadle = hoverObject?.GetComponent<Sadle>();
            if (sadle == null) return true;

            if (item?.m_dropPrefab == null) return true;
            string itemPrefabName = item.m_dropPrefab.name;

            // Get the Tameable component
            Tameable tameable = sadle.GetComponentInParent<Tameable>();
            if (tameable == null) return true;

            // Get the clean prefab name
            string instancePrefabName = GetCleanPrefabName(tameable.gameObject.name);

            // Check if this is an upgrade item for any saddle
            if (!SaddleMappings.ContainsKey(itemPrefabName)) return true;

            // Get the mapping for this item
            var mapping = SaddleMappings[itemPrefabName];

            // Check if the creature is valid for this specific saddle
            if (!mapping.ValidPrefabs.Contains(instancePrefabName))
            {
                if (__instance is Player player)
                {
                    string invalidMessage = string.Format(mapping.InvalidCreatureForUpgradeMessage, item.m_shared.m_name, tameable.GetHoverName());
                    player.Message(MessageHud.MessageType.Center, invalidMessage, 0, null);
                }
                // Vanilla is skipped for any humanoid, but only players get the message.
                return false; // Skip original method
            }

            // Valid creature, proceed with armor upgrade
            if (__instance is Player humanoidPlayer)
            {
                HandleArmorUpgrade(tameable, humanoidPlayer, item);
            }
            
            return false;
        }

        /// <summary>
        /// Runs after vanilla's saddle add, so the armour child is turned back on after vanilla
        /// updates the saddle visuals.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "RPC_AddSaddle")]
        [HarmonyPostfix]
        public static void Tameable_RPC_AddSaddle_Postfix(Tameable __instance)
        {
            if (!__instance.m_nview.IsValid() || !__instance.m_nview.GetZDO().GetBool(ZDO_KEY_HAS_ARMOR, false))
                return;

            // Get the specific visual name for this creature type
            string instancePrefabName = GetCleanPrefabName(__instance.gameObject.name);
            
            // Find the mapping for this creature type
            string visualName = null;
            foreach (var mapping in SaddleMappings.Values)
            {
                if (mapping.ValidPrefabs.Contains(instancePrefabName))
                {
                    visualName = mapping.VisualChildName;
                    break;
                }
            }

            if (string.IsNullOrEmpty(visualName))
                return;

            // Find armor visual
            Transform armorVisual = global::Utils.FindChild(__instance.transform, visualName);
            if (armorVisual != null)
            {
                armorVisual.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// For an armoured creature this runs before vanilla removal: it hides the armour child,
        /// clears the flag, restores the base inventory size, empties the armour buffer and drops
        /// the upgrade item, then returns true so vanilla still removes the base saddle. Creatures
        /// without the flag, or with no mapping listing their prefab, go straight to vanilla.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.RPC_RemoveSaddle))]
        [HarmonyPrefix]
        public static bool Sadle_RPC_RemoveSaddle_Prefix(Sadle __instance)
        {
            Tameable tameable = __instance.GetComponentInParent<Tameable>();
            if (tameable == null || !tameable.m_nview.IsValid())
            {
                return true;
            }

            // Only proceed if this creature has armor
            if (!tameable.m_nview.GetZDO().GetBool(ZDO_KEY_HAS_ARMOR, false))
            {
                return true; // Let original code handle non-armored saddles
            }

            // Get the specific upgrade item for this creature type
            string instancePrefabName = GetCleanPrefabName(tameable.gameObject.name);
            string upgradeItemPrefab = null;
            string visualName = null;
            
            // Find the mapping for this creature type
            foreach (var mapping in SaddleMappings.Values)
            {
                if (mapping.ValidPrefabs.Contains(instancePrefabName))
                {
                    upgradeItemPrefab = mapping.UpgradeItemPrefab;
                    visualName = mapping.VisualChildName;
                    break;
                }
            }

            if (string.IsNullOrEmpty(upgradeItemPrefab) || string.IsNullOrEmpty(visualName))
            {
                return true;
            }

            // Disable armor visual
            Transform armorVisual = global::Utils.FindChild(tameable.transform, visualName);
            if (armorVisual != null)
            {
                armorVisual.gameObject.SetActive(false);
            }

            // Mark as removed and restore inventory, removing armor and buffer
            tameable.m_nview.GetZDO().Set(ZDO_KEY_HAS_ARMOR, false);
            armoredCreatures.Remove(tameable.m_nview.GetZDO().m_uid);
            ResizeInventoryForArmor(tameable, false);
            tameable.GetComponent<Armor>()?.SetMaxArmor(0f);

            // Drop upgrade item
            Vector3 dropPos = tameable.transform.position + Vector3.up + tameable.transform.forward;
            Quaternion rotation = Quaternion.identity;
            
            // Spawn the upgrade item
            GameObject droppedItem = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab(upgradeItemPrefab),
                dropPos,
                rotation
            );

            if (droppedItem != null)
            {
                // Ensure the dropped item has proper ownership
                ZNetView netView = droppedItem.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid())
                {
                    // Gives this peer ownership of the spawned item's ZDO.
                    netView.ClaimOwnership();
                }
            }

            // Add a small velocity to make it bounce a bit
            if (droppedItem != null && tameable != null)
            {
                Rigidbody rb = droppedItem.GetComponent<Rigidbody>();
                // Velocity is only set on a non-kinematic body.
                if (rb != null && !rb.isKinematic)
                {
                    rb.linearVelocity = (Vector3.up * 4f) + (tameable.transform.forward * 2f);
                }
            }

            return true;
        }
// Cleanup static set entries when objects are destroyed
[HarmonyPatch(typeof(Character), "OnDestroy")]
[HarmonyPostfix]
public static void Character_OnDestroy_Postfix(Character __instance)
{
    ZNetView netView = __instance.GetComponent<ZNetView>();
    if (netView == null || netView.GetZDO() == null) return;

    ZDOID zdoID = netView.GetZDO().m_uid;
    armoredCreatures.Remove(zdoID);
}

// Restore armored state when creature awakens (e.g. after server restart)
        [HarmonyPatch(typeof(Tameable), "Awake")]
        [HarmonyPostfix]
        public static void Tameable_Awake_Postfix(Tameable __instance)
        {
            if (__instance == null || !__instance.m_nview.IsValid()) return;
            if (!__instance.m_nview.GetZDO().GetBool(ZDO_KEY_HAS_ARMOR, false)) return;

            // Track ZDO ID in live set
            armoredCreatures.Add(__instance.m_nview.GetZDO().m_uid);

            // Show armored visual
            string prefabName = GetCleanPrefabName(__instance.gameObject.name);
            foreach (var mapping in SaddleMappings.Values)
            {
                if (mapping.ValidPrefabs.Contains(prefabName))
                {
                    Transform armoredVisual = global::Utils.FindChild(__instance.transform, mapping.VisualChildName);
                    if (armoredVisual != null) armoredVisual.gameObject.SetActive(true);
                    
                    // Ensure Armor component is attached and configured
                    Armor armorComp = __instance.GetComponent<Armor>();
                    if (armorComp == null) armorComp = __instance.gameObject.AddComponent<Armor>();
                    var config = WildHorses.YAML.Creature.GetConfig(GetCleanPrefabName(__instance.gameObject.name));
                    if (config != null)
                        armorComp.Initialize(config.ArmorBufferAmount.Value, config.ArmorRegenRate.Value, config.ArmorRegenDelay.Value);
                    
                    break;
                }
            }
        }
    }
}
