/*
 * Holds the saddle placement settings: a default offset, per-type offsets and optional
 * per-creature overrides. These are read from Saddle.yml and shared from server to clients as one
 * YAML string through ServerSync. Initialize registers the synced value and loads the file, and
 * FinalizeAndSave fills in built-in defaults and rewrites it. ReloadAndApply reloads on the
 * server, or when no network exists yet, and raises OnConfigReloaded; a changed synced string is
 * applied by OnYamlDataChanged, which rewrites the local file and raises the same event. The flag
 * _isUpdatingFromSync stops writes made during those applies from being published again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using WildHorses.YAML.Utils;

namespace WildHorses.YAML;

/// <summary>
/// After each Hud.Awake, calls Piece.ReloadAndApply; Priority.Last places this postfix after
/// higher-priority postfixes on the same method.
/// </summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
[HarmonyPriority(Priority.Last)]
public static class PieceConfig_Hud_Awake_Patch
{
    private static void Postfix()
    {
        Piece.ReloadAndApply();
    }
}

/// <summary>
/// The resolved placement GetConfig hands out, and the field set WriteSaddleOffset writes at every
/// level of the file.
/// </summary>
public class SaddleOffset
{
    public string? AnimationTrigger { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float OffsetZ { get; set; }
    public float RotationX { get; set; }
    public float RotationY { get; set; }
    public float RotationZ { get; set; }
}

/// <summary>
/// A single prefab's entry under a type. Its values take the place of the type's only when Override
/// is exactly true, so null or false leaves the type values in effect.
/// </summary>
public class CreatureSaddleConfig
{
    public bool? Override { get; set; }
    public string? AnimationTrigger { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float OffsetZ { get; set; }
    public float RotationX { get; set; }
    public float RotationY { get; set; }
    public float RotationZ { get; set; }
}

/// <summary>
/// Type-level offsets, used for every prefab of this type that has no active override.
/// </summary>
public class CreatureTypeSaddleConfig
{
    public string? AnimationTrigger { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float OffsetZ { get; set; }
    public float RotationX { get; set; }
    public float RotationY { get; set; }
    public float RotationZ { get; set; }
    public Dictionary<string, CreatureSaddleConfig>? Creatures { get; set; }
}

public class SaddleYamlConfig
{
    public SaddleOffset? DefaultConfig { get; set; }
    public Dictionary<string, CreatureTypeSaddleConfig>? CreatureTypes { get; set; }
}

public static class Saddle
{
    private static readonly string ConfigFolderPath = Path.Combine(BepInEx.Paths.ConfigPath, "WelriDor", "WildHorses");
    private static readonly string ConfigFileName = "Saddle.yml";
    private static readonly string ConfigFilePath = Path.Combine(ConfigFolderPath, ConfigFileName);
    
    /// <summary>
    /// Replaced whole on each load, never merged into. While still empty, GetConfig finds no types
    /// and returns the null DefaultConfig.
    /// </summary>
    private static SaddleYamlConfig _saddleConfig = new SaddleYamlConfig();
    
    private static CustomSyncedValue<string>? _syncedYamlData;
    /// <summary>
    /// True while a synced or reloaded config is being applied. SaveConfig and LoadConfig check it
    /// so that handler writes are not sent back out as a new sync value.
    /// </summary>
    private static bool _isUpdatingFromSync = false;
    
    public static event Action? OnConfigReloaded;

    /// <summary>
    /// Only used for the synced string; the file itself is written by GenerateFormattedYaml. The
    /// underscored convention maps OffsetX to offset_x, matching the hand-written keys.
    /// </summary>
    private static readonly ISerializer _serializer = YamlHelper.CreateSerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

    /// <summary>
    /// Unknown keys in the file or synced text are skipped instead of failing the whole load.
    /// </summary>
    private static readonly IDeserializer _deserializer = YamlHelper.CreateDeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();
    
    /// <summary>
    /// The synced value must exist before LoadConfig so the server can publish what it reads; its
    /// empty starting value is ignored by OnYamlDataChanged.
    /// </summary>
    public static void Initialize(ConfigSync configSync)
    {
        _syncedYamlData = new CustomSyncedValue<string>(configSync, "SaddleConfigYaml", "");
        _syncedYamlData.ValueChanged += OnYamlDataChanged;
        LoadConfig();
    }

    public static void FinalizeAndSave()
    {
        SaddleYamlConfig defaults = CreateDefaultConfig();
        
        // With no file, the in-memory config is kept and only completed below.
        bool fileMissing = !File.Exists(ConfigFilePath);
        
        if (!fileMissing)
        {
            string yamlContent = File.ReadAllText(ConfigFilePath);
            try
            {
                var loadedConfig = _deserializer.Deserialize<SaddleYamlConfig>(yamlContent);
                if (loadedConfig != null)
                {
                    _saddleConfig = loadedConfig;
                }
                else
                {
                    _saddleConfig = new SaddleYamlConfig();
                }
            }
            catch (YamlDotNet.Core.YamlException yamlEx)
            {
                WildHorsesPlugin.WildHorsesLogger.LogError($"[Saddle.yml] YAML PARSE ERROR!");
                WildHorsesPlugin.WildHorsesLogger.LogError($"[Saddle.yml] File: {ConfigFilePath}");
                if (yamlEx.Start.Line > 0)
                    WildHorsesPlugin.WildHorsesLogger.LogError($"[Saddle.yml] Location: Line {yamlEx.Start.Line}, Column {yamlEx.Start.Column}");
                WildHorsesPlugin.WildHorsesLogger.LogError($"[Saddle.yml] Error: {yamlEx.Message}");
                // Returning here leaves the broken file untouched instead of overwriting it with
                // defaults.
                return;
            }
            catch (Exception ex)
            {
                WildHorsesPlugin.WildHorsesLogger.LogError($"[Saddle.yml] Error loading config: {ex.Message}");
                return;
            }
        }
        
        if (_saddleConfig.DefaultConfig == null) _saddleConfig.DefaultConfig = defaults.DefaultConfig;
        if (_saddleConfig.CreatureTypes == null) _saddleConfig.CreatureTypes = new Dictionary<string, CreatureTypeSaddleConfig>();
        
        // Only whole missing types are added. An existing "horse" entry keeps its own creature
        // list, so a default prefab absent from it is not added back.
        foreach (var type in defaults.CreatureTypes!)
        {
            if (!_saddleConfig.CreatureTypes.ContainsKey(type.Key))
            {
                _saddleConfig.CreatureTypes[type.Key] = type.Value;
            }
        }
        
        SaveConfig();
    }

    public static void ReloadAndApply()
    {
        // Clients take the server's config through the sync handler instead; with no ZNet yet, the
        // file is loaded locally.
        if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
        
        // The load publishes on the server; handler saves after it are not published as a sync
        // change.
        LoadConfig();
        _isUpdatingFromSync = true;
        try
        {
            OnConfigReloaded?.Invoke();
        }
        finally
        {
            _isUpdatingFromSync = false;
        }
        
        if (Reload.PlayerHasSpawned && !Reload.IsInitialLoad)
        {
            WildHorsesPlugin.WildHorsesLogger.LogInfo($"[Saddle.yml] ✔ Config reloaded successfully");
        }
    }

    /// <summary>
    /// Resolution order, for example ("horse", "wh_horse_black_wild"): that prefab's values if its
    /// Override is true, else the horse type values. An unknown type gives DefaultConfig.
    /// </summary>
    public static SaddleOffset? GetConfig(string creatureType, string prefabName)
    {
        // This returns the stored DefaultConfig object itself, so a caller that changes it changes
        // the loaded config; the other branches build new objects.
        if (_saddleConfig.CreatureTypes == null || !_saddleConfig.CreatureTypes.TryGetValue(creatureType, out var typeConfig))
            return _saddleConfig.DefaultConfig;

        if (typeConfig.Creatures != null && typeConfig.Creatures.TryGetValue(prefabName, out var creatureConfig))
        {
            if (creatureConfig.Override == true)
            {
                return new SaddleOffset
                {
                    AnimationTrigger = creatureConfig.AnimationTrigger,
                    OffsetX = creatureConfig.OffsetX,
                    OffsetY = creatureConfig.OffsetY,
                    OffsetZ = creatureConfig.OffsetZ,
                    RotationX = creatureConfig.RotationX,
                    RotationY = creatureConfig.RotationY,
                    RotationZ = creatureConfig.RotationZ
                };
            }
        }
        
        // Reached both for a prefab with no entry and for one whose Override is not true.
        return new SaddleOffset
        {
            AnimationTrigger = typeConfig.AnimationTrigger,
            OffsetX = typeConfig.OffsetX,
            OffsetY = typeConfig.OffsetY,
            OffsetZ = typeConfig.OffsetZ,
            RotationX = typeConfig.RotationX,
            RotationY = typeConfig.RotationY,
            RotationZ = typeConfig.RotationZ
        };
    }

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
                string yamlContent = File.ReadAllText(ConfigFilePath);
                // If Deserialize throws, the previous config stays in place and the catch below
                // logs the error.
                _saddleConfig = _deserializer.Deserialize<SaddleYamlConfig>(yamlContent) ?? new SaddleYamlConfig();
                // As SaveConfig: only the server publishes, outside a sync apply, and only a change.
                string synced = _serializer.Serialize(_saddleConfig);
                if (!_isUpdatingFromSync && _syncedYamlData != null && ZNet.instance?.IsServer() == true && _syncedYamlData.Value != synced)
                {
                    _syncedYamlData.Value = synced;
                }
            }
            else
            {
                // A missing file is created from whatever is in memory, which may still be the
                // empty starting config.
                SaveConfig();
            }
        }
        catch (Exception ex)
        {
            WildHorsesPlugin.WildHorsesLogger.LogError($"Error loading saddle config: {ex}");
        }
    }

    private static void SaveConfig()
    {
        try
        {
            string yamlContent = GenerateFormattedYaml();
            File.WriteAllText(ConfigFilePath, yamlContent);
            
            // Unlike LoadConfig, this publishes even when the text matches the current synced
            // value.
            if (!_isUpdatingFromSync && _syncedYamlData != null && ZNet.instance?.IsServer() == true)
            {
                _syncedYamlData.Value = _serializer.Serialize(_saddleConfig);
            }
        }
        catch (Exception ex)
        {
            WildHorsesPlugin.WildHorsesLogger.LogError($"Error saving saddle config: {ex}");
        }
    }

    /// <summary>
    /// The built-in defaults FinalizeAndSave merges in: the "attach_lox" trigger, zero offsets and
    /// one override-off entry per known horse prefab.
    /// </summary>
    private static SaddleYamlConfig CreateDefaultConfig()
    {
        var defaultOffset = new SaddleOffset
        {
            AnimationTrigger = "attach_lox",
            OffsetX = 0f,
            OffsetY = 0f,
            OffsetZ = 0f,
            RotationX = 0f,
            RotationY = 0f,
            RotationZ = 0f
        };

        return new SaddleYamlConfig
        {
            DefaultConfig = defaultOffset,
            CreatureTypes = new Dictionary<string, CreatureTypeSaddleConfig>
            {
                ["horse"] = CreateTypeConfig("attach_lox", GetHorseCreatures())
            }
        };
    }

    private static CreatureTypeSaddleConfig CreateTypeConfig(string animTrigger, List<string> creatures)
    {
        var config = new CreatureTypeSaddleConfig
        {
            AnimationTrigger = animTrigger,
            OffsetX = 0f,
            OffsetY = 0f,
            OffsetZ = 0f,
            RotationX = 0f,
            RotationY = 0f,
            RotationZ = 0f,
            Creatures = new Dictionary<string, CreatureSaddleConfig>()
        };

        foreach (var creature in creatures)
        {
            config.Creatures[creature] = new CreatureSaddleConfig
            {
                Override = false,
                AnimationTrigger = animTrigger,
                OffsetX = 0f,
                OffsetY = 0f,
                OffsetZ = 0f,
                RotationX = 0f,
                RotationY = 0f,
                RotationZ = 0f
            };
        }

        return config;
    }

    private static List<string> GetHorseCreatures()
    {
        return new List<string>
        {
            "wh_horse_white_wild",
            "wh_horse_black_wild",
            "wh_horse_gray_wild",
            "wh_horse_brown_wild",
            "wh_horse_palomino_wild",
            "wh_horse_cosmic_wild"
        };
    }

    /// <summary>
    /// Builds the file text by hand so each key carries an aligned help comment. Only the "horse"
    /// type is written, so any other type keys in CreatureTypes are absent from the saved file.
    /// </summary>
    private static string GenerateFormattedYaml()
    {
        var sb = new StringBuilder();
        
        sb.AppendLine("# ========================================");
        sb.AppendLine("# WildHorses - Saddle Configuration");
        sb.AppendLine("# ========================================");
        sb.AppendLine();
        sb.AppendLine("# ===== DEFAULT CONFIG =====");
        sb.AppendLine("default_config:");
        // With a null DefaultConfig, "default_config:" is written with no values beneath it, which
        // reads back as null.
        if (_saddleConfig.DefaultConfig != null)
        {
            WriteSaddleOffset(sb, _saddleConfig.DefaultConfig, "  ");
        }
        sb.AppendLine();
        
        if (_saddleConfig.CreatureTypes != null)
        {
            sb.AppendLine("creature_types:");
            WriteCreatureType(sb, "horse", "HORSES");
        }
        
        return sb.ToString();
    }

    private static void WriteCreatureType(StringBuilder sb, string typeName, string displayName)
    {
        // A config without a "horse" type leaves "creature_types:" with no entries.
        if (!_saddleConfig.CreatureTypes!.TryGetValue(typeName, out var typeConfig)) return;
        
        sb.AppendLine($"# ===== {displayName} =====");
        sb.AppendLine($"  {typeName}:");
        
        var typeOffset = new SaddleOffset
        {
            AnimationTrigger = typeConfig.AnimationTrigger,
            OffsetX = typeConfig.OffsetX,
            OffsetY = typeConfig.OffsetY,
            OffsetZ = typeConfig.OffsetZ,
            RotationX = typeConfig.RotationX,
            RotationY = typeConfig.RotationY,
            RotationZ = typeConfig.RotationZ
        };
        WriteSaddleOffset(sb, typeOffset, "    ");
        sb.AppendLine();
        
        sb.AppendLine("    # ----- Individual Creatures -----");
        sb.AppendLine("    creatures:");
        if (typeConfig.Creatures != null)
        {
            // Sorted by key so that repeated saves produce the same order.
            foreach (var creature in typeConfig.Creatures.OrderBy(c => c.Key))
            {
                sb.AppendLine($"      {creature.Key}:");
                // F writes a null Override as an empty value, which reads back as null and so
                // counts as not overriding.
                sb.AppendLine(PadToColumn($"        override: {F(creature.Value.Override)}", 100) + "# Default: false | Options: true, false | Use creature-specific saddle settings");
                
                var creatureOffset = new SaddleOffset
                {
                    AnimationTrigger = creature.Value.AnimationTrigger,
                    OffsetX = creature.Value.OffsetX,
                    OffsetY = creature.Value.OffsetY,
                    OffsetZ = creature.Value.OffsetZ,
                    RotationX = creature.Value.RotationX,
                    RotationY = creature.Value.RotationY,
                    RotationZ = creature.Value.RotationZ
                };
                WriteSaddleOffset(sb, creatureOffset, "        ");
                sb.AppendLine();
            }
        }
    }

    /// <summary>
    /// The indent sets the nesting level: two spaces under default_config, four under a type, eight
    /// under a creature.
    /// </summary>
    private static void WriteSaddleOffset(StringBuilder sb, SaddleOffset offset, string indent)
    {
        sb.AppendLine(PadToColumn($"{indent}animation_trigger: {offset.AnimationTrigger}", 100) + "# Default: attach_lox | Animation trigger name for saddle attachment");
        sb.AppendLine(PadToColumn($"{indent}offset_x: {F(offset.OffsetX)}", 100) + "# Default: 0 | Left/Right offset");
        sb.AppendLine(PadToColumn($"{indent}offset_y: {F(offset.OffsetY)}", 100) + "# Default: 0 | Up/Down offset");
        sb.AppendLine(PadToColumn($"{indent}offset_z: {F(offset.OffsetZ)}", 100) + "# Default: 0 | Forward/Back offset");
        sb.AppendLine(PadToColumn($"{indent}rotation_x: {F(offset.RotationX)}", 100) + "# Default: 0 | Pitch rotation");
        sb.AppendLine(PadToColumn($"{indent}rotation_y: {F(offset.RotationY)}", 100) + "# Default: 0 | Yaw rotation");
        sb.AppendLine(PadToColumn($"{indent}rotation_z: {F(offset.RotationZ)}", 100) + "# Default: 0 | Roll rotation");
    }

    /// <summary>
    /// Pads the text with spaces so every help comment starts at the same column. For example, "
    /// offset_x: 0" is 13 characters and gets 87 spaces to reach column 100; text already at or
    /// past the column gets one space.
    /// </summary>
    private static string PadToColumn(string text, int column)
    {
        if (text.Length >= column)
            return text + " ";
        return text + new string(' ', column - text.Length);
    }

    /// <summary>
    /// Numbers use the invariant culture, so 1.5 is written as "1.5" whatever the locale. Booleans
    /// are written as lowercase "true" or "false", and null as an empty value.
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
    
    private static void OnYamlDataChanged()
    {
        // Skips the empty string the synced value starts with, so a client keeps its own file
        // until the server sends text.
        if (_syncedYamlData == null || string.IsNullOrEmpty(_syncedYamlData.Value)) return;

        try
        {
            _isUpdatingFromSync = true;
            // If the text fails to parse, the catch logs it; the old config stays, the file is not
            // rewritten and no event is raised.
            _saddleConfig = _deserializer.Deserialize<SaddleYamlConfig>(_syncedYamlData.Value) ?? new SaddleYamlConfig();
            string yamlContent = GenerateFormattedYaml();
            File.WriteAllText(ConfigFilePath, yamlContent);
            
            OnConfigReloaded?.Invoke();
        }
        catch (Exception ex)
        {
            WildHorsesPlugin.WildHorsesLogger.LogError($"Error applying synced saddle config: {ex}");
        }
        finally
        {
            _isUpdatingFromSync = false;
        }
    }
}
