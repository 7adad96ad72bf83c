/*
 * Keeps one YAML file of item settings per category, merges it with defaults registered from code,
 * writes it back in a commented column layout, and pushes the values onto item prefabs, existing
 * item instances, recipes and creature drops. RegisterItem fills _itemConfigs and _registeredItems
 * with code defaults, and FinalizeAndSave then lays the file over them, filling gaps and rewriting
 * the file only when something was added. On the server, LoadConfig and SaveConfig publish YAML
 * text through a ServerSync synced value. OnYamlDataChanged takes that text, merges it, rewrites
 * the local file and applies it. The _isUpdatingFromSync flag is shared state that keeps the apply
 * and receive paths from publishing again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using ServerSync;
using YamlDotNet.Core;
using WildHorses.YAML.Utils;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;
using ItemManager;
using UnityEngine;
using CraftingTable = ItemManager.CraftingTable;

namespace WildHorses.YAML
{
  /// <summary>
  /// Holds the state of one category: its file path, the merged configs keyed by prefab name, the
  /// ItemManager items registered for it, and its synced value. Every setting in this class is
  /// keyed by the prefab's name, not by a display name.
  /// </summary>
  public class Item
  {
    private readonly string _categoryName;
    private readonly string _configFileName;
    private readonly string _configFilePath;
    /// <summary>
    /// Static, so every category's file lands in the same folder under the BepInEx config path.
    /// </summary>
    private static readonly string ConfigFolderPath = Path.Combine(Paths.ConfigPath, "WelriDor", "WildHorses");

    /// <summary>
    /// Used only by SaveConfig to produce the text compared with and published to the synced value.
    /// The underscored convention maps a property such as MaxStackSize to max_stack_size, the same
    /// keys GenerateFormattedYaml writes by hand.
    /// </summary>
    private static readonly ISerializer _serializer = YamlHelper.CreateSerializerBuilder()
      .WithNamingConvention(UnderscoredNamingConvention.Instance)
      .Build();

    /// <summary>
    /// Reads both the local file and synced text. Keys that match no ItemConfig property are
    /// skipped instead of failing the whole parse, so stray or misspelled keys in a file cost only
    /// their own value.
    /// </summary>
    private static readonly IDeserializer _deserializer = YamlHelper.CreateDeserializerBuilder()
      .WithNamingConvention(UnderscoredNamingConvention.Instance)
      .IgnoreUnmatchedProperties()
      .Build();

    /// <summary>
    /// Only prefabs in this map get recipe, drop and per-instance updates. Entries that come only
    /// from the file reach just the prefab's shared data.
    /// </summary>
    private readonly Dictionary<string, ItemManager.Item> _registeredItems = new();
    /// <summary>
    /// Not readonly because FinalizeAndSave swaps in the dictionary read from disk. Code that
    /// caches this reference would then hold a stale map.
    /// </summary>
    private Dictionary<string, ItemConfig> _itemConfigs = new();
    /// <summary>
    /// Its key is the category name plus a fixed suffix, so two instances with the same category on
    /// one ConfigSync would share and overwrite a single value.
    /// </summary>
    private readonly CustomSyncedValue<string> _syncedYamlData;
    /// <summary>
    /// True while a reload applies or a received sync is being handled. While it is set, LoadConfig and
    /// SaveConfig do not publish to the synced value.
    /// </summary>
    private bool _isUpdatingFromSync;

    /// <summary>
    /// Raised after settings are applied, by both ReloadAndApply and OnYamlDataChanged, while
    /// _isUpdatingFromSync is still true.
    /// </summary>
    public event Action? OnConfigReloaded;


    /// <summary>
    /// The handler is attached before the first LoadConfig, so a value published during that load
    /// already reaches OnYamlDataChanged. At this point nothing is registered. A missing file is
    /// therefore written with only its header, and FinalizeAndSave later finds that file, reads no
    /// entries from it, and adds every registered item.
    /// </summary>
    public Item(string category, ConfigSync configSync)
    {
      _categoryName = category;
      _configFileName = category + ".yml";
      _configFilePath = Path.Combine(ConfigFolderPath, _configFileName);

      _syncedYamlData = new CustomSyncedValue<string>(configSync, $"{category}ConfigYaml", "", 0);
      _syncedYamlData.ValueChanged += OnYamlDataChanged;

      // Merges whatever the file holds into the still-empty _itemConfigs. A parse error here is
      // only logged by LoadConfig's catch.
      LoadConfig();
    }

    /// <summary>
    /// Registering the same prefab twice keeps the later config and item. The config passed here
    /// becomes the default source that FinalizeAndSave snapshots, so items must be registered
    /// before that call to take part in the merge.
    /// </summary>
    public void RegisterItem(ItemManager.Item item, ItemConfig config)
    {
      var prefabName = item.Prefab.name;
      _itemConfigs[prefabName] = config;
      _registeredItems[prefabName] = item;
    }

    /// <summary>
    /// Does nothing when no item was registered, so a category with no items never creates or
    /// touches its file here.
    /// </summary>
    public void FinalizeAndSave()
    {
      if (_itemConfigs.Count > 0)
      {
        // Snapshot of the code defaults, taken before the disk read replaces _itemConfigs. Keys
        // and values missing from the file are taken from it.
        var registeredItemsOnly = new Dictionary<string, ItemConfig>(_itemConfigs);

        // Recorded before any read, because a missing file alone is enough to force the save at
        // the end.
        var fileExisted = File.Exists(_configFilePath);
        if (fileExisted)
        {
          var existingContent = File.ReadAllText(_configFilePath);
          try
          {
            // A file holding only comments or blank lines gives null here, not an exception.
            var existingFromDisk = _deserializer.Deserialize<Dictionary<string, ItemConfig>>(existingContent);

            // A null or empty result starts from an empty map, so each registered prefab then
            // counts as new and the file is rewritten with all of them.
            if (existingFromDisk != null && existingFromDisk.Count > 0)
            {
              _itemConfigs = existingFromDisk;
            }
            else
            {
              _itemConfigs = new Dictionary<string, ItemConfig>();
            }
          }
          catch (YamlException yex)
          {
            WildHorsesPlugin.WildHorsesLogger.LogError($"[{_categoryName}.yml] YAML PARSE ERROR!");
            WildHorsesPlugin.WildHorsesLogger.LogError($"[{_categoryName}.yml] File: {_configFilePath}");
            // The parser's position is logged only when it is positive, since a zero line carries
            // no location to report.
            if (yex.Start.Line > 0)
              WildHorsesPlugin.WildHorsesLogger.LogError($"[{_categoryName}.yml] Location: Line {yex.Start.Line}, Column {yex.Start.Column}");
            WildHorsesPlugin.WildHorsesLogger.LogError($"[{_categoryName}.yml] Error: {yex.Message}");
            return;
          }
          catch (Exception ex)
          {
            WildHorsesPlugin.WildHorsesLogger.LogError($"[{_categoryName}.yml] Error loading config!");
            WildHorsesPlugin.WildHorsesLogger.LogError($"[{_categoryName}.yml] File: {_configFilePath}");
            WildHorsesPlugin.WildHorsesLogger.LogError($"[{_categoryName}.yml] Error: {ex.Message}");
            return;
          }
        }

        // Counts prefabs added plus entries that had gaps filled; any non-zero count triggers a
        // rewrite.
        var newItemCount = 0;
        // Walks the code defaults, not the file, so prefabs that exist only in the file are kept
        // as read and never count as new.
        foreach (var kvp in registeredItemsOnly)
        {
          // Example: registered prefabs A and B, and a file with A and C. B is copied in and
          // counted. A is kept from the file, with gaps filled from its default. C stays as the
          // file has it.
          if (!_itemConfigs.ContainsKey(kvp.Key))
          {
            _itemConfigs[kvp.Key] = kvp.Value;
            newItemCount++;
          }
          else if (YamlHelper.FillMissing(_itemConfigs[kvp.Key], kvp.Value))
          {
            // A value missing from the file's entry is the registered one.
            newItemCount++;
          }
        }

        // The file is rewritten only when registration added prefabs or values the file lacked,
        // or when no file existed. Otherwise the admin's file, including its layout and comments, is left as
        // it is.
        if (newItemCount > 0 || !fileExisted)
        {
          // SaveConfig regenerates the file from _itemConfigs, which now holds the file's values
          // merged with the defaults.
          SaveConfig();
        }
      }
    }

    /// <summary>
    /// Returns at once on a connected non-server peer, whose settings come only through the synced
    /// value. With no ZNet at all, as in the main menu, it runs.
    /// </summary>
    public void ReloadAndApply()
    {
      if (ZNet.instance != null && !ZNet.instance.IsServer()) return;

      // The load publishes the file's text on the server; the apply after it publishes nothing.
      LoadConfig();
      _isUpdatingFromSync = true;
      try
      {
        // Applying may add or edit entries in prefab damage-modifier lists and recipes. It does
        // not read the file again.
        ApplyItemSettings();
        // Listeners run after the prefabs already hold the new values.
        OnConfigReloaded?.Invoke();
      }
      finally
      {
        _isUpdatingFromSync = false;
      }

      // The success line is written only after the player has spawned and outside the first load,
      // so startup stays quiet.
      if (Utils.Reload.PlayerHasSpawned && !Utils.Reload.IsInitialLoad)
      {
        WildHorsesPlugin.WildHorsesLogger.LogInfo("[Items.yml] ✔ Config reloaded successfully");
      }
    }

    /// <summary>
    /// Returns null for any prefab name that has no entry, whether it was never registered or is
    /// missing from the file.
    /// </summary>
    public ItemConfig? GetConfig(string prefabName)
    {
      return _itemConfigs.TryGetValue(prefabName, out var config) ? config : null;
    }

    /// <summary>
    /// Writes every entry in _itemConfigs onto the matching prefab in ObjectDB. A field is copied
    /// only when it has a value, so a null or missing key keeps the prefab's current value and
    /// never resets it. The per-instance pass and the recipe and drop updates run only for
    /// registered prefabs.
    /// </summary>
    private void ApplyItemSettings()
    {
      foreach (var kvp in _itemConfigs)
      {
        var prefabName = kvp.Key;
        var config = kvp.Value;
        // With no ObjectDB, the null-conditional yields null, so every entry is skipped and the
        // call changes nothing.
        var itemPrefab = ObjectDB.instance?.GetItemPrefab(prefabName);
        // A name in the file that matches no prefab is skipped silently, for example a typo or an
        // item from a mod that is not loaded.
        if (itemPrefab == null) continue;

        var itemDrop = itemPrefab.GetComponent<ItemDrop>();
        if (itemDrop == null || itemDrop.m_itemData == null) continue;

        // Every assignment below goes through this shared-data object of the prefab's item.
        var shared = itemDrop.m_itemData.m_shared;

        // Nullable config fields map one to one onto shared-data fields. A value of zero is
        // written like any other, so only null means leave as is.
        if (config.MaxStackSize.HasValue) shared.m_maxStackSize = config.MaxStackSize.Value;
        if (config.Weight.HasValue) shared.m_weight = config.Weight.Value;
        if (config.MaxQuality.HasValue) shared.m_maxQuality = config.MaxQuality.Value;
        if (config.Value.HasValue) shared.m_value = config.Value.Value;
        if (config.Teleportable.HasValue) shared.m_teleportable = config.Teleportable.Value;
        if (config.Durability.HasValue) shared.m_maxDurability = config.Durability.Value;
        if (config.DurabilityPerLevel.HasValue) shared.m_durabilityPerLevel = config.DurabilityPerLevel.Value;
        if (config.MovementSpeedModifier.HasValue) shared.m_movementModifier = config.MovementSpeedModifier.Value;
        if (config.BlockArmor.HasValue) shared.m_blockPower = config.BlockArmor.Value;
        if (config.BlockArmorPerLevel.HasValue) shared.m_blockPowerPerLevel = config.BlockArmorPerLevel.Value;
        if (config.BlockForce.HasValue) shared.m_deflectionForce = config.BlockForce.Value;
        if (config.BlockForcePerLevel.HasValue) shared.m_deflectionForcePerLevel = config.BlockForcePerLevel.Value;
        if (config.ParryBonus.HasValue) shared.m_timedBlockBonus = config.ParryBonus.Value;
        if (config.Armor.HasValue) shared.m_armor = config.Armor.Value;
        if (config.ArmorPerLevel.HasValue) shared.m_armorPerLevel = config.ArmorPerLevel.Value;
        if (config.ToolTier.HasValue) shared.m_toolTier = config.ToolTier.Value;
        if (config.FoodHealth.HasValue) shared.m_food = config.FoodHealth.Value;
        if (config.FoodStamina.HasValue) shared.m_foodStamina = config.FoodStamina.Value;
        if (config.FoodEitr.HasValue) shared.m_foodEitr = config.FoodEitr.Value;
        if (config.FoodDuration.HasValue) shared.m_foodBurnTime = config.FoodDuration.Value;
        if (config.FoodHealthRegen.HasValue) shared.m_foodRegen = config.FoodHealthRegen.Value;
        // Health, eitr and stamina costs go on the primary attack object, m_attack, not on shared
        // data directly.
        if (config.HealthCost.HasValue) shared.m_attack.m_attackHealth = config.HealthCost.Value;
        if (config.HealthCostPercentage.HasValue) shared.m_attack.m_attackHealthPercentage = config.HealthCostPercentage.Value;
        if (config.EitrCost.HasValue) shared.m_attack.m_attackEitr = config.EitrCost.Value;
        if (config.Knockback.HasValue) shared.m_attackForce = config.Knockback.Value;
        if (config.BackstabBonus.HasValue) shared.m_backstabBonus = config.BackstabBonus.Value;
        if (config.AttackStamina.HasValue) shared.m_attack.m_attackStamina = config.AttackStamina.Value;
        // Each damage type has a base value in m_damages and a per-level value in
        // m_damagesPerLevel, and each is set independently.
        if (config.DamageTrue.HasValue) shared.m_damages.m_damage = config.DamageTrue.Value;
        if (config.DamageTruePerLevel.HasValue) shared.m_damagesPerLevel.m_damage = config.DamageTruePerLevel.Value;
        if (config.DamageSlash.HasValue) shared.m_damages.m_slash = config.DamageSlash.Value;
        if (config.DamageSlashPerLevel.HasValue) shared.m_damagesPerLevel.m_slash = config.DamageSlashPerLevel.Value;
        if (config.DamagePierce.HasValue) shared.m_damages.m_pierce = config.DamagePierce.Value;
        if (config.DamagePiercePerLevel.HasValue) shared.m_damagesPerLevel.m_pierce = config.DamagePiercePerLevel.Value;
        if (config.DamageBlunt.HasValue) shared.m_damages.m_blunt = config.DamageBlunt.Value;
        if (config.DamageBluntPerLevel.HasValue) shared.m_damagesPerLevel.m_blunt = config.DamageBluntPerLevel.Value;
        if (config.DamageChop.HasValue) shared.m_damages.m_chop = config.DamageChop.Value;
        if (config.DamageChopPerLevel.HasValue) shared.m_damagesPerLevel.m_chop = config.DamageChopPerLevel.Value;
        if (config.DamagePickaxe.HasValue) shared.m_damages.m_pickaxe = config.DamagePickaxe.Value;
        if (config.DamagePickaxePerLevel.HasValue) shared.m_damagesPerLevel.m_pickaxe = config.DamagePickaxePerLevel.Value;
        if (config.DamageFire.HasValue) shared.m_damages.m_fire = config.DamageFire.Value;
        if (config.DamageFirePerLevel.HasValue) shared.m_damagesPerLevel.m_fire = config.DamageFirePerLevel.Value;
        if (config.DamagePoison.HasValue) shared.m_damages.m_poison = config.DamagePoison.Value;
        if (config.DamagePoisonPerLevel.HasValue) shared.m_damagesPerLevel.m_poison = config.DamagePoisonPerLevel.Value;
        if (config.DamageFrost.HasValue) shared.m_damages.m_frost = config.DamageFrost.Value;
        if (config.DamageFrostPerLevel.HasValue) shared.m_damagesPerLevel.m_frost = config.DamageFrostPerLevel.Value;
        if (config.DamageLightning.HasValue) shared.m_damages.m_lightning = config.DamageLightning.Value;
        if (config.DamageLightningPerLevel.HasValue) shared.m_damagesPerLevel.m_lightning = config.DamageLightningPerLevel.Value;
        if (config.DamageSpirit.HasValue) shared.m_damages.m_spirit = config.DamageSpirit.Value;
        if (config.DamageSpiritPerLevel.HasValue) shared.m_damagesPerLevel.m_spirit = config.DamageSpiritPerLevel.Value;

        // Resistances arrive as text and are parsed per damage type by ApplyDamageResistance. Only
        // seven types are configurable here.
        ApplyDamageResistance(shared, HitData.DamageType.Blunt, config.BluntResistance);
        ApplyDamageResistance(shared, HitData.DamageType.Slash, config.SlashResistance);
        ApplyDamageResistance(shared, HitData.DamageType.Pierce, config.PierceResistance);
        ApplyDamageResistance(shared, HitData.DamageType.Fire, config.FireResistance);
        ApplyDamageResistance(shared, HitData.DamageType.Frost, config.FrostResistance);
        ApplyDamageResistance(shared, HitData.DamageType.Lightning, config.LightningResistance);
        ApplyDamageResistance(shared, HitData.DamageType.Poison, config.PoisonResistance);

        // Entries that came only from the file stop after the prefab update, because there is no
        // ItemManager item to carry recipes, drops or instances.
        if (_registeredItems.TryGetValue(prefabName, out var itemManagerItem))
        {
          // Recipes are updated before drops and before the instance pass. None of the three reads
          // what the others set.
          ApplyRecipeSettings(itemManagerItem, config);
          ApplyDropSettings(itemManagerItem, config);

          // Runs the same stat writes on each item data ItemManager hands to this callback, so
          // copies that already exist, and not only the prefab, get the values.
          itemManagerItem.ApplyToAllInstances(itemData =>
          {
            ApplyStatsToSharedData(itemData.m_shared, config);
          });
        }
      }
    }

    /// <summary>
    /// Repeats ApplyItemSettings' field list for one shared-data object. The two lists must stay
    /// matched, or a new field would reach the prefab but not existing items, or the reverse.
    /// </summary>
    private void ApplyStatsToSharedData(ItemDrop.ItemData.SharedData shared, ItemConfig config)
    {
      if (config.MaxStackSize.HasValue) shared.m_maxStackSize = config.MaxStackSize.Value;
      if (config.Weight.HasValue) shared.m_weight = config.Weight.Value;
      if (config.MaxQuality.HasValue) shared.m_maxQuality = config.MaxQuality.Value;
      if (config.Value.HasValue) shared.m_value = config.Value.Value;
      if (config.Teleportable.HasValue) shared.m_teleportable = config.Teleportable.Value;
      if (config.Durability.HasValue) shared.m_maxDurability = config.Durability.Value;
      if (config.DurabilityPerLevel.HasValue) shared.m_durabilityPerLevel = config.DurabilityPerLevel.Value;
      if (config.MovementSpeedModifier.HasValue) shared.m_movementModifier = config.MovementSpeedModifier.Value;
      if (config.BlockArmor.HasValue) shared.m_blockPower = config.BlockArmor.Value;
      if (config.BlockArmorPerLevel.HasValue) shared.m_blockPowerPerLevel = config.BlockArmorPerLevel.Value;
      if (config.BlockForce.HasValue) shared.m_deflectionForce = config.BlockForce.Value;
      if (config.BlockForcePerLevel.HasValue) shared.m_deflectionForcePerLevel = config.BlockForcePerLevel.Value;
      if (config.ParryBonus.HasValue) shared.m_timedBlockBonus = config.ParryBonus.Value;
      if (config.Armor.HasValue) shared.m_armor = config.Armor.Value;
      if (config.ArmorPerLevel.HasValue) shared.m_armorPerLevel = config.ArmorPerLevel.Value;
      if (config.ToolTier.HasValue) shared.m_toolTier = config.ToolTier.Value;
      if (config.FoodHealth.HasValue) shared.m_food = config.FoodHealth.Value;
      if (config.FoodStamina.HasValue) shared.m_foodStamina = config.FoodStamina.Value;
      if (config.FoodEitr.HasValue) shared.m_foodEitr = config.FoodEitr.Value;
      if (config.FoodDuration.HasValue) shared.m_foodBurnTime = config.FoodDuration.Value;
      if (config.FoodHealthRegen.HasValue) shared.m_foodRegen = config.FoodHealthRegen.Value;
      if (config.HealthCost.HasValue) shared.m_attack.m_attackHealth = config.HealthCost.Value;
      if (config.HealthCostPercentage.HasValue) shared.m_attack.m_attackHealthPercentage = config.HealthCostPercentage.Value;
      if (config.EitrCost.HasValue) shared.m_attack.m_attackEitr = config.EitrCost.Value;
      if (config.Knockback.HasValue) shared.m_attackForce = config.Knockback.Value;
      if (config.BackstabBonus.HasValue) shared.m_backstabBonus = config.BackstabBonus.Value;
      if (config.AttackStamina.HasValue) shared.m_attack.m_attackStamina = config.AttackStamina.Value;
      if (config.DamageTrue.HasValue) shared.m_damages.m_damage = config.DamageTrue.Value;
      if (config.DamageTruePerLevel.HasValue) shared.m_damagesPerLevel.m_damage = config.DamageTruePerLevel.Value;
      if (config.DamageSlash.HasValue) shared.m_damages.m_slash = config.DamageSlash.Value;
      if (config.DamageSlashPerLevel.HasValue) shared.m_damagesPerLevel.m_slash = config.DamageSlashPerLevel.Value;
      if (config.DamagePierce.HasValue) shared.m_damages.m_pierce = config.DamagePierce.Value;
      if (config.DamagePiercePerLevel.HasValue) shared.m_damagesPerLevel.m_pierce = config.DamagePiercePerLevel.Value;
      if (config.DamageBlunt.HasValue) shared.m_damages.m_blunt = config.DamageBlunt.Value;
      if (config.DamageBluntPerLevel.HasValue) shared.m_damagesPerLevel.m_blunt = config.DamageBluntPerLevel.Value;
      if (config.DamageChop.HasValue) shared.m_damages.m_chop = config.DamageChop.Value;
      if (config.DamageChopPerLevel.HasValue) shared.m_damagesPerLevel.m_chop = config.DamageChopPerLevel.Value;
      if (config.DamagePickaxe.HasValue) shared.m_damages.m_pickaxe = config.DamagePickaxe.Value;
      if (config.DamagePickaxePerLevel.HasValue) shared.m_damagesPerLevel.m_pickaxe = config.DamagePickaxePerLevel.Value;
      if (config.DamageFire.HasValue) shared.m_damages.m_fire = config.DamageFire.Value;
      if (config.DamageFirePerLevel.HasValue) shared.m_damagesPerLevel.m_fire = config.DamageFirePerLevel.Value;
      if (config.DamagePoison.HasValue) shared.m_damages.m_poison = config.DamagePoison.Value;
      if (config.DamagePoisonPerLevel.HasValue) shared.m_damagesPerLevel.m_poison = config.DamagePoisonPerLevel.Value;
      if (config.DamageFrost.HasValue) shared.m_damages.m_frost = config.DamageFrost.Value;
      if (config.DamageFrostPerLevel.HasValue) shared.m_damagesPerLevel.m_frost = config.DamageFrostPerLevel.Value;
      if (config.DamageLightning.HasValue) shared.m_damages.m_lightning = config.DamageLightning.Value;
      if (config.DamageLightningPerLevel.HasValue) shared.m_damagesPerLevel.m_lightning = config.DamageLightningPerLevel.Value;
      if (config.DamageSpirit.HasValue) shared.m_damages.m_spirit = config.DamageSpirit.Value;
      if (config.DamageSpiritPerLevel.HasValue) shared.m_damagesPerLevel.m_spirit = config.DamageSpiritPerLevel.Value;

      ApplyDamageResistance(shared, HitData.DamageType.Blunt, config.BluntResistance);
      ApplyDamageResistance(shared, HitData.DamageType.Slash, config.SlashResistance);
      ApplyDamageResistance(shared, HitData.DamageType.Pierce, config.PierceResistance);
      ApplyDamageResistance(shared, HitData.DamageType.Fire, config.FireResistance);
      ApplyDamageResistance(shared, HitData.DamageType.Frost, config.FrostResistance);
      ApplyDamageResistance(shared, HitData.DamageType.Lightning, config.LightningResistance);
      ApplyDamageResistance(shared, HitData.DamageType.Poison, config.PoisonResistance);
    }

    /// <summary>
    /// Sets or removes the modifier for one damage type. An empty string, or text that does not
    /// parse as a DamageModifier name, leaves the list unchanged. Parsing ignores case, so
    /// "veryresistant" becomes VeryResistant.
    /// </summary>
    private void ApplyDamageResistance(ItemDrop.ItemData.SharedData shared, HitData.DamageType damageType, string? resistanceValue)
    {
      if (string.IsNullOrEmpty(resistanceValue)) return;

      if (!Enum.TryParse<HitData.DamageModifier>(resistanceValue, true, out var modifier)) return;

      // Walks the list in place. Only the first entry for the type is handled, because the method
      // returns after the first match.
      for (var i = 0; i < shared.m_damageModifiers.Count; i++)
      {
        if (shared.m_damageModifiers[i].m_type == damageType)
        {
          // Normal is stored by removing the entry, so a type with no entry stays as having no
          // entry. Removing inside the loop is harmless only because the method returns right
          // after.
          if (modifier == HitData.DamageModifier.Normal)
            shared.m_damageModifiers.RemoveAt(i);
          else
            shared.m_damageModifiers[i] = new HitData.DamageModPair { m_type = damageType, m_modifier = modifier };
          return;
        }
      }

      // With no entry for the type, a non-Normal modifier is appended. Normal with no entry is
      // already the wanted state, so nothing is added.
      if (modifier != HitData.DamageModifier.Normal)
        shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = damageType, m_modifier = modifier });
    }

    /// <summary>
    /// Pushes recipe fields onto a registered ItemManager item. It needs both ObjectDB and
    /// ZNetScene; when either is missing, nothing is changed.
    /// </summary>
    private void ApplyRecipeSettings(ItemManager.Item item, ItemConfig config)
    {
      if (ObjectDB.instance == null || ZNetScene.instance == null) return;

      if (!string.IsNullOrEmpty(config.CraftingStation))
      {
        // The station text becomes a CraftingTable value. Unknown text disables crafting instead
        // of failing.
        var table = ParseCraftingTable(config.CraftingStation);
        // A custom station name is passed only when the config text is exactly "Custom". The
        // comparison is case-sensitive.
        item.UpdateItemTableConfig("", table,
          config.CraftingStation == "Custom" ? config.CraftingStation : "");
      }

      if (config.StationLevel.HasValue)
      {
        item.UpdateStationLevel("", config.StationLevel.Value);
      }

      // An empty or missing required_items map leaves the current recipe as it is. It does not
      // clear the ingredients.
      if (config.RequiredItems != null && config.RequiredItems.Count > 0)
      {
        // Each name and amount pair becomes a requirement with quality 0.
        var baseRequirements = new ItemManager.Item.SerializedRequirements(
          config.RequiredItems.Select(kvp => new Requirement
          {
            itemName = kvp.Key,
            amount = kvp.Value,
            quality = 0
          }).ToList()
        );

        // When no upgrade items are given, upgrades reuse the base list. Example: required_items
        // {Wood: 5} with an empty upgrade map means each upgrade also costs 5 Wood.
        var upgradeRequirements =
          (config.RequiredUpgradeItems != null && config.RequiredUpgradeItems.Count > 0)
            ? new ItemManager.Item.SerializedRequirements(
                config.RequiredUpgradeItems.Select(kvp => new Requirement
                {
                  itemName = kvp.Key,
                  amount = kvp.Value,
                  quality = 0
                }).ToList()
              )
            : baseRequirements;

        // Base and upgrade lists are always replaced together in one call.
        item.UpdateCraftConfig("", baseRequirements, upgradeRequirements);
      }

      // The remaining recipe fields are each set only when present, so null keeps the item's
      // current value.
      if (config.CraftAmount.HasValue)
      {
        item.UpdateCraftAmount("", config.CraftAmount.Value);
      }

      if (config.RequireOneIngredient.HasValue)
      {
        item.UpdateRequireOneIngredient("", config.RequireOneIngredient.Value);
      }

      if (config.QualityMultiplier.HasValue)
      {
        item.UpdateQualityMultiplier("", config.QualityMultiplier.Value);
      }
    }

    /// <summary>
    /// Maps station text to a table, ignoring case. "Forge" and "FORGE" both become Forge. "none",
    /// "disabled" and any unrecognised text, such as "Forg", all give Disabled, which turns the
    /// recipe off instead of raising an error.
    /// </summary>
    private static CraftingTable ParseCraftingTable(string stationName)
    {
      return stationName?.ToLower() switch
      {
        "none" => CraftingTable.Disabled,
        "inventory" => CraftingTable.Inventory,
        "workbench" => CraftingTable.Workbench,
        "forge" => CraftingTable.Forge,
        "cauldron" => CraftingTable.Cauldron,
        "artisantable" => CraftingTable.ArtisanTable,
        "stonecutter" => CraftingTable.StoneCutter,
        "magetable" => CraftingTable.MageTable,
        "blackforge" => CraftingTable.BlackForge,
        "custom" => CraftingTable.Custom,
        "disabled" => CraftingTable.Disabled,
        _ => CraftingTable.Disabled
      };
    }

    /// <summary>
    /// A null drops map leaves the item's creature drops alone. A non-null map, even an empty one,
    /// first clears every drop, so `drops: {}` removes all drops while omitting the key keeps them.
    /// </summary>
    private void ApplyDropSettings(ItemManager.Item item, ItemConfig config)
    {
      if (config.Drops != null)
      {
        item.DropsFrom.Drops.Clear();
        foreach (var drop in config.Drops)
        {
          // Each key and value is passed as the first two arguments. The file writes them as the
          // creature and the drop chance.
          item.DropsFrom.Add(drop.Key, drop.Value, 1, null, true);
        }
        // Called once after the whole list is rebuilt, not after each add.
        item.UpdateCharacterDrop();
      }
    }

    /// <summary>
    /// Reads the file and merges it into _itemConfigs. On the server it also publishes the file's
    /// raw text. When there is no file, one is written from the current configs. Every exception is
    /// caught and logged, leaving the configs as they were before the failing step.
    /// </summary>
    private void LoadConfig()
    {
      try
      {
        // Creates the folder before any read or write, so both the save path and the read path can
        // assume it exists.
        if (!Directory.Exists(ConfigFolderPath))
        {
          Directory.CreateDirectory(ConfigFolderPath);
        }

        if (File.Exists(_configFilePath))
        {
          var content = "";
          int maxRetries = 3;

          // The file is read up to three times, 100 ms apart, and the loop stops early only once
          // the text is longer than 80,000 characters. Example: a 2,000-character file is read
          // three times with two sleeps, about 200 ms of blocking, and the third read is used.
          for (int i = 0; i < maxRetries; i++)
          {
            content = File.ReadAllText(_configFilePath);
            if (content.Length > 80_000)
            {
              break;
            }
            if (i < maxRetries - 1)
            {
              Thread.Sleep(100);
            }
          }

          // An empty file returns without merging, publishing or rewriting. The file is not
          // regenerated on this path.
          if (content.Length == 0) return;

          // A file that holds only comments yields null and so an empty map, which merges nothing.
          var configFromDisk = _deserializer.Deserialize<Dictionary<string, ItemConfig>>(content) ?? new Dictionary<string, ItemConfig>();

          // Merge, not replace: prefabs in memory but absent from the file keep their current
          // config. A prefab present in the file has its whole entry replaced by the file's
          // version.
          foreach (var kvp in configFromDisk)
          {
            _itemConfigs[kvp.Key] = kvp.Value;
          }

          // Publishes only on the server, only when not inside a reload or received sync, and only
          // when the text differs, so an unchanged file sends nothing.
          if (!_isUpdatingFromSync && _syncedYamlData != null && (ZNet.instance?.IsServer() ?? false) && _syncedYamlData.Value != content)
          {
            _syncedYamlData.Value = content;
          }
        }
        else
        {
          // With no file, the in-memory configs are written out. On the first call from the
          // constructor that is just the header.
          SaveConfig();
        }
      }
      catch (Exception ex)
      {
        WildHorsesPlugin.WildHorsesLogger.LogError($"Error loading {_categoryName} config: {ex}");
      }
    }

    /// <summary>
    /// Writes the formatted file, then publishes the plain serializer output, not the formatted
    /// text. The published text carries no comments or layout, and OnYamlDataChanged reads either
    /// form with the same deserializer.
    /// </summary>
    private void SaveConfig()
    {
      try
      {
        var formattedYaml = GenerateFormattedYaml();
        File.WriteAllText(_configFilePath, formattedYaml);

        // Serialized separately because the formatted text is built by hand and leaves out fields
        // that do not belong to an entry's item type.
        var serializedYaml = _serializer.Serialize(_itemConfigs);
        // Uses the same guard as LoadConfig, so a save made while handling a sync or reload never
        // publishes.
        if (!_isUpdatingFromSync && _syncedYamlData != null && (ZNet.instance?.IsServer() ?? false) && _syncedYamlData.Value != serializedYaml)
        {
          _syncedYamlData.Value = serializedYaml;
        }
      }
      catch (Exception ex)
      {
        WildHorsesPlugin.WildHorsesLogger.LogError($"Error saving {_categoryName} config: {ex}");
      }
    }

    /// <summary>
    /// Pads to a fixed column, always leaving at least one space before the trailing comment.
    /// Example: a 13-character text gets 87 spaces to reach column 100, and a 120-character text
    /// gets a single space.
    /// </summary>
    private static string PadToColumn(string text, int column)
    {
      return text.Length >= column ? text + " " : text + new string(' ', column - text.Length);
    }

    /// <summary>
    /// Formats values for the trailing comments. Floating types use the invariant culture, so 1.5
    /// is written as 1.5 and not as 1,5 on comma locales. Booleans are lowercased to match YAML's
    /// true and false, and null becomes empty text.
    /// </summary>
    private static string F(object? value) => value switch
    {
      null => "",
      float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
      double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
      decimal dec => dec.ToString(System.Globalization.CultureInfo.InvariantCulture),
      bool b => b.ToString().ToLower(),
      _ => value.ToString() ?? ""
    };

    /// <summary>
    /// Null becomes "false" in FB and "0" in FN, and values otherwise print as lowercase booleans
    /// or invariant-culture floats.
    /// </summary>
    private static string FB(bool? value) => value?.ToString().ToLower() ?? "false";
    private static string FN(float? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0";

    /// <summary>
    /// Builds the whole file by hand so each key carries a trailing comment. Entries are grouped by
    /// their Category, and the sections written for each entry depend on its item_type. A key not
    /// written for that type does not appear in the file; for example, damage_slash on an Armor
    /// entry is not carried into a rewritten file. Each "Default" comment shows the value now held
    /// in the config.
    /// </summary>
    private string GenerateFormattedYaml()
    {
      var yaml = new System.Text.StringBuilder();
      yaml.AppendLine("# ========================================");
      yaml.AppendLine($"# WildHorses - {_categoryName} Configuration");
      yaml.AppendLine("# ========================================");
      yaml.AppendLine($"# Configure recipes, trader info, and drops for all {_categoryName.ToLower()}");
      yaml.AppendLine("# Singleplayer: Changes take effect immediately on save");
      yaml.AppendLine("# Multiplayer: Server config syncs to all clients immediately on save");
      yaml.AppendLine();

      // Groups entries by Category. Entries with no category fall under "Items".
      var categories = new Dictionary<string, List<KeyValuePair<string, ItemConfig>>>();
      foreach (var kvp in _itemConfigs)
      {
        var cat = kvp.Value.Category ?? "Items";
        if (!categories.ContainsKey(cat))
          categories[cat] = new List<KeyValuePair<string, ItemConfig>>();
        categories[cat].Add(kvp);
      }

      // Category headers come out sorted by name. Within a category, entries keep the dictionary's
      // enumeration order.
      foreach (var category in categories.Keys.OrderBy(k => k))
      {
        yaml.AppendLine($"# ===== {category.ToUpper()} =====");
        yaml.AppendLine();

        foreach (var kvp in categories[category])
        {
          var prefabName = kvp.Key;
          var item = kvp.Value;
          // A missing item type is treated as Generic, which writes only the display, stats,
          // recipe and drops sections.
          var itemType = item.ItemType ?? "Generic";

          yaml.AppendLine($"{prefabName}:");
          yaml.AppendLine("  # ===== DISPLAY =====");
          // Name and description go through YamlHelper.Quote for the value, while the comment
          // shows the raw text.
          yaml.AppendLine(PadToColumn($"  name: {YamlHelper.Quote(item.Name)}", 100) + $"# Default: {F(item.Name)} | Display name for this item");
          yaml.AppendLine(PadToColumn($"  description: {YamlHelper.Quote(item.Description)}", 100) + $"# Default: {F(item.Description)} | Description for this item");
          yaml.AppendLine();
          yaml.AppendLine("  # ===== ITEM STATS =====");
          yaml.AppendLine(PadToColumn($"  item_type: {itemType}", 100) + $"# Default: {itemType} | Options: Generic, Consumable, Weapon, Shield, Armor, Tool");
          yaml.AppendLine(PadToColumn($"  max_stack_size: {item.MaxStackSize}", 100) + $"# Default: {item.MaxStackSize} | Maximum stack size");
          yaml.AppendLine(PadToColumn($"  weight: {F(item.Weight)}", 100) + $"# Default: {F(item.Weight)} | Item weight");
          yaml.AppendLine(PadToColumn($"  max_quality: {item.MaxQuality}", 100) + $"# Default: {item.MaxQuality} | Maximum upgrade level");
          yaml.AppendLine(PadToColumn($"  value: {item.Value}", 100) + $"# Default: {item.Value} | Coin value");
          // A null Teleportable leaves the value blank after the colon. YAML reads a blank value
          // as null, so the field stays unset after reloading.
          yaml.AppendLine(PadToColumn($"  teleportable: {item.Teleportable?.ToString().ToLower()}", 100) + $"# Default: {item.Teleportable?.ToString().ToLower()} | Options: true, false | Can be teleported through portals");
          yaml.AppendLine();

          // The durability section appears for weapons, shields, armor and tools. Each field
          // inside it is written only when it has a value.
          if (itemType == "Weapon" || itemType == "Shield" || itemType == "Armor" || itemType == "Tool")
          {
            yaml.AppendLine("  # ===== DURABILITY =====");
            if (item.Durability.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  durability: {F(item.Durability.Value)}", 100) + $"# Default: {F(item.Durability.Value)} | Base durability");
            }
            if (item.DurabilityPerLevel.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  durability_per_level: {F(item.DurabilityPerLevel.Value)}", 100) + $"# Default: {F(item.DurabilityPerLevel.Value)} | Durability gained per upgrade");
            }
            if (item.MovementSpeedModifier.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  movement_speed_modifier: {F(item.MovementSpeedModifier.Value)}", 100) + $"# Default: {F(item.MovementSpeedModifier.Value)} | Movement speed modifier");
            }
            yaml.AppendLine();
          }

          if (itemType == "Weapon" || itemType == "Shield")
          {
            yaml.AppendLine("  # ===== BLOCKING =====");
            // The per-level keys are nested under their base value, so block_armor_per_level is
            // written only when block_armor is set too.
            if (item.BlockArmor.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  block_armor: {F(item.BlockArmor.Value)}", 100) + $"# Default: {F(item.BlockArmor.Value)} | Block power");
              if (item.BlockArmorPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  block_armor_per_level: {F(item.BlockArmorPerLevel.Value)}", 100) + $"# Default: {F(item.BlockArmorPerLevel.Value)} | Block power per level");
              }
            }
            if (item.BlockForce.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  block_force: {F(item.BlockForce.Value)}", 100) + $"# Default: {F(item.BlockForce.Value)} | Deflection force");
              if (item.BlockForcePerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  block_force_per_level: {F(item.BlockForcePerLevel.Value)}", 100) + $"# Default: {F(item.BlockForcePerLevel.Value)} | Deflection force per level");
              }
            }
            if (item.ParryBonus.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  parry_bonus: {F(item.ParryBonus.Value)}", 100) + $"# Default: {F(item.ParryBonus.Value)} | Parry/timed block bonus");
            }
            yaml.AppendLine();
          }

          if (itemType == "Armor" || itemType == "Shield")
          {
            yaml.AppendLine("  # ===== ARMOR =====");
            if (item.Armor.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  armor: {F(item.Armor.Value)}", 100) + $"# Default: {F(item.Armor.Value)} | Armor value");
            }
            if (item.ArmorPerLevel.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  armor_per_level: {F(item.ArmorPerLevel.Value)}", 100) + $"# Default: {F(item.ArmorPerLevel.Value)} | Armor per upgrade level");
            }
            yaml.AppendLine();
          }

          // Armor and shield entries get equip_status_effect in this section. Weapon entries get
          // it in the weapon section, so each entry writes it at most once.
          if (itemType == "Armor" || itemType == "Shield")
          {
            yaml.AppendLine("  # ===== DAMAGE RESISTANCES =====");
            if (!string.IsNullOrEmpty(item.BluntResistance)) yaml.AppendLine(PadToColumn($"  blunt_resistance: {item.BluntResistance}", 100) + $"# Default: {item.BluntResistance} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Blunt damage resistance");
            if (!string.IsNullOrEmpty(item.SlashResistance)) yaml.AppendLine(PadToColumn($"  slash_resistance: {item.SlashResistance}", 100) + $"# Default: {item.SlashResistance} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Slash damage resistance");
            if (!string.IsNullOrEmpty(item.PierceResistance)) yaml.AppendLine(PadToColumn($"  pierce_resistance: {item.PierceResistance}", 100) + $"# Default: {item.PierceResistance} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Pierce damage resistance");
            if (!string.IsNullOrEmpty(item.FireResistance)) yaml.AppendLine(PadToColumn($"  fire_resistance: {item.FireResistance}", 100) + $"# Default: {item.FireResistance} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Fire damage resistance");
            if (!string.IsNullOrEmpty(item.FrostResistance)) yaml.AppendLine(PadToColumn($"  frost_resistance: {item.FrostResistance}", 100) + $"# Default: {item.FrostResistance} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Frost damage resistance");
            if (!string.IsNullOrEmpty(item.LightningResistance)) yaml.AppendLine(PadToColumn($"  lightning_resistance: {item.LightningResistance}", 100) + $"# Default: {item.LightningResistance} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Lightning damage resistance");
            if (!string.IsNullOrEmpty(item.PoisonResistance)) yaml.AppendLine(PadToColumn($"  poison_resistance: {item.PoisonResistance}", 100) + $"# Default: {item.PoisonResistance} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Poison damage resistance");
            if (!string.IsNullOrEmpty(item.EquipStatusEffect)) yaml.AppendLine(PadToColumn($"  equip_status_effect: {item.EquipStatusEffect}", 100) + $"# Default: {item.EquipStatusEffect} | Status effect applied when equipped");
            yaml.AppendLine();
          }

          // Tool tier is written only for Tool entries that have a value. With no value, the
          // header is skipped too.
          if (itemType == "Tool" && item.ToolTier.HasValue)
          {
            yaml.AppendLine("  # ===== TOOL TIER =====");
            yaml.AppendLine(PadToColumn($"  tool_tier: {item.ToolTier.Value}", 100) + $"# Default: {item.ToolTier.Value} | Tool tier");
            yaml.AppendLine();
          }

          if (itemType == "Consumable")
          {
            yaml.AppendLine("  # ===== CONSUMABLE =====");
            if (item.FoodHealth.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  food_health: {F(item.FoodHealth.Value)}", 100) + $"# Default: {F(item.FoodHealth.Value)} | Health bonus");
            }
            if (item.FoodStamina.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  food_stamina: {F(item.FoodStamina.Value)}", 100) + $"# Default: {F(item.FoodStamina.Value)} | Stamina bonus");
            }
            if (item.FoodEitr.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  food_eitr: {F(item.FoodEitr.Value)}", 100) + $"# Default: {F(item.FoodEitr.Value)} | Eitr bonus");
            }
            if (item.FoodDuration.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  food_duration: {F(item.FoodDuration.Value)}", 100) + $"# Default: {F(item.FoodDuration.Value)} | Duration");
            }
            if (item.FoodHealthRegen.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  food_health_regen: {F(item.FoodHealthRegen.Value)}", 100) + $"# Default: {F(item.FoodHealthRegen.Value)} | Health regen per tick");
            }
            if (!string.IsNullOrEmpty(item.ConsumeStatusEffect)) yaml.AppendLine(PadToColumn($"  consume_status_effect: {item.ConsumeStatusEffect}", 100) + $"# Default: {item.ConsumeStatusEffect} | Status effect applied when consumed");
            yaml.AppendLine();
          }

          if (itemType == "Consumable" || itemType == "Armor" || itemType == "Shield")
          {
            // The stat-modifier header is written only when at least one of the ten modifiers is
            // set, so consumables and armor without them get no empty section.
            var hasStatModifiers = item.EitrRegenModifier.HasValue ||
                                   item.HomeItemsStaminaModifier.HasValue ||
                                   item.HeatResistanceModifier.HasValue ||
                                   item.JumpStaminaModifier.HasValue ||
                                   item.AttackStaminaModifier.HasValue ||
                                   item.BlockStaminaModifier.HasValue ||
                                   item.DodgeStaminaModifier.HasValue ||
                                   item.SwimStaminaModifier.HasValue ||
                                   item.SneakStaminaModifier.HasValue ||
                                   item.RunStaminaModifier.HasValue;

            if (hasStatModifiers)
            {
              yaml.AppendLine("  # ===== STAT MODIFIERS =====");
              if (item.EitrRegenModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  eitr_regen_modifier: {F(item.EitrRegenModifier.Value)}", 100) + $"# Default: {F(item.EitrRegenModifier.Value)} | Eitr regen modifier");
              }
              if (item.HomeItemsStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  home_items_stamina_modifier: {F(item.HomeItemsStaminaModifier.Value)}", 100) + $"# Default: {F(item.HomeItemsStaminaModifier.Value)} | Home items stamina modifier");
              }
              if (item.HeatResistanceModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  heat_resistance_modifier: {F(item.HeatResistanceModifier.Value)}", 100) + $"# Default: {F(item.HeatResistanceModifier.Value)} | Heat resistance modifier");
              }
              if (item.JumpStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  jump_stamina_modifier: {F(item.JumpStaminaModifier.Value)}", 100) + $"# Default: {F(item.JumpStaminaModifier.Value)} | Jump stamina modifier");
              }
              if (item.AttackStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  attack_stamina_modifier: {F(item.AttackStaminaModifier.Value)}", 100) + $"# Default: {F(item.AttackStaminaModifier.Value)} | Attack stamina modifier");
              }
              if (item.BlockStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  block_stamina_modifier: {F(item.BlockStaminaModifier.Value)}", 100) + $"# Default: {F(item.BlockStaminaModifier.Value)} | Block stamina modifier");
              }
              if (item.DodgeStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  dodge_stamina_modifier: {F(item.DodgeStaminaModifier.Value)}", 100) + $"# Default: {F(item.DodgeStaminaModifier.Value)} | Dodge stamina modifier");
              }
              if (item.SwimStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  swim_stamina_modifier: {F(item.SwimStaminaModifier.Value)}", 100) + $"# Default: {F(item.SwimStaminaModifier.Value)} | Swim stamina modifier");
              }
              if (item.SneakStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  sneak_stamina_modifier: {F(item.SneakStaminaModifier.Value)}", 100) + $"# Default: {F(item.SneakStaminaModifier.Value)} | Sneak stamina modifier");
              }
              if (item.RunStaminaModifier.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  run_stamina_modifier: {F(item.RunStaminaModifier.Value)}", 100) + $"# Default: {F(item.RunStaminaModifier.Value)} | Run stamina modifier");
              }
              yaml.AppendLine();
            }
          }

          if (itemType == "Weapon")
          {
            yaml.AppendLine("  # ===== WEAPON STATS =====");
            if (item.Knockback.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  knockback: {F(item.Knockback.Value)}", 100) + $"# Default: {F(item.Knockback.Value)} | Knockback force");
            }
            if (item.BackstabBonus.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  backstab_bonus: {F(item.BackstabBonus.Value)}", 100) + $"# Default: {F(item.BackstabBonus.Value)} | Backstab damage multiplier");
            }
            if (item.AttackStamina.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  attack_stamina: {F(item.AttackStamina.Value)}", 100) + $"# Default: {F(item.AttackStamina.Value)} | Stamina cost per attack");
            }
            if (item.HealthCost.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  health_cost: {F(item.HealthCost.Value)}", 100) + $"# Default: {F(item.HealthCost.Value)} | Health cost per attack");
            }
            if (item.HealthCostPercentage.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  health_cost_percentage: {F(item.HealthCostPercentage.Value)}", 100) + $"# Default: {F(item.HealthCostPercentage.Value)} | Health cost as percentage");
            }
            if (item.EitrCost.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  eitr_cost: {F(item.EitrCost.Value)}", 100) + $"# Default: {F(item.EitrCost.Value)} | Eitr cost per attack");
            }
            if (!string.IsNullOrEmpty(item.AttackStatusEffect))
            {
              yaml.AppendLine(PadToColumn($"  attack_status_effect: {item.AttackStatusEffect}", 100) + $"# Default: {item.AttackStatusEffect} | Status effect applied on hit");
              if (item.AttackStatusEffectChance.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  attack_status_effect_chance: {F(item.AttackStatusEffectChance.Value)}", 100) + $"# Default: {F(item.AttackStatusEffectChance.Value)} | Chance to apply effect");
              }
            }
            if (!string.IsNullOrEmpty(item.EquipStatusEffect)) yaml.AppendLine(PadToColumn($"  equip_status_effect: {item.EquipStatusEffect}", 100) + $"# Default: {item.EquipStatusEffect} | Status effect applied when equipped");
            yaml.AppendLine();
          }

          // Bow entries get this projectile section, and the Weapon section is not written for
          // them.
          if (itemType == "Bow")
          {
            yaml.AppendLine("  # ===== BOW/PROJECTILE STATS =====");
            if (item.Knockback.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  knockback: {F(item.Knockback.Value)}", 100) + $"# Default: {F(item.Knockback.Value)} | Knockback force");
            }
            if (item.BackstabBonus.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  backstab_bonus: {F(item.BackstabBonus.Value)}", 100) + $"# Default: {F(item.BackstabBonus.Value)} | Backstab damage multiplier");
            }
            if (item.AttackStamina.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  attack_stamina: {F(item.AttackStamina.Value)}", 100) + $"# Default: {F(item.AttackStamina.Value)} | Stamina cost per attack");
            }
            if (item.ProjectileAOE.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  projectile_aoe: {F(item.ProjectileAOE.Value)}", 100) + $"# Default: {F(item.ProjectileAOE.Value)} | Projectile AOE radius");
            }
            if (!string.IsNullOrEmpty(item.ProjectileSpawnOnHit))
            {
              yaml.AppendLine(PadToColumn($"  projectile_spawn_on_hit: {item.ProjectileSpawnOnHit}", 100) + $"# Default: {item.ProjectileSpawnOnHit} | Prefab to spawn on hit");
              if (item.ProjectileSpawnCount.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  projectile_spawn_count: {item.ProjectileSpawnCount.Value}", 100) + $"# Default: {item.ProjectileSpawnCount.Value} | Number to spawn");
              }
            }
            if (item.ProjectileCount.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  projectile_count: {item.ProjectileCount.Value}", 100) + $"# Default: {item.ProjectileCount.Value} | Number of projectiles fired");
            }
            if (!string.IsNullOrEmpty(item.AttackStatusEffect))
            {
              yaml.AppendLine(PadToColumn($"  attack_status_effect: {item.AttackStatusEffect}", 100) + $"# Default: {item.AttackStatusEffect} | Status effect applied on hit");
              if (item.AttackStatusEffectChance.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  attack_status_effect_chance: {F(item.AttackStatusEffectChance.Value)}", 100) + $"# Default: {F(item.AttackStatusEffectChance.Value)} | Chance to apply effect");
              }
            }
            yaml.AppendLine();
          }

          // The AOE section opens only for Bow entries with a radius or an AOE status effect. The
          // hit flags alone do not open it.
          if (itemType == "Bow" &&
              (item.AOERadius.HasValue || !string.IsNullOrEmpty(item.AOEStatusEffect)))
          {
            yaml.AppendLine("  # ===== AOE STATS =====");
            if (item.AOERadius.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  aoe_radius: {F(item.AOERadius.Value)}", 100) + $"# Default: {F(item.AOERadius.Value)} | AOE radius");
            }
            if (item.AOEScaleDamageByDistance.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  aoe_scale_damage_by_distance: {item.AOEScaleDamageByDistance.Value.ToString().ToLower()}", 100) + $"# Default: {item.AOEScaleDamageByDistance.Value.ToString().ToLower()} | Options: true, false | Damage scales by distance from center");
            }
            if (!string.IsNullOrEmpty(item.AOEStatusEffect)) yaml.AppendLine(PadToColumn($"  aoe_status_effect: {item.AOEStatusEffect}", 100) + $"# Default: {item.AOEStatusEffect} | Status effect applied in AOE");
            if (item.AOEHitOwner.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  aoe_hit_owner: {item.AOEHitOwner.Value.ToString().ToLower()}", 100) + $"# Default: {item.AOEHitOwner.Value.ToString().ToLower()} | Options: true, false | AOE can hit owner");
            }
            if (item.AOEHitFriendly.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  aoe_hit_friendly: {item.AOEHitFriendly.Value.ToString().ToLower()}", 100) + $"# Default: {item.AOEHitFriendly.Value.ToString().ToLower()} | Options: true, false | AOE can hit friendly targets");
            }
            if (item.AOEHitEnemy.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  aoe_hit_enemy: {item.AOEHitEnemy.Value.ToString().ToLower()}", 100) + $"# Default: {item.AOEHitEnemy.Value.ToString().ToLower()} | Options: true, false | AOE can hit enemy targets");
            }
            if (item.AOEHitCharacters.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  aoe_hit_characters: {item.AOEHitCharacters.Value.ToString().ToLower()}", 100) + $"# Default: {item.AOEHitCharacters.Value.ToString().ToLower()} | Options: true, false | AOE can hit characters");
            }
            if (item.AOEHitProps.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  aoe_hit_props: {item.AOEHitProps.Value.ToString().ToLower()}", 100) + $"# Default: {item.AOEHitProps.Value.ToString().ToLower()} | Options: true, false | AOE can hit props/structures");
            }
            yaml.AppendLine();
          }

          // Damage keys are written for weapons, bows and tools. As with blocking, each per-level
          // key is written only when its base damage is set.
          if (itemType == "Weapon" || itemType == "Bow" || itemType == "Tool")
          {
            yaml.AppendLine("  # ===== DAMAGE TYPES =====");
            if (item.DamageTrue.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_true: {item.DamageTrue.Value}", 100) + $"# Default: {item.DamageTrue.Value} | True damage");
              if (item.DamageTruePerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_true_per_level: {item.DamageTruePerLevel.Value}", 100) + $"# Default: {item.DamageTruePerLevel.Value} | True damage per level");
              }
            }
            if (item.DamageSlash.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_slash: {item.DamageSlash.Value}", 100) + $"# Default: {item.DamageSlash.Value} | Slash damage");
              if (item.DamageSlashPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_slash_per_level: {item.DamageSlashPerLevel.Value}", 100) + $"# Default: {item.DamageSlashPerLevel.Value} | Slash damage per level");
              }
            }
            if (item.DamagePierce.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_pierce: {item.DamagePierce.Value}", 100) + $"# Default: {item.DamagePierce.Value} | Pierce damage");
              if (item.DamagePiercePerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_pierce_per_level: {item.DamagePiercePerLevel.Value}", 100) + $"# Default: {item.DamagePiercePerLevel.Value} | Pierce damage per level");
              }
            }
            if (item.DamageBlunt.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_blunt: {item.DamageBlunt.Value}", 100) + $"# Default: {item.DamageBlunt.Value} | Blunt damage");
              if (item.DamageBluntPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_blunt_per_level: {item.DamageBluntPerLevel.Value}", 100) + $"# Default: {item.DamageBluntPerLevel.Value} | Blunt damage per level");
              }
            }
            if (item.DamageChop.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_chop: {item.DamageChop.Value}", 100) + $"# Default: {item.DamageChop.Value} | Chop damage");
              if (item.DamageChopPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_chop_per_level: {item.DamageChopPerLevel.Value}", 100) + $"# Default: {item.DamageChopPerLevel.Value} | Chop damage per level");
              }
            }
            if (item.DamagePickaxe.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_pickaxe: {item.DamagePickaxe.Value}", 100) + $"# Default: {item.DamagePickaxe.Value} | Pickaxe damage");
              if (item.DamagePickaxePerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_pickaxe_per_level: {item.DamagePickaxePerLevel.Value}", 100) + $"# Default: {item.DamagePickaxePerLevel.Value} | Pickaxe damage per level");
              }
            }
            if (item.DamageFire.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_fire: {item.DamageFire.Value}", 100) + $"# Default: {item.DamageFire.Value} | Fire damage");
              if (item.DamageFirePerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_fire_per_level: {item.DamageFirePerLevel.Value}", 100) + $"# Default: {item.DamageFirePerLevel.Value} | Fire damage per level");
              }
            }
            if (item.DamagePoison.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_poison: {item.DamagePoison.Value}", 100) + $"# Default: {item.DamagePoison.Value} | Poison damage");
              if (item.DamagePoisonPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_poison_per_level: {item.DamagePoisonPerLevel.Value}", 100) + $"# Default: {item.DamagePoisonPerLevel.Value} | Poison damage per level");
              }
            }
            if (item.DamageFrost.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_frost: {item.DamageFrost.Value}", 100) + $"# Default: {item.DamageFrost.Value} | Frost damage");
              if (item.DamageFrostPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_frost_per_level: {item.DamageFrostPerLevel.Value}", 100) + $"# Default: {item.DamageFrostPerLevel.Value} | Frost damage per level");
              }
            }
            if (item.DamageLightning.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_lightning: {item.DamageLightning.Value}", 100) + $"# Default: {item.DamageLightning.Value} | Lightning damage");
              if (item.DamageLightningPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_lightning_per_level: {item.DamageLightningPerLevel.Value}", 100) + $"# Default: {item.DamageLightningPerLevel.Value} | Lightning damage per level");
              }
            }
            if (item.DamageSpirit.HasValue)
            {
              yaml.AppendLine(PadToColumn($"  damage_spirit: {item.DamageSpirit.Value}", 100) + $"# Default: {item.DamageSpirit.Value} | Spirit damage");
              if (item.DamageSpiritPerLevel.HasValue)
              {
                yaml.AppendLine(PadToColumn($"  damage_spirit_per_level: {item.DamageSpiritPerLevel.Value}", 100) + $"# Default: {item.DamageSpiritPerLevel.Value} | Spirit damage per level");
              }
            }
            yaml.AppendLine();
          }

          yaml.AppendLine("  # ===== RECIPE =====");
          // With a station set, the full recipe is written, including each required item as a
          // nested line of name and amount.
          if (!string.IsNullOrEmpty(item.CraftingStation))
          {
            yaml.AppendLine(PadToColumn($"  crafting_station: {item.CraftingStation}", 100) + $"# Default: {item.CraftingStation} | Options: None, Inventory, Workbench, Forge, Cauldron, ArtisanTable, StoneCutter, MageTable, BlackForge");
            // A null level prints nothing after the colon, which YAML reads back as null.
            yaml.AppendLine(PadToColumn($"  station_level: {item.StationLevel}", 100) + $"# Default: {item.StationLevel} | Required station level");
            yaml.AppendLine(PadToColumn($"  maximum_station_level: {item.MaximumStationLevel}", 100) + $"# Default: {item.MaximumStationLevel} | Max level for upgrades/repairs");
            if (item.RequiredItems != null && item.RequiredItems.Count > 0)
            {
              yaml.AppendLine(PadToColumn("  required_items:", 100) + $"# Items required ({item.RequiredItems.Count} configured)");
              foreach (var reqItem in item.RequiredItems)
                yaml.AppendLine(PadToColumn($"    {reqItem.Key}: {reqItem.Value}", 100) + $"# Default: {reqItem.Value} | Amount required");
            }
            else
            {
              // An empty `{}` reads back as an empty map. ApplyRecipeSettings treats that as no
              // change, not as a recipe with no ingredients.
              yaml.AppendLine(PadToColumn("  required_items: {}", 100) + $"# Default: {{}} | Items required");
            }
            if (item.RequiredUpgradeItems != null && item.RequiredUpgradeItems.Count > 0)
            {
              yaml.AppendLine(PadToColumn("  required_upgrade_items:", 100) + $"# Items for upgrades ({item.RequiredUpgradeItems.Count} configured)");
              foreach (var reqUpgrade in item.RequiredUpgradeItems)
                yaml.AppendLine(PadToColumn($"    {reqUpgrade.Key}: {reqUpgrade.Value}", 100) + $"# Default: {reqUpgrade.Value} | Amount required");
            }
            else
            {
              yaml.AppendLine(PadToColumn("  required_upgrade_items: {}", 100) + $"# Default: {{}} | Items for upgrades if different from base craft");
            }
            yaml.AppendLine(PadToColumn($"  require_one_ingredient: {item.RequireOneIngredient?.ToString().ToLower()}", 100) + $"# Default: {item.RequireOneIngredient?.ToString().ToLower()} | Options: true, false | Only one ingredient type needed");
            yaml.AppendLine(PadToColumn($"  quality_multiplier: {item.QualityMultiplier}", 100) + $"# Default: {item.QualityMultiplier} | Multiplies craft amount by resource quality");
          }
          else
          {
            // Without a station, the literal null is written, so crafting_station reads back as
            // null and ApplyRecipeSettings leaves the item's crafting table alone.
            yaml.AppendLine(PadToColumn("  crafting_station: null", 100) + $"# Default: null | Options: null, Inventory, Workbench, Forge, Cauldron, ArtisanTable, StoneCutter, MageTable, BlackForge");
            yaml.AppendLine(PadToColumn($"  station_level: {item.StationLevel}", 100) + $"# Default: {item.StationLevel} | Required station level");
            yaml.AppendLine(PadToColumn($"  maximum_station_level: {item.MaximumStationLevel}", 100) + $"# Default: {item.MaximumStationLevel} | Max level for upgrades/repairs");
            yaml.AppendLine(PadToColumn("  required_items: {}", 100) + $"# Default: {{}} | Items required");
            yaml.AppendLine(PadToColumn("  required_upgrade_items: {}", 100) + $"# Default: {{}} | Items for upgrades if different from base craft");
            yaml.AppendLine(PadToColumn($"  require_one_ingredient: {item.RequireOneIngredient?.ToString().ToLower()}", 100) + $"# Default: {item.RequireOneIngredient?.ToString().ToLower()} | Options: true, false | Only one ingredient type needed");
            yaml.AppendLine(PadToColumn($"  quality_multiplier: {item.QualityMultiplier}", 100) + $"# Default: {item.QualityMultiplier} | Multiplies craft amount by resource quality");
          }
          yaml.AppendLine();

          yaml.AppendLine("  # ===== DROPS =====");
          // Each creature and its chance is written as a nested line under drops.
          if (item.Drops != null && item.Drops.Count > 0)
          {
            yaml.AppendLine(PadToColumn("  drops:", 100) + $"# Creatures that drop this item ({item.Drops.Count} configured)");
            foreach (var drop in item.Drops)
              yaml.AppendLine(PadToColumn($"    {drop.Key}: {drop.Value}", 100) + $"# Default: {drop.Value} | Drop chance");
          }
          else
          {
            // Reads back as an empty, non-null map, which ApplyDropSettings treats as clearing
            // every drop.
            yaml.AppendLine(PadToColumn("  drops: {}", 100) + $"# Default: {{}} | Creatures that drop this item");
          }
          yaml.AppendLine();
        }
      }

      return yaml.ToString();
    }

    /// <summary>
    /// Handles a change of the synced text: it merges the text into the configs, replaces the local
    /// file, applies the settings and raises the event. The empty starting value is ignored. Any
    /// failure is logged, and the flag is always reset.
    /// </summary>
    private void OnYamlDataChanged()
    {
      if (_syncedYamlData == null || string.IsNullOrEmpty(_syncedYamlData.Value)) return;

      try
      {
        // Set first, so any LoadConfig or SaveConfig reached while handling the text does not
        // publish it back.
        _isUpdatingFromSync = true;

        // Parses the received text the same way as the file, so both the formatted and the plain
        // serialized form are accepted.
        var receivedFromServer = _deserializer.Deserialize<Dictionary<string, ItemConfig>>(_syncedYamlData.Value) ?? new Dictionary<string, ItemConfig>();

        // Merge by prefab: entries not in the received text keep their local config, and received
        // entries replace local ones whole.
        foreach (var kvp in receivedFromServer)
        {
          _itemConfigs[kvp.Key] = kvp.Value;
        }

        var formattedYaml = GenerateFormattedYaml();
        // The local file is overwritten with the merged result, so edits made by hand on this
        // machine are replaced by the received values.
        File.WriteAllText(_configFilePath, formattedYaml);

        // Applied after the file is written. If the write throws, nothing is applied, and the
        // error is logged.
        ApplyItemSettings();
        OnConfigReloaded?.Invoke();
      }
      catch (Exception ex)
      {
        WildHorsesPlugin.WildHorsesLogger.LogError($"Error applying synced {_categoryName} config: {ex}");
      }
      finally
      {
        // Cleared even on failure; otherwise later loads and saves on this instance would never
        // publish again.
        _isUpdatingFromSync = false;
      }
    }
  }
}
