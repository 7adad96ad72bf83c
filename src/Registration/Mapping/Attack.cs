/*
 * Maps each wild horse prefab name to the attack that each mouse button triggers, either on the
 * ground or in the air. A single static table holds one entry per variant, and GetAttackConfig
 * reads it by exact prefab name. All seven entries fill only GroundAttacks, binding Mouse0 to a
 * kick and Mouse1 to a stomp named after the prefab, so AirAttacks stays empty for every one.
 */
using UnityEngine;
using System.Collections.Generic;

namespace WildHorses.Registration.Mapping
{
    /// <summary>
    /// Per-creature binding set. Both dictionaries start empty rather than null, unless a caller
    /// assigns null to them.
    /// </summary>
    public class CreatureAttackConfig
    {
        /// <summary>
        /// The table entries leave this at its empty default. The owning prefab is identified by
        /// the outer dictionary key instead.
        /// </summary>
        public string CreaturePrefabName = "";
        public Dictionary<KeyCode, string> GroundAttacks = new Dictionary<KeyCode, string>();
        public Dictionary<KeyCode, string> AirAttacks = new Dictionary<KeyCode, string>();
    }

    public static class Attack
    {
        /// <summary>
        /// readonly fixes only the reference, so entries can still be added or changed at run time.
        /// Keys are case-sensitive prefab names, the same seven listed in
        /// Creature.ManagedCreatures.
        /// </summary>
        public static readonly Dictionary<string, CreatureAttackConfig> AttackConfigs = new Dictionary<string, CreatureAttackConfig>
        {
            {
                "wh_horse_white_wild", new CreatureAttackConfig
                {

                    GroundAttacks = new Dictionary<KeyCode, string>{
                { KeyCode.Mouse0, "wh_horse_white_wild_kick" },
                { KeyCode.Mouse1, "wh_horse_white_wild_stomp" },
                    }
                }
            },
            {
                "wh_horse_black_wild", new CreatureAttackConfig
                {

                    GroundAttacks = new Dictionary<KeyCode, string>{
                { KeyCode.Mouse0, "wh_horse_black_wild_kick" },
                { KeyCode.Mouse1, "wh_horse_black_wild_stomp" },
                    }
                }
            },
            {
                "wh_horse_gray_wild", new CreatureAttackConfig
                {

                    GroundAttacks = new Dictionary<KeyCode, string>{
                { KeyCode.Mouse0, "wh_horse_gray_wild_kick" },
                { KeyCode.Mouse1, "wh_horse_gray_wild_stomp" },
                    }
                }
            },
            {
                "wh_horse_brown_wild", new CreatureAttackConfig
                {
                    
                    GroundAttacks = new Dictionary<KeyCode, string>{
                { KeyCode.Mouse0, "wh_horse_brown_wild_kick" },
                { KeyCode.Mouse1, "wh_horse_brown_wild_stomp" },
                    }
                }
            },
            {
                "wh_horse_palomino_wild", new CreatureAttackConfig
                {
                    
                    GroundAttacks = new Dictionary<KeyCode, string>{
                { KeyCode.Mouse0, "wh_horse_palomino_wild_kick" },
                { KeyCode.Mouse1, "wh_horse_palomino_wild_stomp" },
                    }
                }
            },
            {
                "wh_horse_cosmic_wild", new CreatureAttackConfig
                {

                    GroundAttacks = new Dictionary<KeyCode, string>{
                { KeyCode.Mouse0, "wh_horse_cosmic_wild_kick" },
                { KeyCode.Mouse1, "wh_horse_cosmic_wild_stomp" },
                    }
                }
            },
            {
                "wh_horse_ruby_wild", new CreatureAttackConfig
                {

                    GroundAttacks = new Dictionary<KeyCode, string>{
                { KeyCode.Mouse0, "wh_horse_ruby_wild_kick" },
                { KeyCode.Mouse1, "wh_horse_ruby_wild_stomp" },
                    }
                }
            }
            };

        /// <summary>
        /// Returns null for an unknown name, so callers must check the result before using it.
        /// Example: "wh_horse_ruby_wild" yields the entry whose GroundAttacks maps Mouse0 to
        /// "wh_horse_ruby_wild_kick". A null argument makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static CreatureAttackConfig GetAttackConfig(string prefabName)
        {
            if (AttackConfigs.TryGetValue(prefabName, out var config))
            {
                return config;
            }
            return null;
        }
    }
}
