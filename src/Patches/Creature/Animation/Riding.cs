using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using WildHorses;
using WildHorses.Registration;

namespace WildHorses.Patches.Creature.Animation
{
    /// <summary>
    /// Provides riding animation functionality to change player animations when riding custom creatures.
    /// Supports per-creature custom animation controllers for unique riding visuals.
    /// </summary>
    public static class Riding
    {
        // Default animation controller name (vanilla)
        private const string DEFAULT_CONTROLLER_NAME = "Player_animator";
        
        // ZDO key for storing custom controller name on the creature
        public const string ZDO_RIDING_CONTROLLER = "WH_RidingController";
        
        // Configuration storage: prefabName -> controllerName
        private static readonly Dictionary<string, string> s_ridingControllers = new Dictionary<string, string>();
        
        // Store original animation controller per player for cleanup
        private static readonly Dictionary<int, RuntimeAnimatorController> s_originalControllers = new Dictionary<int, RuntimeAnimatorController>();
        
        // Store original saddle attach point offset per creature for cleanup
        private static readonly Dictionary<int, Vector3> s_originalAttachOffsets = new Dictionary<int, Vector3>();
        
        // Store original saddle attach point rotation per creature for cleanup
        private static readonly Dictionary<int, Vector3> s_originalAttachRotations = new Dictionary<int, Vector3>();
        
        // Bundle name constant
        private static readonly string s_bundleName = "wh_bundle";

        /// <summary>
        /// Register a custom riding animation controller for a specific creature prefab
        /// </summary>
        /// <param name="prefabName">Prefab name (e.g., "wh_horse_fjord")</param>
        /// <param name="controllerName">Name of custom animation controller in AssetBundle (e.g., "Player_animator_stallion")</param>
        public static void RegisterCustomRidingAnimation(string prefabName, string controllerName)
        {
            if (string.IsNullOrEmpty(prefabName) || string.IsNullOrEmpty(controllerName))
                return;

            s_ridingControllers[prefabName] = controllerName;
        }
        
        /// <summary>
        /// Determines the creature type from prefab name
        /// </summary>
        /// <param name="prefabName">Prefab name</param>
        /// <returns>Creature type (always "horse")</returns>
        private static string GetCreatureType(string prefabName)
        {
            // Default to horse if type cannot be determined
            if (prefabName.Contains("horse"))
                return "horse";
            return "horse";
        }

        /// <summary>
        /// Get custom riding animation controller name for a creature, or the default controller name if none is configured
        /// </summary>
        public static string GetCustomRidingController(GameObject creature)
        {
            if (creature == null)
                return DEFAULT_CONTROLLER_NAME;
            
            string prefabName = global::Utils.GetPrefabName(creature);
            if (string.IsNullOrEmpty(prefabName))
                return DEFAULT_CONTROLLER_NAME;

            // Check if custom riding animation is configured
            if (s_ridingControllers.TryGetValue(prefabName, out string controllerName))
                return controllerName;

            return DEFAULT_CONTROLLER_NAME;
        }

        /// <summary>
        /// Get animation set offset (position) for a creature
        /// </summary>
        private static Vector3 GetAnimationSetOffset(GameObject creature)
        {
            if (creature == null)
                return Vector3.zero;

            string prefabName = global::Utils.GetPrefabName(creature);
            string creatureType = GetCreatureType(prefabName);
            
            // Get saddle offset using YAML system
            var saddleConfig = YAML.Saddle.GetConfig(creatureType, prefabName);
            if (saddleConfig == null)
                return Vector3.zero;

            return new Vector3(saddleConfig.OffsetX, saddleConfig.OffsetY, saddleConfig.OffsetZ);
        }

        /// <summary>
        /// Get animation set rotation for a creature
        /// </summary>
        private static Vector3 GetAnimationSetRotation(GameObject creature)
        {
            if (creature == null)
                return Vector3.zero;

            string prefabName = global::Utils.GetPrefabName(creature);
            string creatureType = GetCreatureType(prefabName);
            
            // Get saddle offset using YAML system
            var saddleConfig = YAML.Saddle.GetConfig(creatureType, prefabName);
            if (saddleConfig == null)
                return Vector3.zero;

            return new Vector3(saddleConfig.RotationX, saddleConfig.RotationY, saddleConfig.RotationZ);
        }

        /// <summary>
        /// Apply position and rotation offset to saddle attach point based on custom animation set
        /// </summary>
        public static void ApplyPositionOffset(Sadle saddle)
        {
            if (saddle?.m_attachPoint == null)
                return;

            // Store original position and rotation if not already stored
            int instanceId = saddle.m_attachPoint.GetInstanceID();
            // The original transform is captured only on the first apply. Each later apply adds
            // the offset to that stored original, not to the current value, so repeated mounts do
            // not stack. Example: original y 1.2 and OffsetY 0.3 give 1.5 on every mount, never
            // 1.8.
            if (!s_originalAttachOffsets.ContainsKey(instanceId))
            {
                s_originalAttachOffsets[instanceId] = saddle.m_attachPoint.localPosition;
                s_originalAttachRotations[instanceId] = saddle.m_attachPoint.localEulerAngles;
            }

            // Apply position offset
            GameObject creature = saddle.m_character?.gameObject;
            Vector3 positionOffset = creature != null ? GetAnimationSetOffset(creature) : Vector3.zero;
            saddle.m_attachPoint.localPosition = s_originalAttachOffsets[instanceId] + positionOffset;

            // Apply rotation offset
            Vector3 rotationOffset = creature != null ? GetAnimationSetRotation(creature) : Vector3.zero;
            // Euler angles are added per axis. Example: original (0, 90, 0) plus RotationY 15
            // gives (0, 105, 0).
            saddle.m_attachPoint.localEulerAngles = s_originalAttachRotations[instanceId] + rotationOffset;
        }

        /// <summary>
        /// Restore saddle attach point to original position and rotation
        /// </summary>
        public static void RestorePositionOffset(Sadle saddle)
        {
            if (saddle?.m_attachPoint == null)
                return;

            int instanceId = saddle.m_attachPoint.GetInstanceID();
            
            // Restore original position
            if (s_originalAttachOffsets.TryGetValue(instanceId, out Vector3 originalOffset))
            {
                saddle.m_attachPoint.localPosition = originalOffset;
                // Removing the entry lets the next mount capture the attach point afresh.
                s_originalAttachOffsets.Remove(instanceId);
            }

            // Restore original rotation
            if (s_originalAttachRotations.TryGetValue(instanceId, out Vector3 originalRotation))
            {
                saddle.m_attachPoint.localEulerAngles = originalRotation;
                s_originalAttachRotations.Remove(instanceId);
            }
        }

        /// <summary>
        /// Apply custom animation controller to player when riding a creature
        /// </summary>
        /// <param name="creature">The creature being ridden</param>
        /// <param name="player">The player instance to modify (null = use Player.m_localPlayer)</param>
        public static bool ApplyCustomAnimationController(GameObject creature, Player player = null)
        {
            if (creature == null)
                return false;

            // Use provided player or fall back to local player
            Player targetPlayer = player ?? Player.m_localPlayer;
            if (targetPlayer == null)
                return false;

            string controllerName = GetCustomRidingController(creature);
            // A creature with no registered controller, or one registered as "Player_animator", is
            // left on the default animator, and no original is stored.
            if (controllerName == DEFAULT_CONTROLLER_NAME)
                return false; // No custom controller, use default

            // Get animator from player
            Animator animator = targetPlayer.GetComponentInChildren<Animator>();
            if (animator == null)
                return false;

            // Get custom controller from AssetBundle
            AssetBundle bundle = WildHorsesPlugin.GetAssetBundle(s_bundleName);
            if (bundle == null)
                return false;

            RuntimeAnimatorController customController = bundle.LoadAsset<RuntimeAnimatorController>(controllerName);
            if (customController == null)
                return false;

            // Store original controller for this player if not already stored
            int playerId = targetPlayer.GetInstanceID();
            // The original is stored only once per player. If a second apply arrives while an
            // override is active, the true original is kept for restore rather than the override.
            if (!s_originalControllers.ContainsKey(playerId))
            {
                s_originalControllers[playerId] = animator.runtimeAnimatorController;
            }

            // Create override controller to preserve all clips except riding-specific ones
            AnimatorOverrideController overrideController = new AnimatorOverrideController(animator.runtimeAnimatorController);
            
            // Build list of clips available in custom controller
            Dictionary<string, AnimationClip> customClips = new Dictionary<string, AnimationClip>();
            foreach (AnimationClip clip in customController.animationClips)
            {
                customClips[clip.name] = clip;
            }
            
            // Apply override: use custom clip if it exists, otherwise keep original
            foreach (AnimationClip originalClip in animator.runtimeAnimatorController.animationClips)
            {
                if (customClips.TryGetValue(originalClip.name, out AnimationClip customClip))
                {
                    // Custom controller has this clip - use it
                    overrideController[originalClip] = customClip;
                }
                // If not in custom controller, leave it as original (isn't being replaced)
            }
            
            // Apply override controller
            animator.runtimeAnimatorController = overrideController;

            // Store custom controller name on the ridden creature's ZDO so all clients can see it
            // Use the sadle's character (creature), not the player's ZNetView (which doesn't have the sadle ZDO)
            if (targetPlayer == Player.m_localPlayer)
            {
                Sadle sadle = targetPlayer.m_doodadController as Sadle;
                if (sadle != null && sadle.m_character != null)
                {
                    ZNetView creatureNetView = sadle.m_character.GetComponent<ZNetView>();
                    if (creatureNetView != null && creatureNetView.IsValid())
                    {
                        creatureNetView.GetZDO().Set(ZDO_RIDING_CONTROLLER, controllerName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Restore original player animation controller
        /// </summary>
        /// <param name="creature">The creature being ridden (for clearing ZDO)</param>
        /// <param name="player">The player instance to restore (null = use Player.m_localPlayer)</param>
        public static void RestoreOriginalController(GameObject creature, Player player = null)
        {
            Player targetPlayer = player ?? Player.m_localPlayer;
            if (targetPlayer == null)
                return;

            int playerId = targetPlayer.GetInstanceID();
            // With no stored original, nothing was overridden, so the animator and the creature's
            // ZDO are left untouched.
            if (!s_originalControllers.TryGetValue(playerId, out RuntimeAnimatorController originalController))
                return;

            // Get animator
            Animator animator = targetPlayer.GetComponentInChildren<Animator>();
            if (animator == null)
                return;

            // Restore original controller
            animator.runtimeAnimatorController = originalController;
            s_originalControllers.Remove(playerId);

            // Reset animation parameters to prevent stuck state after dismounting
            // These parameters may be left in riding state if dismount happens during animation transition
            animator.SetBool("wakeup", false);
            animator.SetFloat("forward_speed", 0f);
            animator.SetFloat("sideway_speed", 0f);
            animator.SetBool("onGround", true);

            // Update visual equipment to ensure proper state after dismount
            VisEquipment visEq = targetPlayer.GetComponent<VisEquipment>();
            if (visEq != null)
            {
                visEq.UpdateEquipmentVisuals();
            }

            // Clear custom controller name from the creature's ZDO
            if (targetPlayer == Player.m_localPlayer && creature != null)
            {
                ZNetView creatureNetView = creature.GetComponent<ZNetView>();
                if (creatureNetView != null && creatureNetView.IsValid())
                {
                    // The key is overwritten with an empty value, not removed.
                    creatureNetView.GetZDO().Set(ZDO_RIDING_CONTROLLER, "");
                }
            }
        }
    }

    /// <summary>
    /// Patch for mounting to apply custom animations (owner only)
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "RPC_RequestRespons")]
    public static class Sadle_RPC_RequestRespons_Patch
    {
        /// <summary>
        /// Prefix to apply position offset BEFORE DoAttach positions the player
        /// </summary>
        private static bool Prefix(Sadle __instance, long sender, bool granted)
        {
            // The prefix runs only for granted responses. It shifts the attach point before the
            // original method runs, so the attach logic places the player at the offset position.
            if (!granted || Player.m_localPlayer == null)
                return true; // Continue with original method

            // Only apply when riding animations are enabled
            if (!Config.RidingAnimations.Value || __instance.m_character == null)
                return true;

            // Apply position and rotation offsets BEFORE DoAttach
            Riding.ApplyPositionOffset(__instance);

            return true; // Continue with original method
        }
        
        /// <summary>
        /// Postfix to apply animation controller AFTER mounting completes
        /// </summary>
        private static void Postfix(Sadle __instance, long sender, bool granted)
        {
            // Mirrors the prefix checks, so the controller is applied only when the offsets were
            // applied.
            if (!granted || Player.m_localPlayer == null)
                return;

            if (!Config.RidingAnimations.Value || __instance.m_character == null)
                return;

            // Apply custom animation controller
            bool applied = Riding.ApplyCustomAnimationController(__instance.m_character.gameObject);
            // The broadcast is sent only when an override was actually applied. ZNetView.Everybody
            // includes this client, and the handler ignores the local player.
            if (applied && Player.m_localPlayer.m_nview != null && Player.m_localPlayer.m_nview.IsValid())
            {
                // Get the controller name that was applied
                string controllerName = Riding.GetCustomRidingController(__instance.m_character.gameObject);
                
                // Broadcast controller name to all clients in one RPC
                Player.m_localPlayer.m_nview.InvokeRPC(ZNetView.Everybody, "WH_ApplyRidingController", controllerName);
            }
        }
    }

    /// <summary>
    /// Patch for dismounting to restore original animation (owner only)
    /// </summary>
    [HarmonyPatch(typeof(Player), "AttachStop")]
    public static class Player_AttachStop_Patch
    {
        /// <summary>
        /// Postfix to restore animation controller after dismounting
        /// </summary>
        private static void Postfix(Player __instance)
        {
            // The sitting and attached flags are reset before the config check, so they are
            // cleared even with riding animations disabled and for any mount.
            if (__instance == null || !__instance.IsPlayer())
                return;

            // Reset animation states EVERY time we dismount (any creature)
            // This prevents stuck sitting/attached states from interrupted mounts
            if (__instance.m_animator != null)
            {
                __instance.m_animator.SetBool("sitting", false);
                __instance.m_animator.SetBool("attached", false);
            }

            if (!Config.RidingAnimations.Value)
                return;

            // Get sadle doodad controller (riding system)
            if (__instance.m_doodadController == null)
                return;

            // If the current doodad controller is not a Sadle, no offset or controller restore
            // happens.
            Sadle sadle = __instance.m_doodadController as Sadle;
            if (sadle?.m_character == null)
                return;

            // Restore original saddle attach point position if using custom animations
            Riding.RestorePositionOffset(sadle);

            // Restore original controller
            Riding.RestoreOriginalController(sadle.m_character.gameObject, __instance);

            // Clear controller name for all clients
            if (__instance.m_nview != null && __instance.m_nview.IsValid())
            {
                // Sent even when no custom controller was applied. Receivers with no stored
                // original for this player return without changes.
                __instance.m_nview.InvokeRPC(ZNetView.Everybody, "WH_RestoreRidingController");
            }
        }
    }

    /// <summary>
    /// Register RPC handler for custom riding animations
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_RegisterRPC_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance.m_nview == null)
                return;

            // Register RPC to apply custom riding animation for another player
            __instance.m_nview.Register<string>("WH_ApplyRidingController", RPC_ApplyRidingController);
            
            // Register RPC to restore default riding animation for another player
            __instance.m_nview.Register("WH_RestoreRidingController", RPC_RestoreRidingController);
        }

        /// <summary>
        /// RPC callback to apply custom riding animation for another player
        /// </summary>
        private static void RPC_ApplyRidingController(long sender, string controllerName)
        {
            // Find the player who owns this RPC call
            Player senderPlayer = null;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player.m_nview != null && player.m_nview.GetZDO().m_uid.UserID == sender)
                {
                    senderPlayer = player;
                    break;
                }
            }
            
            // The local player already applied or restored its own controller before broadcasting,
            // so it is skipped here.
            if (senderPlayer == null || senderPlayer == Player.m_localPlayer)
                return;
            
            // Find sadle doodad controller to get creature
            var sadleControllers = UnityEngine.Object.FindObjectsByType<Sadle>(FindObjectsSortMode.None);
            Sadle mount = null;
            float nearest = 5.0f;
            foreach (Sadle sadle in sadleControllers)
            {
                if (sadle == null || sadle.m_character == null)
                    continue;
                
                // Check if this is the sender's mount by checking position
                float distance = Vector3.Distance(senderPlayer.transform.position, sadle.transform.position);
                // The mount is located by proximity: the nearest saddle within 5 m of the sender.
                if (distance < nearest)
                {
                    mount = sadle;
                    nearest = distance;
                }
            }
            // Apply the custom riding animation configured for this creature
            if (mount != null)
                Riding.ApplyCustomAnimationController(mount.m_character.gameObject, senderPlayer);
        }
        
        /// <summary>
        /// RPC callback to restore default riding animation for another player
        /// </summary>
        private static void RPC_RestoreRidingController(long sender)
        {
            // Find the player who owns this RPC call
            Player senderPlayer = null;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player.m_nview != null && player.m_nview.GetZDO().m_uid.UserID == sender)
                {
                    senderPlayer = player;
                    break;
                }
            }
            
            if (senderPlayer == null || senderPlayer == Player.m_localPlayer)
                return;
            
            // Restore default animation
            Riding.RestoreOriginalController(null, senderPlayer);
        }
    }
}
