using System.Collections.Generic;
using System.Linq;
using WildHorses.YAML;
using WildHorses.YAML.Utils;

namespace WildHorses.Registration;

/// <summary>
/// Registers the add-on's own items, the two saddles that SaddleUpgrade maps, with their recipes,
/// and keeps Items.yml in step with their prefabs, in the pattern of Attack.
/// </summary>
public static class Item
{
    public static ItemManager.Item HorseSaddle { get; private set; }
    public static ItemManager.Item HorseSaddleArmor { get; private set; }

    /// <summary>
    /// The recipe of each item: its crafting station, station level and required items. These
    /// defaults are written to Items.yml, and the recipe is built from the file on apply.
    /// </summary>
    private static readonly Dictionary<string, (string Station, int Level, Dictionary<string, int> Requirements)> Recipes = new()
    {
        ["wh_horse_saddle"] = ("Workbench", 2, new Dictionary<string, int> { ["LeatherScraps"] = 10, ["DeerHide"] = 4, ["Wood"] = 4 }),
        ["wh_horse_saddle_armor"] = ("Forge", 1, new Dictionary<string, int> { ["wh_horse_saddle"] = 1, ["Bronze"] = 10, ["LeatherScraps"] = 10 })
    };

    /// <summary>
    /// The items exist before the YAML step reads them; saving comes before the reload.
    /// </summary>
    public static void RegisterAll(string bundleName)
    {
        HorseSaddle = new ItemManager.Item(bundleName, "wh_horse_saddle", "assets");
        HorseSaddleArmor = new ItemManager.Item(bundleName, "wh_horse_saddle_armor", "assets");

        foreach (var item in new[] { HorseSaddle, HorseSaddleArmor })
        {
            WildHorsesPlugin.ItemYaml.RegisterItem(item, ExtractItemConfig(item));
        }

        WildHorsesPlugin.ItemYaml.FinalizeAndSave();
        WildHorsesPlugin.ItemYaml.ReloadAndApply();
    }

    /// <summary>
    /// Reads the prefab's shared data and the item's recipe defaults.
    /// </summary>
    private static ItemConfig ExtractItemConfig(ItemManager.Item item)
    {
        var shared = item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        var config = new ItemConfig
        {
            Name = shared.m_name,
            Description = shared.m_description,
            ItemType = shared.m_itemType.ToString(),
            MaxStackSize = shared.m_maxStackSize,
            Weight = shared.m_weight,
            MaxQuality = shared.m_maxQuality,
            Value = shared.m_value,
            Teleportable = shared.m_teleportable,
            Durability = shared.m_maxDurability,
            DurabilityPerLevel = shared.m_durabilityPerLevel,
            MovementSpeedModifier = shared.m_movementModifier,
            Armor = shared.m_armor,
            ArmorPerLevel = shared.m_armorPerLevel
        };

        if (Recipes.TryGetValue(item.Prefab.name, out var recipe))
        {
            config.CraftingStation = recipe.Station;
            config.StationLevel = recipe.Level;
            config.RequiredItems = new Dictionary<string, int>(recipe.Requirements);
            config.CraftAmount = 1;
        }

        return config;
    }

    /// <summary>
    /// Rebuilds config entries from the add-on's item prefabs in ObjectDB. An existing entry is
    /// only filled in where it has no value; a missing entry is created from the prefab.
    /// </summary>
    public static void RefreshConfigsFromPrefabs()
    {
        if (ObjectDB.instance == null) return;

        foreach (var prefab in ObjectDB.instance.m_items.Where(p => p != null && Recipes.ContainsKey(p.name)))
        {
            var item = new ItemManager.Item(prefab, true);
            var prefabConfig = ExtractItemConfig(item);
            var existing = WildHorsesPlugin.ItemYaml.GetConfig(prefab.name);
            if (existing == null)
            {
                WildHorsesPlugin.ItemYaml.RegisterItem(item, prefabConfig);
                continue;
            }

            YamlHelper.FillMissing(existing, prefabConfig);
        }

        WildHorsesPlugin.ItemYaml.FinalizeAndSave();
    }
}
