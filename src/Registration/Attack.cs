/*
 * Creates an item for each wild horse colour's kick and stomp attack from an asset bundle, and
 * records their stats in the YAML attack config. RegisterAll runs with the bundle name: it builds
 * all fourteen items, passes each prefab's stats to YAML.Attack, and then saves and reloads that
 * config. RefreshConfigsFromPrefabs later rebuilds the item list from ObjectDB. For attacks
 * already in the config it fills only fields that are still null, so values already present are
 * kept.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WildHorses.YAML;

namespace WildHorses.Registration
{
    public static class Attack
    {
        /// <summary>
        /// Each property holds the item for one colour's attack. The setters are private, so only
        /// RegisterHorseAttacks assigns them.
        /// </summary>
        public static ItemManager.Item HorseWhiteWildKick
        { get; private set;
        }
        public static ItemManager.Item HorseWhiteWildStomp
        { get; private set; }

        public static ItemManager.Item HorseBlackWildKick
        { get; private set; }
        public static ItemManager.Item HorseBlackWildStomp
        { get; private set; }

        public static ItemManager.Item HorseGrayWildKick
        { get; private set; }
        public static ItemManager.Item HorseGrayWildStomp
        { get; private set; }

        public static ItemManager.Item HorseBrownWildKick
        { get; private set; }
        public static ItemManager.Item HorseBrownWildStomp
        { get; private set; }

        public static ItemManager.Item HorsePalominoWildKick
        { get; private set; }
        public static ItemManager.Item HorsePalominoWildStomp
        { get; private set; }

        public static ItemManager.Item HorseCosmicWildKick
        { get; private set; }
        public static ItemManager.Item HorseCosmicWildStomp
        { get; private set; }

        public static ItemManager.Item HorseRubyWildKick
        { get; private set; }
        public static ItemManager.Item HorseRubyWildStomp
        { get; private set; }

        /// <summary>
        /// Order matters here: the items must exist before RegisterAllAttacksWithYaml reads stats
        /// from their prefabs.
        /// </summary>
        public static void RegisterAll(string bundleName)
        {
            RegisterHorseAttacks(bundleName);
            RegisterAllAttacksWithYaml();
        }

        private static void RegisterHorseAttacks(string bundleName)
        {
            // These prefab names all start with wh_ and contain _wild_, which is how
            // RefreshConfigsFromPrefabs finds them again in ObjectDB.
            HorseWhiteWildKick = new ItemManager.Item(bundleName, "wh_horse_white_wild_kick", "assets");
            HorseWhiteWildStomp = new ItemManager.Item(bundleName, "wh_horse_white_wild_stomp", "assets");

            HorseBlackWildKick = new ItemManager.Item(bundleName, "wh_horse_black_wild_kick", "assets");
            HorseBlackWildStomp = new ItemManager.Item(bundleName, "wh_horse_black_wild_stomp", "assets");

            HorseGrayWildKick = new ItemManager.Item(bundleName, "wh_horse_gray_wild_kick", "assets");
            HorseGrayWildStomp = new ItemManager.Item(bundleName, "wh_horse_gray_wild_stomp", "assets");

            HorseBrownWildKick = new ItemManager.Item(bundleName, "wh_horse_brown_wild_kick", "assets");
            HorseBrownWildStomp = new ItemManager.Item(bundleName, "wh_horse_brown_wild_stomp", "assets");

            HorsePalominoWildKick = new ItemManager.Item(bundleName, "wh_horse_palomino_wild_kick", "assets");
            HorsePalominoWildStomp = new ItemManager.Item(bundleName, "wh_horse_palomino_wild_stomp", "assets");

            HorseCosmicWildKick = new ItemManager.Item(bundleName, "wh_horse_cosmic_wild_kick", "assets");
            HorseCosmicWildStomp = new ItemManager.Item(bundleName, "wh_horse_cosmic_wild_stomp", "assets");

            HorseRubyWildKick = new ItemManager.Item(bundleName, "wh_horse_ruby_wild_kick", "assets");
            HorseRubyWildStomp = new ItemManager.Item(bundleName, "wh_horse_ruby_wild_stomp", "assets");
        }

        private static void RegisterAllAttacksWithYaml()
        {
            RegisterAttacksWithYaml(
                HorseWhiteWildKick,
                HorseWhiteWildStomp,
                HorseBlackWildKick,
                HorseBlackWildStomp,
                HorseGrayWildKick,
                HorseGrayWildStomp,
                HorseBrownWildKick,
                HorseBrownWildStomp,
                HorsePalominoWildKick,
                HorsePalominoWildStomp,
                HorseCosmicWildKick,
                HorseCosmicWildStomp,
                HorseRubyWildKick,
                HorseRubyWildStomp
            );

            // Saving comes before reloading, so the reload sees every attack registered just
            // above.
            YAML.Attack.FinalizeAndSave();
            YAML.Attack.ReloadAndApply();
        }

        private static void RegisterAttacksWithYaml(params ItemManager.Item[] items)
        {
            if (items == null) return;

            foreach (var item in items)
            {
                if (item == null) continue;
                // ItemManager's own configurability is switched off for these items, and their
                // stats go to YAML.Attack on the next lines instead.
                item.Configurable = ItemManager.Configurability.Disabled;
                var stats = ExtractAttackStats(item);
                YAML.Attack.RegisterItem(item, stats);
            }
        }

        /// <summary>
        /// Copies the damage, force, range, status effect and AI timing values from the prefab's
        /// shared item data into a new AttackStats. This assumes the prefab carries an ItemDrop
        /// component.
        /// </summary>
        private static AttackStats ExtractAttackStats(ItemManager.Item item)
        {
            var shared = item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            // Stamina and Cooldown start at zero. Stamina.cs treats a per-attack cost or cooldown
            // of zero or less as unset and uses the global config values instead. The status
            // effect is stored by name, or as null when the prefab has none.
            return new AttackStats
            {
                Damage = new DamageValues
                {
                    True = shared.m_damages.m_damage,
                    Slash = shared.m_damages.m_slash,
                    Pierce = shared.m_damages.m_pierce,
                    Blunt = shared.m_damages.m_blunt,
                    Chop = shared.m_damages.m_chop,
                    Pickaxe = shared.m_damages.m_pickaxe,
                    Fire = shared.m_damages.m_fire,
                    Poison = shared.m_damages.m_poison,
                    Frost = shared.m_damages.m_frost,
                    Lightning = shared.m_damages.m_lightning,
                    Spirit = shared.m_damages.m_spirit
                },
                Knockback = shared.m_attackForce,
                BackstabBonus = shared.m_backstabBonus,
                AttackStamina = shared.m_attack.m_attackStamina,
                DamageMultiplier = shared.m_attack.m_damageMultiplier,
                ForceMultiplier = shared.m_attack.m_forceMultiplier,
                StaggerMultiplier = shared.m_attack.m_staggerMultiplier,
                AttackStatusEffect = shared.m_attackStatusEffect != null ? shared.m_attackStatusEffect.name : null,
                AttackStatusEffectChance = shared.m_attackStatusEffectChance,
                AttackRange = shared.m_attack.m_attackRange,
                AttackAngle = shared.m_attack.m_attackAngle,
                AttackHeight = shared.m_attack.m_attackHeight,
                AttackRayWidth = shared.m_attack.m_attackRayWidth,
                AIAttackRange = shared.m_aiAttackRange,
                AIAttackRangeMin = shared.m_aiAttackRangeMin,
                AIAttackInterval = shared.m_aiAttackInterval,
                AIAttackMaxAngle = shared.m_aiAttackMaxAngle,
                SpeedFactor = shared.m_attack.m_speedFactor,
                ToolTier = shared.m_toolTier,
                Stamina = 0f,
                Cooldown = 0f,
            };
        }

        /// <summary>
        /// Collects every ObjectDB item whose name starts with wh_ and contains _wild_, which
        /// matches the attack prefab names registered above, and refreshes their YAML entries. It
        /// does nothing while ObjectDB does not yet exist.
        /// </summary>
        public static void RefreshConfigsFromPrefabs()
        {
            if (ObjectDB.instance == null) return;

            var items = new List<ItemManager.Item>();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null || !prefab.name.StartsWith("wh_"))
                {
                    continue;
                }

                if (!prefab.name.Contains("_wild_"))
                {
                    continue;
                }

                items.Add(new ItemManager.Item(prefab, true));
            }

            RefreshAttackConfigs(items.ToArray());
        }

        /// <summary>
        /// Null entries are skipped. Each remaining item's prefab name is the key for looking up
        /// and registering its YAML entry.
        /// </summary>
        private static void RefreshAttackConfigs(params ItemManager.Item[] items)
        {
            foreach (var item in items)
            {
                if (item == null) continue;

                // An attack that already has an entry keeps its values and only gets its null
                // fields filled from the prefab. An attack with no entry is registered with the
                // full prefab stats.
                var existingStats = YAML.Attack.GetStats(item.Prefab.name);
                var prefabStats = ExtractAttackStats(item);

                if (existingStats != null)
                {
                    MergeConfigs(existingStats, prefabStats);
                }
                else
                {
                    YAML.Attack.RegisterAttack(item.Prefab.name, prefabStats);
                }
            }

            // Merges and new registrations are written in one save after the loop. Unlike
            // RegisterAll, no reload follows.
            YAML.Attack.FinalizeAndSave();
        }

        /// <summary>
        /// Fills each null field of existing from prefab and changes existing in place, so any
        /// value already set wins. For example, an entry with Slash 30 and no Blunt keeps Slash 30
        /// and takes its Blunt value from the prefab.
        /// </summary>
        private static void MergeConfigs(AttackStats existing, AttackStats prefab)
        {
            // A missing Damage block is replaced by the prefab's whole block. When both blocks
            // exist, the damage types are merged one at a time.
            if (existing.Damage == null && prefab.Damage != null)
            {
                existing.Damage = prefab.Damage;
            }
            else if (existing.Damage != null && prefab.Damage != null)
            {
                if (!existing.Damage.True.HasValue) existing.Damage.True = prefab.Damage.True;
                if (!existing.Damage.Slash.HasValue) existing.Damage.Slash = prefab.Damage.Slash;
                if (!existing.Damage.Pierce.HasValue) existing.Damage.Pierce = prefab.Damage.Pierce;
                if (!existing.Damage.Blunt.HasValue) existing.Damage.Blunt = prefab.Damage.Blunt;
                if (!existing.Damage.Chop.HasValue) existing.Damage.Chop = prefab.Damage.Chop;
                if (!existing.Damage.Pickaxe.HasValue) existing.Damage.Pickaxe = prefab.Damage.Pickaxe;
                if (!existing.Damage.Fire.HasValue) existing.Damage.Fire = prefab.Damage.Fire;
                if (!existing.Damage.Poison.HasValue) existing.Damage.Poison = prefab.Damage.Poison;
                if (!existing.Damage.Frost.HasValue) existing.Damage.Frost = prefab.Damage.Frost;
                if (!existing.Damage.Lightning.HasValue) existing.Damage.Lightning = prefab.Damage.Lightning;
                if (!existing.Damage.Spirit.HasValue) existing.Damage.Spirit = prefab.Damage.Spirit;
            }

            if (!existing.Knockback.HasValue) existing.Knockback = prefab.Knockback;
            if (!existing.BackstabBonus.HasValue) existing.BackstabBonus = prefab.BackstabBonus;
            if (!existing.AttackStamina.HasValue) existing.AttackStamina = prefab.AttackStamina;
            if (!existing.ToolTier.HasValue) existing.ToolTier = prefab.ToolTier;
            if (!existing.DamageMultiplier.HasValue) existing.DamageMultiplier = prefab.DamageMultiplier;
            if (!existing.ForceMultiplier.HasValue) existing.ForceMultiplier = prefab.ForceMultiplier;
            if (!existing.StaggerMultiplier.HasValue) existing.StaggerMultiplier = prefab.StaggerMultiplier;
            // The status effect is held as a name, so null, rather than a HasValue check, marks it
            // unset.
            if (existing.AttackStatusEffect == null) existing.AttackStatusEffect = prefab.AttackStatusEffect;
            if (!existing.AttackStatusEffectChance.HasValue) existing.AttackStatusEffectChance = prefab.AttackStatusEffectChance;
            if (!existing.AttackRange.HasValue) existing.AttackRange = prefab.AttackRange;
            if (!existing.AttackAngle.HasValue) existing.AttackAngle = prefab.AttackAngle;
            if (!existing.AttackHeight.HasValue) existing.AttackHeight = prefab.AttackHeight;
            if (!existing.AttackRayWidth.HasValue) existing.AttackRayWidth = prefab.AttackRayWidth;
            if (!existing.AIAttackRange.HasValue) existing.AIAttackRange = prefab.AIAttackRange;
            if (!existing.AIAttackRangeMin.HasValue) existing.AIAttackRangeMin = prefab.AIAttackRangeMin;
            if (!existing.AIAttackInterval.HasValue) existing.AIAttackInterval = prefab.AIAttackInterval;
            if (!existing.AIAttackMaxAngle.HasValue) existing.AIAttackMaxAngle = prefab.AIAttackMaxAngle;
            if (!existing.SpeedFactor.HasValue) existing.SpeedFactor = prefab.SpeedFactor;
        }
    }
    
}
