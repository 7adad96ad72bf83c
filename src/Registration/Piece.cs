/*
 * Builds a YAML config record for each registered build piece by reading values off its prefab,
 * and hands those records to the YAML piece store. It then saves the store and applies it again.
 * RegisterAll sets two BuildPiece statics, registers the pieces, and ends with FinalizeAndSave
 * followed by ReloadAndApply. RefreshConfigsFromPrefabs reuses the same extraction later to fill
 * only the fields that an existing YAML entry leaves null, so values already in the file are kept.
 */
using System.Linq;
using System.Reflection;

namespace WildHorses.Registration
{
    public static class Piece
    {
        public static PieceManager.BuildPiece DummyPiece { get; private set; }



        public static void RegisterAll(string bundleName)
        {
            // Both statics are set before any piece is registered, so every piece created
            // afterwards sees them.
            PieceManager.BuildPiece.ConfigurationEnabled = false;
            PieceManager.BuildPiece._plugin = WildHorsesPlugin.context;
            RegisterDummyPiece(bundleName);
            RegisterAllPiecesWithYaml();
        }

        private static void RegisterDummyPiece(string bundleName)
        {

        }

  

        private static void RegisterAllPiecesWithYaml()
        {
            // Register dummy piece first
            RegisterPiecesWithYaml(DummyPiece);
            
            // Save and apply configs
            YAML.Piece.FinalizeAndSave();
            YAML.Piece.ReloadAndApply();
        }

        /// <summary>
        /// Null entries are skipped, so an unset piece registers nothing.
        /// </summary>
        private static void RegisterPiecesWithYaml(params PieceManager.BuildPiece[] pieces)
        {
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                
                var prefabConfig = ExtractPieceConfig(piece);
                YAML.Piece.RegisterPiece(piece, prefabConfig);
            }
        }

        /// <summary>
        /// Reads the prefab's Piece, WearNTear and StationExtension components along with the
        /// BuildPiece settings. A missing component leaves its fields at the PieceConfig defaults.
        /// For example, a prefab without WearNTear gets no Health and no DamageModifiers.
        /// </summary>
        private static YAML.PieceConfig ExtractPieceConfig(PieceManager.BuildPiece piece)
        {
            var config = new YAML.PieceConfig();

            // Basic properties
            config.AdminOnly = piece.SpecialProperties.AdminOnly;

            // Known fields from Piece component
            var pieceComponent = piece.Prefab?.GetComponent<global::Piece>();
            if (pieceComponent != null)
            {
                config.Name = pieceComponent.m_name;
                config.Description = pieceComponent.m_description;
                // Comfort is recorded only when it is positive. Zero comfort leaves the field
                // unset, so a later merge can fill it.
                if (pieceComponent.m_comfort > 0) config.Comfort = pieceComponent.m_comfort;
            }

            // Known fields from WearNTear component
            var wearNTear = piece.Prefab?.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                config.Health = wearNTear.m_health;
                config.MaterialType = wearNTear.m_materialType.ToString();
                config.NoRoofWear = wearNTear.m_noRoofWear;
                config.NoSupportWear = wearNTear.m_noSupportWear;
                config.AshDamageImmune = wearNTear.m_ashDamageImmune;
                config.AshDamageResist = wearNTear.m_ashDamageResist;
                config.Burnable = wearNTear.m_burnable;
                config.Supports = wearNTear.m_supports;
                config.MinToolTier = wearNTear.m_minToolTier;
                
                // Each of the ten damage types is stored as the text of its modifier value, under
                // a fixed type name.
                config.DamageModifiers = new System.Collections.Generic.Dictionary<string, string>();
                config.DamageModifiers["Blunt"] = wearNTear.m_damages.m_blunt.ToString();
                config.DamageModifiers["Slash"] = wearNTear.m_damages.m_slash.ToString();
                config.DamageModifiers["Pierce"] = wearNTear.m_damages.m_pierce.ToString();
                config.DamageModifiers["Chop"] = wearNTear.m_damages.m_chop.ToString();
                config.DamageModifiers["Pickaxe"] = wearNTear.m_damages.m_pickaxe.ToString();
                config.DamageModifiers["Fire"] = wearNTear.m_damages.m_fire.ToString();
                config.DamageModifiers["Frost"] = wearNTear.m_damages.m_frost.ToString();
                config.DamageModifiers["Lightning"] = wearNTear.m_damages.m_lightning.ToString();
                config.DamageModifiers["Poison"] = wearNTear.m_damages.m_poison.ToString();
                config.DamageModifiers["Spirit"] = wearNTear.m_damages.m_spirit.ToString();
            }

            // Tools
            if (piece.Tool?.Tools != null && piece.Tool.Tools.Count > 0)
            {
                // Tool names are joined into one string separated by a comma and a space, so two
                // tools become "A, B".
                config.Tools = string.Join(", ", piece.Tool.Tools);
            }

            // Category
            var pieceCategory = piece.Category.Category;
            if (pieceCategory == PieceManager.BuildPieceCategory.Custom)
                config.Category = "Custom";
            else
                config.Category = pieceCategory.ToString();

            // Only a non-empty custom name is copied. An empty one leaves CustomCategory unset.
            if (!string.IsNullOrEmpty(piece.Category.custom))
                config.CustomCategory = piece.Category.custom;

            // Crafting Station
            if (piece.Crafting.Stations.Count > 0)
            {
                // Only the first station is recorded and the others are dropped. A Custom table
                // with an empty name falls through to the else branch, which records "Custom" with
                // no CustomCraftingStation.
                var station = piece.Crafting.Stations.First();
                if (station.Table == PieceManager.CraftingTable.Custom && !string.IsNullOrEmpty(station.custom))
                {
                    config.CraftingStation = "Custom";
                    config.CustomCraftingStation = station.custom;
                }
                else
                {
                    config.CraftingStation = station.Table.ToString();
                }
            }

            // Resources
            config.RequiredItems = new System.Collections.Generic.Dictionary<string, int>();
            // RequiredItems is always a dictionary, empty when there are no requirements. Entries
            // with a null name are skipped, and a repeated name keeps the last amount.
            if (piece.RequiredItems?.Requirements != null)
            {
                foreach (var req in piece.RequiredItems.Requirements)
                {
                    if (req.itemName != null) config.RequiredItems[req.itemName] = req.amount;
                }
            }

            // Extension
            var stationExtension = piece.Prefab?.GetComponent<StationExtension>();
            if (stationExtension != null && stationExtension.m_craftingStation != null)
            {
                // The extended station's prefab name is mapped to a table name. For example,
                // "forge" gives "Forge", while an unrecognized name gives "Custom" and its raw
                // name goes into CustomExtendStation.
                var craftingTable = GetCraftingTableFromPrefabName(stationExtension.m_craftingStation.name);
                config.ExtendsStation = craftingTable;
                
                if (craftingTable == "Custom")
                    config.CustomExtendStation = stationExtension.m_craftingStation.name;
                
                config.MaxStationDistance = stationExtension.m_maxStationDistance;
            }

            return config;
        }

        /// <summary>
        /// Matches the prefab name exactly and case-sensitively. Any name outside the seven known
        /// prefab names maps to "Custom".
        /// </summary>
        private static string GetCraftingTableFromPrefabName(string prefabName)
        {
            return prefabName switch
            {
                "piece_workbench" => "Workbench",
                "forge" => "Forge",
                "piece_cauldron" => "Cauldron",
                "piece_artisanstation" => "ArtisanTable",
                "piece_stonecutter" => "StoneCutter",
                "piece_magetable" => "MageTable",
                "blackforge" => "BlackForge",
                _ => "Custom"
            };
        }



        /// <summary>
        /// Scans this class's public static fields of type BuildPiece by reflection. A piece is
        /// skipped when it has no prefab or when its prefab name has no existing YAML entry, so
        /// this method never creates new entries. A single save runs after all merges.
        /// </summary>
        public static void RefreshConfigsFromPrefabs()
        {
            var fields = typeof(Piece).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(PieceManager.BuildPiece))
                {
                    var piece = field.GetValue(null) as PieceManager.BuildPiece;
                    if (piece == null || piece.Prefab == null) continue;

                    var existing = YAML.Piece.GetConfig(piece.Prefab.name);
                    if (existing == null) continue;

                    var prefabConfig = ExtractPieceConfig(piece);
                    MergeConfigs(existing, prefabConfig);
                }
            }
            YAML.Piece.FinalizeAndSave();
        }

        /// <summary>
        /// Fills only the gaps: each existing field that is null takes the prefab value, and any
        /// field already set is kept. Example: an existing Health of null with a prefab value of
        /// 1000 becomes 1000, while an existing Health of 500 stays 500. The two dictionaries are
        /// taken whole only when the existing one is null, so an existing empty dictionary is kept
        /// as is.
        /// </summary>
        private static void MergeConfigs(YAML.PieceConfig existing, YAML.PieceConfig prefab)
        {
            existing.AdminOnly ??= prefab.AdminOnly;
            existing.Comfort ??= prefab.Comfort;
            existing.Health ??= prefab.Health;
            if (existing.DamageModifiers == null && prefab.DamageModifiers != null) existing.DamageModifiers = prefab.DamageModifiers;
            existing.MaterialType ??= prefab.MaterialType;
            existing.NoRoofWear ??= prefab.NoRoofWear;
            existing.NoSupportWear ??= prefab.NoSupportWear;
            existing.AshDamageImmune ??= prefab.AshDamageImmune;
            existing.AshDamageResist ??= prefab.AshDamageResist;
            existing.Burnable ??= prefab.Burnable;
            existing.Supports ??= prefab.Supports;
            existing.MinToolTier ??= prefab.MinToolTier;
            existing.Tools ??= prefab.Tools;
            existing.Category ??= prefab.Category;
            existing.CustomCategory ??= prefab.CustomCategory;
            existing.CraftingStation ??= prefab.CraftingStation;
            existing.CustomCraftingStation ??= prefab.CustomCraftingStation;
            if (existing.RequiredItems == null && prefab.RequiredItems != null) existing.RequiredItems = prefab.RequiredItems;
            existing.ExtendsStation ??= prefab.ExtendsStation;
            existing.CustomExtendStation ??= prefab.CustomExtendStation;
            existing.MaxStationDistance ??= prefab.MaxStationDistance;
        }


    }
}
