/*
 * Plain data classes that YamlDotNet fills from YAML creature settings, with no logic of their
 * own. CreatureConfig holds one creature's values, grouped into stats, movement, swimming, AI,
 * elemental flags, taming, healing, resting, spawning and drops. It nests RangeConfig for min/max
 * pairs and DropConfig for per-item drop settings. Every value-type property of CreatureConfig is
 * nullable, so a key left out of the YAML stays null and code reading it can tell an unset value
 * from an explicit zero or false.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace WildHorses.YAML
{
	public class CreatureConfig
    {
        /// <summary>
        /// Like the other reference-typed properties, Name is null when its key is missing.
        /// </summary>
        public string Name { get; set; }

        // Stats
        public float? Health { get; set; }
        public float? Stamina { get; set; }
        public float? StaminaRegen { get; set; }
        public float? StaminaRegenHungry { get; set; }
        /// <summary>
        /// Keys and values are both kept as raw strings, and this class does no parsing or checking
        /// of them.
        /// </summary>
        public Dictionary<string, string> DamageModifiers { get; set; }

        //Speeds
        public float? CrouchSpeed { get; set; }
        public float? WalkSpeed { get; set; }
        public float? Speed { get; set; }
        public float? RunSpeed { get; set; }
        public float? TurnSpeed { get; set; }
        public float? RunTurnSpeed { get; set; }
        public float? Acceleration { get; set; }
        public float? JumpForce { get; set; }
        public float? JumpForceForward { get; set; }
        public float? JumpForceTiredFactor { get; set; }
        public float? JumpStaminaUsage { get; set; }
        public float? AirControl { get; set; }

        // Swimming
        public bool? CanSwim { get; set; }
        public float? SwimDepth { get; set; }
        public float? SwimSpeed { get; set; }
        public float? SwimTurnSpeed { get; set; }
        public float? SwimAcceleration { get; set; }

        // AI
        public float? ViewRange { get; set; }
        public float? ViewAngle { get; set; }
        public float? HearRange { get; set; }
        public float? MistVision { get; set; }
        public float? AlertRange { get; set; }
        public float? MaxChaseDistance { get; set; }
        public bool? AttackPlayerObjects { get; set; }
        public bool? EnableHuntPlayer { get; set; }
        public bool? CirculateWhileCharging { get; set; }
        public bool? Aggravatable { get; set; }

        // Elemental tolerance flags
        public bool? TolerateFire { get; set; }
        public bool? TolerateWater { get; set; }
        public bool? TolerateSmoke { get; set; }
        public bool? TolerateTar { get; set; }

        // Elemental avoidance
        public bool? AvoidFire { get; set; }
        public bool? AfraidOfFire { get; set; }
        public bool? AvoidWater { get; set; }


        // Taming
        public bool? CanBeTamed { get; set; }
        public string Faction { get; set; }
        /// <summary>
        /// FoodItems is a single string, unlike the list-typed FoodWhitelist and FoodBlacklist
        /// below, and this class does no splitting of it into items.
        /// </summary>
        public string FoodItems { get; set; }
        public float? FedDuration { get; set; }
        public float? TamingTime { get; set; }

        // Healing
        public List<string> FoodWhitelist { get; set; }
        public List<string> FoodBlacklist { get; set; }
        /// <summary>
        /// Maps a name to a float amount, and the class attaches no unit to the number.
        /// </summary>
        public Dictionary<string, float> FlatHealItems { get; set; }
        public float? FoodHealMultiplier { get; set; }
        public float? FoodHealCooldown { get; set; }
        public float? ArmorBufferAmount { get; set; }
        public float? ArmorRegenRate { get; set; }
        public float? ArmorRegenDelay { get; set; }

        // Resting
        public bool? RestEnabled { get; set; }
        /// <summary>
        /// Rest times are stored as unparsed strings, so their format is not checked at load time.
        /// </summary>
        public string RestStartTime { get; set; }
        public string RestEndTime { get; set; }
        public string RestPiecePrefab { get; set; }
        public float? RestRadius { get; set; }
        public float? RestHealthRegen { get; set; }
        public float? RestStaminaRegen { get; set; }
        public float? RestArmorRegen { get; set; }
        /// <summary>
        /// YamlMember Alias fixes the exact YAML key for this property, overriding whatever naming
        /// convention the deserializer applies to the other members, so these keys must be written
        /// as rest_start_sfx and so on.
        /// </summary>
        [YamlMember(Alias = "rest_start_sfx")] public string RestStartSFX { get; set; }
        [YamlMember(Alias = "rest_start_vfx")] public string RestStartVFX { get; set; }
        [YamlMember(Alias = "rest_end_sfx")] public string RestEndSFX { get; set; }
        [YamlMember(Alias = "rest_end_vfx")] public string RestEndVFX { get; set; }

        // Spawning
        public bool? CanSpawn { get; set; }
        public bool? SpawnsTamed { get; set; }
        public string Biome { get; set; }
        public string SpecificSpawnArea { get; set; }
        public string ForestSpawn { get; set; }
        public float? SpawnAltitude { get; set; }
        /// <summary>
        /// A nested range object; when the key is absent the whole RangeConfig is null rather than
        /// a zero range.
        /// </summary>
        public RangeConfig RequiredAltitude { get; set; }
        public RangeConfig RequiredOceanDepth { get; set; }
        public string SpecificSpawnTime { get; set; }
        public string RequiredWeather { get; set; }
        public string RequiredGlobalKey { get; set; }
        public float? SpawnChance { get; set; }
        /// <summary>
        /// Maximum and CheckSpawnInterval are whole numbers, so a fractional value in the YAML will
        /// not fit these int? properties.
        /// </summary>
        public int? Maximum { get; set; }
        public int? CheckSpawnInterval { get; set; }
        public RangeConfig GroupSize { get; set; }
        public bool? CanHaveStars { get; set; }
        public bool? AttackImmediately { get; set; }
        public bool? RespawnEnabled { get; set; }
        public float? RespawnCooldown { get; set; }
        public string RespawnPiecePrefab { get; set; }
        public bool? RespawnSaveInventory { get; set; }
        public bool? RespawnDropTombstone { get; set; }
        public string RespawnTombstonePrefab { get; set; }
        /// <summary>
        /// These two properties also read their values from the fixed snake_case keys named in
        /// their aliases.
        /// </summary>
        [YamlMember(Alias = "respawn_sfx")] public string RespawnSFX { get; set; }
        [YamlMember(Alias = "respawn_vfx")] public string RespawnVFX { get; set; }

        // Drops
        public Dictionary<string, DropConfig> Drops { get; set; }
    }

    /// <summary>
    /// Min and Max are non-nullable, so a range given with only one of them still deserializes,
    /// with the other set to 0. For example, GroupSize written with just Max: 3 yields Min 0 and
    /// Max 3.
    /// </summary>
    public class RangeConfig
    {
        public float Min { get; set; }
        public float Max { get; set; }
    }

    public class DropConfig
    {

        /// <summary>
        /// Amount is null if the drop entry leaves it out, and DropChance stays null when unset.
        /// Both settings describe the item named by this entry's key in CreatureConfig.Drops.
        /// </summary>
        public RangeConfig Amount { get; set; }
        public float? DropChance { get; set; }
    }
}
