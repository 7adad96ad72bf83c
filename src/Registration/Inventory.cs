/*
 * Gives each of the seven adult wild horse prefabs a 3 by 1 inventory. Each prefab is attached
 * through the creature patch system and recorded in the YAML inventory store. Afterwards the YAML
 * store is finalized, saved, reloaded and applied, in that order.
 */
namespace WildHorses.Registration;

public static class Inventory
{
    /// <summary>
    /// Register all creature inventories
    /// </summary>
    public static void RegisterAll()
    {
        // All registrations come before the finalize-and-save and reload calls below, which run
        // once for the whole batch.
        RegisterHorseInventories();

        WildHorses.YAML.Inventory.FinalizeAndSave();
        WildHorses.YAML.Inventory.ReloadAndApply();
    }

    private static void RegisterHorseInventories()
    {
        // Only adult names are listed, matching Footstep.WildHorsePrefabs. No foal prefab gets an
        // inventory here.
        RegisterInventoryWithYaml("wh_horse_white_wild", 3, 1);
        RegisterInventoryWithYaml("wh_horse_black_wild", 3, 1);
        RegisterInventoryWithYaml("wh_horse_gray_wild", 3, 1);
        RegisterInventoryWithYaml("wh_horse_brown_wild", 3, 1);
        RegisterInventoryWithYaml("wh_horse_palomino_wild", 3, 1);
        RegisterInventoryWithYaml("wh_horse_cosmic_wild", 3, 1);
        RegisterInventoryWithYaml("wh_horse_ruby_wild", 3, 1);
    }
    
    /// <summary>
    /// Three unrelated Inventory types meet here: this class, the one under
    /// Patches.Creature.Systems, and the one under YAML. Each is reached by its namespace path.
    /// </summary>
    private static void RegisterInventoryWithYaml(string prefabName, int width, int height)
    {
        // Register the inventory storage component
        Patches.Creature.Systems.Inventory.AddInventoryToGameObject(prefabName);

        // Register in YAML
        YAML.Inventory.RegisterInventory(prefabName, width, height);
    }
}
