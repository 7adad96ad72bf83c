/*
 * Lets the local player press a configured key to make their owned, tamed horses within range
 * start or stop following together, using one shared follow flag. A Player.Update postfix reads
 * the key and filters loaded characters down to owned horses of the listed prefabs. It then picks
 * the new flag and calls Tameable.Command only on horses whose follow state differs from it.
 * Holding Shift narrows this to the horse last mounted, which an AttachStart postfix records. A
 * ZNetScene.Awake postfix makes the prefabs commandable, and a Command postfix copies a directly
 * commanded horse's state into the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using WildHorses.Registration;
using WildHorses.Patches.Creature.Systems;
using UnityEngine;
using WildHorses.Utils;

namespace WildHorses.Patches.Creature.AI;

public static class Follow
{
    /// <summary>
    /// Seconds that must pass after a toggle before the key is read again; _lastToggleTime is only
    /// stamped once a command goes out, so rejected presses don't restart the wait.
    /// </summary>
    private const float ToggleCooldown = 1;

    private const string PLAYER_FOLLOW_ANIMATION_TRIGGER = "emote_comehere";
    private const string PLAYER_FOLLOW_SFX_PREFAB = "sfx_wh_player_whistle";
    private const string CREATURE_FOLLOW_ANIMATION_TRIGGER = "follow";
    private const string CREATURE_FOLLOW_SFX_PREFAB = "sfx_wh_horse_idle";

    /// <summary>
    /// Shared follow state for all owned horses. A plain press flips it, a Shift press derives it
    /// from one horse, and SyncFollowStatePatch overwrites it when a horse is commanded directly.
    /// </summary>
    private static bool _isFollowing;
    private static float _lastToggleTime;
    /// <summary>
    /// True only while the batch loop calls Tameable.Command, so SyncFollowStatePatch ignores those
    /// calls and neither resets _isFollowing nor plays per-horse effects.
    /// </summary>
    private static bool _isExecutingCommand;

    /// <summary>
    /// Plays the horse's follow trigger and a sound at its position, each gated by its own config
    /// entry; called only from SyncFollowStatePatch when a horse now has a follow target.
    /// </summary>
    private static void PlayCreatureFollowEffects(Character? character)
    {
        if (character == null) return;

        // A missing config entry counts as enabled.
        if (Config.CreatureFollowAnimation?.Value ?? true)
        {
            var animator = character.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                // Checked first so an animator controller without a "follow" parameter is skipped
                // instead of receiving an unknown trigger.
                if (HasAnimatorParameter(animator, CREATURE_FOLLOW_ANIMATION_TRIGGER))
                {
                    animator.SetTrigger(CREATURE_FOLLOW_ANIMATION_TRIGGER);
                }
            }
        }

        // Because ?? binds looser than !=, a present config entry decides alone; only when the
        // entry is missing does the existence of ZNetScene.instance decide.
        if (Config.CreatureFollowSound?.Value ?? ZNetScene.instance != null)
        {
            var sfxPrefab = ZNetScene.instance.GetPrefab(CREATURE_FOLLOW_SFX_PREFAB);
            if (sfxPrefab != null)
            {
                UnityEngine.Object.Instantiate(sfxPrefab, 
                    character.transform.position + Vector3.up, 
                    Quaternion.identity);
            }
        }
    }

    /// <summary>
    /// Linear scan of the controller's parameters, matching the name exactly and case-sensitively.
    /// </summary>
    private static bool HasAnimatorParameter(Animator animator, string paramName)
    {
        foreach (var param in animator.parameters)
        {
            if (param.name == paramName)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Called only when the batch command turns following on; the emote goes through the player's
    /// m_zanim.
    /// </summary>
    private static void PlayPlayerFollowEffects(Player? player)
    {
        if (player == null) return;

        if (Config.PlayerFollowAnimation?.Value ?? true)
        {
            player.m_zanim?.SetTrigger(PLAYER_FOLLOW_ANIMATION_TRIGGER);
        }

        PlayPlayerSoundEffect(player);
    }

    private static void PlayPlayerSoundEffect(Player? player)
    {
        if (player == null) return;

        // Same precedence as the creature sound gate: a present config value wins regardless of
        // ZNetScene.instance.
        if (Config.PlayerFollowSound?.Value ?? ZNetScene.instance != null)
        {
            var sfxPrefab = ZNetScene.instance.GetPrefab(PLAYER_FOLLOW_SFX_PREFAB);
            if (sfxPrefab != null)
            {
                UnityEngine.Object.Instantiate(sfxPrefab, 
                    player.transform.position + Vector3.up, 
                    Quaternion.identity);
            }
        }
    }
    
    /// <summary>
    /// ZDO id of the last listed horse the local player mounted. While it is None, Shift does not
    /// narrow the selection, though the Shift branch below still takes its state from the first
    /// horse in range.
    /// </summary>
    private static ZDOID _lastRiddenCreatureZDOID = ZDOID.None;
    
    /// <summary>
    /// Exact prefab names of the wild horse variants; the same list drives commandability,
    /// ownership filtering and mount tracking.
    /// </summary>
    private static readonly string[] CREATURE_PREFAB_NAMES = { "wh_horse_white_wild", "wh_horse_black_wild", "wh_horse_brown_wild", 
                                                               "wh_horse_gray_wild", "wh_horse_palomino_wild", "wh_horse_cosmic_wild", 
                                                               "wh_horse_ruby_wild" };
    
    /// <summary>
    /// Case-insensitive lookup, so a name differing only in letter case still matches.
    /// </summary>
    public static readonly HashSet<string> ValidCreatureNames = new HashSet<string>(CREATURE_PREFAB_NAMES, StringComparer.OrdinalIgnoreCase);

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class CommandablePatch
    {
        /// <summary>
        /// Runs after the scene registers its prefabs and sets m_commandable on each listed
        /// prefab's Tameable, so spawned copies pass the check in the batch loop; a name with no
        /// prefab or no Tameable is skipped.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            foreach (var creatureName in CREATURE_PREFAB_NAMES)
            {
                GameObject? prefab = ZNetScene.instance.GetPrefab(creatureName);
                if (prefab != null && prefab.TryGetComponent(out Tameable commandable))
                {
                    commandable.m_commandable = true;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class PlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's update reacts, at most once per cooldown: with the 1s
            // cooldown, a press 0.4s after a toggle is ignored.
            if (__instance != Player.m_localPlayer || Time.time - _lastToggleTime < ToggleCooldown)
            {
                return;
            }

            if (__instance.IsRiding())
            {
                return;
            }

            // An open chat, console, text field, menu, inventory, store, map or other blocking UI
            // stops the key, so typing never toggles follow.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible()) return;
            if (TextInput.IsVisible()) return;
            if (Menu.IsVisible()) return;
            if (InventoryGui.IsVisible()) return;
            if (StoreGui.IsVisible()) return;
            if (Minimap.IsOpen()) return;
            if (UIInputBlocker.IsUIOpen()) return;

            bool isKeyPressed = false;
            if (Config.FollowKey != null)
            {
                // Only the shortcut's main key is read; modifiers bound to it are not checked.
                isKeyPressed = ZInput.GetKeyDown(Config.FollowKey.Value.MainKey);
            }

            if (!isKeyPressed)
            {
                return;
            }

            // When the system is off, the press still shows a message but does not stamp the
            // cooldown.
            if (!(Config.Follow?.Value ?? true))
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, 
                    "Creature follow system is disabled");
                return;
            }

            bool shiftHeld = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
            
            string currentPlayerSteamId = Ownership.GetPlayerSteamId(__instance);
            var tamedCreatures = Character.GetAllCharacters()
                .Where(x => {
                    // The first pass keeps characters that have both Tameable and MonsterAI and
                    // whose ZDO has "tamed" set; a missing net view or ZDO counts as not tamed.
                    if (x != null && x.TryGetComponent<Tameable>(out _) && x.TryGetComponent<MonsterAI>(out _)) {
                        var zdo = x.m_nview?.GetZDO();
                        return zdo?.GetBool("tamed") == true;
                    }
                    return false;
                })
                .Where(x => {
                    // The second pass needs a non-empty stored owner id equal to the player's, and
                    // a prefab name that is listed as is or after removing "(Clone)".
                    var zdo = x.m_nview.GetZDO();
                    string creatureOwnerSteamId = zdo.GetString("tamed_owner_steamid", "");
                    string prefabName = global::Utils.GetPrefabName(x.gameObject);
                    bool isValidCreature = ValidCreatureNames.Contains(prefabName) || 
                                          ValidCreatureNames.Contains(prefabName.Replace("(Clone)", ""));
                    
                    return !string.IsNullOrEmpty(creatureOwnerSteamId) && 
                           creatureOwnerSteamId == currentPlayerSteamId &&
                           isValidCreature;
                })
                .ToList();
            
            // With Shift and a remembered mount, the list collapses to that one horse if it is
            // among the loaded owned horses; otherwise a message ends the press before any state
            // changes.
            if (shiftHeld && _lastRiddenCreatureZDOID != ZDOID.None) {
                var targetCreature = tamedCreatures.FirstOrDefault(x => 
                    x.m_nview?.GetZDO()?.m_uid == _lastRiddenCreatureZDOID);
                
                if (targetCreature != null) {
                    tamedCreatures = new List<Character> { targetCreature };
                } else {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, 
                        "Last ridden creature not found or out of range");
                    return;
                }
            }
            
            if (tamedCreatures.Count == 0)
            {
                // Only the wording depends on the Ownership setting; the filter above requires a
                // matching owner either way.
                if (Config.Ownership!.Value)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, 
                        "You don't own any tamed creatures");
                }
                else
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, 
                        "No tamed creatures found");
                }
                return;
            }

            // Range defaults to 75m and the check allows 5m extra: with 75, a horse at 79m counts
            // and one at 81m does not.
            float maxDistance = Config.Range?.Value ?? 75f;
            var creaturesInRange = tamedCreatures
                .Where(creature => {
                    var playerPos = __instance.transform.position;
                    var creaturePos = creature.transform.position;
                    float distance = Vector3.Distance(creaturePos, playerPos);
                    return distance <= maxDistance + 5f;
                })
                .ToList();

            if (creaturesInRange.Count == 0)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, 
                    $"No tamed creatures in range (max: {maxDistance}m). Total owned: {tamedCreatures.Count()}");
                return;
            }

            // A plain press flips the flag. With Shift, the flag becomes the opposite of the first
            // in-range horse's current state, so a following horse stops and an idle one starts;
            // without a MonsterAI the flag stays as it was.
            if (!shiftHeld)
            {
                _isFollowing = !_isFollowing;
            }
            else
            {
                var firstCreature = creaturesInRange.FirstOrDefault();
                if (firstCreature != null)
                {
                    var monsterAI = firstCreature.GetComponent<MonsterAI>();
                    if (monsterAI != null)
                    {
                        bool hasFollowTarget = monsterAI.GetFollowTarget() != null;
                        _isFollowing = !hasFollowTarget;
                    }
                }
            }
            _lastToggleTime = Time.time;

            string message = _isFollowing 
                ? $"Your creatures will now follow you ({creaturesInRange.Count()}/{tamedCreatures.Count()})"
                : $"Your creatures will no longer follow you ({creaturesInRange.Count()}/{tamedCreatures.Count()})";
            
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
            
            // The player's emote and whistle play only when following is being turned on.
            if (_isFollowing)
            {
                PlayPlayerFollowEffects(__instance);
            }

            // Raised around the loop so the Command postfix skips these calls.
            _isExecutingCommand = true;
            foreach (var creature in creaturesInRange)
            {
                var tameable = creature.GetComponent<Tameable>();
                var monsterAI = creature.GetComponent<MonsterAI>();
                
                // Only a commandable horse with a MonsterAI whose current state differs from the
                // target gets Tameable.Command, issued for the local player; horses already in the
                // wanted state are left alone.
                if (tameable != null && tameable.m_commandable && monsterAI != null)
                {
                    bool isFollowing = monsterAI.GetFollowTarget() != null;
                    bool shouldToggle = (isFollowing != _isFollowing);
                    if (shouldToggle)
                    {
                        tameable.Command(Player.m_localPlayer);
                    }
                }
            }
            _isExecutingCommand = false;
        }
    }
    
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Command))]
    private static class SyncFollowStatePatch
    {
        /// <summary>
        /// Outside the batch, commanding any "wh_" prefab copies its follow state after the command
        /// into _isFollowing, so the next plain press flips from there. Creature effects play only
        /// when the horse now follows.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            if (__instance == null) return;
            if (_isExecutingCommand) return;
            
            string prefabName = global::Utils.GetPrefabName(__instance.gameObject);
            // This prefix check is broader than the listed names: any prefab starting with "wh_"
            // qualifies.
            if (!prefabName.StartsWith("wh_"))
                return;
            
            var monsterAI = __instance.GetComponent<MonsterAI>();
            if (monsterAI != null)
            {
                bool hasFollowTarget = monsterAI.GetFollowTarget() != null;
                _isFollowing = hasFollowTarget;
                
                if (hasFollowTarget)
                {
                    PlayCreatureFollowEffects(__instance.GetComponent<Character>());
                }
            }
        }
    }
    
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
    private static class TrackLastRiddenCreaturePatch
    {
        /// <summary>
        /// After the local player attaches, this walks up from the attach point to a Character. If
        /// that is a listed horse with a valid ZDO, its id is stored for Shift-follow; other
        /// attachments leave the stored id unchanged.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            
            if (__instance.m_attachPoint == null)
                return;
                
            Character? character = __instance.m_attachPoint.GetComponentInParent<Character>();
            if (character == null)
                return;
            
            string prefabName = global::Utils.GetPrefabName(character.gameObject);
            if (!ValidCreatureNames.Contains(prefabName) && 
                !ValidCreatureNames.Contains(prefabName.Replace("(Clone)", "")))
                return;
            
            ZNetView? nview = character.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                ZDO? zdo = nview.GetZDO();
                if (zdo != null)
                {
                    _lastRiddenCreatureZDOID = zdo.m_uid;
                }
            }
        }
    }
}
