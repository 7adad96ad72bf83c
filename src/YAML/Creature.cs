/*
 * Keeps a per-prefab table of creature settings. The table is backed by a YAML file under the
 * BepInEx config folder and shared with other peers as YAML text through a ServerSync value.
 * Registration fills the table with defaults, FinalizeAndSave merges those defaults into the
 * user's file, and LoadConfig and ReloadAndApply read the file on the server or in singleplayer
 * and publish its text. OnYamlDataChanged rebuilds the table from the published text and rewrites
 * the local file, while ApplyConfig copies the set values onto a prefab's game components. The
 * _isUpdatingFromSync flag stops loads and saves from publishing while a sync or a reload
 * notification is running.
 */
using BepInEx;
using ServerSync;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using WildHorses.YAML.Utils;

namespace WildHorses.YAML
{
    /// <summary>
    /// Static, so the table, the sync handle and the flag are shared by every caller in the
    /// process. Initialize must run before anything can publish, since every publish step checks
    /// that the synced value exists.
    /// </summary>
    public static class Creature
    {
        /// <summary>
        /// Folder under the BepInEx config path that holds the creature file; LoadConfig creates it
        /// when it is absent, so that later writes have a place to go.
        /// </summary>
        private static readonly string ConfigFolderPath = Path.Combine(Paths.ConfigPath, "WelriDor", "WildHorses");
        private static readonly string ConfigFileName = "Creatures.yml";
        /// <summary>
        /// Full path used by every read and write here: the merge in FinalizeAndSave, LoadConfig,
        /// SaveConfig and the sync handler.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(ConfigFolderPath, ConfigFileName);
        
        /// <summary>
        /// Prefab name to settings. Load, sync and merge often swap in a whole new dictionary
        /// rather than editing this one, so callers should fetch entries through GetConfig each
        /// time instead of holding the map.
        /// </summary>
        private static Dictionary<string, CreatureConfig> _creatureConfigs = new Dictionary<string, CreatureConfig>();
        /// <summary>
        /// Underscored naming maps a property such as CrouchSpeed to the key crouch_speed. The
        /// serializer and deserializer share this convention, so text this class publishes parses
        /// back on the receiving side.
        /// </summary>
        private static readonly ISerializer _serializer = YamlHelper.CreateSerializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .Build();
        /// <summary>
        /// IgnoreUnmatchedProperties lets a file or synced text with keys that match no
        /// CreatureConfig property still load; those keys are dropped instead of throwing.
        /// </summary>
        private static readonly IDeserializer _deserializer = YamlHelper.CreateDeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();
        
        /// <summary>
        /// Null until Initialize runs. Every publish site tests it, so loads and saves before that
        /// point only touch the file.
        /// </summary>
        private static CustomSyncedValue<string>? _syncedYamlData;
        /// <summary>
        /// While true, LoadConfig and SaveConfig parse and write normally but do not push text to
        /// the synced value, so a reaction to incoming or just-published data cannot publish again.
        /// </summary>
        private static bool _isUpdatingFromSync = false;
        
        /// <summary>
        /// Raised after ReloadAndApply has loaded the file and after OnYamlDataChanged has taken in
        /// synced text; subscribers are expected to read fresh values through GetConfig.
        /// </summary>
        public static event Action? OnConfigReloaded;
        
        /// <summary>
        /// The handler is attached before the first load, so a value set by the load on the server
        /// already goes through the same channel that other peers listen on.
        /// </summary>
        public static void Initialize(ConfigSync configSync)
        {
            // The key names this value on every peer, and each side must use the same string. The
            // empty default is ignored by OnYamlDataChanged, so a peer that has received nothing
            // keeps its local table.
            _syncedYamlData = new CustomSyncedValue<string>(configSync, "CreatureConfigYaml", "");
            _syncedYamlData.ValueChanged += OnYamlDataChanged;
            
            // On the server this first load also publishes the file text. When no file exists yet
            // it writes out whatever the table holds at this moment, which may be nothing if no
            // creature has been registered.
            LoadConfig();
        }
        
        /// <summary>
        /// Adds defaults for a prefab. The first registration for a name wins and later ones with
        /// the same name are ignored, so registration order decides which defaults survive.
        /// </summary>
        public static void RegisterCreature(string prefabName, CreatureConfig config)
        {
            if (!_creatureConfigs.ContainsKey(prefabName))
            {
                _creatureConfigs[prefabName] = config;
            }
        }
        
        /// <summary>
        /// Called after all creatures are registered to ensure config file is up-to-date
        /// Preserves customizations by merging new creatures with existing config
        /// </summary>
        public static void FinalizeAndSave()
        {
            // With nothing registered the method does nothing at all: it neither reads nor creates
            // the file.
            if (_creatureConfigs.Count > 0)
            {
                // Store the newly registered creatures
                var newlyRegistered = new Dictionary<string, CreatureConfig>(_creatureConfigs);
                
                // Load existing config if it exists
                bool fileExists = File.Exists(ConfigFilePath);
                // fileExists is kept for the end of the method, where a missing file forces a save
                // even if the merge counted nothing.
                if (fileExists)
                {
                    // The read sits before the try block, so only the parse is covered by the
                    // error handling below.
                    string yaml = File.ReadAllText(ConfigFilePath);
                    try
                    {
                        // The user's file replaces the registered defaults. A creature already in
                        // the file keeps every value from the file, and registered values only
                        // fill in creatures and values the file lacks.
                        var parsedConfig = _deserializer.Deserialize<Dictionary<string, CreatureConfig>>(yaml);
                        // A null or empty parse result, as for an empty document, starts from an
                        // empty table, so every registered creature is added back by the loop
                        // below and then saved.
                        if (parsedConfig != null && parsedConfig.Count > 0)
                        {
                            _creatureConfigs = parsedConfig;
                        }
                        else
                        {
                            _creatureConfigs = new Dictionary<string, CreatureConfig>();
                        }
                    }
                    catch (YamlDotNet.Core.YamlException yamlEx)
                    {
                        // On a parse error the method returns before merging or saving. The user's
                        // file stays as written, and the table keeps the registered defaults,
                        // because the assignment above never ran.
                        WildHorsesPlugin.WildHorsesLogger.LogError("[Creature.yml] YAML PARSE ERROR!");
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Creature.yml] File: {ConfigFilePath}");
                        
                        // The line number is logged only when the parser reports a position above
                        // zero.
                        if (yamlEx.Start.Line > 0)
                            WildHorsesPlugin.WildHorsesLogger.LogError($"[Creature.yml] Location: Line {yamlEx.Start.Line}, Column {yamlEx.Start.Column}");
                            
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Creature.yml] Error: {yamlEx.Message}");
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure during the parse also leaves both the file and the
                        // in-memory defaults unchanged.
                        WildHorsesPlugin.WildHorsesLogger.LogError("[Creature.yml] Error loading config!");
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Creature.yml] File: {ConfigFilePath}");
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Creature.yml] Error: {ex.Message}");
                        return;
                    }
                }
                
                // Add newly registered creatures that don't exist in the config
                int newCreatures = 0;
                // Entries in the file that were never registered are kept as they are; the loop
                // only adds to the table or fills gaps in it.
                foreach (var kvp in newlyRegistered)
                {
                    // Missing prefab names are added, and a field absent from a creature's entry in
                    // the file takes the registered value (after RefreshConfigsFromPrefabs, the
                    // prefab's), so the entry is saved complete.
                    if (!_creatureConfigs.ContainsKey(kvp.Key))
                    {
                        _creatureConfigs[kvp.Key] = kvp.Value;
                        // The counter includes both new entries and filled ones. Example:
                        // registered A and B, file holds only A with one field unset; B is added
                        // (1), and A counts too if FillMissing reports true (2), so the file is
                        // rewritten.
                        newCreatures++;
                    }
                    else if (YamlHelper.FillMissing(_creatureConfigs[kvp.Key], kvp.Value))
                    {
                        // FillMissing is counted only when it returns true, so a file entry that
                        // already has every value does not by itself cause a rewrite.
                        newCreatures++;
                    }
                }
                
                // Save if we added or filled creatures or if file doesn't exist
                if (newCreatures > 0 || !fileExists)
                {
                    // SaveConfig regenerates the whole file from the table, so the user's own
                    // comments and layout are replaced by the generated layout.
                    SaveConfig();
                }
            }
        }
        
        /// <summary>
        /// Server or singleplayer only: a connected client returns at once and picks up changes
        /// through OnYamlDataChanged instead. The server publishes what it loads.
        /// </summary>
        public static void ReloadAndApply()
        {
            // Only server loads from file - clients wait for sync
            // Allow singleplayer to reload (ZNet.instance may be null during early init)
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            
            // The load publishes the file's text on the server; the apply after it publishes nothing.
            LoadConfig();
            // The flag is raised only around the notification, so subscribers that load or save in
            // response do not publish again; the load just above has already published on the
            // server.
            _isUpdatingFromSync = true;
            try
            {
                OnConfigReloaded?.Invoke();
            }
            finally
            {
                // Cleared in finally so that a subscriber that throws cannot leave publishing
                // switched off for later loads and saves.
                _isUpdatingFromSync = false;
            }
            
            // This reload does not go through OnYamlDataChanged, so the success message is logged here
            if (Reload.PlayerHasSpawned && !Reload.IsInitialLoad)
            {
                // Gated by the two Reload flags, so the message appears for reloads after the
                // player has spawned and not for the first load.
                WildHorsesPlugin.WildHorsesLogger.LogInfo("[Creatures.yml] ✔ Config reloaded successfully");
            }
        }
        
        public static CreatureConfig? GetConfig(string prefabName)
        {
            // Returns null for an unknown prefab name; no default entry is created.
            return _creatureConfigs.TryGetValue(prefabName, out CreatureConfig? config) ? config : null;
        }
        
        /// <summary>
        /// Writes the settings onto a prefab's components. A component the prefab lacks is skipped,
        /// and a setting left null keeps the value the prefab already has, so a partial config
        /// changes only the fields it names.
        /// </summary>
        public static void ApplyConfig(GameObject prefab, CreatureConfig config)
        {
            // Either argument being null makes the whole call a no-op.
            if (prefab == null || config == null) return;
            
            Humanoid? humanoid = prefab.GetComponent<Humanoid>();
            Character? baseCharacter = prefab.GetComponent<Character>();
            BaseAI? baseAI = prefab.GetComponent<BaseAI>();
            MonsterAI? monsterAI = prefab.GetComponent<MonsterAI>();
            Tameable? tameable = prefab.GetComponent<Tameable>();
            // All components are looked up once; each block below is guarded by its own null
            // check.
            Sadle? sadle = prefab.GetComponent<Sadle>();
            
            // Change the default name if specified
            if (!string.IsNullOrEmpty(config.Name) && baseCharacter != null)
            {
                // An empty or null name leaves the prefab's name as it is.
                baseCharacter.m_name = config.Name;
            }

            // Update creature health
            if (config.Health.HasValue && humanoid != null)
            {
                // Health is read from the Humanoid component, so a prefab that has a Character but
                // no Humanoid keeps its health.
                humanoid.m_health = config.Health.Value;
            }

            // Apply stamina settings
            if (sadle != null)
            {
                // Stamina values live on the Sadle component, so a prefab without it ignores all
                // three stamina settings.
                if (config.Stamina.HasValue) sadle.m_maxStamina = config.Stamina.Value;
                if (config.StaminaRegen.HasValue) sadle.m_staminaRegen = config.StaminaRegen.Value;
                if (config.StaminaRegenHungry.HasValue) sadle.m_staminaRegenHungry = config.StaminaRegenHungry.Value;
            }
            
            // Apply damage modifiers
            if (config.DamageModifiers != null && baseCharacter != null)
            {
                foreach (var mod in config.DamageModifiers)
                {
                    // Enum.TryParse is case-sensitive in this form, so a value such as "resistant"
                    // fails and is skipped silently, as is any value that names no DamageModifier
                    // member.
                    if (Enum.TryParse<HitData.DamageModifier>(mod.Value, out var dmgMod))
                    {
                        // Keys must match these names exactly; an unknown key such as "blunt" or
                        // "Water" parses but sets nothing.
                        switch (mod.Key)
                        {
                            case "Blunt": baseCharacter.m_damageModifiers.m_blunt = dmgMod; break;
                            case "Slash": baseCharacter.m_damageModifiers.m_slash = dmgMod; break;
                            case "Pierce": baseCharacter.m_damageModifiers.m_pierce = dmgMod; break;
                            case "Chop": baseCharacter.m_damageModifiers.m_chop = dmgMod; break;
                            case "Pickaxe": baseCharacter.m_damageModifiers.m_pickaxe = dmgMod; break;
                            case "Fire": baseCharacter.m_damageModifiers.m_fire = dmgMod; break;
                            case "Frost": baseCharacter.m_damageModifiers.m_frost = dmgMod; break;
                            case "Lightning": baseCharacter.m_damageModifiers.m_lightning = dmgMod; break;
                            case "Poison": baseCharacter.m_damageModifiers.m_poison = dmgMod; break;
                            case "Spirit": baseCharacter.m_damageModifiers.m_spirit = dmgMod; break;
                        }
                    }
                }
            }

            // Apply movement settings
            if (baseCharacter != null)
            {
                // Each movement, jump, swim and tolerance field is copied only when it has a
                // value, so any subset can be configured.
                if (config.Speed.HasValue) baseCharacter.m_speed = config.Speed.Value;
                if (config.CrouchSpeed.HasValue) baseCharacter.m_crouchSpeed = config.CrouchSpeed.Value;
                if (config.WalkSpeed.HasValue) baseCharacter.m_walkSpeed = config.WalkSpeed.Value;
                if (config.RunSpeed.HasValue) baseCharacter.m_runSpeed = config.RunSpeed.Value;
                if (config.TurnSpeed.HasValue) baseCharacter.m_turnSpeed = config.TurnSpeed.Value;
                if (config.RunTurnSpeed.HasValue) baseCharacter.m_runTurnSpeed = config.RunTurnSpeed.Value;
                if (config.Acceleration.HasValue) baseCharacter.m_acceleration = config.Acceleration.Value;
                
                if (config.JumpForce.HasValue) baseCharacter.m_jumpForce = config.JumpForce.Value;
                if (config.JumpForceForward.HasValue) baseCharacter.m_jumpForceForward = config.JumpForceForward.Value;
                if (config.JumpForceTiredFactor.HasValue) baseCharacter.m_jumpForceTiredFactor = config.JumpForceTiredFactor.Value;
                if (config.JumpStaminaUsage.HasValue) baseCharacter.m_jumpStaminaUsage = config.JumpStaminaUsage.Value;
                if (config.AirControl.HasValue) baseCharacter.m_airControl = config.AirControl.Value;
                
                if (config.CanSwim.HasValue) baseCharacter.m_canSwim = config.CanSwim.Value;
                if (config.SwimDepth.HasValue) baseCharacter.m_swimDepth = config.SwimDepth.Value;
                if (config.SwimSpeed.HasValue) baseCharacter.m_swimSpeed = config.SwimSpeed.Value;
                if (config.SwimTurnSpeed.HasValue) baseCharacter.m_swimTurnSpeed = config.SwimTurnSpeed.Value;
                if (config.SwimAcceleration.HasValue) baseCharacter.m_swimAcceleration = config.SwimAcceleration.Value;
                
                if (config.TolerateFire.HasValue) baseCharacter.m_tolerateFire = config.TolerateFire.Value;
                if (config.TolerateWater.HasValue) baseCharacter.m_tolerateWater = config.TolerateWater.Value;
                if (config.TolerateSmoke.HasValue) baseCharacter.m_tolerateSmoke = config.TolerateSmoke.Value;
                if (config.TolerateTar.HasValue) baseCharacter.m_tolerateTar = config.TolerateTar.Value;
            }

            // Apply AI settings
            if (baseAI != null)
            {
                if (config.ViewRange.HasValue) baseAI.m_viewRange = config.ViewRange.Value;
                if (config.ViewAngle.HasValue) baseAI.m_viewAngle = config.ViewAngle.Value;
                if (config.HearRange.HasValue) baseAI.m_hearRange = config.HearRange.Value;
                // MistVision is stored as a number and turned into a flag: any value above zero
                // enables it. For example 0.5 gives true, while 0 or a negative value gives false.
                if (config.MistVision.HasValue) baseAI.m_mistVision = config.MistVision.Value > 0f;
                if (config.Aggravatable.HasValue) baseAI.m_aggravatable = config.Aggravatable.Value;
                if (config.AvoidFire.HasValue) baseAI.m_avoidFire = config.AvoidFire.Value;
                if (config.AfraidOfFire.HasValue) baseAI.m_afraidOfFire = config.AfraidOfFire.Value;
                if (config.AvoidWater.HasValue) baseAI.m_avoidWater = config.AvoidWater.Value;
            }

            if (monsterAI != null)
            {
                // These fields exist only on MonsterAI; a prefab with a BaseAI but no MonsterAI
                // skips them.
                if (config.AlertRange.HasValue) monsterAI.m_alertRange = config.AlertRange.Value;
                if (config.MaxChaseDistance.HasValue) monsterAI.m_maxChaseDistance = config.MaxChaseDistance.Value;
                if (config.AttackPlayerObjects.HasValue) monsterAI.m_attackPlayerObjects = config.AttackPlayerObjects.Value;
                if (config.EnableHuntPlayer.HasValue) monsterAI.m_enableHuntPlayer = config.EnableHuntPlayer.Value;
                if (config.CirculateWhileCharging.HasValue) monsterAI.m_circulateWhileCharging = config.CirculateWhileCharging.Value;
            }

            // Apply taming settings
            if (tameable != null)
            {
                // Only the fed duration and taming time are copied here. The other taming and food
                // fields in the config are not written by this method.
                if (config.FedDuration.HasValue) tameable.m_fedDuration = config.FedDuration.Value;
                if (config.TamingTime.HasValue) tameable.m_tamingTime = config.TamingTime.Value;
            }
        }
        
        /// <summary>
        /// Reads the file into the table and, on the server, publishes the text. Any exception is
        /// logged and swallowed, and when it is thrown during the read or the parse the table is
        /// left as it was.
        /// </summary>
        private static void LoadConfig()
        {
            try
            {
                // The folder is created before anything else so that the SaveConfig call in the
                // no-file branch can write.
                if (!Directory.Exists(ConfigFolderPath))
                {
                    Directory.CreateDirectory(ConfigFolderPath);
                }
                
                if (File.Exists(ConfigFilePath))
                {
                    string yaml = "";
                    // Reads the file up to three times, 100 ms apart. A read longer than 50000
                    // characters ends the loop early, and the text from the last read is what gets
                    // parsed.
                    int maxRetries = 3;
                    for (int retry = 0; retry < maxRetries; retry++)
                    {
                        yaml = File.ReadAllText(ConfigFilePath);
                        if (yaml.Length > 50000)
                        {
                            break;
                        }
                        if (retry < maxRetries - 1)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    // An empty read returns before the parse, so the table and the synced value
                    // both stay unchanged.
                    if (yaml.Length == 0)
                    {
                        // If all retries fail to read valid data, leave memory cache untouched!
                        return;
                    }
                    // A document that parses to null, such as one holding only comments, replaces
                    // the table with an empty one rather than keeping the old entries.
                    _creatureConfigs = _deserializer.Deserialize<Dictionary<string, CreatureConfig>>(yaml) 
                        ?? new Dictionary<string, CreatureConfig>();
                    
                    // Only set sync value on server
                    if (!_isUpdatingFromSync && _syncedYamlData != null && ZNet.instance?.IsServer() == true)
                    {
                        // Identical text is not assigned again, so an unchanged file does not push
                        // a new value to peers.
                        if (_syncedYamlData.Value != yaml)
                        {
                            _syncedYamlData.Value = yaml;
                        }
                    }
                }
                else
                {
                    // With no file present the current table is written out, which creates the
                    // file with its header and any entries registered so far.
                    SaveConfig();
                }
            }
            catch (Exception ex)
            {
                WildHorsesPlugin.WildHorsesLogger.LogError($"Error loading creature config: {ex}");
            }
        }
        
        /// <summary>
        /// Writes the formatted layout to disk but publishes the plain serializer output. Peers
        /// receive equivalent data without the comments and rebuild their own formatted file from
        /// it.
        /// </summary>
        private static void SaveConfig()
        {
            try
            {
                // Generate the YAML with formatted output first
                string formattedYaml = GenerateFormattedYaml();
                
                // Write the formatted YAML to file
                File.WriteAllText(ConfigFilePath, formattedYaml);
                
                // Set the synced value to the simple YAML (for network sync compatibility)
                // Only set sync value on server
                string yaml = _serializer.Serialize(_creatureConfigs);
                // Same publish rules as in LoadConfig. Because the published text is serializer
                // output rather than the file text, it may differ from what a later LoadConfig
                // publishes for the same data.
                if (!_isUpdatingFromSync && _syncedYamlData != null && ZNet.instance?.IsServer() == true)
                {
                    if (_syncedYamlData.Value != yaml)
                    {
                        _syncedYamlData.Value = yaml;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the full exception, and the
                // failure is not rethrown.
                WildHorsesPlugin.WildHorsesLogger.LogError($"Error saving creature config: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Pads a line so its trailing comment starts at the given column. Example: "  health: 100"
        /// is 13 characters, so 87 spaces are added and the # lands at column 100. Text already at
        /// or past the column gets one space, which keeps the # apart from the value so YAML still
        /// reads it as a comment.
        /// </summary>
        private static string PadToColumn(string text, int column)
        {
            if (text.Length >= column) return text + " ";
            return text + new string(' ', column - text.Length);
        }
        
        /// <summary>
        /// Formats values for YAML. Floating and decimal numbers use the invariant culture, so 1.5
        /// is written as "1.5" under any locale instead of "1,5". Booleans are lower-cased and null
        /// becomes an empty string, which YAML reads back as a null value.
        /// </summary>
        private static string F(object? value)
        {
            return value switch
            {
                float f => f.ToString(CultureInfo.InvariantCulture),
                double d => d.ToString(CultureInfo.InvariantCulture),
                decimal m => m.ToString(CultureInfo.InvariantCulture),
                bool b => b.ToString().ToLower(),
                _ => value?.ToString() ?? ""
            };
        }
        
        /// <summary>
        /// Null becomes the text "false".
        /// </summary>
        private static string FB(bool? value) => value?.ToString().ToLower() ?? "false";
        /// <summary>
        /// Null becomes "0". When used for a written value rather than a note, an unset field
        /// therefore reloads as 0 instead of null.
        /// </summary>
        private static string FN(float? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "0";
        
        /// <summary>
        /// Builds the file text by hand so each key carries an aligned note. Every "Default:" note
        /// repeats the value being written rather than a separate default, so it follows the user's
        /// edits each time the file is regenerated.
        /// </summary>
        private static string GenerateFormattedYaml()
        {
            var sb = new StringBuilder();
            
            // Header
            sb.AppendLine("# ========================================");
            sb.AppendLine("# WildHorses - Creature Configuration");
            sb.AppendLine("# ========================================");
            sb.AppendLine("# Configure stats, spawning, taming, and drops for all wild horses");
            sb.AppendLine("# Singleplayer: Changes take effect immediately on save");
            sb.AppendLine("# Multiplayer: Server config syncs to all clients immediately on save");
            sb.AppendLine();
            
            // Groups prefab names by category. Within a category, entries keep the table's
            // enumeration order.
            var categories = new Dictionary<string, List<KeyValuePair<string, CreatureConfig>>>();
            foreach (var kvp in _creatureConfigs)
            {
                string category = Category.GetCategory(kvp.Key);
                if (!categories.ContainsKey(category))
                    categories[category] = new List<KeyValuePair<string, CreatureConfig>>();
                categories[category].Add(kvp);
            }

            // Output follows CategoryOrder. An entry whose category is not listed there is grouped
            // above but never written to the text.
            foreach (var catName in Category.CategoryOrder)
            {
                if (!categories.ContainsKey(catName))
                    continue;
                sb.AppendLine($"# ===== {catName.ToUpper()} =====");
                sb.AppendLine();
                
                foreach (var entry in categories[catName])
                {
                    string prefabName = entry.Key;
                    CreatureConfig config = entry.Value;
                    sb.AppendLine($"{prefabName}:");
                    
                    // DISPLAY
                    sb.AppendLine("  # ===== DISPLAY =====");
                    // The value goes through YamlHelper.Quote while the note uses the raw name
                    // through F.
                    sb.AppendLine($"{PadToColumn($"  name: {YamlHelper.Quote(config.Name)}", 100)}# Default: {F(config.Name)} | Display name for this creature");
                    sb.AppendLine();
                    
                    // CREATURE STATS
                    sb.AppendLine("  # ===== CREATURE STATS =====");
                    sb.AppendLine($"{PadToColumn($"  health: {F(config.Health)}", 100)}# Default: {F(config.Health)} | Creature health");
                    sb.AppendLine($"{PadToColumn($"  stamina: {F(config.Stamina)}", 100)}# Default: {F(config.Stamina)} | Max stamina when mounted");
                    sb.AppendLine($"{PadToColumn($"  stamina_regen: {F(config.StaminaRegen)}", 100)}# Default: {F(config.StaminaRegen)} | Stamina regen per second");
                    sb.AppendLine($"{PadToColumn($"  stamina_regen_hungry: {F(config.StaminaRegenHungry)}", 100)}# Default: {F(config.StaminaRegenHungry)} | Stamina regen when hungry");
                    sb.AppendLine();
                    
                    // DAMAGE MODIFIERS
                    sb.AppendLine("  # ===== DAMAGE RESISTANCES =====");
                    sb.AppendLine($"{PadToColumn($"  damage_modifiers:", 100)}# Damage type resistances");
                    // All ten damage types are always written, and a type missing from the config
                    // is written as "Normal". After a save and reload, each creature therefore
                    // carries an explicit Normal for every type it did not set.
                    string[] dmgTypes = new[] { "Blunt", "Slash", "Pierce", "Chop", "Pickaxe", "Fire", "Frost", "Lightning", "Poison", "Spirit" };
                    foreach (var type in dmgTypes)
                    {
                        string val = "Normal";
                        // Key lookup here is exact, matching the case-sensitive switch in
                        // ApplyConfig.
                        if (config.DamageModifiers != null && config.DamageModifiers.ContainsKey(type))
                        {
                            val = config.DamageModifiers[type];
                        }
                        sb.AppendLine($"{PadToColumn($"    {type}: {val}", 100)}# Default: {val} | Options: Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak | Damage resistance type");
                    }
                    sb.AppendLine();
                    
                    // MOVEMENT - GROUND
                    sb.AppendLine("  # ===== MOVEMENT - GROUND =====");
                    sb.AppendLine($"{PadToColumn($"  crouch_speed: {F(config.CrouchSpeed)}", 100)}# Default: {F(config.CrouchSpeed)} | Crouching speed");
                    sb.AppendLine($"{PadToColumn($"  walk_speed: {F(config.WalkSpeed)}", 100)}# Default: {F(config.WalkSpeed)} | Walking speed");
                    sb.AppendLine($"{PadToColumn($"  speed: {F(config.Speed)}", 100)}# Default: {F(config.Speed)} | Base movement speed");
                    sb.AppendLine($"{PadToColumn($"  run_speed: {F(config.RunSpeed)}", 100)}# Default: {F(config.RunSpeed)} | Running speed");
                    sb.AppendLine($"{PadToColumn($"  turn_speed: {F(config.TurnSpeed)}", 100)}# Default: {F(config.TurnSpeed)} | Turn speed while walking");
                    sb.AppendLine($"{PadToColumn($"  run_turn_speed: {F(config.RunTurnSpeed)}", 100)}# Default: {F(config.RunTurnSpeed)} | Turn speed while running");
                    sb.AppendLine($"{PadToColumn($"  acceleration: {F(config.Acceleration)}", 100)}# Default: {F(config.Acceleration)} | Movement acceleration");
                    sb.AppendLine();
                    
                    // MOVEMENT - JUMPING
                    sb.AppendLine("  # ===== MOVEMENT - JUMPING =====");
                    sb.AppendLine($"{PadToColumn($"  jump_force: {F(config.JumpForce)}", 100)}# Default: {F(config.JumpForce)} | Vertical jump force");
                    sb.AppendLine($"{PadToColumn($"  jump_force_forward: {F(config.JumpForceForward)}", 100)}# Default: {F(config.JumpForceForward)} | Forward momentum when jumping");
                    sb.AppendLine($"{PadToColumn($"  jump_force_tired_factor: {F(config.JumpForceTiredFactor)}", 100)}# Default: {F(config.JumpForceTiredFactor)} | Jump force multiplier when tired");
                    sb.AppendLine($"{PadToColumn($"  jump_stamina_usage: {F(config.JumpStaminaUsage)}", 100)}# Default: {F(config.JumpStaminaUsage)} | Stamina cost per jump");
                    sb.AppendLine($"{PadToColumn($"  air_control: {F(config.AirControl)}", 100)}# Default: {F(config.AirControl)} | Air control while jumping");
                    sb.AppendLine();
                    
                    // MOVEMENT - SWIMMING
                    sb.AppendLine("  # ===== MOVEMENT - SWIMMING =====");
                    sb.AppendLine($"{PadToColumn($"  swim_speed: {F(config.SwimSpeed)}", 100)}# Default: {F(config.SwimSpeed)} | Swimming speed");
                    sb.AppendLine($"{PadToColumn($"  swim_turn_speed: {F(config.SwimTurnSpeed)}", 100)}# Default: {F(config.SwimTurnSpeed)} | Turn speed while swimming");
                    sb.AppendLine($"{PadToColumn($"  swim_acceleration: {F(config.SwimAcceleration)}", 100)}# Default: {F(config.SwimAcceleration)} | Swimming acceleration");
                    // Nullable booleans written this way become an empty value when unset, which
                    // reloads as null and so leaves the prefab's own value in place.
                    sb.AppendLine($"{PadToColumn($"  can_swim: {config.CanSwim?.ToString().ToLower()}", 100)}# Default: {config.CanSwim?.ToString().ToLower()} | Options: true, false | Can swim");
                    sb.AppendLine($"{PadToColumn($"  swim_depth: {F(config.SwimDepth)}", 100)}# Default: {F(config.SwimDepth)} | Water depth at which it swims");
                    sb.AppendLine();
                    
                    // AI - DETECTION
                    sb.AppendLine("  # ===== AI - DETECTION =====");
                    // The value uses F and stays blank when unset, while the note uses FN and
                    // shows 0 in that case.
                    sb.AppendLine($"{PadToColumn($"  view_range: {F(config.ViewRange)}", 100)}# Default: {FN(config.ViewRange)} | How far creature can see");
                    sb.AppendLine($"{PadToColumn($"  view_angle: {F(config.ViewAngle)}", 100)}# Default: {FN(config.ViewAngle)} | Field of view angle");
                    sb.AppendLine($"{PadToColumn($"  hear_range: {F(config.HearRange)}", 100)}# Default: {FN(config.HearRange)} | How far creature can hear");
                    sb.AppendLine($"{PadToColumn($"  mist_vision: {F(config.MistVision)}", 100)}# Default: {FN(config.MistVision)} | Can see through mist");
                    sb.AppendLine();
                    
                    // AI - AGGRESSION
                    sb.AppendLine("  # ===== AI - AGGRESSION =====");
                    sb.AppendLine($"{PadToColumn($"  alert_range: {F(config.AlertRange)}", 100)}# Default: {FN(config.AlertRange)} | Alert range for nearby creatures");
                    sb.AppendLine($"{PadToColumn($"  max_chase_distance: {F(config.MaxChaseDistance)}", 100)}# Default: {F(config.MaxChaseDistance)} | Max distance to chase target");
                    sb.AppendLine($"{PadToColumn($"  attack_player_objects: {config.AttackPlayerObjects?.ToString().ToLower()}", 100)}# Default: {config.AttackPlayerObjects?.ToString().ToLower()} | Options: true, false | Attacks player-built structures");
                    sb.AppendLine($"{PadToColumn($"  enable_hunt_player: {config.EnableHuntPlayer?.ToString().ToLower()}", 100)}# Default: {config.EnableHuntPlayer?.ToString().ToLower()} | Options: true, false | Actively hunts players");
                    sb.AppendLine($"{PadToColumn($"  circulate_while_charging: {config.CirculateWhileCharging?.ToString().ToLower()}", 100)}# Default: {config.CirculateWhileCharging?.ToString().ToLower()} | Options: true, false | Circles target while charging attack");
                    sb.AppendLine($"{PadToColumn($"  aggravatable: {config.Aggravatable?.ToString().ToLower()}", 100)}# Default: {config.Aggravatable?.ToString().ToLower()} | Options: true, false | Can be aggravated by nearby combat");
                    sb.AppendLine();
                    
                    // ENVIRONMENTAL TOLERANCES
                    sb.AppendLine("  # ===== ENVIRONMENTAL TOLERANCES =====");
                    sb.AppendLine($"{PadToColumn($"  tolerate_fire: {config.TolerateFire?.ToString().ToLower()}", 100)}# Default: {config.TolerateFire?.ToString().ToLower()} | Options: true, false | Immune to fire damage");
                    sb.AppendLine($"{PadToColumn($"  tolerate_water: {config.TolerateWater?.ToString().ToLower()}", 100)}# Default: {config.TolerateWater?.ToString().ToLower()} | Options: true, false | Immune to water damage");
                    sb.AppendLine($"{PadToColumn($"  tolerate_smoke: {config.TolerateSmoke?.ToString().ToLower()}", 100)}# Default: {config.TolerateSmoke?.ToString().ToLower()} | Options: true, false | Immune to smoke damage");
                    sb.AppendLine($"{PadToColumn($"  tolerate_tar: {config.TolerateTar?.ToString().ToLower()}", 100)}# Default: {config.TolerateTar?.ToString().ToLower()} | Options: true, false | Immune to tar damage");
                    sb.AppendLine();
                    
                    // ENVIRONMENTAL AVOIDANCE
                    sb.AppendLine("  # ===== ENVIRONMENTAL AVOIDANCE =====");
                    sb.AppendLine($"{PadToColumn($"  avoid_fire: {config.AvoidFire?.ToString().ToLower()}", 100)}# Default: {config.AvoidFire?.ToString().ToLower()} | Options: true, false | Avoids fire when pathfinding");
                    sb.AppendLine($"{PadToColumn($"  afraid_of_fire: {config.AfraidOfFire?.ToString().ToLower()}", 100)}# Default: {config.AfraidOfFire?.ToString().ToLower()} | Options: true, false | Flees from fire sources");
                    sb.AppendLine($"{PadToColumn($"  avoid_water: {config.AvoidWater?.ToString().ToLower()}", 100)}# Default: {config.AvoidWater?.ToString().ToLower()} | Options: true, false | Avoids water when pathfinding");
                    sb.AppendLine();
                    
                    // TAMING
                    sb.AppendLine("  # ===== TAMING =====");
                    sb.AppendLine($"{PadToColumn($"  can_be_tamed: {config.CanBeTamed?.ToString().ToLower()}", 100)}# Default: {config.CanBeTamed?.ToString().ToLower()} | Options: true, false | Creature can be tamed");
                    // An empty faction is written as the word None, so after a reload the field
                    // holds the text "None" rather than being empty.
                    string faction = string.IsNullOrEmpty(config.Faction) ? "None" : config.Faction;
                    sb.AppendLine($"{PadToColumn($"  faction: {faction}", 100)}# Default: {faction} | Faction name");
                    // The same substitution applies to the food list, which then reloads as the
                    // text "None".
                    string food = string.IsNullOrEmpty(config.FoodItems) ? "None" : config.FoodItems;
                    sb.AppendLine($"{PadToColumn($"  food_items: {food}", 100)}# Default: {food} | Comma-separated list of food items");
                    sb.AppendLine($"{PadToColumn($"  fed_duration: {F(config.FedDuration)}", 100)}# Default: {F(config.FedDuration)} | How long food lasts");
                    sb.AppendLine($"{PadToColumn($"  taming_time: {F(config.TamingTime)}", 100)}# Default: {F(config.TamingTime)} | Time to tame");
                    sb.AppendLine();
                    
                    // FOOD HEALING
                    sb.AppendLine("  # ===== FOOD HEALING =====");
                    // A non-empty list is written as a block sequence under the key, and an empty
                    // or null list as an inline [], which reloads as an empty list.
                    if (config.FoodWhitelist != null && config.FoodWhitelist.Count > 0)
                    {
                        sb.AppendLine($"{PadToColumn($"  food_whitelist:", 100)}# Food items that heal this creature");
                        foreach (var item in config.FoodWhitelist)
                        {
                            sb.AppendLine($"    - {item}");
                        }
                    }
                    else
                    {
                        sb.AppendLine($"{PadToColumn($"  food_whitelist: []", 100)}# Default: [] | Food items that heal this creature");
                    }
                    
                    if (config.FoodBlacklist != null && config.FoodBlacklist.Count > 0)
                    {
                        sb.AppendLine($"{PadToColumn($"  food_blacklist:", 100)}# Food items that cannot heal this creature");
                        foreach (var item in config.FoodBlacklist)
                        {
                            sb.AppendLine($"    - {item}");
                        }
                    }
                    else
                    {
                        sb.AppendLine($"{PadToColumn($"  food_blacklist: []", 100)}# Default: [] | Food items that cannot heal this creature");
                    }
                    
                    // Heal items are written as a nested mapping of item name to amount. The
                    // doubled braces in the else branch emit a literal {} for an empty mapping.
                    if (config.FlatHealItems != null && config.FlatHealItems.Count > 0)
                    {
                        sb.AppendLine($"{PadToColumn($"  flat_heal_items:", 100)}# Items that provide flat heal amount");
                        foreach (var kvp in config.FlatHealItems)
                        {
                            sb.AppendLine($"{PadToColumn($"    {kvp.Key}: {F(kvp.Value)}", 100)}# Default: {F(kvp.Value)} | Heal amount for {kvp.Key}");
                        }
                    }
                    else
                    {
                        sb.AppendLine($"{PadToColumn($"  flat_heal_items: {{}}", 100)}# Default: {{}} | Items that provide flat heal amount");
                    }
                    
                    sb.AppendLine($"{PadToColumn($"  food_heal_multiplier: {F(config.FoodHealMultiplier)}", 100)}# Default: {F(config.FoodHealMultiplier)} | Multiplier for food value healing");
                    sb.AppendLine($"{PadToColumn($"  food_heal_cooldown: {F(config.FoodHealCooldown)}", 100)}# Default: {F(config.FoodHealCooldown)} | Cooldown between food heals");
                    sb.AppendLine();
                    
                    // ARMOR BUFFER
                    sb.AppendLine("  # ===== ARMOR BUFFER =====");
                    sb.AppendLine($"{PadToColumn($"  armor_buffer_amount: {F(config.ArmorBufferAmount)}", 100)}# Default: {F(config.ArmorBufferAmount)} | Armor buffer when armored saddle equipped");
                    sb.AppendLine($"{PadToColumn($"  armor_regen_rate: {F(config.ArmorRegenRate)}", 100)}# Default: {F(config.ArmorRegenRate)} | Armor regen per second out of combat");
                    sb.AppendLine($"{PadToColumn($"  armor_regen_delay: {F(config.ArmorRegenDelay)}", 100)}# Default: {F(config.ArmorRegenDelay)} | Delay before armor starts regenerating");
                    sb.AppendLine();
                    
                    // REST SYSTEM
                    sb.AppendLine("  # ===== REST SYSTEM =====");
                    sb.AppendLine($"{PadToColumn($"  rest_enabled: {config.RestEnabled?.ToString().ToLower()}", 100)}# Default: {config.RestEnabled?.ToString().ToLower()} | Options: true, false | Whether creature rests at night");
                    sb.AppendLine($"{PadToColumn($"  rest_start_time: {config.RestStartTime}", 100)}# Default: {config.RestStartTime} | Format: HH:MM or 0-1 fraction | Time when creature goes to rest");
                    sb.AppendLine($"{PadToColumn($"  rest_end_time: {config.RestEndTime}", 100)}# Default: {config.RestEndTime} | Format: HH:MM or 0-1 fraction | Time when creature wakes up");
                    sb.AppendLine($"{PadToColumn($"  rest_piece_prefab: {config.RestPiecePrefab}", 100)}# Default: {config.RestPiecePrefab} | Piece prefab creature rests at");
                    sb.AppendLine($"{PadToColumn($"  rest_radius: {F(config.RestRadius)}", 100)}# Default: {F(config.RestRadius)} | Radius to search for rest piece");
                    sb.AppendLine($"{PadToColumn($"  rest_health_regen: {F(config.RestHealthRegen)}", 100)}# Default: {F(config.RestHealthRegen)} | Health regen per second while resting");
                    sb.AppendLine($"{PadToColumn($"  rest_stamina_regen: {F(config.RestStaminaRegen)}", 100)}# Default: {F(config.RestStaminaRegen)} | Stamina regen per second while resting");
                    sb.AppendLine($"{PadToColumn($"  rest_armor_regen: {F(config.RestArmorRegen)}", 100)}# Default: {F(config.RestArmorRegen)} | Armor regen per second while resting");
                    sb.AppendLine($"{PadToColumn($"  rest_start_sfx: {config.RestStartSFX}", 100)}# Default: {config.RestStartSFX} | Options: Any SFX prefab name | SFX prefab when entering rest");
                    sb.AppendLine($"{PadToColumn($"  rest_start_vfx: {config.RestStartVFX}", 100)}# Default: {config.RestStartVFX} | Options: Any VFX prefab name | VFX prefab when entering rest");
                    sb.AppendLine($"{PadToColumn($"  rest_end_sfx: {config.RestEndSFX}", 100)}# Default: {config.RestEndSFX} | Options: Any SFX prefab name | SFX prefab when waking up");
                    sb.AppendLine($"{PadToColumn($"  rest_end_vfx: {config.RestEndVFX}", 100)}# Default: {config.RestEndVFX} | Options: Any VFX prefab name | VFX prefab when waking up");
                    sb.AppendLine();
                    
                    // SPAWNING
                    sb.AppendLine("  # ===== SPAWNING =====");
                    // Only an explicit true takes this branch; false and null share the branch
                    // below, which writes the same keys.
                    if (config.CanSpawn == true)
                    {
                        sb.AppendLine($"{PadToColumn($"  can_spawn: {config.CanSpawn}", 100)}# Default: {config.CanSpawn} | Options: true, false | Spawns naturally in world");
                        sb.AppendLine($"{PadToColumn($"  spawns_tamed: {config.SpawnsTamed?.ToString().ToLower()}", 100)}# Default: {config.SpawnsTamed?.ToString().ToLower()} | Options: true, false | Spawns already tamed");
                        sb.AppendLine($"{PadToColumn($"  biome: {config.Biome}", 100)}# Default: {config.Biome} | Options: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean | Biome where creature spawns");
                        sb.AppendLine($"{PadToColumn($"  specific_spawn_area: {config.SpecificSpawnArea}", 100)}# Default: {config.SpecificSpawnArea} | Options: Everywhere, Center, Edge | Area within biome where creature spawns");
                        sb.AppendLine($"{PadToColumn($"  forest_spawn: {config.ForestSpawn}", 100)}# Default: {config.ForestSpawn} | Options: Both, ForestOnly, OutsideForest | Forest spawn requirement");
                        sb.AppendLine($"{PadToColumn($"  spawn_altitude: {config.SpawnAltitude}", 100)}# Default: {config.SpawnAltitude} | Height from ground to spawn");
                        
                        // Required altitude
                        if (config.RequiredAltitude != null)
                        {
                            sb.AppendLine($"{PadToColumn($"  required_altitude:", 100)}# Default: min-max range | Altitude range required");
                            // The min and max lines use a fixed run of spaces instead of
                            // PadToColumn, so their notes do not line up with the other notes.
                            sb.AppendLine($"    min: {F(config.RequiredAltitude.Min)}                                                                                                    # Default: {F(config.RequiredAltitude.Min)} | Minimum altitude");
                            sb.AppendLine($"    max: {F(config.RequiredAltitude.Max)}                                                                                                    # Default: {F(config.RequiredAltitude.Max)} | Maximum altitude");
                        }
                        else
                        {
                            sb.AppendLine($"{PadToColumn($"  # required_altitude:", 100)}# Altitude range required");
                        }
                        
                        // Required ocean depth
                        if (config.RequiredOceanDepth != null)
                        {
                            sb.AppendLine($"{PadToColumn($"  required_ocean_depth:", 100)}# Default: min-max range | Ocean depth range required");
                            sb.AppendLine($"    min: {F(config.RequiredOceanDepth.Min)}                                                                                                    # Default: {F(config.RequiredOceanDepth.Min)} | Minimum ocean depth");
                            sb.AppendLine($"    max: {F(config.RequiredOceanDepth.Max)}                                                                                                    # Default: {F(config.RequiredOceanDepth.Max)} | Maximum ocean depth");
                        }
                        else
                        {
                            sb.AppendLine($"{PadToColumn($"  # required_ocean_depth:", 100)}# Ocean depth range required");
                        }
                        
                        // Specific spawn time
                        sb.AppendLine($"{PadToColumn($"  specific_spawn_time: {config.SpecificSpawnTime}", 100)}# Default: {config.SpecificSpawnTime} | Options: Always, Day, Night | Time of day when creature can spawn");
                        
                        // Required weather
                        string weather = string.IsNullOrEmpty(config.RequiredWeather) ? "None" : config.RequiredWeather;
                        sb.AppendLine($"{PadToColumn($"  required_weather: {weather}", 100)}# Default: {weather} | Options: None, Clear, Heath clear, LightRain, Rain, ThunderStorm, nofogts, SwampRain, Darklands_dark, Ashrain, Snow, SnowStorm, DeepForest Mist, Misty, Twilight_Snow, Twilight_SnowStorm, Twilight_Clear, Eikthyr, GDKing, Bonemass, Moder, GoblinKing, Crypt, SunkenCrypt | Weather required for spawning");
                        
                        // Required global key
                        sb.AppendLine($"{PadToColumn($"  required_global_key: {config.RequiredGlobalKey}", 100)}# Default: {config.RequiredGlobalKey} | Options: None, defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader, defeated_serpent, KilledTroll, killed_surtling, KilledBat | Global key required for spawning");
                        
                        // Spawn chance goes through FN, so an unset chance is written as 0 and
                        // reloads as 0.
                        sb.AppendLine($"{PadToColumn($"  spawn_chance: {FN(config.SpawnChance)}", 100)}# Default: {FN(config.SpawnChance)} | Spawn chance percentage");
                        sb.AppendLine($"{PadToColumn($"  maximum: {config.Maximum}", 100)}# Default: {config.Maximum} | Max creatures in area");
                        sb.AppendLine($"{PadToColumn($"  check_spawn_interval: {config.CheckSpawnInterval}", 100)}# Default: {config.CheckSpawnInterval} | Spawn check interval");
                        
                        // Group size
                        sb.AppendLine($"{PadToColumn($"  group_size:", 100)}# Default: min-max range | Group size range for spawning");
                        // A missing group size is written as the range 0 to 1, so after a reload
                        // every creature has an explicit group size.
                        sb.AppendLine($"    min: {FN(config.GroupSize?.Min ?? 0f)}                                                                                                    # Default: {FN(config.GroupSize?.Min ?? 0f)} | Minimum group size");
                        sb.AppendLine($"    max: {FN(config.GroupSize?.Max ?? 1f)}                                                                                                    # Default: {FN(config.GroupSize?.Max ?? 1f)} | Maximum group size");
                        
                        sb.AppendLine($"{PadToColumn($"  can_have_stars: {config.CanHaveStars}", 100)}# Default: {config.CanHaveStars} | Options: true, false | Can spawn with star levels");
                        sb.AppendLine($"{PadToColumn($"  attack_immediately: {config.AttackImmediately}", 100)}# Default: {config.AttackImmediately} | Options: true, false | Attacks on sight without hesitation");
                    }
                    else
                    {
                        // Writes the same spawning keys as the branch above, with lower-cased
                        // booleans for can_spawn, can_have_stars and attack_immediately.
                        sb.AppendLine($"{PadToColumn($"  can_spawn: {config.CanSpawn?.ToString().ToLower()}", 100)}# Default: {config.CanSpawn?.ToString().ToLower()} | Options: true, false | Spawns naturally in world");
                        sb.AppendLine($"{PadToColumn($"  spawns_tamed: {config.SpawnsTamed?.ToString().ToLower()}", 100)}# Default: {config.SpawnsTamed?.ToString().ToLower()} | Options: true, false | Spawns already tamed");
                        sb.AppendLine($"{PadToColumn($"  biome: {config.Biome}", 100)}# Default: {config.Biome} | Options: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean | Biome where creature spawns");
                        sb.AppendLine($"{PadToColumn($"  specific_spawn_area: {config.SpecificSpawnArea}", 100)}# Default: {config.SpecificSpawnArea} | Options: Everywhere, Center, Edge | Area within biome where creature spawns");
                        sb.AppendLine($"{PadToColumn($"  forest_spawn: {config.ForestSpawn}", 100)}# Default: {config.ForestSpawn} | Options: Both, ForestOnly, OutsideForest | Forest spawn requirement");
                        sb.AppendLine($"{PadToColumn($"  spawn_altitude: {config.SpawnAltitude}", 100)}# Default: {config.SpawnAltitude} | Height from ground to spawn");
                        
                        // Required altitude
                        if (config.RequiredAltitude != null)
                        {
                            sb.AppendLine($"{PadToColumn($"  required_altitude:", 100)}# Default: min-max range | Altitude range required");
                            sb.AppendLine($"    min: {F(config.RequiredAltitude.Min)}                                                                                                    # Default: {F(config.RequiredAltitude.Min)} | Minimum altitude");
                            sb.AppendLine($"    max: {F(config.RequiredAltitude.Max)}                                                                                                    # Default: {F(config.RequiredAltitude.Max)} | Maximum altitude");
                        }
                        else
                        {
                            sb.AppendLine($"{PadToColumn($"  # required_altitude:", 100)}# Altitude range required");
                        }
                        
                        // Required ocean depth
                        if (config.RequiredOceanDepth != null)
                        {
                            sb.AppendLine($"{PadToColumn($"  required_ocean_depth:", 100)}# Default: min-max range | Ocean depth range required");
                            sb.AppendLine($"    min: {F(config.RequiredOceanDepth.Min)}                                                                                                    # Default: {F(config.RequiredOceanDepth.Min)} | Minimum ocean depth");
                            sb.AppendLine($"    max: {F(config.RequiredOceanDepth.Max)}                                                                                                    # Default: {F(config.RequiredOceanDepth.Max)} | Maximum ocean depth");
                        }
                        else
                        {
                            sb.AppendLine($"{PadToColumn($"  # required_ocean_depth:", 100)}# Ocean depth range required");
                        }
                        
                        // Specific spawn time
                        sb.AppendLine($"{PadToColumn($"  specific_spawn_time: {config.SpecificSpawnTime}", 100)}# Default: {config.SpecificSpawnTime} | Options: Always, Day, Night | Time of day when creature can spawn");
                        
                        // Required weather
                        sb.AppendLine($"{PadToColumn($"  required_weather: {config.RequiredWeather}", 100)}# Default: {config.RequiredWeather} | Options: None, Clear, Heath clear, LightRain, Rain, ThunderStorm, nofogts, SwampRain, Darklands_dark, Ashrain, Snow, SnowStorm, DeepForest Mist, Misty, Twilight_Snow, Twilight_SnowStorm, Twilight_Clear, Eikthyr, GDKing, Bonemass, Moder, GoblinKing, Crypt, SunkenCrypt | Weather required for spawning");
                        
                        // Required global key
                        sb.AppendLine($"{PadToColumn($"  required_global_key: {config.RequiredGlobalKey}", 100)}# Default: {config.RequiredGlobalKey} | Options: None, defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader, defeated_serpent, KilledTroll, killed_surtling, KilledBat | Global key required for spawning");
                        
                        sb.AppendLine($"{PadToColumn($"  spawn_chance: {FN(config.SpawnChance)}", 100)}# Default: {FN(config.SpawnChance)} | Spawn chance percentage");
                        sb.AppendLine($"{PadToColumn($"  maximum: {config.Maximum}", 100)}# Default: {config.Maximum} | Max creatures in area");
                        sb.AppendLine($"{PadToColumn($"  check_spawn_interval: {config.CheckSpawnInterval}", 100)}# Default: {config.CheckSpawnInterval} | Spawn check interval");
                        
                        // Group size
                        sb.AppendLine($"{PadToColumn($"  group_size:", 100)}# Default: min-max range | Group size range for spawning");
                        sb.AppendLine($"    min: {FN(config.GroupSize?.Min ?? 0f)}                                                                                                    # Default: {FN(config.GroupSize?.Min ?? 0f)} | Minimum group size");
                        sb.AppendLine($"    max: {FN(config.GroupSize?.Max ?? 1f)}                                                                                                    # Default: {FN(config.GroupSize?.Max ?? 1f)} | Maximum group size");
                        
                        sb.AppendLine($"{PadToColumn($"  can_have_stars: {config.CanHaveStars?.ToString().ToLower()}", 100)}# Default: {config.CanHaveStars?.ToString().ToLower()} | Options: true, false | Can spawn with star levels");
                        sb.AppendLine($"{PadToColumn($"  attack_immediately: {config.AttackImmediately?.ToString().ToLower()}", 100)}# Default: {config.AttackImmediately?.ToString().ToLower()} | Options: true, false | Attacks on sight without hesitation");
                    }
                    sb.AppendLine();
                    
                    // RESPAWN
                    sb.AppendLine("  # ===== RESPAWN =====");
                    sb.AppendLine($"{PadToColumn($"  respawn_enabled: {config.RespawnEnabled?.ToString().ToLower()}", 100)}# Default: {config.RespawnEnabled?.ToString().ToLower()} | Options: true, false | Whether creature respawns after death");
                    sb.AppendLine($"{PadToColumn($"  respawn_cooldown: {F(config.RespawnCooldown)}", 100)}# Default: {F(config.RespawnCooldown)} | Cooldown before respawn");
                    sb.AppendLine($"{PadToColumn($"  respawn_piece_prefab: {config.RespawnPiecePrefab}", 100)}# Default: {config.RespawnPiecePrefab} | Piece prefab where creature respawns");
                    sb.AppendLine($"{PadToColumn($"  respawn_save_inventory: {config.RespawnSaveInventory?.ToString().ToLower()}", 100)}# Default: {config.RespawnSaveInventory?.ToString().ToLower()} | Options: true, false | Save inventory on death and restore on respawn");
                    sb.AppendLine($"{PadToColumn($"  respawn_drop_tombstone: {config.RespawnDropTombstone?.ToString().ToLower()}", 100)}# Default: {config.RespawnDropTombstone?.ToString().ToLower()} | Options: true, false | Drop tombstone with inventory on death");
                    sb.AppendLine($"{PadToColumn($"  respawn_tombstone_prefab: {config.RespawnTombstonePrefab}", 100)}# Default: {config.RespawnTombstonePrefab} | Options: Any container prefab name | Custom tombstone prefab");
                    sb.AppendLine($"{PadToColumn($"  respawn_sfx: {config.RespawnSFX}", 100)}# Default: {config.RespawnSFX} | Options: Any SFX prefab name | SFX prefab when creature respawns");
                    sb.AppendLine($"{PadToColumn($"  respawn_vfx: {config.RespawnVFX}", 100)}# Default: {config.RespawnVFX} | Options: Any VFX prefab name | VFX prefab when creature respawns");
                    sb.AppendLine();
                    
                    // DROPS
                    sb.AppendLine("  # ===== DROPS =====");
                    // Each drop becomes a nested entry with an amount range and a chance. An empty
                    // or null drop table is written as {} and reloads as an empty mapping.
                    if (config.Drops != null && config.Drops.Count > 0)
                    {
                        sb.AppendLine($"{PadToColumn($"  drops:", 100)}# Drops configuration for this creature ({config.Drops.Count} items configured)");
                        foreach (var drop in config.Drops)
                        {
                            string minAmount = F(drop.Value.Amount?.Min) ?? "1.0";
                            string maxAmount = F(drop.Value.Amount?.Max) ?? "1.0";
                            float? dropChance = drop.Value.DropChance;
                            sb.AppendLine($"{PadToColumn($"    {drop.Key}:", 100)}# Default: {drop.Key} | Drop item configuration");
                            sb.AppendLine($"{PadToColumn($"      amount:", 100)}# Default: min-max range | Amount range for this drop");
                            sb.AppendLine($"{PadToColumn($"        min: {minAmount}", 100)}# Default: {minAmount} | Minimum drop amount");
                            sb.AppendLine($"{PadToColumn($"        max: {maxAmount}", 100)}# Default: {maxAmount} | Maximum drop amount");
                            sb.AppendLine($"{PadToColumn($"      drop_chance: {F(dropChance)}", 100)}# Default: {F(dropChance)} | Drop chance");
                        }
                    }
                    else
                    {
                        sb.AppendLine($"{PadToColumn($"  drops: {{}}", 100)}# Default: {{}} | Drops configuration for this creature");
                    }
                    sb.AppendLine();
                }
            }
            
            // The text is returned without writing it anywhere; both SaveConfig and
            // OnYamlDataChanged write it to disk themselves.
            return sb.ToString();
        }
        
        /// <summary>
        /// Runs when the synced text changes. It rebuilds the table from that text, rewrites the
        /// local file in the formatted layout and raises OnConfigReloaded, with publishing
        /// suppressed throughout.
        /// </summary>
        private static void OnYamlDataChanged()
        {
            // Null or empty text, including the initial default, is ignored, so a peer keeps its
            // local table until real data arrives.
            if (_syncedYamlData == null || string.IsNullOrEmpty(_syncedYamlData.Value))
                return;
                
            try
            {
                // Raised before anything else so that any load or save triggered from here,
                // including by event subscribers, does not publish the incoming text again.
                _isUpdatingFromSync = true;
                
                // If the parse throws, the assignment never happens and the previous table stays
                // in place; the catch below logs the error.
                _creatureConfigs = _deserializer.Deserialize<Dictionary<string, CreatureConfig>>(_syncedYamlData.Value) 
                    ?? new Dictionary<string, CreatureConfig>();
                
                // Write the formatted version to the local file
                string formattedYaml = GenerateFormattedYaml();
                // The peer's own file is overwritten with the received data, so local edits there
                // are replaced by what was synced.
                File.WriteAllText(ConfigFilePath, formattedYaml);
                
                OnConfigReloaded?.Invoke();
            }
            catch (Exception ex)
            {
                WildHorsesPlugin.WildHorsesLogger!.LogError($"Error applying synced creature config: {ex}");
            }
            finally
            {
                // Cleared in finally so a failed parse, write or subscriber cannot leave
                // publishing switched off.
                _isUpdatingFromSync = false;
            }
        }
    }
}
