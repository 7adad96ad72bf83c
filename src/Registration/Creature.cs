/*
 * Defines fourteen wild horse and foal creatures from an asset bundle and keeps their settings in
 * step with a YAML-backed config store keyed by prefab name. RegisterAll runs the fixed sequence:
 * build the CreatureManager.Creature wrappers, export each prefab's current component values as a
 * CreatureConfig, call YAML.Creature.FinalizeAndSave, then read each stored config back and write
 * it onto the prefab. The static properties are the shared state every later step walks, and they
 * stay null until RegisterAll has assigned them. ApplyYamlToCreature patches prefab components and
 * then passes the same config to UpdateLiveCreatureInstances, which copies most of it onto
 * matching characters already in the scene. RefreshConfigsFromPrefabs re-exports prefab values and
 * fills only gaps in stored entries, and SubscribeToYamlReload reapplies configs whenever the
 * store raises its reload event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WildHorses.YAML;

namespace WildHorses.Registration;

/// <summary>
/// Static holder for the creature wrappers; no instance exists, so every method reads and writes
/// the same fourteen properties.
/// </summary>
public static class Creature
{
    /// <summary>
    /// Each adult property is assigned once per RegisterAll call in RegisterAdultHorses. The null!
    /// initializer only silences nullable warnings, so reading a property before RegisterAll has
    /// run yields null, which the null guards in the register and apply helpers then skip.
    /// </summary>
    public static CreatureManager.Creature HorseWhiteWild { get; private set; } = null!;
    public static CreatureManager.Creature HorseBlackWild { get; private set; } = null!;
    public static CreatureManager.Creature HorseGrayWild { get; private set; } = null!;
    public static CreatureManager.Creature HorseBrownWild { get; private set; } = null!;
    public static CreatureManager.Creature HorsePalominoWild { get; private set; } = null!;
    public static CreatureManager.Creature HorseCosmicWild { get; private set; } = null!;
    public static CreatureManager.Creature HorseRubyWild { get; private set; } = null!;

    /// <summary>
    /// The foal properties follow the same rule, assigned in RegisterFoals right after the adults.
    /// </summary>
    public static CreatureManager.Creature FoalWhiteWild { get; private set; } = null!;
    public static CreatureManager.Creature FoalBlackWild { get; private set; } = null!;
    public static CreatureManager.Creature FoalGrayWild { get; private set; } = null!;
    public static CreatureManager.Creature FoalBrownWild { get; private set; } = null!;
    public static CreatureManager.Creature FoalPalominoWild { get; private set; } = null!;
    public static CreatureManager.Creature FoalCosmicWild { get; private set; } = null!;
    public static CreatureManager.Creature FoalRubyWild { get; private set; } = null!;

    /// <summary>
    /// The calls must stay in this order. The wrappers have to exist before RegisterConfigsToYaml
    /// reads their prefabs, every creature must have a registered entry before FinalizeAndSave
    /// runs, and ApplyYamlConfigurations comes last so values held in YAML override the hard-coded
    /// ones. Calling RegisterAll again constructs fresh wrapper objects and overwrites every static
    /// property with them.
    /// </summary>
    public static void RegisterAll(string bundleName)
    {
        // Creates the seven adult wrappers; RegisterConfigsToYaml would skip any of them still
        // null.
        RegisterAdultHorses(bundleName);
        // Creates the seven foal wrappers with identical settings apart from prefab name.
        RegisterFoals(bundleName);
        
        // Register all prefabs to YAML first
        RegisterConfigsToYaml();
        
        // Then load and apply the YAML configuration
        YAML.Creature.FinalizeAndSave();
        // Each creature is looked up by its prefab name; one with no stored config keeps the
        // hard-coded values set in the register methods.
        ApplyYamlConfigurations();
    }

    /// <summary>
    /// Each adult starts with ConfigurationEnabled false and CanSpawn false, so these spawn values
    /// act as defaults that get exported to YAML and only take effect if a config sets CanSpawn to
    /// true. Across the seven adults the initializers differ only in prefab name, SpawnAltitude and
    /// SpawnChance; taming, food list, Meadows biome, altitude range 5 to 1000, clear-skies
    /// weather, Maximum 1 and the 600 check interval are the same for all.
    /// </summary>
    private static void RegisterAdultHorses(string bundleName)
    {
        // White Horse
        HorseWhiteWild = new CreatureManager.Creature(bundleName, "wh_horse_white_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 1f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // The Tar entry is set on the wrapper's Drops collection, whereas ExtractCreatureConfig
        // and ApplyYamlToCreature work on the prefab's CharacterDrop component, not on this
        // indexer.
        HorseWhiteWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        // The same Amount 1 to 2 and DropChance 0 pair is repeated for every adult and every foal.
        HorseWhiteWild.Drops["Tar"].DropChance = 0f;

        // Black Horse
        HorseBlackWild = new CreatureManager.Creature(bundleName, "wh_horse_black_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 1,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 50f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // The Black horse above is the only adult with SpawnAltitude 1, and its SpawnChance of 50
        // sits between the values of 1 and 100 used elsewhere; both can be replaced by the YAML
        // SpawnAltitude and SpawnChance fields.
        HorseBlackWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        HorseBlackWild.Drops["Tar"].DropChance = 0f;

        // Gray Horse
        HorseGrayWild = new CreatureManager.Creature(bundleName, "wh_horse_gray_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 1f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // The Gray horse above matches the White one in every setting except its prefab name.
        HorseGrayWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        HorseGrayWild.Drops["Tar"].DropChance = 0f;

        // Brown Horse
        HorseBrownWild = new CreatureManager.Creature(bundleName, "wh_horse_brown_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // The Brown horse above uses SpawnChance 100, the highest of the adults, and otherwise
        // matches the White one.
        HorseBrownWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        HorseBrownWild.Drops["Tar"].DropChance = 0f;

        // Palomino Horse
        HorsePalominoWild = new CreatureManager.Creature(bundleName, "wh_horse_palomino_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 1f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // The Palomino horse above carries the same settings as the White one apart from its
        // prefab name.
        HorsePalominoWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        HorsePalominoWild.Drops["Tar"].DropChance = 0f;

        // Cosmic Horse - 0.1% spawn
        HorseCosmicWild = new CreatureManager.Creature(bundleName, "wh_horse_cosmic_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 0.1f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // At 0.1 the Cosmic horse has the lowest SpawnChance set here; ApplyYamlToCreature
        // overwrites it whenever the stored config has a SpawnChance value.
        HorseCosmicWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        HorseCosmicWild.Drops["Tar"].DropChance = 0f;

        // Ruby Horse
        HorseRubyWild = new CreatureManager.Creature(bundleName, "wh_horse_ruby_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 1f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // The Ruby horse above repeats the White settings: SpawnAltitude 10 and SpawnChance 1.
        HorseRubyWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        HorseRubyWild.Drops["Tar"].DropChance = 0f;
    }

    /// <summary>
    /// All seven foals share one set of values: SpawnAltitude 10, SpawnChance 100, CanSpawn false
    /// and the same taming and food settings as the adults. Only the prefab names differ, and as
    /// with the adults ConfigurationEnabled stays false so the YAML store rather than the wrapper's
    /// own configuration carries any changes.
    /// </summary>
    private static void RegisterFoals(string bundleName)
    {
        // White Foal
        FoalWhiteWild = new CreatureManager.Creature(bundleName, "wh_horse_foal_white_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // The foal's Tar drop is given the same Amount and DropChance as the adults' entries.
        FoalWhiteWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        FoalWhiteWild.Drops["Tar"].DropChance = 0f;

        // Black Foal
        FoalBlackWild = new CreatureManager.Creature(bundleName, "wh_horse_foal_black_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // Black foal: unlike the Black adult, it keeps SpawnAltitude 10 and SpawnChance 100.
        FoalBlackWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        FoalBlackWild.Drops["Tar"].DropChance = 0f;

        // Gray Foal
        FoalGrayWild = new CreatureManager.Creature(bundleName, "wh_horse_foal_gray_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        FoalGrayWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        FoalGrayWild.Drops["Tar"].DropChance = 0f;

        // Brown Foal
        FoalBrownWild = new CreatureManager.Creature(bundleName, "wh_horse_foal_brown_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        FoalBrownWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        FoalBrownWild.Drops["Tar"].DropChance = 0f;

        // Palomino Foal
        FoalPalominoWild = new CreatureManager.Creature(bundleName, "wh_horse_foal_palomino_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        FoalPalominoWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        FoalPalominoWild.Drops["Tar"].DropChance = 0f;

        // Cosmic Foal
        FoalCosmicWild = new CreatureManager.Creature(bundleName, "wh_horse_foal_cosmic_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        // Cosmic foal: unlike the Cosmic adult's 0.1, its SpawnChance is 100 like every other
        // foal.
        FoalCosmicWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        FoalCosmicWild.Drops["Tar"].DropChance = 0f;

        // Ruby Foal
        FoalRubyWild = new CreatureManager.Creature(bundleName, "wh_horse_foal_ruby_wild", "assets")
        {
            ConfigurationEnabled = false,
            CanSpawn = false,
            SpawnsTamed = false,
            CanBeTamed = true,
            Faction = Character.Faction.ForestMonsters,
            FoodItems = "Raspberry, Blueberries, Cloudberry, Vineberry, Carrot, Onion, Turnip, Mushroom, MushroomYellow, Honey, Barley, Flax, Dandelion, Thistle, Bread",
            FedDuration = 600,
            TamingTime = 1800,
            Biome = Heightmap.Biome.Meadows,
            SpecificSpawnArea = CreatureManager.SpawnArea.Everywhere,
            ForestSpawn = CreatureManager.Forest.Both,
            SpawnAltitude = 10,
            RequiredAltitude = new CreatureManager.Range(5, 1000),
            RequiredOceanDepth = new CreatureManager.Range(0, 0),
            SpecificSpawnTime = CreatureManager.SpawnTime.Always,
            RequiredGlobalKey = CreatureManager.GlobalKey.None,
            RequiredWeather = CreatureManager.Weather.ClearSkies,
            SpawnChance = 100f,
            Maximum = 1,
            CheckSpawnInterval = 600,
            GroupSize = new CreatureManager.Range(0, 1),
            CanHaveStars = true,
            AttackImmediately = false
        };
        FoalRubyWild.Drops["Tar"].Amount = new CreatureManager.Range(1, 2);
        FoalRubyWild.Drops["Tar"].DropChance = 0f;
    }
        
    /// <summary>
    /// Walks the fourteen properties in declaration order, adults first, and registers each one's
    /// extracted values under its prefab name. It must run after both register methods and before
    /// FinalizeAndSave.
    /// </summary>
    private static void RegisterConfigsToYaml()
    {
        // Register all prefabs to YAML
        RegisterCreatureToYaml(HorseWhiteWild);
        RegisterCreatureToYaml(HorseBlackWild);
        RegisterCreatureToYaml(HorseGrayWild);
        RegisterCreatureToYaml(HorseBrownWild);
        RegisterCreatureToYaml(HorsePalominoWild);
        RegisterCreatureToYaml(HorseCosmicWild);
        RegisterCreatureToYaml(HorseRubyWild);

        RegisterCreatureToYaml(FoalWhiteWild);
        RegisterCreatureToYaml(FoalBlackWild);
        RegisterCreatureToYaml(FoalGrayWild);
        RegisterCreatureToYaml(FoalBrownWild);
        RegisterCreatureToYaml(FoalPalominoWild);
        RegisterCreatureToYaml(FoalCosmicWild);
        RegisterCreatureToYaml(FoalRubyWild);
    }

    /// <summary>
    /// Exports one creature: it takes a snapshot of the prefab's current component values together
    /// with the wrapper's spawn and taming fields, then hands it to the YAML store under the
    /// prefab's name.
    /// </summary>
    private static void RegisterCreatureToYaml(CreatureManager.Creature creature)
    {
        // Only the wrapper is checked for null here; RefreshCreatureConfigs additionally skips a
        // wrapper whose Prefab is null.
        if (creature == null) return;

        // Re-forces ConfigurationEnabled to false before the snapshot, matching the value every
        // initializer already set.
        creature.ConfigurationEnabled = false;
        CreatureConfig config = ExtractCreatureConfig(creature);
        // The prefab name is the key that GetConfig, ApplyYamlToCreature and
        // UpdateLiveCreatureInstances later use, so two creatures sharing a prefab name would
        // address the same entry.
        YAML.Creature.RegisterCreature(creature.Prefab.name, config);
    }

    /// <summary>
    /// Applies stored configs to all fourteen creatures in declaration order; each call also
    /// updates matching live characters.
    /// </summary>
    private static void ApplyYamlConfigurations()
    {
        ApplyYamlToCreature(HorseWhiteWild);
        ApplyYamlToCreature(HorseBlackWild);
        ApplyYamlToCreature(HorseGrayWild);
        ApplyYamlToCreature(HorseBrownWild);
        ApplyYamlToCreature(HorsePalominoWild);
        ApplyYamlToCreature(HorseCosmicWild);
        ApplyYamlToCreature(HorseRubyWild);

        ApplyYamlToCreature(FoalWhiteWild);
        ApplyYamlToCreature(FoalBlackWild);
        ApplyYamlToCreature(FoalGrayWild);
        ApplyYamlToCreature(FoalBrownWild);
        ApplyYamlToCreature(FoalPalominoWild);
        ApplyYamlToCreature(FoalCosmicWild);
        ApplyYamlToCreature(FoalRubyWild);
    }

    /// <summary>
    /// Copies one stored config onto the prefab's components and the wrapper's spawn fields. Every
    /// value is written only when present: nullable numbers and bools need HasValue, strings must
    /// be non-empty, ranges and maps must be non-null. A YAML field left empty therefore keeps
    /// whatever the prefab already has rather than resetting it. Each component block is guarded,
    /// so a prefab lacking, for example, a Sadle or MonsterAI simply skips those fields.
    /// </summary>
    private static void ApplyYamlToCreature(CreatureManager.Creature creature)
    {
        if (creature == null) return;

        // Without a stored entry for this prefab name the method returns before touching anything,
        // including live instances.
        var config = YAML.Creature.GetConfig(creature.Prefab.name);
        if (config == null) return;

        // Apply to Prefab components
        var human = creature.Prefab.GetComponent<Humanoid>();
        // Humanoid is a subtype of Character (the live loop casts one to the other), so on a
        // Humanoid prefab both lookups can return the same component.
        var character = creature.Prefab.GetComponent<Character>();
        // Passing true lets GetComponentInChildren also find a Sadle on an inactive child object,
        // which is where a saddle component may sit until used.
        var sadle = creature.Prefab.GetComponentInChildren<Sadle>(true);
        var tameable = creature.Prefab.GetComponent<Tameable>();
        var baseAI = creature.Prefab.GetComponent<BaseAI>();
        var monsterAI = creature.Prefab.GetComponent<MonsterAI>();

        // Apply name
        if (!string.IsNullOrEmpty(config.Name) && character != null)
            character.m_name = config.Name;

        // Apply health
        if (config.Health.HasValue && human != null)
            human.m_health = config.Health.Value;

        // Apply stamina
        if (sadle != null)
        {
            // Each stamina field is set independently, so a config may change StaminaRegen while
            // leaving Stamina as the prefab has it.
            if (config.Stamina.HasValue) sadle.m_maxStamina = config.Stamina.Value;
            if (config.StaminaRegen.HasValue) sadle.m_staminaRegen = config.StaminaRegen.Value;
            if (config.StaminaRegenHungry.HasValue) sadle.m_staminaRegenHungry = config.StaminaRegenHungry.Value;
        }

        // Apply damage modifiers
        if (config.DamageModifiers != null && character != null)
        {
            // Keys and values are strings. A value that Enum.TryParse rejects is skipped silently,
            // leaving that modifier unchanged; note that TryParse is case-sensitive here and also
            // accepts a plain number such as "2", turning it into the enum value with that number
            // even if no name is defined for it.
            foreach (var mod in config.DamageModifiers)
            {
                if (Enum.TryParse<HitData.DamageModifier>(mod.Value, out var damageModifier))
                {
                    // The ten case labels are exactly the keys ExtractCreatureConfig writes; any
                    // other key, or a key with different casing such as "blunt", falls through
                    // without effect.
                    switch (mod.Key)
                    {
                        case "Blunt": character.m_damageModifiers.m_blunt = damageModifier; break;
                        case "Slash": character.m_damageModifiers.m_slash = damageModifier; break;
                        case "Pierce": character.m_damageModifiers.m_pierce = damageModifier; break;
                        case "Chop": character.m_damageModifiers.m_chop = damageModifier; break;
                        case "Pickaxe": character.m_damageModifiers.m_pickaxe = damageModifier; break;
                        case "Fire": character.m_damageModifiers.m_fire = damageModifier; break;
                        case "Frost": character.m_damageModifiers.m_frost = damageModifier; break;
                        case "Lightning": character.m_damageModifiers.m_lightning = damageModifier; break;
                        case "Poison": character.m_damageModifiers.m_poison = damageModifier; break;
                        case "Spirit": character.m_damageModifiers.m_spirit = damageModifier; break;
                    }
                }
            }
        }

        // Apply movement speeds
        if (character != null)
        {
            // Movement speeds are copied field by field; a speed of 0 is a present value and is
            // written like any other.
            if (config.CrouchSpeed.HasValue) character.m_crouchSpeed = config.CrouchSpeed.Value;
            if (config.WalkSpeed.HasValue) character.m_walkSpeed = config.WalkSpeed.Value;
            if (config.Speed.HasValue) character.m_speed = config.Speed.Value;
            if (config.RunSpeed.HasValue) character.m_runSpeed = config.RunSpeed.Value;
            if (config.TurnSpeed.HasValue) character.m_turnSpeed = config.TurnSpeed.Value;
            if (config.RunTurnSpeed.HasValue) character.m_runTurnSpeed = config.RunTurnSpeed.Value;
            if (config.Acceleration.HasValue) character.m_acceleration = config.Acceleration.Value;
        }

        // Apply jump mechanics
        if (character != null)
        {
            // Jump fields use the same pattern; each is written only when its nullable has a
            // value.
            if (config.JumpForce.HasValue) character.m_jumpForce = config.JumpForce.Value;
            if (config.JumpForceForward.HasValue) character.m_jumpForceForward = config.JumpForceForward.Value;
            if (config.JumpForceTiredFactor.HasValue) character.m_jumpForceTiredFactor = config.JumpForceTiredFactor.Value;
            if (config.JumpStaminaUsage.HasValue) character.m_jumpStaminaUsage = config.JumpStaminaUsage.Value;
            if (config.AirControl.HasValue) character.m_airControl = config.AirControl.Value;
        }

        // Apply swimming
        if (character != null)
        {
            // CanSwim and the swim tuning values are independent, so swim speeds are still written
            // when CanSwim is false.
            if (config.CanSwim.HasValue) character.m_canSwim = config.CanSwim.Value;
            if (config.SwimDepth.HasValue) character.m_swimDepth = config.SwimDepth.Value;
            if (config.SwimSpeed.HasValue) character.m_swimSpeed = config.SwimSpeed.Value;
            if (config.SwimTurnSpeed.HasValue) character.m_swimTurnSpeed = config.SwimTurnSpeed.Value;
            if (config.SwimAcceleration.HasValue) character.m_swimAcceleration = config.SwimAcceleration.Value;
        }
        
        // Apply AI settings
        if (baseAI != null)
        {
            if (config.ViewRange.HasValue) baseAI.m_viewRange = config.ViewRange.Value;
            if (config.ViewAngle.HasValue) baseAI.m_viewAngle = config.ViewAngle.Value;
            if (config.HearRange.HasValue) baseAI.m_hearRange = config.HearRange.Value;
            // MistVision is stored as a float but the AI field is a bool: anything above 0 means
            // true. For example 1 or 0.5 gives true, while 0 or -1 gives false.
            // ExtractCreatureConfig writes exactly 1 or 0, so an exported value round-trips
            // unchanged.
            if (config.MistVision.HasValue) baseAI.m_mistVision = config.MistVision.Value > 0f;
        }

        // MonsterAI settings apply only when the prefab has that component in addition to BaseAI.
        if (monsterAI != null)
        {
            if (config.AlertRange.HasValue) monsterAI.m_alertRange = config.AlertRange.Value;
            if (config.MaxChaseDistance.HasValue) monsterAI.m_maxChaseDistance = config.MaxChaseDistance.Value;
            if (config.AttackPlayerObjects.HasValue) monsterAI.m_attackPlayerObjects = config.AttackPlayerObjects.Value;
            if (config.EnableHuntPlayer.HasValue) monsterAI.m_enableHuntPlayer = config.EnableHuntPlayer.Value;
            if (config.CirculateWhileCharging.HasValue) monsterAI.m_circulateWhileCharging = config.CirculateWhileCharging.Value;
        }

        // Apply AI aggravatable
        if (baseAI != null)
        {
            // Aggravatable is kept in its own block but reads from the same BaseAI component as
            // the view settings.
            if (config.Aggravatable.HasValue) baseAI.m_aggravatable = config.Aggravatable.Value;
        }

        // Apply fire/water tolerance
        if (character != null)
        {
            // Tolerance flags live on Character, while the avoidance flags below live on BaseAI.
            if (config.TolerateFire.HasValue) character.m_tolerateFire = config.TolerateFire.Value;
            if (config.TolerateWater.HasValue) character.m_tolerateWater = config.TolerateWater.Value;
            if (config.TolerateSmoke.HasValue) character.m_tolerateSmoke = config.TolerateSmoke.Value;
            if (config.TolerateTar.HasValue) character.m_tolerateTar = config.TolerateTar.Value;
        }

        // Apply fire/water avoidance
        if (baseAI != null)
        {
            if (config.AvoidFire.HasValue) baseAI.m_avoidFire = config.AvoidFire.Value;
            if (config.AfraidOfFire.HasValue) baseAI.m_afraidOfFire = config.AfraidOfFire.Value;
            if (config.AvoidWater.HasValue) baseAI.m_avoidWater = config.AvoidWater.Value;
        }

        // Apply faction
        if (!string.IsNullOrEmpty(config.Faction) && character != null)
        {
            // An unrecognised faction name leaves the prefab's faction unchanged instead of
            // resetting it.
            if (Enum.TryParse<Character.Faction>(config.Faction, out var faction))
                character.m_faction = faction;
        }

        // Taming
        if (!string.IsNullOrEmpty(config.FoodItems))
            creature.FoodItems = config.FoodItems;
        // FoodItems above goes to the wrapper, whereas fed duration and taming time are written
        // straight onto the prefab's Tameable.
        if (tameable != null)
        {
            if (config.FedDuration.HasValue) tameable.m_fedDuration = config.FedDuration.Value;
            if (config.TamingTime.HasValue) tameable.m_tamingTime = config.TamingTime.Value;
        }

        // Spawning
        if (config.CanSpawn.HasValue) creature.CanSpawn = config.CanSpawn.Value;
        // SpawnsTamed is stored on the Tameable component, so a prefab without one ignores the
        // setting.
        if (tameable != null && config.SpawnsTamed.HasValue)
            tameable.m_startsTamed = config.SpawnsTamed.Value;
        if (!string.IsNullOrEmpty(config.Biome))
        {
            // A biome name that fails to parse leaves the wrapper's Biome as it was. Enum.TryParse
            // also accepts several names separated by commas and combines them, which matches how
            // enum ToString writes combined flag values, so an exported multi-biome value reads
            // back correctly.
            if (Enum.TryParse<Heightmap.Biome>(config.Biome, out var biome))
                creature.Biome = biome;
        }
        if (!string.IsNullOrEmpty(config.SpecificSpawnArea))
        {
            if (Enum.TryParse<CreatureManager.SpawnArea>(config.SpecificSpawnArea, out var area))
                creature.SpecificSpawnArea = area;
        }
        if (!string.IsNullOrEmpty(config.ForestSpawn))
        {
            if (Enum.TryParse<CreatureManager.Forest>(config.ForestSpawn, out var forest))
                creature.ForestSpawn = forest;
        }
        if (config.SpawnAltitude.HasValue) creature.SpawnAltitude = config.SpawnAltitude.Value;
        // The range is rebuilt from Min and Max; there is no check here that Min is not above Max.
        if (config.RequiredAltitude != null)
            creature.RequiredAltitude = new CreatureManager.Range(config.RequiredAltitude.Min, config.RequiredAltitude.Max);
        if (config.RequiredOceanDepth != null)
            creature.RequiredOceanDepth = new CreatureManager.Range(config.RequiredOceanDepth.Min, config.RequiredOceanDepth.Max);
        if (!string.IsNullOrEmpty(config.SpecificSpawnTime))
        {
            if (Enum.TryParse<CreatureManager.SpawnTime>(config.SpecificSpawnTime, out var time))
                creature.SpecificSpawnTime = time;
        }
        if (!string.IsNullOrEmpty(config.RequiredWeather))
        {
            if (Enum.TryParse<CreatureManager.Weather>(config.RequiredWeather, out var weather))
                creature.RequiredWeather = weather;
        }
        if (!string.IsNullOrEmpty(config.RequiredGlobalKey))
        {
            if (Enum.TryParse<CreatureManager.GlobalKey>(config.RequiredGlobalKey, out var key))
                creature.RequiredGlobalKey = key;
        }
        // SpawnChance, Maximum and CheckSpawnInterval are copied onto the wrapper as given, with
        // no clamping.
        if (config.SpawnChance.HasValue) creature.SpawnChance = config.SpawnChance.Value;
        if (config.Maximum.HasValue) creature.Maximum = config.Maximum.Value;
        if (config.CheckSpawnInterval.HasValue) creature.CheckSpawnInterval = config.CheckSpawnInterval.Value;
        if (config.GroupSize != null)
            creature.GroupSize = new CreatureManager.Range(config.GroupSize.Min, config.GroupSize.Max);
        // CanHaveStars and AttackImmediately also go to the wrapper rather than to a prefab
        // component.
        if (config.CanHaveStars.HasValue) creature.CanHaveStars = config.CanHaveStars.Value;
        if (config.AttackImmediately.HasValue) creature.AttackImmediately = config.AttackImmediately.Value;

        // Apply drops
        if (config.Drops != null && config.Drops.Count > 0)
        {
            // Drops are rebuilt only when the config has at least one entry, so a null or empty
            // Drops map leaves the prefab's drop list as it is.
            var characterDrop = creature.Prefab.GetComponent<CharacterDrop>();
            if (characterDrop != null)
            {
                // The whole existing list is cleared first, so any drop not named in the config is
                // removed. If no item name resolves, for instance because ObjectDB.instance is
                // still null when this runs, the prefab ends with no drops at all.
                characterDrop.m_drops.Clear();
                foreach (var drop in config.Drops)
                {
                    // The null-conditional yields null when ObjectDB has no instance, and an
                    // unknown item name also leaves itemPrefab null, so that entry is skipped.
                    var itemPrefab = ObjectDB.instance?.GetItemPrefab(drop.Key);
                    if (itemPrefab != null)
                    {
                        // A missing Amount gives one item (min and max both 1) and a missing
                        // DropChance gives 1. The casts drop any fractional part, so an Amount of
                        // 1.9 to 2.7 becomes 1 to 2. Every rebuilt drop gets m_onePerPlayer false
                        // and m_levelMultiplier true whatever the config says.
                        var newDrop = new CharacterDrop.Drop
                        {
                            m_prefab = itemPrefab,
                            m_amountMin = drop.Value.Amount != null ? (int)drop.Value.Amount.Min : 1,
                            m_amountMax = drop.Value.Amount != null ? (int)drop.Value.Amount.Max : 1,
                            m_chance = drop.Value.DropChance ?? 1f,
                            m_onePerPlayer = false,
                            m_levelMultiplier = true
                        };
                        // Entries are appended in the dictionary's enumeration order.
                        characterDrop.m_drops.Add(newDrop);
                    }
                }
            }
        }
        
        // Update live instances
        UpdateLiveCreatureInstances(creature.Prefab.name, config);
    }
    
    /// <summary>
    /// Pushes a config onto characters already present in the scene so changes show without
    /// respawning. It covers the component fields ApplyYamlToCreature sets, but not FoodItems,
    /// spawn settings or drops, which live on the wrapper or are only rebuilt on the prefab. The
    /// same HasValue and non-empty rules apply, so missing config fields leave live values
    /// untouched.
    /// </summary>
    private static void UpdateLiveCreatureInstances(string prefabName, CreatureConfig config)
    {
        // Scans every active Character in the loaded scenes on each call; since
        // ApplyYamlToCreature calls this once per creature, a full apply can scan the scene up to
        // fourteen times. The SortMode.None overload returns results unsorted and leaves out
        // inactive objects.
        var allCharacters = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);

        foreach (var character in allCharacters)
        {
            var zNetView = character.GetComponent<ZNetView>();
            // A character without a ZNetView, or whose prefab name does not equal the key exactly
            // (an ordinal, case-sensitive comparison), is skipped.
            if (zNetView == null || zNetView.GetPrefabName() != prefabName)
                continue;

            // The as cast gives null for a character that is not a Humanoid, so the health update
            // is skipped for it.
            var human = character as Humanoid;
            var sadle = character.GetComponentInChildren<Sadle>(true);
            var tameable = character.GetComponent<Tameable>();

            // The name is written whenever it is non-empty; there is no need for a null check on
            // character because the loop variable comes from FindObjectsByType.
            if (!string.IsNullOrEmpty(config.Name)) character.m_name = config.Name;
            if (config.Health.HasValue && human != null)
                human.m_health = config.Health.Value;

            // These speed assignments are the same as the prefab ones, just listed in a different
            // order.
            if (config.Speed.HasValue) character.m_speed = config.Speed.Value;
            if (config.WalkSpeed.HasValue) character.m_walkSpeed = config.WalkSpeed.Value;
            if (config.RunSpeed.HasValue) character.m_runSpeed = config.RunSpeed.Value;
            if (config.CrouchSpeed.HasValue) character.m_crouchSpeed = config.CrouchSpeed.Value;
            if (config.TurnSpeed.HasValue) character.m_turnSpeed = config.TurnSpeed.Value;
            if (config.RunTurnSpeed.HasValue) character.m_runTurnSpeed = config.RunTurnSpeed.Value;
            if (config.Acceleration.HasValue) character.m_acceleration = config.Acceleration.Value;

            if (config.JumpForce.HasValue) character.m_jumpForce = config.JumpForce.Value;
            if (config.JumpForceForward.HasValue) character.m_jumpForceForward = config.JumpForceForward.Value;
            if (config.JumpForceTiredFactor.HasValue) character.m_jumpForceTiredFactor = config.JumpForceTiredFactor.Value;
            if (config.JumpStaminaUsage.HasValue) character.m_jumpStaminaUsage = config.JumpStaminaUsage.Value;
            if (config.AirControl.HasValue) character.m_airControl = config.AirControl.Value;

            if (config.CanSwim.HasValue) character.m_canSwim = config.CanSwim.Value;
            if (config.SwimDepth.HasValue) character.m_swimDepth = config.SwimDepth.Value;
            if (config.SwimSpeed.HasValue) character.m_swimSpeed = config.SwimSpeed.Value;
            if (config.SwimTurnSpeed.HasValue) character.m_swimTurnSpeed = config.SwimTurnSpeed.Value;
            if (config.SwimAcceleration.HasValue) character.m_swimAcceleration = config.SwimAcceleration.Value;

            // Same parsing rules as for the prefab: a value TryParse rejects or a key outside the
            // ten names changes nothing.
            if (config.DamageModifiers != null)
            {
                foreach (var kv in config.DamageModifiers)
                {
                    if (Enum.TryParse<HitData.DamageModifier>(kv.Value, out var mod))
                    {
                        switch (kv.Key)
                        {
                            case "Blunt": character.m_damageModifiers.m_blunt = mod; break;
                            case "Slash": character.m_damageModifiers.m_slash = mod; break;
                            case "Pierce": character.m_damageModifiers.m_pierce = mod; break;
                            case "Chop": character.m_damageModifiers.m_chop = mod; break;
                            case "Pickaxe": character.m_damageModifiers.m_pickaxe = mod; break;
                            case "Fire": character.m_damageModifiers.m_fire = mod; break;
                            case "Frost": character.m_damageModifiers.m_frost = mod; break;
                            case "Lightning": character.m_damageModifiers.m_lightning = mod; break;
                            case "Poison": character.m_damageModifiers.m_poison = mod; break;
                            case "Spirit": character.m_damageModifiers.m_spirit = mod; break;
                        }
                    }
                }
            }

            // AI components are looked up per character, so characters that lack them just skip
            // those settings.
            var baseAI = character.GetComponent<BaseAI>();
            var monsterAI = character.GetComponent<MonsterAI>();

            if (baseAI != null)
            {
                if (config.ViewRange.HasValue) baseAI.m_viewRange = config.ViewRange.Value;
                if (config.ViewAngle.HasValue) baseAI.m_viewAngle = config.ViewAngle.Value;
                if (config.HearRange.HasValue) baseAI.m_hearRange = config.HearRange.Value;
                // The same rule as for the prefab applies: a MistVision value above 0 turns the
                // flag on.
                if (config.MistVision.HasValue) baseAI.m_mistVision = config.MistVision.Value > 0f;
                if (config.Aggravatable.HasValue) baseAI.m_aggravatable = config.Aggravatable.Value;
                if (config.AvoidFire.HasValue) baseAI.m_avoidFire = config.AvoidFire.Value;
                if (config.AfraidOfFire.HasValue) baseAI.m_afraidOfFire = config.AfraidOfFire.Value;
                if (config.AvoidWater.HasValue) baseAI.m_avoidWater = config.AvoidWater.Value;
            }

            if (monsterAI != null)
            {
                if (config.AlertRange.HasValue) monsterAI.m_alertRange = config.AlertRange.Value;
                if (config.MaxChaseDistance.HasValue) monsterAI.m_maxChaseDistance = config.MaxChaseDistance.Value;
                if (config.AttackPlayerObjects.HasValue) monsterAI.m_attackPlayerObjects = config.AttackPlayerObjects.Value;
                if (config.EnableHuntPlayer.HasValue) monsterAI.m_enableHuntPlayer = config.EnableHuntPlayer.Value;
                if (config.CirculateWhileCharging.HasValue) monsterAI.m_circulateWhileCharging = config.CirculateWhileCharging.Value;
            }

            if (config.TolerateFire.HasValue) character.m_tolerateFire = config.TolerateFire.Value;
            if (config.TolerateWater.HasValue) character.m_tolerateWater = config.TolerateWater.Value;
            if (config.TolerateSmoke.HasValue) character.m_tolerateSmoke = config.TolerateSmoke.Value;
            if (config.TolerateTar.HasValue) character.m_tolerateTar = config.TolerateTar.Value;

            // The Sadle was found on an inactive child earlier in the loop, the same way as for
            // the prefab.
            if (sadle != null)
            {
                if (config.Stamina.HasValue) sadle.m_maxStamina = config.Stamina.Value;
                if (config.StaminaRegen.HasValue) sadle.m_staminaRegen = config.StaminaRegen.Value;
                if (config.StaminaRegenHungry.HasValue) sadle.m_staminaRegenHungry = config.StaminaRegenHungry.Value;
            }

            // Unlike ApplyYamlToCreature, this block also sets m_startsTamed together with the two
            // timing values.
            if (tameable != null)
            {
                if (config.FedDuration.HasValue) tameable.m_fedDuration = config.FedDuration.Value;
                if (config.TamingTime.HasValue) tameable.m_tamingTime = config.TamingTime.Value;
                if (config.SpawnsTamed.HasValue) tameable.m_startsTamed = config.SpawnsTamed.Value;
            }

            // Faction is applied last; an unparsable name leaves the live character's faction
            // unchanged.
            if (!string.IsNullOrEmpty(config.Faction))
            {
                if (Enum.TryParse<Character.Faction>(config.Faction, out var faction))
                    character.m_faction = faction;
            }
        }
    }

    /// <summary>
    /// Handler attached to OnConfigReloaded; it walks the same fourteen creatures in the same order
    /// as ApplyYamlConfigurations, so a reload patches both prefabs and live characters.
    /// </summary>
    private static void ApplyYamlConfigsToCreatures()
    {
        // Apply the loaded YAML configuration to all creatures
        ApplyYamlToCreature(HorseWhiteWild);
        ApplyYamlToCreature(HorseBlackWild);
        ApplyYamlToCreature(HorseGrayWild);
        ApplyYamlToCreature(HorseBrownWild);
        ApplyYamlToCreature(HorsePalominoWild);
        ApplyYamlToCreature(HorseCosmicWild);
        ApplyYamlToCreature(HorseRubyWild);

        ApplyYamlToCreature(FoalWhiteWild);
        ApplyYamlToCreature(FoalBlackWild);
        ApplyYamlToCreature(FoalGrayWild);
        ApplyYamlToCreature(FoalBrownWild);
        ApplyYamlToCreature(FoalPalominoWild);
        ApplyYamlToCreature(FoalCosmicWild);
        ApplyYamlToCreature(FoalRubyWild);
    }

    /// <summary>
    /// Each call adds another handler to the event, so calling it twice makes every reload apply
    /// configs twice. If a reload fires before RegisterAll, the null properties are skipped by
    /// ApplyYamlToCreature's guard.
    /// </summary>
    public static void SubscribeToYamlReload()
    {
        YAML.Creature.OnConfigReloaded += ApplyYamlConfigsToCreatures;
    }

    /// <summary>
    /// Builds a complete config snapshot from the current prefab components and wrapper fields.
    /// Every field whose component exists gets a value, while fields belonging to a missing
    /// component stay null. Because it reads current state, running it after ApplyYamlToCreature
    /// returns the YAML-applied values rather than the asset's originals. The food, armor, rest and
    /// respawn fields are not read from anything; they receive fixed defaults.
    /// </summary>
    private static CreatureConfig ExtractCreatureConfig(CreatureManager.Creature creature)
    {
        var config = new CreatureConfig();

        var human = creature.Prefab.GetComponent<Humanoid>();
        var character = creature.Prefab.GetComponent<Character>();
        // The Sadle is searched with includeInactive true, matching the lookup in
        // ApplyYamlToCreature so the same component is read and written.
        var sadle = creature.Prefab.GetComponentInChildren<Sadle>(true);
        var tameable = creature.Prefab.GetComponent<Tameable>();

        if (character != null) config.Name = character.m_name;
        // Health comes only from a Humanoid; a Character that is not a Humanoid leaves Health
        // null.
        if (human != null) config.Health = human.m_health;

        if (sadle != null)
        {
            config.Stamina = sadle.m_maxStamina;
            config.StaminaRegen = sadle.m_staminaRegen;
            config.StaminaRegenHungry = sadle.m_staminaRegenHungry;
        }

        if (character != null)
        {
            config.CrouchSpeed = character.m_crouchSpeed;
            config.WalkSpeed = character.m_walkSpeed;
            config.Speed = character.m_speed;
            config.RunSpeed = character.m_runSpeed;
            config.TurnSpeed = character.m_turnSpeed;
            config.RunTurnSpeed = character.m_runTurnSpeed;
            config.Acceleration = character.m_acceleration;
        }

        if (character != null)
        {
            config.JumpForce = character.m_jumpForce;
            config.JumpForceForward = character.m_jumpForceForward;
            config.JumpForceTiredFactor = character.m_jumpForceTiredFactor;
            config.JumpStaminaUsage = character.m_jumpStaminaUsage;
            config.AirControl = character.m_airControl;
        }

        if (character != null)
        {
            config.CanSwim = character.m_canSwim;
            config.SwimDepth = character.m_swimDepth;
            config.SwimSpeed = character.m_swimSpeed;
            config.SwimTurnSpeed = character.m_swimTurnSpeed;
            config.SwimAcceleration = character.m_swimAcceleration;
        }

        if (character != null)
        {
            // A fresh dictionary with the ten fixed keys the apply switch recognises. Values are
            // enum names from ToString, which TryParse reads back; a value without a defined name
            // prints as its number, which TryParse also accepts.
            config.DamageModifiers = new Dictionary<string, string>();
            var mods = character.m_damageModifiers;
            config.DamageModifiers["Blunt"] = mods.m_blunt.ToString();
            config.DamageModifiers["Slash"] = mods.m_slash.ToString();
            config.DamageModifiers["Pierce"] = mods.m_pierce.ToString();
            config.DamageModifiers["Chop"] = mods.m_chop.ToString();
            config.DamageModifiers["Pickaxe"] = mods.m_pickaxe.ToString();
            config.DamageModifiers["Fire"] = mods.m_fire.ToString();
            config.DamageModifiers["Frost"] = mods.m_frost.ToString();
            config.DamageModifiers["Lightning"] = mods.m_lightning.ToString();
            config.DamageModifiers["Poison"] = mods.m_poison.ToString();
            config.DamageModifiers["Spirit"] = mods.m_spirit.ToString();
        }

        var baseAI = creature.Prefab.GetComponent<BaseAI>();
        var monsterAI = creature.Prefab.GetComponent<MonsterAI>();

        if (baseAI != null)
        {
            config.ViewRange = baseAI.m_viewRange;
            config.ViewAngle = baseAI.m_viewAngle;
            config.HearRange = baseAI.m_hearRange;
            // The bool is stored as 1 or 0 so the apply side's greater-than-zero test turns it
            // back into the same flag.
            config.MistVision = baseAI.m_mistVision ? 1f : 0f;
        }

        if (monsterAI != null)
        {
            config.AlertRange = monsterAI.m_alertRange;
            config.MaxChaseDistance = monsterAI.m_maxChaseDistance;
            config.AttackPlayerObjects = monsterAI.m_attackPlayerObjects;
            config.EnableHuntPlayer = monsterAI.m_enableHuntPlayer;
            config.CirculateWhileCharging = monsterAI.m_circulateWhileCharging;
        }

        if (baseAI != null)
        {
            config.Aggravatable = baseAI.m_aggravatable;
        }

        if (character != null)
        {
            config.TolerateFire = character.m_tolerateFire;
            config.TolerateWater = character.m_tolerateWater;
            config.TolerateSmoke = character.m_tolerateSmoke;
            config.TolerateTar = character.m_tolerateTar;
        }

        if (baseAI != null)
        {
            config.AvoidFire = baseAI.m_avoidFire;
            config.AfraidOfFire = baseAI.m_afraidOfFire;
            config.AvoidWater = baseAI.m_avoidWater;
        }

        // Taming
        config.CanBeTamed = creature.CanBeTamed;
        // Faction is taken from the wrapper's Faction property, not from the prefab Character's
        // m_faction that ApplyYamlToCreature writes to.
        config.Faction = creature.Faction.ToString();
        config.FoodItems = creature.FoodItems;
        // Without a Tameable, FedDuration and TamingTime stay null and the merge or apply steps
        // skip them.
        if (tameable != null)
        {
            config.FedDuration = tameable.m_fedDuration;
            config.TamingTime = tameable.m_tamingTime;
        }

        // The food, armor, rest and respawn values from here on are constants, not prefab
        // readings, so every creature exports the same defaults; for example FoodHealMultiplier is
        // always 1 and RespawnCooldown always 600.
        config.FoodWhitelist = new List<string>();
        config.FoodBlacklist = new List<string>();
        config.FlatHealItems = new Dictionary<string, float>();
        config.FoodHealMultiplier = 1.0f;
        config.FoodHealCooldown = 10f;
        config.ArmorBufferAmount = 0f;
        config.ArmorRegenRate = 5f;
        config.ArmorRegenDelay = 5f;

        config.RestEnabled = false;
        // Rest times are written as hour and minute strings; the merge treats them like any other
        // string and takes them only when the stored entry has none.
        config.RestStartTime = "20:00";
        config.RestEndTime = "08:00";
        config.RestPiecePrefab = "";
        config.RestRadius = 10f;
        config.RestHealthRegen = 10f;
        config.RestStaminaRegen = 10f;
        config.RestArmorRegen = 10f;
        config.RestStartSFX = "";
        config.RestStartVFX = "";
        config.RestEndSFX = "";
        config.RestEndVFX = "";

        config.RespawnEnabled = false;
        config.RespawnCooldown = 600f;
        config.RespawnPiecePrefab = "";
        config.RespawnSaveInventory = true;
        config.RespawnDropTombstone = false;
        config.RespawnTombstonePrefab = "";
        config.RespawnSFX = "";
        config.RespawnVFX = "";

        // Spawning
        config.CanSpawn = creature.CanSpawn;
        // SpawnsTamed is read from the prefab's Tameable, while CanSpawn above comes from the
        // wrapper.
        if (tameable != null) config.SpawnsTamed = tameable.m_startsTamed;
        config.Biome = creature.Biome.ToString();
        config.SpecificSpawnArea = creature.SpecificSpawnArea.ToString();
        config.ForestSpawn = creature.ForestSpawn.ToString();
        config.SpawnAltitude = creature.SpawnAltitude;
        // Each range is copied into a new RangeConfig so the config does not share an object with
        // the wrapper.
        config.RequiredAltitude = new RangeConfig { Min = creature.RequiredAltitude.min, Max = creature.RequiredAltitude.max };
        config.RequiredOceanDepth = new RangeConfig { Min = creature.RequiredOceanDepth.min, Max = creature.RequiredOceanDepth.max };
        config.SpecificSpawnTime = creature.SpecificSpawnTime.ToString();
        config.RequiredWeather = creature.RequiredWeather.ToString();
        config.RequiredGlobalKey = creature.RequiredGlobalKey.ToString();
        config.SpawnChance = creature.SpawnChance;
        config.Maximum = creature.Maximum;
        config.CheckSpawnInterval = creature.CheckSpawnInterval;
        config.GroupSize = new RangeConfig { Min = creature.GroupSize.min, Max = creature.GroupSize.max };
        config.CanHaveStars = creature.CanHaveStars;
        config.AttackImmediately = creature.AttackImmediately;

        // Drops
        var characterDrop = creature.Prefab.GetComponent<CharacterDrop>();
        // An empty or absent CharacterDrop list leaves Drops null, which ApplyYamlToCreature
        // treats as nothing to rebuild.
        if (characterDrop != null && characterDrop.m_drops.Count > 0)
        {
            config.Drops = new Dictionary<string, DropConfig>();
            foreach (var drop in characterDrop.m_drops)
            {
                // Drop entries with no item prefab are left out because the item's name is the
                // dictionary key.
                if (drop.m_prefab != null)
                {
                    var dropConfig = new DropConfig
                    {
                        Amount = new RangeConfig 
                        { 
                            Min = drop.m_amountMin, 
                            Max = drop.m_amountMax 
                        },
                        DropChance = drop.m_chance
                    };
                    // Keys are item prefab names, so two drops of the same item collapse into one
                    // entry and the later one wins. ApplyYamlToCreature resolves each key back to
                    // an item through ObjectDB.GetItemPrefab.
                    config.Drops[drop.m_prefab.name] = dropConfig;
                }
            }
        }

        // The returned object is newly built on each call and is not cached here.
        return config;
    }

    /// <summary>
    /// Re-extracts all creature configs from current prefab values.
    /// Registers entries that don't exist yet and fills missing values of existing ones.
    /// </summary>
    public static void RefreshConfigsFromPrefabs()
    {
        // Passes the fourteen creatures in declaration order. Because extraction reads current
        // prefab values, running this after configs were applied fills gaps with the applied
        // values rather than the hard-coded ones.
        RefreshCreatureConfigs(
            HorseWhiteWild, HorseBlackWild, HorseGrayWild, HorseBrownWild, HorsePalominoWild, HorseCosmicWild, HorseRubyWild,
            FoalWhiteWild, FoalBlackWild, FoalGrayWild, FoalBrownWild, FoalPalominoWild, FoalCosmicWild, FoalRubyWild);
    }

    /// <summary>
    /// Missing wrappers or prefabs are skipped. Creatures that already have a stored entry only
    /// have its empty fields filled, and ones without an entry are registered in full.
    /// FinalizeAndSave runs once at the end, even when no entry changed.
    /// </summary>
    private static void RefreshCreatureConfigs(params CreatureManager.Creature[] creatures)
    {
        foreach (var creature in creatures)
        {
            if (creature == null || creature.Prefab == null)
                continue;

            // A snapshot is extracted even when an entry exists, because MergeConfigs needs it as
            // the source of values.
            var existingConfig = YAML.Creature.GetConfig(creature.Prefab.name);
            var newConfig = ExtractCreatureConfig(creature);

            if (existingConfig != null)
            {
                // The merge writes into the object GetConfig returned, and that object is not
                // registered again afterwards.
                MergeConfigs(existingConfig, newConfig);
            }
            else
            {
                // A creature missing from the store gets the full snapshot, the same path
                // RegisterCreatureToYaml uses.
                YAML.Creature.RegisterCreature(creature.Prefab.name, newConfig);
            }
        }

        YAML.Creature.FinalizeAndSave();
    }

    /// <summary>
    /// Merges values from source (prefab) into target (YAML) where target is null.
    /// </summary>
    private static void MergeConfigs(CreatureConfig target, CreatureConfig source)
    {
        // Each ??= assigns only when the target is null. For example a stored Health of null with
        // a prefab value of 200 becomes 200, while a stored 150 stays 150. A value the user has
        // set is never overwritten, including 0 or false.
        target.Health ??= source.Health;
        target.Stamina ??= source.Stamina;
        target.StaminaRegen ??= source.StaminaRegen;
        target.StaminaRegenHungry ??= source.StaminaRegenHungry;
        // Maps are merged as whole objects, not per key: if the stored DamageModifiers holds only
        // Blunt, the other nine keys are not filled in. When the source map is taken, the target
        // refers to that same dictionary object.
        if (target.DamageModifiers == null && source.DamageModifiers != null)
            target.DamageModifiers = source.DamageModifiers;

        // Movement and jump fields follow the same null-only rule as health and stamina.
        target.CrouchSpeed ??= source.CrouchSpeed;
        target.WalkSpeed ??= source.WalkSpeed;
        target.Speed ??= source.Speed;
        target.RunSpeed ??= source.RunSpeed;
        target.TurnSpeed ??= source.TurnSpeed;
        target.RunTurnSpeed ??= source.RunTurnSpeed;
        target.Acceleration ??= source.Acceleration;

        target.JumpForce ??= source.JumpForce;
        target.JumpForceForward ??= source.JumpForceForward;
        target.JumpForceTiredFactor ??= source.JumpForceTiredFactor;
        target.JumpStaminaUsage ??= source.JumpStaminaUsage;
        target.AirControl ??= source.AirControl;

        target.CanSwim ??= source.CanSwim;
        target.SwimDepth ??= source.SwimDepth;
        target.SwimSpeed ??= source.SwimSpeed;
        target.SwimTurnSpeed ??= source.SwimTurnSpeed;
        target.SwimAcceleration ??= source.SwimAcceleration;

        target.ViewRange ??= source.ViewRange;
        target.ViewAngle ??= source.ViewAngle;
        target.HearRange ??= source.HearRange;
        // MistVision merges as a float; the prefab side supplies 1 or 0.
        target.MistVision ??= source.MistVision;

        target.AlertRange ??= source.AlertRange;
        target.MaxChaseDistance ??= source.MaxChaseDistance;
        target.AttackPlayerObjects ??= source.AttackPlayerObjects;
        target.EnableHuntPlayer ??= source.EnableHuntPlayer;
        target.CirculateWhileCharging ??= source.CirculateWhileCharging;
        target.Aggravatable ??= source.Aggravatable;

        target.TolerateFire ??= source.TolerateFire;
        target.TolerateWater ??= source.TolerateWater;
        target.TolerateSmoke ??= source.TolerateSmoke;
        target.TolerateTar ??= source.TolerateTar;

        target.AvoidFire ??= source.AvoidFire;
        target.AfraidOfFire ??= source.AfraidOfFire;
        target.AvoidWater ??= source.AvoidWater;

        // Taming fields follow the same rule; the lists and heal map, like DamageModifiers, are
        // taken as whole objects only when the stored one is null.
        target.CanBeTamed ??= source.CanBeTamed;
        target.Faction ??= source.Faction;
        target.FoodItems ??= source.FoodItems;
        target.FedDuration ??= source.FedDuration;
        target.TamingTime ??= source.TamingTime;
        target.FoodWhitelist ??= source.FoodWhitelist;
        target.FoodBlacklist ??= source.FoodBlacklist;
        target.FlatHealItems ??= source.FlatHealItems;
        // The food-heal, armor, rest and respawn numbers always come from the fixed defaults in
        // ExtractCreatureConfig, so a missing stored value is filled with a constant, for example
        // FoodHealCooldown 10.
        target.FoodHealMultiplier ??= source.FoodHealMultiplier;
        target.FoodHealCooldown ??= source.FoodHealCooldown;
        target.ArmorBufferAmount ??= source.ArmorBufferAmount;
        target.ArmorRegenRate ??= source.ArmorRegenRate;
        target.ArmorRegenDelay ??= source.ArmorRegenDelay;

        target.RestEnabled ??= source.RestEnabled;
        // This does the same as ??=: a null stored time takes the source string, which
        // ExtractCreatureConfig always sets to "20:00" for the start and "08:00" for the end.
        if (target.RestStartTime == null && source.RestStartTime != null) target.RestStartTime = source.RestStartTime;
        if (target.RestEndTime == null && source.RestEndTime != null) target.RestEndTime = source.RestEndTime;
        // An empty-string default still counts as a value, so a null RestPiecePrefab becomes an
        // empty string and not null.
        target.RestPiecePrefab ??= source.RestPiecePrefab;
        target.RestRadius ??= source.RestRadius;
        target.RestHealthRegen ??= source.RestHealthRegen;
        target.RestStaminaRegen ??= source.RestStaminaRegen;
        target.RestArmorRegen ??= source.RestArmorRegen;
        target.RestStartSFX ??= source.RestStartSFX;
        target.RestStartVFX ??= source.RestStartVFX;
        target.RestEndSFX ??= source.RestEndSFX;
        target.RestEndVFX ??= source.RestEndVFX;

        // Respawn fields are filled the same way, from the constants in ExtractCreatureConfig.
        target.RespawnEnabled ??= source.RespawnEnabled;
        target.RespawnCooldown ??= source.RespawnCooldown;
        target.RespawnPiecePrefab ??= source.RespawnPiecePrefab;
        target.RespawnSaveInventory ??= source.RespawnSaveInventory;
        target.RespawnDropTombstone ??= source.RespawnDropTombstone;
        target.RespawnTombstonePrefab ??= source.RespawnTombstonePrefab;
        target.RespawnSFX ??= source.RespawnSFX;
        target.RespawnVFX ??= source.RespawnVFX;

        // Spawn strings and flags fill only null entries; an existing but misspelled enum name
        // stays as stored, and ApplyYamlToCreature later fails to parse it and ignores it.
        target.CanSpawn ??= source.CanSpawn;
        target.SpawnsTamed ??= source.SpawnsTamed;
        target.Biome ??= source.Biome;
        target.SpecificSpawnArea ??= source.SpecificSpawnArea;
        target.ForestSpawn ??= source.ForestSpawn;
        target.SpawnAltitude ??= source.SpawnAltitude;
        // Ranges are taken as whole RangeConfig objects, so a stored range with only Min set is
        // not completed from the prefab.
        target.RequiredAltitude ??= source.RequiredAltitude;
        target.RequiredOceanDepth ??= source.RequiredOceanDepth;
        target.SpecificSpawnTime ??= source.SpecificSpawnTime;
        target.RequiredWeather ??= source.RequiredWeather;
        target.RequiredGlobalKey ??= source.RequiredGlobalKey;
        target.SpawnChance ??= source.SpawnChance;
        target.Maximum ??= source.Maximum;
        target.CheckSpawnInterval ??= source.CheckSpawnInterval;
        // GroupSize is taken as a whole range in the same way.
        target.GroupSize ??= source.GroupSize;
        target.CanHaveStars ??= source.CanHaveStars;
        target.AttackImmediately ??= source.AttackImmediately;
        // A stored Drops map, even an empty one, is kept as it is; an empty map then causes
        // ApplyYamlToCreature to leave the prefab's drops unchanged.
        if (target.Drops == null && source.Drops != null) target.Drops = source.Drops;
    }
}
