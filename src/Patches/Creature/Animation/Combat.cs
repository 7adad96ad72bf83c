using HarmonyLib;
using UnityEngine;
using BepInEx;
using WildHorses.Registration;

namespace WildHorses.Patches.Creature.Animation
{
    /// <summary>
    /// Handles dynamic animation controller switching for custom creatures based on AI alarm state
    /// </summary>
    public static class Combat
    {
        // Combat controller mappings: prefab name -> (normalController, combatController)
        private static readonly System.Collections.Generic.Dictionary<string, string> s_normalControllers = new System.Collections.Generic.Dictionary<string, string>();
        private static readonly System.Collections.Generic.Dictionary<string, string> s_combatControllers = new System.Collections.Generic.Dictionary<string, string>();
        
        // Track previous alert state for each creature instance to avoid unnecessary updates
        private static readonly System.Collections.Generic.Dictionary<int, bool> s_alertedStates = new System.Collections.Generic.Dictionary<int, bool>();
        /// <summary>
        /// The bundle is looked up by this name on every controller switch, so it must already be
        /// loaded when a creature first changes alert state.
        /// </summary>
        private static readonly string s_bundleName = "wh_bundle";
        
        /// <summary>
        /// Register custom combat animation controllers for a specific creature prefab
        /// </summary>
        /// <param name="prefabName">Prefab name (e.g., "wh_wolf")</param>
        /// <param name="normalController">Name of normal state controller in AssetBundle</param>
        /// <param name="combatController">Name of combat (alarmed) state controller in AssetBundle</param>
        public static void RegisterCustomCombatAnimation(string prefabName, string normalController, string combatController)
        {
            // An empty argument drops the whole registration, so one map is never filled without
            // the other.
            if (string.IsNullOrEmpty(prefabName) || string.IsNullOrEmpty(normalController) || string.IsNullOrEmpty(combatController))
                return;

            // Both maps are always written together, so HasCombatControllers holds for every
            // registered prefab. Registering the same prefab again replaces both names.
            s_normalControllers[prefabName] = normalController;
            s_combatControllers[prefabName] = combatController;
        }

        /// <summary>
        /// Check if a creature has combat animation controllers registered
        /// </summary>
        public static bool HasCombatControllers(string prefabName)
        {
            return s_normalControllers.ContainsKey(prefabName) && s_combatControllers.ContainsKey(prefabName);
        }

        /// <summary>
        /// Update animation controller based on current alarm state
        /// </summary>
        public static void UpdateCombatController(Character character)
        {
            if (character == null)
                return;

            string prefabName = global::Utils.GetPrefabName(character.gameObject);
            if (string.IsNullOrEmpty(prefabName) || !HasCombatControllers(prefabName))
                return;

            BaseAI baseAI = character.GetComponent<BaseAI>();
            if (baseAI == null)
                return;

            // Check if alarm state changed
            bool isAlerted = baseAI.IsAlerted();
            // Keyed by the Unity instance ID, which is only meaningful while the object lives. The
            // entry is removed by the OnDestroy postfix below.
            int instanceId = character.GetInstanceID();
            
            // A creature with no entry yet always falls through, so its first tick applies a
            // controller once. After that, the controller is reloaded only when IsAlerted flips,
            // because this runs on every UpdateAI tick.
            if (s_alertedStates.TryGetValue(instanceId, out bool previousAlerted) && previousAlerted == isAlerted)
                return; // No change, skip update

            // The new state is recorded before the animator, bundle and asset lookups. If any of
            // them fails, the switch is not retried until the alert state flips again.
            s_alertedStates[instanceId] = isAlerted;

            // Get animator from character
            Animator animator = character.GetComponentInChildren<Animator>();
            if (animator == null)
                return;

            // Select controller based on state
            string controllerName = isAlerted 
                ? s_combatControllers[prefabName] 
                : s_normalControllers[prefabName];

            // Apply new controller while preserving state
            ApplyController(animator, controllerName);
        }

        /// <summary>
        /// Apply animation controller while preserving animator state and parameters
        /// </summary>
        private static void ApplyController(Animator animator, string controllerName)
        {
            if (animator == null || string.IsNullOrEmpty(controllerName))
                return;

            AssetBundle bundle = WildHorsesPlugin.GetAssetBundle(s_bundleName);
            if (bundle == null)
                return;

            RuntimeAnimatorController newController = bundle.LoadAsset<RuntimeAnimatorController>(controllerName);
            if (newController == null)
                return;

            // Store critical parameters before switching
            var currentParams = new System.Collections.Generic.Dictionary<string, object>();
            
            // Trigger parameters are not captured, so a trigger set before the swap does not carry
            // over.
            foreach (AnimatorControllerParameter param in animator.parameters)
            {
                switch (param.type)
                {
                    case AnimatorControllerParameterType.Float:
                        currentParams[param.name] = animator.GetFloat(param.name);
                        break;
                    case AnimatorControllerParameterType.Int:
                        currentParams[param.name] = animator.GetInteger(param.name);
                        break;
                    case AnimatorControllerParameterType.Bool:
                        currentParams[param.name] = animator.GetBool(param.name);
                        break;
                }
            }

            // Apply new controller
            animator.runtimeAnimatorController = newController;

            // Restore critical parameters
            foreach (var kvp in currentParams)
            {
                // Find parameter by name
                AnimatorControllerParameter param = null;
                foreach (AnimatorControllerParameter p in animator.parameters)
                {
                    if (p.name == kvp.Key)
                    {
                        param = p;
                        break;
                    }
                }
                // Parameters that the new controller does not define are skipped.
                if (param == null)
                    continue;
                // The value is unboxed as the new controller's parameter type. A name shared by
                // both controllers must have the same type in each, or the cast throws.
                switch (param.type)
                {
                    case AnimatorControllerParameterType.Float:
                        animator.SetFloat(kvp.Key, (float)kvp.Value);
                        break;
                    case AnimatorControllerParameterType.Int:
                        animator.SetInteger(kvp.Key, (int)kvp.Value);
                        break;
                    case AnimatorControllerParameterType.Bool:
                        animator.SetBool(kvp.Key, (bool)kvp.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Cleanup state tracking when creature is destroyed
        /// </summary>
        public static void CleanupCreature(Character character)
        {
            if (character == null)
                return;

            int instanceId = character.GetInstanceID();
            s_alertedStates.Remove(instanceId);
        }
    }

    /// <summary>
    /// Patch BaseAI.UpdateAI to update animation controller based on alarm state
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    public static class BaseAI_UpdateAI_Patch
    {
        private static void Postfix(BaseAI __instance)
        {
            if (__instance?.m_character == null)
                return;

            // This runs for every creature's AI. Creatures without registered controllers are
            // filtered out inside UpdateCombatController.
            Combat.UpdateCombatController(__instance.m_character);
        }
    }

    /// <summary>
    /// Patch Character.OnDestroy to cleanup state tracking
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDestroy")]
    public static class Character_OnDestroy_CombatCleanup_Patch
    {
        private static void Postfix(Character __instance)
        {
            Combat.CleanupCreature(__instance);
        }
    }
}
