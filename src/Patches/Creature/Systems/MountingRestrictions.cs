/*
 * Stops a player from mounting a saddled creature while standing well above it, through a
 * high-priority Harmony prefix on Sadle.Interact. The prefix finds the creature that owns the
 * saddle and compares vertical positions. If the player is more than 1.5 units higher, mounting is
 * cancelled. For the local player, a centre-screen message is also shown and an angry reaction is
 * played. Reactions come from a static table keyed by prefab name with the "(Clone)" suffix
 * removed. Each entry names an animator trigger, a sound prefab and a visual-effect prefab, and
 * empty entries are skipped.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace WildHorses.Patches.Creature.Systems;

[HarmonyPatch]
public static class MountingRestrictions {
    /// <summary>
    /// An empty string in any property skips that part of the reaction.
    /// </summary>
    private class AngryReaction {
        public string AnimationTrigger { get; set; }
        public string SoundEffect { get; set; }
        public string VisualEffect { get; set; }
    }

    /// <summary>
    /// Keys are prefab names without the "(Clone)" suffix; creatures not listed get no reaction.
    /// Every entry leaves VisualEffect empty, so only the stomp animation and the alert sound play.
    /// </summary>
    private static readonly Dictionary<string, AngryReaction> s_angryReactions = new() {
        ["wh_horse_white_wild"] = new AngryReaction {
            AnimationTrigger = "attack_stomp",
            SoundEffect = "sfx_wh_horse_alerted",
            VisualEffect = ""
        },
        ["wh_horse_black_wild"] = new AngryReaction {
            AnimationTrigger = "attack_stomp",
            SoundEffect = "sfx_wh_horse_alerted",
            VisualEffect = ""
        },
        ["wh_horse_gray_wild"] = new AngryReaction {
            AnimationTrigger = "attack_stomp",
            SoundEffect = "sfx_wh_horse_alerted",
            VisualEffect = ""
        },
        ["wh_horse_brown_wild"] = new AngryReaction {
            AnimationTrigger = "attack_stomp",
            SoundEffect = "sfx_wh_horse_alerted",
            VisualEffect = ""
        },
        ["wh_horse_palomino_wild"] = new AngryReaction {
            AnimationTrigger = "attack_stomp",
            SoundEffect = "sfx_wh_horse_alerted",
            VisualEffect = ""
        },
        ["wh_horse_cosmic_wild"] = new AngryReaction {
            AnimationTrigger = "attack_stomp",
            SoundEffect = "sfx_wh_horse_alerted",
            VisualEffect = ""
        },
        ["wh_horse_ruby_wild"] = new AngryReaction {
            AnimationTrigger = "attack_stomp",
            SoundEffect = "sfx_wh_horse_alerted",
            VisualEffect = ""
        },

    };

    /// <summary>
    /// Removes a single trailing "(Clone)", which is 7 characters. For example,
    /// "wh_horse_gray_wild(Clone)" becomes "wh_horse_gray_wild". Any other name is returned
    /// unchanged.
    /// </summary>
    private static string GetCreaturePrefabName(GameObject gameObject) {
        string name = gameObject.name;
        if (name.EndsWith("(Clone)")) {
            name = name.Substring(0, name.Length - 7);
        }
        return name;
    }

    private static void TriggerAngryReaction(Character creature) {
        string prefabName = GetCreaturePrefabName(creature.gameObject);
        
        if (!s_angryReactions.TryGetValue(prefabName, out var reaction)) {
            return;
        }

        // Trigger animation
        if (!string.IsNullOrEmpty(reaction.AnimationTrigger)) {
            // The first Animator found in the hierarchy receives the trigger. If none exists, the
            // step does nothing.
            var animator = creature.GetComponentInChildren<Animator>();
            animator?.SetTrigger(reaction.AnimationTrigger);
        }

        // Play sound effect
        if (!string.IsNullOrEmpty(reaction.SoundEffect)) {
            // The sound is played by spawning its prefab at the creature's centre. It is skipped
            // when the scene or the prefab cannot be found.
            var soundPrefab = ZNetScene.instance?.GetPrefab(reaction.SoundEffect);
            if (soundPrefab != null) {
                UnityEngine.Object.Instantiate(soundPrefab, creature.GetCenterPoint(), Quaternion.identity);
            }
        }

        // Instantiate visual effect
        if (!string.IsNullOrEmpty(reaction.VisualEffect)) {
            var vfxPrefab = ZNetScene.instance?.GetPrefab(reaction.VisualEffect);
            if (vfxPrefab != null) {
                UnityEngine.Object.Instantiate(vfxPrefab, creature.GetCenterPoint(), Quaternion.identity);
            }
        }
    }

    /// <summary>
    /// VeryHigh priority makes this prefix run before lower-priority prefixes on Sadle.Interact.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
    [HarmonyPriority(Priority.VeryHigh)]
    public static class PreventMountingFromOnTop {
        private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt) {
            // Repeat and alternate interactions bypass the height check entirely.
            if (repeat | alt) return true;

            // Get the player who's trying to mount
            var player = character as Player;
            // Only players are checked; other Humanoids mount as usual.
            if (player == null) return true;

            // Get the creature that owns this sadle
            var creature = __instance.GetComponentInParent<Character>();
            if (creature == null) return true;

            // Calculate height difference - if player is higher than creature, block mounting
            float heightDifference = player.transform.position.y - creature.transform.position.y;
            
            // Allow mounting if player is at the same level or slightly higher 
            if (heightDifference > 1.5f) {
                // Mounting is blocked for any player over the limit, but the message and reaction
                // happen only on the local player's client.
                if (player == Player.m_localPlayer) {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, 
                        "You can't mount from on top! Get down first!");
                    TriggerAngryReaction(creature); // Trigger angry response
                }
                return false; // Block the mounting
            }

            return true; // Allow mounting
        }

}
}
