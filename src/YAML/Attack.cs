/*
 * Keeps attack settings for each item prefab in a dictionary keyed by prefab name, stores them in
 * a YAML file under the BepInEx config folder, sends the file's text from server to clients
 * through a ServerSync value, and writes the values onto item prefabs. Callers first register
 * items with default stats, and FinalizeAndSave then merges those defaults into what the file
 * holds, rewriting the file when anything was added or the file was absent. Initialize creates the
 * synced value and loads the file, so publishing waits until it has run. On the server, a load or
 * save publishes the text. On a client, incoming text replaces the dictionary, is written to disk
 * and is applied to ObjectDB prefabs, and OnConfigReloaded listeners are then notified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using WildHorses.YAML.Utils;
using ServerSync;

namespace WildHorses.YAML;

/// <summary>
/// Each prefab has one YAML entry, and every field is nullable so that an absent or empty key
/// leaves the prefab's current value untouched in ApplyStats. The underscored naming convention
/// forms most keys, while the four AI fields give their keys explicitly. Stamina and Cooldown are
/// never written onto a prefab; callers read them through GetAttackStaminaCost and
/// GetAttackCooldown.
/// </summary>
public class AttackStats
{
    public DamageValues? Damage { get; set; }
    public float? Knockback { get; set; }
    public float? BackstabBonus { get; set; }
    public float? AttackStamina { get; set; }
    public int? ToolTier { get; set; }

    public float? DamageMultiplier { get; set; }
    public float? ForceMultiplier { get; set; }
    public float? StaggerMultiplier { get; set; }

    public string? AttackStatusEffect { get; set; }
    public float? AttackStatusEffectChance { get; set; }

    public float? AttackRange { get; set; }
    public float? AttackAngle { get; set; }
    public float? AttackHeight { get; set; }
    public float? AttackRayWidth { get; set; }

    [YamlMember(Alias = "ai_attack_range")] public float? AIAttackRange { get; set; }
    [YamlMember(Alias = "ai_attack_range_min")] public float? AIAttackRangeMin { get; set; }
    [YamlMember(Alias = "ai_attack_interval")] public float? AIAttackInterval { get; set; }
    [YamlMember(Alias = "ai_attack_max_angle")] public float? AIAttackMaxAngle { get; set; }

    public float? SpeedFactor { get; set; }
    public float? Stamina { get; set; }
    public float? Cooldown { get; set; }
}

/// <summary>
/// This is the nested damage map of an entry. ApplyStats copies each non-null value to the damage
/// field of the same name, except True, which goes to the plain m_damage field.
/// </summary>
public class DamageValues
{
    public float? True { get; set; }

    public float? Slash { get; set; }
    public float? Pierce { get; set; }
    public float? Blunt { get; set; }
    public float? Chop { get; set; }
    public float? Pickaxe { get; set; }

    public float? Fire { get; set; }
    public float? Poison { get; set; }
    public float? Frost { get; set; }
    public float? Lightning { get; set; }
    public float? Spirit { get; set; }
}

public static class Attack
{
    private static readonly string ConfigFolderPath = Path.Combine(Paths.ConfigPath, "WelriDor", "WildHorses");
    private static readonly string ConfigFileName = "Attacks.yml";
    /// <summary>
    /// The file path is the BepInEx config path joined with the two folder names and Attacks.yml.
    /// </summary>
    private static readonly string ConfigFilePath = Path.Combine(ConfigFolderPath, ConfigFileName);
    /// <summary>
    /// Each file load and each synced update replaces this dictionary as a whole rather than
    /// merging into it. Any AttackStats object obtained from GetStats before a reload keeps its old
    /// values.
    /// </summary>
    private static Dictionary<string, AttackStats> _attackConfigs = new Dictionary<string, AttackStats>();

    /// <summary>
    /// This stays null until Initialize runs, and LoadConfig and SaveConfig skip publishing while
    /// it is null.
    /// </summary>
    private static CustomSyncedValue<string>? _syncedYamlData;
    private static ConfigSync? _configSync;
    /// <summary>
    /// While set, LoadConfig and SaveConfig do not write the synced value. This keeps data received
    /// through sync, or applied after a reload, from being published back out.
    /// </summary>
    private static bool _isUpdatingFromSync = false;

    public static event System.Action? OnConfigReloaded;

    private static readonly ISerializer _serializer = YamlHelper.CreateSerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

    /// <summary>
    /// Unknown keys inside an entry are skipped instead of failing the whole parse.
    /// </summary>
    private static readonly IDeserializer _deserializer = YamlHelper.CreateDeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// The synced value starts as an empty string, which OnYamlDataChanged ignores. The handler is
    /// attached before the first load, and the load publishes the file's text when this machine is
    /// the server.
    /// </summary>
    public static void Initialize(ConfigSync configSync)
    {
        _configSync = configSync;
        _syncedYamlData = new CustomSyncedValue<string>(configSync, "AttackConfigYaml", "");
        _syncedYamlData.ValueChanged += OnYamlDataChanged;
        LoadConfig();
    }

    /// <summary>
    /// A prefab that is already registered keeps its first stats, and later calls for it are
    /// ignored.
    /// </summary>
    public static void RegisterItem(ItemManager.Item item, AttackStats defaultStats)
    {
        string prefabName = item.Prefab.name;
        if (!_attackConfigs.ContainsKey(prefabName))
        {
            _attackConfigs[prefabName] = defaultStats;
        }
    }

    /// <summary>
    /// This always overwrites, unlike RegisterItem.
    /// </summary>
    public static void RegisterAttack(string prefabName, AttackStats stats)
    {
        _attackConfigs[prefabName] = stats;
    }

    /// <summary>
    /// Does nothing when no item was registered. Otherwise the file's entries win over registered
    /// defaults, registered prefabs the file lacks are added, and the file is written when anything
    /// changed or it did not exist yet.
    /// </summary>
    public static void FinalizeAndSave()
    {
        if (_attackConfigs.Count > 0)
        {
            // The registered defaults are copied here because the dictionary may be replaced by
            // the file's data below.
            var hardcodedDefaults = new Dictionary<string, AttackStats>(_attackConfigs);
            bool fileExists = File.Exists(ConfigFilePath);

            if (fileExists)
            {
                // The read happens outside the try block, so an I/O error here propagates to the
                // caller.
                string existingYaml = File.ReadAllText(ConfigFilePath);
                try
                {
                    var existingData = _deserializer.Deserialize<Dictionary<string, AttackStats>>(existingYaml);
                    if (existingData != null && existingData.Count > 0)
                    {
                        _attackConfigs = existingData;
                    }
                    else
                    {
                        // A file that parses to nothing counts as empty. Every registered default
                        // is then added and counted below, which forces a rewrite of the file.
                        _attackConfigs = new Dictionary<string, AttackStats>();
                    }
                }
                catch (YamlException ex)
                {
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Attack.yml] YAML PARSE ERROR!");
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Attack.yml] File: {ConfigFilePath}");
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Attack.yml] Location: Line {ex.Start.Line}, Column {ex.Start.Column}");
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Attack.yml] Error: {ex.Message}");
                    // After a parse failure the registered defaults stay in memory and the broken
                    // file is neither overwritten nor merged.
                    return;
                }
                catch (Exception ex)
                {
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Attack.yml] Error loading config!");
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Attack.yml] File: {ConfigFilePath}");
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Attack.yml] Error: {ex.Message}");
                    return;
                }
            }

            int addedCount = 0;
            // Keys missing from the file are added, and values missing from an entry are filled,
            // so a value in the file always wins. Example: the file has A and the defaults are A
            // and B, so B is added and addedCount is 1.
            foreach (var hardcoded in hardcodedDefaults)
            {
                if (!_attackConfigs.ContainsKey(hardcoded.Key))
                {
                    _attackConfigs[hardcoded.Key] = hardcoded.Value;
                    addedCount++;
                }
                else if (YamlHelper.FillMissing(_attackConfigs[hardcoded.Key], hardcoded.Value))
                {
                    addedCount++;
                }
            }

            // Write complete config to file to ensure it's properly formatted
            if (addedCount > 0 || !fileExists)
            {
                // Writes the commented layout from GenerateFormattedYaml and, on a server,
                // publishes the serialized dictionary.
                SaveConfig();
            }
        }
    }

    /// <summary>
    /// Callers use this to re-read the file and push its values onto prefabs. A client that is
    /// connected to a server returns at once. When ZNet.instance is null, as when no session is
    /// running, the reload still happens.
    /// </summary>
    public static void ReloadAndApply()
{
    // Only the server or a singleplayer session reloads from disk
    if (ZNet.instance != null && !ZNet.instance.IsServer()) return; 

    // The load publishes the file's text on the server; the apply after it publishes nothing.
    LoadConfig();
    _isUpdatingFromSync = true;
    try
    {
        ApplyAll();
    }
    finally
    {
        _isUpdatingFromSync = false;
    }
    // The success message appears only after the player has spawned and outside the initial load,
    // so startup loading stays silent.
    if (Reload.PlayerHasSpawned && !Reload.IsInitialLoad)
    {
        WildHorsesPlugin.WildHorsesLogger.LogInfo("[Attacks.yml] ✔ Config reloaded successfully");
    }
}

/// <summary>
/// Applies the entries to the item prefabs in ObjectDB, then tells the listeners: after a reload,
/// and on a client after the server's text arrives.
/// </summary>
private static void ApplyAll()
{
    // Without an ObjectDB no prefab is changed, yet listeners are still notified below.
    if (ObjectDB.instance != null)
    {
        foreach (var kvp in _attackConfigs)
        {
            // Entries whose prefab name is not in ObjectDB are skipped without a message.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(kvp.Key);
            if (prefab != null)
            {
                // The prefab is wrapped only so that ApplyStats can take it; ApplyStats looks the
                // stats up again by the prefab's name.
                var item = new ItemManager.Item(prefab, true);
                ApplyStats(item);
            }
        }
    }

    OnConfigReloaded?.Invoke();
}

    /// <summary>
    /// Returns null for a null or empty name and for a prefab without an entry. The returned object
    /// is the stored instance itself.
    /// </summary>
    public static AttackStats? GetStats(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return null;
        return _attackConfigs.TryGetValue(prefabName, out var stats) ? stats : null;
    }

    /// <summary>
    /// Same result as GetStats.
    /// </summary>
    public static AttackStats? GetConfig(string prefabName)
    {
        return GetStats(prefabName);
    }

    /// <summary>
    /// A null result means there is no entry or the entry has no stamina value. Per the file's own
    /// comment, a value of 0 defers to the global config, and that choice is left to the caller.
    /// </summary>
    public static float? GetAttackStaminaCost(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return null;
        return GetStats(prefabName)?.Stamina;
    }

    public static float? GetAttackCooldown(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return null;
        return GetStats(prefabName)?.Cooldown;
    }

    /// <summary>
    /// Only non-null fields overwrite the prefab, so an explicit 0 differs from a blank. For
    /// example, knockback: 0 sets m_attackForce to 0, while an empty knockback leaves the prefab's
    /// existing force as it was.
    /// </summary>
    public static void ApplyStats(ItemManager.Item item)
    {
        var stats = GetStats(item.Prefab.name);
        if (stats == null) return;

        // The prefab is expected to carry an ItemDrop component. Without one, GetComponent returns
        // null and this line throws.
        var shared = item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

        if (stats.Damage != null)
        {
            if (stats.Damage.True != null) shared.m_damages.m_damage = stats.Damage.True.Value;
            if (stats.Damage.Slash != null) shared.m_damages.m_slash = stats.Damage.Slash.Value;
            if (stats.Damage.Pierce != null) shared.m_damages.m_pierce = stats.Damage.Pierce.Value;
            if (stats.Damage.Blunt != null) shared.m_damages.m_blunt = stats.Damage.Blunt.Value;
            if (stats.Damage.Chop != null) shared.m_damages.m_chop = stats.Damage.Chop.Value;
            if (stats.Damage.Pickaxe != null) shared.m_damages.m_pickaxe = stats.Damage.Pickaxe.Value;
            if (stats.Damage.Fire != null) shared.m_damages.m_fire = stats.Damage.Fire.Value;
            if (stats.Damage.Poison != null) shared.m_damages.m_poison = stats.Damage.Poison.Value;
            if (stats.Damage.Frost != null) shared.m_damages.m_frost = stats.Damage.Frost.Value;
            if (stats.Damage.Lightning != null) shared.m_damages.m_lightning = stats.Damage.Lightning.Value;
            if (stats.Damage.Spirit != null) shared.m_damages.m_spirit = stats.Damage.Spirit.Value;
        }

        if (stats.Knockback != null) shared.m_attackForce = stats.Knockback.Value;
        if (stats.BackstabBonus != null) shared.m_backstabBonus = stats.BackstabBonus.Value;

        if (stats.AttackStamina != null) shared.m_attack.m_attackStamina = stats.AttackStamina.Value;
        if (stats.ToolTier != null) shared.m_toolTier = stats.ToolTier.Value;

        if (stats.DamageMultiplier != null) shared.m_attack.m_damageMultiplier = stats.DamageMultiplier.Value;
        if (stats.ForceMultiplier != null) shared.m_attack.m_forceMultiplier = stats.ForceMultiplier.Value;
        if (stats.StaggerMultiplier != null) shared.m_attack.m_staggerMultiplier = stats.StaggerMultiplier.Value;

        // The status effect is found by the stable hash of its name in ObjectDB, and the lookup's
        // result is assigned as it stands.
        if (stats.AttackStatusEffect != null) shared.m_attackStatusEffect = ObjectDB.instance.GetStatusEffect(stats.AttackStatusEffect.GetStableHashCode());
        if (stats.AttackStatusEffectChance != null) shared.m_attackStatusEffectChance = stats.AttackStatusEffectChance.Value;

        if (stats.AttackRange != null) shared.m_attack.m_attackRange = stats.AttackRange.Value;
        if (stats.AttackAngle != null) shared.m_attack.m_attackAngle = stats.AttackAngle.Value;
        if (stats.AttackHeight != null) shared.m_attack.m_attackHeight = stats.AttackHeight.Value;
        if (stats.AttackRayWidth != null) shared.m_attack.m_attackRayWidth = stats.AttackRayWidth.Value;

        if (stats.AIAttackRange != null) shared.m_aiAttackRange = stats.AIAttackRange.Value;
        if (stats.AIAttackRangeMin != null) shared.m_aiAttackRangeMin = stats.AIAttackRangeMin.Value;
        if (stats.AIAttackInterval != null) shared.m_aiAttackInterval = stats.AIAttackInterval.Value;
        if (stats.AIAttackMaxAngle != null) shared.m_aiAttackMaxAngle = stats.AIAttackMaxAngle.Value;

        if (stats.SpeedFactor != null) shared.m_attack.m_speedFactor = stats.SpeedFactor.Value;
    }

    /// <summary>
    /// Creates the folder when needed. A missing file is created from the current dictionary
    /// through SaveConfig. Any exception is logged, and the previous dictionary is kept unless the
    /// failure came after it was replaced.
    /// </summary>
    private static void LoadConfig()
    {
        try
        {
            if (!Directory.Exists(ConfigFolderPath))
            {
                Directory.CreateDirectory(ConfigFolderPath);
            }

            if (File.Exists(ConfigFilePath))
            {
                string yamlContent = "";
                const int maxRetries = 3;

                // Reads the file up to three times, 100 ms apart, and stops early once the text is
                // longer than 20000 characters. At or under that length all three reads happen,
                // and the last one is used.
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    yamlContent = File.ReadAllText(ConfigFilePath);

                    if (yamlContent.Length > 20000)
                    {
                        break;
                    }

                    if (retry < maxRetries - 1)
                    {
                        Thread.Sleep(100);
                    }
                }

                // An empty file leaves the current dictionary and the synced value unchanged.
                if (yamlContent.Length == 0) return;

                // A document that deserializes to null, such as one holding only comments, leaves
                // an empty dictionary.
                _attackConfigs = _deserializer.Deserialize<Dictionary<string, AttackStats>>(yamlContent)
                    ?? new Dictionary<string, AttackStats>();

                // Only a server publishes, and only outside sync handling. The raw file text is
                // sent with its comments, and the comparison keeps identical text from being sent
                // again.
                if (!_isUpdatingFromSync && _syncedYamlData != null && (ZNet.instance?.IsServer() ?? false))
                {
                    if (_syncedYamlData.Value != yamlContent)
                    {
                        _syncedYamlData.Value = yamlContent;
                    }
                }
            }
            else
            {
                SaveConfig();
            }
        }
        catch (Exception ex)
        {
            WildHorsesPlugin.WildHorsesLogger.LogError($"Error loading attack config: {ex}");
        }
    }

    /// <summary>
    /// The file receives the commented layout, while the synced value receives plain serializer
    /// output of the same dictionary. The two texts differ, yet both parse to the same entries.
    /// </summary>
    private static void SaveConfig()
    {
        try
        {
            var formattedYaml = GenerateFormattedYaml();
            File.WriteAllText(ConfigFilePath, formattedYaml);

            string yamlContent = _serializer.Serialize(_attackConfigs);

            if (!_isUpdatingFromSync && _syncedYamlData != null && (ZNet.instance?.IsServer() ?? false))
            {
                if (_syncedYamlData.Value != yamlContent)
                {
                    _syncedYamlData.Value = yamlContent;
                }
            }
        }
        catch (Exception ex)
        {
            WildHorsesPlugin.WildHorsesLogger.LogError($"Error saving attack config: {ex.Message}");
        }
    }

    /// <summary>
    /// Pads the key and value so that the trailing comment starts at the given column. For example,
    /// "  knockback: 5" has 14 characters and gains 86 spaces for column 100. Text already 100
    /// characters or longer gets a single space.
    /// </summary>
    private static string PadToColumn(string text, int column)
    {
        if (text.Length >= column)
            return text + " ";
        return text + new string(' ', column - text.Length);
    }

    /// <summary>
    /// A null value becomes an empty string, leaving "key: " with an empty scalar that reads back
    /// as null, so unset fields stay unset through a save. Numbers use the invariant culture, so a
    /// decimal is always written with a point.
    /// </summary>
    private static string F(object? value)
    {
        return value switch
        {
            null => "",
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            bool b => b.ToString().ToLower(),
            _ => value.ToString() ?? ""
        };
    }

    private static string FB(bool? value) => value?.ToString().ToLower() ?? "false";
    private static string FN(float? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "0";

    /// <summary>
    /// Entries are sorted by prefab name and grouped by Category.GetCategory. Groups are then
    /// written in the order of Category.CategoryOrder, each only if it has entries. The "Default:"
    /// text in each trailing comment repeats the value written on that same line.
    /// </summary>
    private static string GenerateFormattedYaml()
    {
        var sb = new StringBuilder();

        sb.AppendLine("# ========================================");
        sb.AppendLine("# WildHorses - Attack Configuration");
        sb.AppendLine("# ========================================");
        sb.AppendLine("# Configure weapon and tool attack properties");
        sb.AppendLine("# Singleplayer: Changes take effect immediately on save");
        sb.AppendLine("# Multiplayer: Server config syncs to all clients immediately on save");
        sb.AppendLine();

        var groupedByCategory = new Dictionary<string, List<KeyValuePair<string, AttackStats>>>();

        foreach (var kvp in _attackConfigs.OrderBy(x => x.Key))
        {
            string category = Category.GetCategory(kvp.Key);
            if (!groupedByCategory.ContainsKey(category))
                groupedByCategory[category] = new List<KeyValuePair<string, AttackStats>>();
            groupedByCategory[category].Add(kvp);
        }

        foreach (var category in Category.CategoryOrder)
        {
            if (!groupedByCategory.ContainsKey(category)) continue;

            sb.AppendLine($"# ===== {category.ToUpper()} =====");
            sb.AppendLine();

            foreach (var attackPair in groupedByCategory[category])
            {
                string prefabName = attackPair.Key;
                var stats = attackPair.Value;

                sb.AppendLine($"{prefabName}:");

                // The DAMAGE header is written even when the entry has no damage map, and the
                // knockback, backstab and stamina lines follow it in either case.
                sb.AppendLine($"  # ===== DAMAGE =====");
                // The damage block is written whenever the entry has damage values.
                if (stats.Damage != null)
                {
                    sb.AppendLine($"{PadToColumn("  damage:", 100)}# Base damage values for this attack");
                    sb.AppendLine($"{PadToColumn("    true: " + F(stats.Damage.True), 100)}# Default: {F(stats.Damage.True)} | Physical damage");
                    sb.AppendLine($"{PadToColumn("    slash: " + F(stats.Damage.Slash), 100)}# Default: {F(stats.Damage.Slash)} | Slash damage");
                    sb.AppendLine($"{PadToColumn("    pierce: " + F(stats.Damage.Pierce), 100)}# Default: {F(stats.Damage.Pierce)} | Pierce damage");
                    sb.AppendLine($"{PadToColumn("    blunt: " + F(stats.Damage.Blunt), 100)}# Default: {F(stats.Damage.Blunt)} | Blunt damage");
                    sb.AppendLine($"{PadToColumn("    chop: " + F(stats.Damage.Chop), 100)}# Default: {F(stats.Damage.Chop)} | Chop damage");
                    sb.AppendLine($"{PadToColumn("    pickaxe: " + F(stats.Damage.Pickaxe), 100)}# Default: {F(stats.Damage.Pickaxe)} | Pickaxe damage");
                    sb.AppendLine($"{PadToColumn("    fire: " + F(stats.Damage.Fire), 100)}# Default: {F(stats.Damage.Fire)} | Fire damage");
                    sb.AppendLine($"{PadToColumn("    frost: " + F(stats.Damage.Frost), 100)}# Default: {F(stats.Damage.Frost)} | Frost damage");
                    sb.AppendLine($"{PadToColumn("    lightning: " + F(stats.Damage.Lightning), 100)}# Default: {F(stats.Damage.Lightning)} | Lightning damage");
                    sb.AppendLine($"{PadToColumn("    poison: " + F(stats.Damage.Poison), 100)}# Default: {F(stats.Damage.Poison)} | Poison damage");
                    sb.AppendLine($"{PadToColumn("    spirit: " + F(stats.Damage.Spirit), 100)}# Default: {F(stats.Damage.Spirit)} | Spirit damage");
                }
                // These three top-level keys are indented two spaces, so they stay inside the
                // prefab's mapping and outside the nested damage block.
                sb.AppendLine($"{PadToColumn("  knockback: " + F(stats.Knockback), 100)}# Default: {F(stats.Knockback)} | Knockback force");
                sb.AppendLine($"{PadToColumn("  backstab_bonus: " + F(stats.BackstabBonus), 100)}# Default: {F(stats.BackstabBonus)} | Backstab damage multiplier");
                sb.AppendLine($"{PadToColumn("  attack_stamina: " + F(stats.AttackStamina), 100)}# Default: {F(stats.AttackStamina)} | Stamina cost per attack");
                sb.AppendLine();

                sb.AppendLine($"  # ===== DAMAGE MODIFIERS =====");
                sb.AppendLine($"{PadToColumn("  damage_multiplier: " + F(stats.DamageMultiplier), 100)}# Default: {F(stats.DamageMultiplier)} | Overall damage multiplier");
                sb.AppendLine($"{PadToColumn("  force_multiplier: " + F(stats.ForceMultiplier), 100)}# Default: {F(stats.ForceMultiplier)} | Knockback multiplier");
                sb.AppendLine($"{PadToColumn("  stagger_multiplier: " + F(stats.StaggerMultiplier), 100)}# Default: {F(stats.StaggerMultiplier)} | Stagger multiplier");
                sb.AppendLine();

                sb.AppendLine($"  # ===== STATUS EFFECTS =====");
                sb.AppendLine($"{PadToColumn("  attack_status_effect: " + F(stats.AttackStatusEffect), 100)}# Default: {F(stats.AttackStatusEffect)} | Status effect name");
                sb.AppendLine($"{PadToColumn("  attack_status_effect_chance: " + F(stats.AttackStatusEffectChance), 100)}# Default: {F(stats.AttackStatusEffectChance)} | Chance to apply status effect");
                sb.AppendLine();

                sb.AppendLine($"  # ===== ATTACK BEHAVIOR =====");
                sb.AppendLine($"{PadToColumn("  attack_range: " + F(stats.AttackRange), 100)}# Default: {F(stats.AttackRange)} | How far attack reaches");
                sb.AppendLine($"{PadToColumn("  attack_angle: " + F(stats.AttackAngle), 100)}# Default: {F(stats.AttackAngle)} | Attack cone angle");
                sb.AppendLine($"{PadToColumn("  attack_height: " + F(stats.AttackHeight), 100)}# Default: {F(stats.AttackHeight)} | Vertical reach");
                sb.AppendLine($"{PadToColumn("  attack_ray_width: " + F(stats.AttackRayWidth), 100)}# Default: {F(stats.AttackRayWidth)} | Width of attack hitbox");
                sb.AppendLine();

                sb.AppendLine($"  # ===== AI ATTACK BEHAVIOR =====");
                sb.AppendLine($"{PadToColumn("  ai_attack_range: " + F(stats.AIAttackRange), 100)}# Default: {F(stats.AIAttackRange)} | AI engagement range");
                sb.AppendLine($"{PadToColumn("  ai_attack_range_min: " + F(stats.AIAttackRangeMin), 100)}# Default: {F(stats.AIAttackRangeMin)} | Min AI range");
                sb.AppendLine($"{PadToColumn("  ai_attack_interval: " + F(stats.AIAttackInterval), 100)}# Default: {F(stats.AIAttackInterval)} | Time between attacks");
                sb.AppendLine($"{PadToColumn("  ai_attack_max_angle: " + F(stats.AIAttackMaxAngle), 100)}# Default: {F(stats.AIAttackMaxAngle)} | Max angle for AI to attack");
                sb.AppendLine();

                sb.AppendLine($"  # ===== MOVEMENT =====");
                sb.AppendLine($"{PadToColumn("  speed_factor: " + F(stats.SpeedFactor), 100)}# Default: {F(stats.SpeedFactor)} | Movement speed during attack");
                sb.AppendLine();

                // The TOOL block is omitted when the tool tier is unset, so the file shows no
                // tool_tier key for that prefab.
                if (stats.ToolTier != null)
                {
                    sb.AppendLine($"  # ===== TOOL =====");
                    sb.AppendLine($"{PadToColumn("  tool_tier: " + F(stats.ToolTier), 100)}# Default: {F(stats.ToolTier)} | Tool tier");
                }

                 sb.AppendLine($"  # ===== STAMINA =====");
                // The text after "#" is a YAML comment, so the explanation of per-attack values
                // never reaches the parser.
                sb.AppendLine($"{PadToColumn("  stamina: " + F(stats.Stamina), 100)}# Default: {F(stats.Stamina)} | Stamina cost when mounted - Used when 'Use Per-Attack Values' is enabled. 0 = use global config");
                sb.AppendLine($"{PadToColumn("  cooldown: " + F(stats.Cooldown), 100)}# Default: {F(stats.Cooldown)} | Cooldown between attacks - Used when 'Use Per-Attack Values' is enabled. 0 = use global config");
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Runs when synced text arrives. The received config replaces the dictionary and is written to
    /// the local file before it is applied.
    /// </summary>
    private static void OnYamlDataChanged()
    {
        // An empty or missing synced value is ignored, so the initial empty string never clears
        // the local config.
        if (_syncedYamlData == null || string.IsNullOrEmpty(_syncedYamlData.Value)) return;

        try
        {
            // The flag is set before anything else so that the write and apply below do not push
            // this text back into the synced value.
            _isUpdatingFromSync = true;
            // A parse failure here goes to the catch block. The previous dictionary then stays in
            // place, and neither the file nor the prefabs change.
            _attackConfigs = _deserializer.Deserialize<Dictionary<string, AttackStats>>(_syncedYamlData.Value)
                ?? new Dictionary<string, AttackStats>();

            var formattedYaml = GenerateFormattedYaml();
            // The file is written directly rather than through SaveConfig. A client's local file
            // then matches the server's entries in the commented layout, and nothing is published
            // back.
            File.WriteAllText(ConfigFilePath, formattedYaml);

            // The received values are applied to ObjectDB prefabs and listeners are notified, all
            // while the flag is still set.
            ApplyAll();
        }
        catch (Exception ex)
        {
            WildHorsesPlugin.WildHorsesLogger.LogError($"Error applying synced attack config: {ex}");
        }
        finally
        {
            _isUpdatingFromSync = false;
        }
    }
}
