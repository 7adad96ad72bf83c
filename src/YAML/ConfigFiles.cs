/*
 * Keeps per-prefab container sizes in a YAML file and in a server-synced string, and resizes
 * container prefabs to match. Code registers defaults with RegisterInventory, then FinalizeAndSave
 * merges them under whatever the file already holds and writes the file back. On the server,
 * LoadConfig and SaveConfig publish YAML text to the synced value, which exists only after
 * Initialize. Clients receive that text in OnYamlDataChanged, which rewrites their local file and
 * applies the sizes. The shared _isUpdatingFromSync flag stops publishing while a received or
 * reloaded config is applied, and OnConfigReloaded fires after each apply.
 */
using BepInEx.Configuration;
using ServerSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using WildHorses.YAML.Utils;

namespace WildHorses.YAML
{
    /// <summary>
    /// Size settings for one prefab; Width and Height feed ApplyInventorySizes, while the armored
    /// pair is only stored, written to YAML and returned through GetConfig here.
    /// </summary>
    public class InventoryConfig
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int ArmoredWidth { get; set; }
        public int ArmoredHeight { get; set; }
    }

    public static class Inventory
    {
        private static readonly string ConfigFolderPath = Path.Combine(BepInEx.Paths.ConfigPath, "WelriDor", "WildHorses");
        private static readonly string ConfigFileName = "Inventory.yml";
        private static readonly string ConfigFilePath = Path.Combine(ConfigFolderPath, ConfigFileName);

        /// <summary>
        /// Keyed by the prefab name passed to ZNetScene.GetPrefab; loads and syncs replace the
        /// whole dictionary rather than editing it, so an InventoryConfig fetched earlier through
        /// GetConfig keeps its old values.
        /// </summary>
        private static Dictionary<string, InventoryConfig> _inventoryConfigs = new Dictionary<string, InventoryConfig>();
        /// <summary>
        /// Both use the underscored naming convention, so ArmoredWidth maps to the key
        /// armored_width, the same keys GenerateFormattedYaml writes; the deserializer skips
        /// unknown keys instead of failing.
        /// </summary>
        private static readonly ISerializer _serializer = YamlHelper.CreateSerializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).Build();
        private static readonly IDeserializer _deserializer = YamlHelper.CreateDeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
        private static CustomSyncedValue<string> _syncedYamlData;
        /// <summary>
        /// True while a loaded or received config is being applied; LoadConfig and SaveConfig check
        /// it and then publish nothing, so applying synced data does not push it back out.
        /// </summary>
        private static bool _isUpdatingFromSync = false;

        public static event Action OnConfigReloaded;
        public static void Initialize(ConfigSync configSync)
        {
            // Starts empty, and OnYamlDataChanged ignores an empty value, so an instance keeps its
            // own entries until non-empty text is published.
            _syncedYamlData = new CustomSyncedValue<string>(configSync, "InventoryConfigYaml", "", 0);
            _syncedYamlData.ValueChanged += OnYamlDataChanged;
            LoadConfig();
        }

        /// <summary>
        /// Only the first registration of a name counts; later calls with the same name change
        /// nothing. The armored size always starts at 4 by 3.
        /// </summary>
        public static void RegisterInventory(string prefabName, int width, int height)
        {
            if (!_inventoryConfigs.ContainsKey(prefabName))
            {
                _inventoryConfigs[prefabName] = new InventoryConfig
                {
                    Width = width,
                    Height = height,
                    ArmoredWidth = 4,
                    ArmoredHeight = 3
                };
            }
        }

        /// <summary>
        /// Does nothing when nothing was registered. File values win: if code registered A at 6x4
        /// and B at 5x3 and the file holds only A at 8x4, the result is A 8x4 plus B 5x3, and that
        /// merged set is written back.
        /// </summary>
        public static void FinalizeAndSave()
        {
            if (_inventoryConfigs.Count > 0)
            {
                // Snapshot of the registered defaults, needed because the next step replaces
                // _inventoryConfigs with the file contents.
                var codeRegisteredConfigs = new Dictionary<string, InventoryConfig>(_inventoryConfigs);

                if (File.Exists(ConfigFilePath))
                {
                    var existingYaml = File.ReadAllText(ConfigFilePath);
                    try
                    {
                        // An empty file deserializes to null, which becomes an empty dictionary so
                        // that every registered entry is merged in below.
                        _inventoryConfigs = _deserializer.Deserialize<Dictionary<string, InventoryConfig>>(existingYaml) ?? new Dictionary<string, InventoryConfig>();
                    }
                    catch (Exception ex)
                    {
                        WildHorsesPlugin.WildHorsesLogger.LogError($"Error loading inventory config: {ex}");
                        // On a parse failure the code defaults are used and nothing is saved, so
                        // the file is left as it is for the user to fix.
                        _inventoryConfigs = codeRegisteredConfigs;
                        return;
                    }
                }

                foreach (var kvp in codeRegisteredConfigs)
                {
                    if (!_inventoryConfigs.ContainsKey(kvp.Key))
                    {
                        _inventoryConfigs[kvp.Key] = kvp.Value;
                    }
                }
                SaveConfig();
            }
        }

        public static void ReloadAndApply()
        {
            // Clients in a session return at once and take their values from OnYamlDataChanged
            // instead; with no ZNet instance the reload runs locally.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
                return;

            // The load publishes the file's text on the server; the apply and event after it
            // publish nothing.
            LoadConfig();
            _isUpdatingFromSync = true;
            try
            {
                ApplyInventorySizes();
                OnConfigReloaded?.Invoke();
            }
            finally
            {
                _isUpdatingFromSync = false;
            }
            if (Utils.Reload.PlayerHasSpawned && !Utils.Reload.IsInitialLoad)
            {
                WildHorsesPlugin.WildHorsesLogger.LogInfo("[Inventories.yml] ✔ Config reloaded successfully");
            }
        }

        /// <summary>
        /// Returns null for a prefab with no entry.
        /// </summary>
        public static InventoryConfig GetConfig(string prefabName)
        {
            return _inventoryConfigs.TryGetValue(prefabName, out var config) ? config : null;
        }

        /// <summary>
        /// Handles each entry whose prefab exists and has a Container anywhere in its hierarchy,
        /// inactive children included. The container's width and height fields are always set, but
        /// its inventory is rebuilt only when its current size differs.
        /// </summary>
        private static void ApplyInventorySizes()
        {
            foreach (var kvp in _inventoryConfigs)
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab(kvp.Key);
                if (prefab != null)
                {
                    Container container = prefab.GetComponentInChildren<Container>(true);
                    if (container != null && container.m_inventory != null)
                    {
                        container.m_width = kvp.Value.Width;
                        container.m_height = kvp.Value.Height;
                        if (container.m_inventory.GetWidth() != kvp.Value.Width || container.m_inventory.GetHeight() != kvp.Value.Height)
                        {
                            var oldInventory = container.m_inventory;
                            // A fresh inventory at the new size; items are then moved cell by cell
                            // from the old one.
                            container.m_inventory = new global::Inventory(container.m_name, null, kvp.Value.Width, kvp.Value.Height);

                            for (int y = 0; y < oldInventory.GetHeight(); y++)
                            {
                                for (int x = 0; x < oldInventory.GetWidth(); x++)
                                {
                                    // Only cells that fit the new size are copied: shrinking 6x4
                                    // to 5x3 moves items from x 0 to 4 and y 0 to 2, and items in
                                    // column 5 or row 3 are not moved.
                                    if (x < kvp.Value.Width && y < kvp.Value.Height)
                                    {
                                        ItemDrop.ItemData item = oldInventory.GetItemAt(x, y);
                                        if (item != null)
                                        {
                                            // Moves the whole stack to the same x, y cell of the
                                            // new inventory.
                                            container.m_inventory.MoveItemToThis(oldInventory, item, item.m_stack, x, y);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the folder if needed, then either parses the existing file or, when there is
        /// none, writes one from the current entries.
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
                    string yaml = "";
                    int maxRetries = 3;
                    // Reads up to three times, stopping early once the text exceeds 1000
                    // characters; a 500-character file is read three times with two 100 ms waits,
                    // and the last read is used either way.
                    for (int attempt = 0; attempt < maxRetries; attempt++)
                    {
                        yaml = File.ReadAllText(ConfigFilePath);

                        if (yaml.Length > 1000)
                        {
                            break;
                        }

                        if (attempt < maxRetries - 1)
                        {
                            Thread.Sleep(100);
                        }
                    }

                    // Only an empty last read stops the load; short but non-empty text is parsed
                    // as it is.
                    if (yaml.Length == 0)
                        return;

                    try
                    {
                        var loadedConfig = _deserializer.Deserialize<Dictionary<string, InventoryConfig>>(yaml);

                        // A file that parses to null or to no entries clears every entry.
                        if (loadedConfig != null && loadedConfig.Count > 0)
                        {
                            _inventoryConfigs = loadedConfig;
                        }
                        else
                        {
                            _inventoryConfigs = new Dictionary<string, InventoryConfig>();
                        }
                    }
                    catch (YamlException yamlEx)
                    {
                        // On a parse error the previous entries stay and nothing is published;
                        // line and column are logged only when the exception reports a line above
                        // 0.
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] YAML PARSE ERROR!");
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] File: {ConfigFilePath}");
                        if (yamlEx.Start.Line > 0)
                            WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] Location: Line {yamlEx.Start.Line}, Column {yamlEx.Start.Column}");
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] Error: {yamlEx.Message}");
                        return;
                    }
                    catch (Exception ex)
                    {
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] Error loading config!");
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] File: {ConfigFilePath}");
                        WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] Error: {ex.Message}");
                        return;
                    }

                    // Publishes the raw file text, comments included, and only when it differs
                    // from the current synced value, so an unchanged reload resends nothing.
                    if (!_isUpdatingFromSync && _syncedYamlData != null && ZNet.instance?.IsServer() == true && _syncedYamlData.Value != yaml)
                    {
                        _syncedYamlData.Value = yaml;
                    }
                }
                else
                {
                    // With no entries registered yet, this writes just the header.
                    SaveConfig();
                }
            }
            catch (Exception ex)
            {
                WildHorsesPlugin.WildHorsesLogger.LogError($"[Inventory.yml] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the commented layout to disk but publishes the plain serializer output; clients
        /// turn that back into the commented layout in OnYamlDataChanged.
        /// </summary>
        private static void SaveConfig()
        {
            try
            {
                string formattedYaml = GenerateFormattedYaml();

                File.WriteAllText(ConfigFilePath, formattedYaml);

                string yaml = _serializer.Serialize(_inventoryConfigs);

                if (!_isUpdatingFromSync && _syncedYamlData != null && ZNet.instance?.IsServer() == true && _syncedYamlData.Value != yaml)
                {
                    _syncedYamlData.Value = yaml;
                }
            }
            catch (Exception ex)
            {
                WildHorsesPlugin.WildHorsesLogger.LogError($"Error saving inventory config: {ex}");
            }
        }

        private static string PadToColumn(string text, int column)
        {
            // Pads to the given width, or adds one space if the text already reaches it; "  width:
            // 6" is 10 characters, so 90 spaces follow and the comment starts after column 100.
            return text.Length >= column ? text + " " : text + new string(' ', column - text.Length);
        }

        /// <summary>
        /// Entries appear in dictionary order, and each Default comment repeats the current value,
        /// not the value registered in code.
        /// </summary>
        private static string GenerateFormattedYaml()
        {
            var sb = new StringBuilder();

            sb.AppendLine("# ========================================");
            sb.AppendLine("# WildHorses - Inventory Configuration");
            sb.AppendLine("# ========================================");
            sb.AppendLine("# Configure inventory sizes for all tameable horses");
            sb.AppendLine("# Singleplayer: Changes take effect immediately on save");
            sb.AppendLine("# Multiplayer: Server config syncs to all clients immediately on save");
            sb.AppendLine();
            sb.AppendLine("# ===== HORSES =====");
            sb.AppendLine();

            foreach (var horse in _inventoryConfigs)
            {
                sb.AppendLine($"{horse.Key}:");
                sb.AppendLine(PadToColumn($"  width: {horse.Value.Width}", 100) +
                    $"# Default: {horse.Value.Width} | Inventory width");
                sb.AppendLine(PadToColumn($"  height: {horse.Value.Height}", 100) +
                    $"# Default: {horse.Value.Height} | Inventory height");
                sb.AppendLine(PadToColumn($"  armored_width: {horse.Value.ArmoredWidth}", 100) +
                    $"# Default: {horse.Value.ArmoredWidth} | Inventory width with armored saddle");
                sb.AppendLine(PadToColumn($"  armored_height: {horse.Value.ArmoredHeight}", 100) +
                    $"# Default: {horse.Value.ArmoredHeight} | Inventory height with armored saddle");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs whenever the synced string changes, on any instance holding the synced value.
        /// </summary>
        private static void OnYamlDataChanged()
        {
            if (_syncedYamlData == null || string.IsNullOrEmpty(_syncedYamlData.Value))
                return;

            try
            {
                _isUpdatingFromSync = true;
                // If parsing throws, the assignment and file write are skipped, so the old entries
                // and file stay as they were.
                _inventoryConfigs = _deserializer.Deserialize<Dictionary<string, InventoryConfig>>(_syncedYamlData.Value) ?? new Dictionary<string, InventoryConfig>();

                string formattedYaml = GenerateFormattedYaml();
                File.WriteAllText(ConfigFilePath, formattedYaml);

                ApplyInventorySizes();

                OnConfigReloaded?.Invoke();
            }
            catch (Exception ex)
            {
                WildHorsesPlugin.WildHorsesLogger.LogError($"Error applying synced inventory config: {ex}");
            }
            finally
            {
                _isUpdatingFromSync = false;
            }
        }
    }

}
