/*
 * Describes one item definition as a flat set of settable properties for YAML data, with no logic
 * of its own. Value-type settings are nullable, so a key left out of the YAML stays null and can
 * be told apart from an explicit zero or false; string and dictionary properties are likewise null
 * when absent. The properties fall into groups: identity and text, general stats, armor and
 * blocking, resistances, food, stat and stamina modifiers, status effects, attack costs and
 * projectiles, area effects, damage types, and crafting and drops.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using WildHorses.YAML.Utils;

namespace WildHorses.YAML
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string ItemType { get; set; }
        public int? MaxStackSize { get; set; }
        public float? Weight { get; set; }
        public int? MaxQuality { get; set; }
        public int? Value { get; set; }
        public bool? Teleportable { get; set; }
        public float? Durability { get; set; }
        public float? DurabilityPerLevel { get; set; }
        public float? MovementSpeedModifier { get; set; }
        public float? BlockArmor { get; set; }
        public float? BlockArmorPerLevel { get; set; }
        public float? BlockForce { get; set; }
        public float? BlockForcePerLevel { get; set; }
        public float? ParryBonus { get; set; }
        public float? Armor { get; set; }
        public float? ArmorPerLevel { get; set; }

        /// <summary>
        /// Resistances are typed as strings rather than numbers, so each value is kept as raw text;
        /// nothing in this class parses it.
        /// </summary>
        public string BluntResistance { get; set; }
        public string SlashResistance { get; set; }
        public string PierceResistance { get; set; }
        public string FireResistance { get; set; }
        public string FrostResistance { get; set; }
        public string LightningResistance { get; set; }
        public string PoisonResistance { get; set; }

        /// <summary>
        /// ToolTier is a nullable int, unlike the float settings around it.
        /// </summary>
        public int? ToolTier { get; set; }

        public float? FoodHealth { get; set; }
        public float? FoodStamina { get; set; }
        public float? FoodEitr { get; set; }
        public float? FoodDuration { get; set; }
        public float? FoodHealthRegen { get; set; }

        public float? EitrRegenModifier { get; set; }
        public float? HomeItemsStaminaModifier { get; set; }
        public float? HeatResistanceModifier { get; set; }

        public float? JumpStaminaModifier { get; set; }
        public float? AttackStaminaModifier { get; set; }
        public float? BlockStaminaModifier { get; set; }
        public float? DodgeStaminaModifier { get; set; }
        public float? SwimStaminaModifier { get; set; }
        public float? SneakStaminaModifier { get; set; }
        public float? RunStaminaModifier { get; set; }

        /// <summary>
        /// Status effects are referenced by a string name; AttackStatusEffectChance is the only
        /// numeric setting in this group.
        /// </summary>
        public string ConsumeStatusEffect { get; set; }
        public string EquipStatusEffect { get; set; }
        public string AttackStatusEffect { get; set; }
        public float? AttackStatusEffectChance { get; set; }

        public float? HealthCost { get; set; }
        public float? HealthCostPercentage { get; set; }
        public float? EitrCost { get; set; }
        public float? Knockback { get; set; }
        public float? BackstabBonus { get; set; }
        public float? AttackStamina { get; set; }
        public float? ProjectileAOE { get; set; }
        public string ProjectileSpawnOnHit { get; set; }
        public int? ProjectileSpawnCount { get; set; }
        public int? ProjectileCount { get; set; }

        /// <summary>
        /// Area-effect settings: a float radius, a distance-scaling flag, a string status effect
        /// and five hit flags, each of which may be left null on its own.
        /// </summary>
        public float? AOERadius { get; set; }
        public bool? AOEScaleDamageByDistance { get; set; }
        public string AOEStatusEffect { get; set; }
        public bool? AOEHitOwner { get; set; }
        public bool? AOEHitFriendly { get; set; }
        public bool? AOEHitEnemy { get; set; }
        public bool? AOEHitCharacters { get; set; }
        public bool? AOEHitProps { get; set; }

        /// <summary>
        /// Each damage type pairs a base amount with a PerLevel amount, both nullable floats, so
        /// either can be given without the other.
        /// </summary>
        public float? DamageTrue { get; set; }
        public float? DamageTruePerLevel { get; set; }
        public float? DamageSlash { get; set; }
        public float? DamageSlashPerLevel { get; set; }
        public float? DamagePierce { get; set; }
        public float? DamagePiercePerLevel { get; set; }
        public float? DamageBlunt { get; set; }
        public float? DamageBluntPerLevel { get; set; }
        public float? DamageChop { get; set; }
        public float? DamageChopPerLevel { get; set; }
        public float? DamagePickaxe { get; set; }
        public float? DamagePickaxePerLevel { get; set; }
        public float? DamageFire { get; set; }
        public float? DamageFirePerLevel { get; set; }
        public float? DamagePoison { get; set; }
        public float? DamagePoisonPerLevel { get; set; }
        public float? DamageFrost { get; set; }
        public float? DamageFrostPerLevel { get; set; }
        public float? DamageLightning { get; set; }
        public float? DamageLightningPerLevel { get; set; }
        public float? DamageSpirit { get; set; }
        public float? DamageSpiritPerLevel { get; set; }

        public string CraftingStation { get; set; }
        public int? StationLevel { get; set; }
        public int? MaximumStationLevel { get; set; }
        /// <summary>
        /// Both requirement maps take a string key and an int amount; a map left out of the YAML
        /// stays null rather than empty.
        /// </summary>
        public Dictionary<string, int> RequiredItems { get; set; }
        public Dictionary<string, int> RequiredUpgradeItems { get; set; }
        public int? CraftAmount { get; set; }
        public bool? RequireOneIngredient { get; set; }
        public float? QualityMultiplier { get; set; }

        /// <summary>
        /// Drops maps string keys to float values and is null when not given.
        /// </summary>
        public Dictionary<string, float> Drops { get; set; }
    }

}
