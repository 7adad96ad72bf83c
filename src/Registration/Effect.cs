/*
 * Loads the wild horse mod's sound and visual effect prefabs from one asset bundle and keeps each
 * returned GameObject in a static property for other code to read. RegisterAll takes the bundle
 * name and runs three steps in turn: horse effects, then the player whistle, then creature
 * footstep, landing and lava effects. Each step is only a run of
 * ItemManager.PrefabManager.RegisterPrefab calls with that bundle name, a prefab name and the
 * string "assets", and each result goes straight into its property. No step reads a property that
 * another step sets. The properties are nullable and stay null until RegisterAll has run.
 */
using UnityEngine;

namespace WildHorses.Registration;

/// <summary>
/// The static properties are the only state here. Their private setters mean only the three
/// register methods below write them. Every property is assigned on each RegisterAll call, so a
/// second call replaces all values with the new results.
/// </summary>
public static class Effect
{
    // === HORSE EFFECTS ===
    // SFX Events
    public static GameObject? HorseIdleSFX { get; private set; }
    /// <summary>
    /// Each property is tied to its prefab only by the string literal in its register method. For
    /// example, renaming HorseAlertedSFX leaves the lookup of "sfx_wh_horse_alerted" unchanged,
    /// while editing that string changes what is loaded.
    /// </summary>
    public static GameObject? HorseAlertedSFX { get; private set; }
    public static GameObject? HorsePetSFX { get; private set; }
    public static GameObject? HorseSoothedSFX { get; private set; }
    public static GameObject? HorseTamedSFX { get; private set; }
    public static GameObject? HorseLoveSFX { get; private set; }
    public static GameObject? HorseBirthSFX { get; private set; }
    /// <summary>
    /// Sound prefab names start with "sfx_wh_horse_" and visual ones with "fx_wh_horse_", followed
    /// by the event part of the property name, so HorseCritSFX maps to "sfx_wh_horse_crit".
    /// </summary>
    public static GameObject? HorseCritSFX { get; private set; }
    public static GameObject? HorseBackstabSFX { get; private set; }
    public static GameObject? HorseDeathSFX { get; private set; }
    public static GameObject? HorseCorpseDestructionSmallSFX { get; private set; }
    public static GameObject? HorseCorpseDestructionMediumSFX { get; private set; }
    /// <summary>
    /// The three attack sounds and RockDestroyed have no matching VFX property.
    /// </summary>
    public static GameObject? HorseAttackHitSFX { get; private set; }
    public static GameObject? HorseAttackKickSFX { get; private set; }
    public static GameObject? HorseAttackStompSFX { get; private set; }
    public static GameObject? HorseGroundslamSFX { get; private set; }
    public static GameObject? HorseRockDestroyedSFX { get; private set; }
    // VFX Events
    public static GameObject? HorsePetVFX { get; private set; }
    /// <summary>
    /// Pet, Tamed, Soothed, Love, Birth, Crit, Backstab, Death, Groundslam and both corpse sizes
    /// each have both a sound and a visual property, so one event can fetch both.
    /// </summary>
    public static GameObject? HorseTamedVFX { get; private set; }
    public static GameObject? HorseSoothedVFX { get; private set; }
    public static GameObject? HorseLoveVFX { get; private set; }
    public static GameObject? HorseBirthVFX { get; private set; }
    /// <summary>
    /// Hit and Hitsparks are visual only; there is no HorseHitSFX, only HorseAttackHitSFX.
    /// </summary>
    public static GameObject? HorseHitVFX { get; private set; }
    public static GameObject? HorseCritVFX { get; private set; }
    public static GameObject? HorseHitsparksVFX { get; private set; }
    public static GameObject? HorseGroundslamVFX { get; private set; }
    public static GameObject? HorseBackstabVFX { get; private set; }
    public static GameObject? HorseDeathVFX { get; private set; }
    public static GameObject? HorseCorpseDestructionSmallVFX { get; private set; }
    public static GameObject? HorseCorpseDestructionMediumVFX { get; private set; }
    /// <summary>
    /// Although water related, this is assigned in RegisterHorseEffects with the "fx_wh_horse_"
    /// prefix, not with the creature footstep effects.
    /// </summary>
    public static GameObject? HorseWaterSurfaceVFX { get; private set; }

    // === FOOTSTEP EFFECTS ===
    // SFX Events
    /// <summary>
    /// Whistle sits in the footstep section but is set by RegisterMiscEffects, not
    /// RegisterFootstepEffects.
    /// </summary>
    public static GameObject? PlayerWhistleSFX { get; private set; }
    /// <summary>
    /// Swim is the only footstep sound; every other footstep, land and lava property is a visual
    /// effect.
    /// </summary>
    public static GameObject? CreatureFootstepSwimSFX { get; private set; }

    // VFX Events
    public static GameObject? CreatureFootstepJogVFX { get; private set; }
    /// <summary>
    /// Jog and Run are the generic steps; the surface groups below have their own jog, run and
    /// sometimes land or walk variants.
    /// </summary>
    public static GameObject? CreatureFootstepRunVFX { get; private set; }
    public static GameObject? CreatureFootstepClimbVFX { get; private set; }
    public static GameObject? CreatureFootstepGroundClimbVFX { get; private set; }
    /// <summary>
    /// Water and Tar each also have a landing counterpart in the jump/land group below.
    /// </summary>
    public static GameObject? CreatureFootstepWaterVFX { get; private set; }
    public static GameObject? CreatureFootstepTarVFX { get; private set; }

    // Jump/Land variant effects
    /// <summary>
    /// The land prefabs are named "fx_wh_creature_land..." without "footstep", unlike their
    /// property names, so search the bundle by the string rather than the property.
    /// </summary>
    public static GameObject? CreatureFootstepLandVFX { get; private set; }
    public static GameObject? CreatureFootstepLandWaterVFX { get; private set; }
    /// <summary>
    /// Besides these three, grass, wood, stone, snow and ash have their own land property inside
    /// their surface groups.
    /// </summary>
    public static GameObject? CreatureFootstepLandTarVFX { get; private set; }

    // Grass variants
    public static GameObject? CreatureFootstepGrassLandVFX { get; private set; }
    /// <summary>
    /// Grass, wood and stone each have land, jog and run, but no walk variant.
    /// </summary>
    public static GameObject? CreatureFootstepGrassJogVFX { get; private set; }
    public static GameObject? CreatureFootstepGrassRunVFX { get; private set; }

    // Wood variants
    public static GameObject? CreatureFootstepWoodLandVFX { get; private set; }
    public static GameObject? CreatureFootstepWoodJogVFX { get; private set; }
    public static GameObject? CreatureFootstepWoodRunVFX { get; private set; }

    // Stone variants
    public static GameObject? CreatureFootstepStoneLandVFX { get; private set; }
    public static GameObject? CreatureFootstepStoneJogVFX { get; private set; }
    public static GameObject? CreatureFootstepStoneRunVFX { get; private set; }

    // Mud variants
    public static GameObject? CreatureFootstepMudJogVFX { get; private set; }
    /// <summary>
    /// Mud has only jog and run; this class has no mud land or walk property.
    /// </summary>
    public static GameObject? CreatureFootstepMudRunVFX { get; private set; }

    // Snow variants
    public static GameObject? CreatureFootstepSnowLandVFX { get; private set; }
    /// <summary>
    /// Snow and ash are the only surfaces with a walk variant, giving them four properties each.
    /// </summary>
    public static GameObject? CreatureFootstepSnowWalkVFX { get; private set; }
    public static GameObject? CreatureFootstepSnowJogVFX { get; private set; }
    public static GameObject? CreatureFootstepSnowRunVFX { get; private set; }

    // Ash variants
    public static GameObject? CreatureFootstepAshLandVFX { get; private set; }
    public static GameObject? CreatureFootstepAshWalkVFX { get; private set; }
    public static GameObject? CreatureFootstepAshJogVFX { get; private set; }
    public static GameObject? CreatureFootstepAshRunVFX { get; private set; }

    // Lava effects
    public static GameObject? CreatureLavasplashMediumVFX { get; private set; }
    /// <summary>
    /// The lava prefab names also leave out "footstep": "fx_wh_creature_lavasplash_medium" and
    /// "_large".
    /// </summary>
    public static GameObject? CreatureLavasplashLargeVFX { get; private set; }

    /// <summary>
    /// Register all horse and footstep effects for wild horse creatures
    /// </summary>
    public static void RegisterAll(string bundleName)
    {
        // Register all horse effects
        RegisterHorseEffects(bundleName);

        // Register player effects (whistle, etc.)
        RegisterMiscEffects(bundleName);

        // Register all footstep effects
        RegisterFootstepEffects(bundleName);
    }

    /// <summary>
    /// Assigns all horse sound properties, then all horse visual properties, one RegisterPrefab
    /// call each. The call order differs slightly from the declaration order, for example Tamed
    /// before Soothed. This does not matter, because each call only fills its own property.
    /// </summary>
    private static void RegisterHorseEffects(string bundleName)
    {
        // SFX Events
        HorseIdleSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_idle", "assets");
        HorseAlertedSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_alerted", "assets");
        HorsePetSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_pet", "assets");
        HorseTamedSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_tamed", "assets");
        HorseSoothedSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_soothed", "assets");
        HorseLoveSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_love", "assets");
        HorseBirthSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_birth", "assets");
        HorseCritSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_crit", "assets");
        HorseBackstabSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_backstab", "assets");
        HorseDeathSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_death", "assets");
        HorseCorpseDestructionSmallSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_corpse_destruction_small", "assets");
        // The small and medium corpse destruction effects have separate sound and visual prefabs,
        // four calls in all.
        HorseCorpseDestructionMediumSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_corpse_destruction_medium", "assets");
        // Attack SFX
        HorseAttackHitSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_attack_hit", "assets");
        HorseAttackKickSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_attack_kick", "assets");
        // Kick and stomp have distinct sound prefabs but share no visual effect property.
        HorseAttackStompSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_attack_stomp", "assets");
        // Groundslam SFX
        HorseGroundslamSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_groundslam", "assets");
        // The last horse sound assignment; the visual block follows.
        HorseRockDestroyedSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_horse_rock_destroyed", "assets");

        // VFX Events
        HorsePetVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_pet", "assets");
        // Visual prefab names drop the leading "s", so "fx_wh_horse_tamed" pairs with
        // "sfx_wh_horse_tamed".
        HorseTamedVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_tamed", "assets");
        HorseSoothedVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_soothed", "assets");
        HorseLoveVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_love", "assets");
        HorseBirthVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_birth", "assets");
        HorseHitVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_hit", "assets");
        HorseCritVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_crit", "assets");
        HorseHitsparksVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_hitsparks", "assets");
        HorseGroundslamVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_groundslam", "assets");
        HorseBackstabVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_backstab", "assets");
        HorseDeathVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_death", "assets");
        HorseCorpseDestructionSmallVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_corpse_destruction_small", "assets");
        // The medium corpse visual uses the same suffix as its sound, "corpse_destruction_medium".
        HorseCorpseDestructionMediumVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_corpse_destruction_medium", "assets");

        // Water Effects
        HorseWaterSurfaceVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_horse_water_surface", "assets");
    }


    /// <summary>
    /// Holds only the whistle call; RegisterAll runs it between the horse and footstep steps.
    /// </summary>
    private static void RegisterMiscEffects(string bundleName)
    {
        // Unlike the other prefab names here, this one uses "player" rather than "horse" or
        // "creature" after "sfx_wh_".
        PlayerWhistleSFX = ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_player_whistle", "assets");
    }

    /// <summary>
    /// Fills the swim sound and every creature visual property. Most names follow
    /// "fx_wh_creature_footstep_" plus surface and gait, for example
    /// "fx_wh_creature_footstep_snow_walk" for CreatureFootstepSnowWalkVFX.
    /// </summary>
    private static void RegisterFootstepEffects(string bundleName)
    {
        // SFX Events
        CreatureFootstepSwimSFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "sfx_wh_creature_footstep_swim", "assets");

        // Jog & Run VFX Events
        CreatureFootstepJogVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_jog", "assets");
        // The generic jog and run prefab names carry no surface word.
        CreatureFootstepRunVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_run", "assets");

        // Climb VFX Events
        CreatureFootstepClimbVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_climb", "assets");
        // GroundClimb's prefab name keeps the underscore, "ground_climb".
        CreatureFootstepGroundClimbVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_ground_climb", "assets");

        // Water VFX Event
        CreatureFootstepWaterVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_water", "assets");

        // Tar VFX Event
        CreatureFootstepTarVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_tar", "assets");

        // Land/Jump VFX Events
        CreatureFootstepLandVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_land", "assets");
        // Water and tar landings append the surface after "land", giving
        // "fx_wh_creature_land_water".
        CreatureFootstepLandWaterVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_land_water", "assets");
        CreatureFootstepLandTarVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_land_tar", "assets");

        // Grass VFX Events
        CreatureFootstepGrassLandVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_grass_land", "assets");
        // In the surface groups, the surface comes before the gait in the name, so grass jog is
        // "fx_wh_creature_footstep_grass_jog".
        CreatureFootstepGrassJogVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_grass_jog", "assets");
        CreatureFootstepGrassRunVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_grass_run", "assets");

        // Wood VFX Events
        CreatureFootstepWoodLandVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_wood_land", "assets");
        CreatureFootstepWoodJogVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_wood_jog", "assets");
        CreatureFootstepWoodRunVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_wood_run", "assets");

        // Stone VFX Events
        CreatureFootstepStoneLandVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_stone_land", "assets");
        CreatureFootstepStoneJogVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_stone_jog", "assets");
        // The last call of the stone group; stone, like grass and wood, has three.
        CreatureFootstepStoneRunVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_stone_run", "assets");

        // Mud VFX Events
        CreatureFootstepMudJogVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_mud_jog", "assets");
        // With only jog and run, the mud group is the shortest of the surface groups.
        CreatureFootstepMudRunVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_mud_run", "assets");

        // Snow VFX Events
        CreatureFootstepSnowLandVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_snow_land", "assets");
        CreatureFootstepSnowWalkVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_snow_walk", "assets");
        CreatureFootstepSnowJogVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_snow_jog", "assets");
        // The last call of the snow group, which is one of the two groups with walk.
        CreatureFootstepSnowRunVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_snow_run", "assets");

        // Ash VFX Events
        CreatureFootstepAshLandVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_ash_land", "assets");
        CreatureFootstepAshWalkVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_ash_walk", "assets");
        CreatureFootstepAshJogVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_ash_jog", "assets");
        // The ash group ends here; like snow, it has land, walk, jog and run.
        CreatureFootstepAshRunVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_footstep_ash_run", "assets");

        // Lava Splash VFX Events
        CreatureLavasplashMediumVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_lavasplash_medium", "assets");
        // This is the final assignment. Once it returns, every property in the class has been set
        // by the current RegisterAll call.
        CreatureLavasplashLargeVFX =
            ItemManager.PrefabManager.RegisterPrefab(bundleName, "fx_wh_creature_lavasplash_large", "assets");
    }
}
