/*
 * Holds one piece's settings as plain settable properties with no logic. The nullable value types
 * let an unset setting stay null instead of defaulting to false or zero.
 */
using System.Collections.Generic;

namespace WildHorses.YAML
{
    public class PieceConfig
     {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool? AdminOnly { get; set; }
        public int? Comfort { get; set; }
        public float? Health { get; set; }
        /// <summary>
        /// Both keys and values are plain strings, and nothing here checks or converts them.
        /// </summary>
        public Dictionary<string, string> DamageModifiers { get; set; }
        public string MaterialType { get; set; }
        public bool? NoRoofWear { get; set; }
        public bool? NoSupportWear { get; set; }
        public bool? AshDamageImmune { get; set; }
        public bool? AshDamageResist { get; set; }
        public bool? Burnable { get; set; }
        public bool? Supports { get; set; }
        public int? MinToolTier { get; set; }
        public string Tools { get; set; }
        public string Category { get; set; }
        public string CustomCategory { get; set; }
        public string CraftingStation { get; set; }
        public string CustomCraftingStation { get; set; }
        /// <summary>
        /// Maps a string key to an int; no range check is made here, so zero or negative counts are
        /// stored as given.
        /// </summary>
        public Dictionary<string, int> RequiredItems { get; set; }
        public string ExtendsStation { get; set; }
        public string CustomExtendStation { get; set; }
        public float? MaxStationDistance { get; set; }
     }
}
