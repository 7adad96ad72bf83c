/*
 * Registers a riding animation and a combat animation set for each of the seven wild horse
 * prefabs, then saves and reloads the YAML saddle store. Every variant shares "wh_riding" for
 * riding and the "Horse"/"Horse_Combat" pair for combat. A new variant therefore needs a line in
 * both groups, as well as entries in the attack table and the managed creature set.
 */
using WildHorses.YAML;

using BepInEx;
using BepInEx.Configuration;


using Steamworks;

using WildHorses.Patches.Creature.Animation;





namespace WildHorses.Registration
{
    public static class Saddle
    {
        public static void RegisterAll(string bundleName)
        {
            // Register wild horse variants
            RegisterAllWildVariants();


            // These YAML steps run only after every variant has been registered.
            YAML.Saddle.FinalizeAndSave();
            YAML.Saddle.ReloadAndApply();
        }

        /// <summary>
        /// Public, so it can be called apart from RegisterAll. Calling it that way skips the YAML
        /// save and reload.
        /// </summary>
        public static void RegisterAllWildVariants()
        {
            Patches.Creature.Animation.Riding.RegisterCustomRidingAnimation("wh_horse_white_wild", "wh_riding");
            Patches.Creature.Animation.Riding.RegisterCustomRidingAnimation("wh_horse_black_wild", "wh_riding");
            Patches.Creature.Animation.Riding.RegisterCustomRidingAnimation("wh_horse_gray_wild", "wh_riding");
            Patches.Creature.Animation.Riding.RegisterCustomRidingAnimation("wh_horse_brown_wild", "wh_riding");
            Patches.Creature.Animation.Riding.RegisterCustomRidingAnimation("wh_horse_palomino_wild", "wh_riding");
            Patches.Creature.Animation.Riding.RegisterCustomRidingAnimation("wh_horse_cosmic_wild", "wh_riding");
            Patches.Creature.Animation.Riding.RegisterCustomRidingAnimation("wh_horse_ruby_wild", "wh_riding");

            // Register custom attack animation lists
            Combat.RegisterCustomCombatAnimation("wh_horse_white_wild", "Horse", "Horse_Combat");
            Combat.RegisterCustomCombatAnimation("wh_horse_black_wild", "Horse", "Horse_Combat");
            Combat.RegisterCustomCombatAnimation("wh_horse_gray_wild", "Horse", "Horse_Combat");
            Combat.RegisterCustomCombatAnimation("wh_horse_brown_wild", "Horse", "Horse_Combat");
            Combat.RegisterCustomCombatAnimation("wh_horse_palomino_wild", "Horse", "Horse_Combat");
            Combat.RegisterCustomCombatAnimation("wh_horse_cosmic_wild", "Horse", "Horse_Combat");
            Combat.RegisterCustomCombatAnimation("wh_horse_ruby_wild", "Horse", "Horse_Combat");
        }

    }
}
