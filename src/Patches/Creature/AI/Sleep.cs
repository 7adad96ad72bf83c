/*
 * Keeps a sleep flag for tamed horses in each creature's ZDO, so every client reads the same
 * value, and drives animation, AI and physics from it. PutToSleep and WakeUp write the flag and
 * apply the matching trigger, MonsterAI sleep flag and rigidbody freeze. ToggleSleep picks between
 * them from the stored flag. A separate manual-wakeup flag marks wakes forced on a resting
 * creature, and Init must run before CanSleep accepts the listed prefabs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using WildHorses.Registration;
using UnityEngine;
using WildHorses.Utils;

namespace WildHorses.Patches.Creature.AI;

public static class Sleep
{
    private const string k_WakeupTrigger = "wakeup";
    private const string k_SleepTrigger = "sleep";
    /// <summary>
    /// Both keys are stable string hashes, so every client addresses the same ZDO fields.
    /// </summary>
    private static readonly int s_SleepKey = "wh_sleeping".GetStableHashCode();
    private static readonly int s_ManualWakeupKey = "RestBehavior_ManualWakeup".GetStableHashCode();
    /// <summary>
    /// Filled by Init or RegisterCreature; as a set, registering a name twice has no effect.
    /// </summary>
    private static readonly HashSet<string> s_SleepableCreatures = new HashSet<string>();

    public static void Init()
    {
        RegisterCreature("wh_horse_black_wild");
        RegisterCreature("wh_horse_white_wild");
        RegisterCreature("wh_horse_brown_wild");
        RegisterCreature("wh_horse_gray_wild");
        RegisterCreature("wh_horse_palomino_wild");
        RegisterCreature("wh_horse_cosmic_wild");
        RegisterCreature("wh_horse_ruby_wild");
    }

    public static void RegisterCreature(string prefabName)
    {
        s_SleepableCreatures.Add(prefabName);
    }

    public static bool CanSleep(GameObject gameObject)
    {
        if (gameObject == null) return false;
        
        // Needs an exact prefab-name match; empty or unregistered names return false.
        string prefabName = global::Utils.GetPrefabName(gameObject);
        return !string.IsNullOrEmpty(prefabName) && s_SleepableCreatures.Contains(prefabName);
    }

    public static bool IsAsleep(Character character)
    {
        if (character == null || character.m_nview == null || !character.m_nview.IsValid())
            return false;
            
        // Reads the shared flag, which counts as false if it was never set.
        return character.m_nview.GetZDO().GetBool(s_SleepKey);
    }

    public static bool PutToSleep(Character character)
    {
        if (character == null || character.m_nview == null || !character.m_nview.IsValid())
            return false;

        if (!character.IsTamed())
            return false;

        // Ownership is claimed so this client may write the ZDO, and it is kept afterwards.
        if (!character.m_nview.IsOwner())
            character.m_nview.ClaimOwnership();

        ZDO zdo = character.m_nview.GetZDO();
        zdo.Set(s_SleepKey, true);

        // The sleep trigger is sent only by the animation owner.
        if (character.m_zanim != null && character.m_zanim.IsOwner())
        {
            character.m_zanim.SetTrigger(k_SleepTrigger);
        }

        MonsterAI monsterAI = character.GetComponent<MonsterAI>();
        if (monsterAI != null)
        {
            monsterAI.m_sleeping = true;
            
            // Velocity is zeroed and the body made kinematic so a sleeping horse doesn't drift.
            // This happens only when a MonsterAI exists, and an already kinematic body is left
            // alone.
            if (character.m_body != null && !character.m_body.isKinematic)
            {
                character.m_body.linearVelocity = Vector3.zero;
                character.m_body.isKinematic = true;
            }
        }
        
        return true;
    }

    public static bool WakeUp(Character character, bool isManualWakeup = false, bool sendRpc = true)
    {
        if (character == null || character.m_nview == null || !character.m_nview.IsValid())
            return false;

        if (!character.IsTamed())
            return false;

        ZDO zdo = character.m_nview.GetZDO();
        // The owner is saved so a client that had to claim ownership to write the flags hands it
        // back at the end.
        long previousOwner = zdo.GetOwner();
        bool wasOwner = character.m_nview.IsOwner();
        
        if (!wasOwner)
        {
            character.m_nview.ClaimOwnership();
        }
        
        zdo.Set(s_SleepKey, false);
        
        // A manual wakeup also sets the manual flag and calls Rest.PlayerOverride.
        if (isManualWakeup)
        {
            zdo.Set(s_ManualWakeupKey, true);
            
            Rest restBehavior = character.GetComponent<Rest>();
            if (restBehavior != null)
            {
                restBehavior.PlayerOverride();
            }
        }

        character.m_zanim.SetTrigger(k_WakeupTrigger);
        
        MonsterAI monsterAI = character.GetComponent<MonsterAI>();
        if (monsterAI != null)
        {
            monsterAI.m_sleeping = false;
            monsterAI.ResetPatrolPoint();
            
            // Undoes the freeze from PutToSleep.
            if (character.m_body != null && character.m_body.isKinematic)
            {
                character.m_body.isKinematic = false;
                character.m_body.linearVelocity = Vector3.zero;
            }

            // Re-applies the existing follow target after the AI is reset.
            if (monsterAI.m_follow != null)
            {
                monsterAI.SetFollowTarget(monsterAI.m_follow);
            }
        }
        
        // Restores the earlier owner if this client claimed it above.
        if (!wasOwner)
        {
            zdo.SetOwner(previousOwner);
        }
        
        return true;
    }

    public static bool ToggleSleep(Character character)
    {
        if (character == null || character.m_nview == null || !character.m_nview.IsValid())
            return false;

        if (!character.IsTamed())
            return false;

        bool isCurrentlyAsleep = IsAsleep(character);
        
        // A sleeping horse whose Rest component reports resting is woken as a manual wakeup;
        // otherwise the wakeup is a normal one.
        if (isCurrentlyAsleep)
        {
            Rest restBehavior = character.GetComponent<Rest>();
            if (restBehavior != null && restBehavior.IsResting())
            {
                return WakeUp(character, true);
            }
            
            return WakeUp(character);
        }
        else
        {
            // Going to sleep first clears any earlier manual-wakeup mark.
            character.m_nview.GetZDO().Set(s_ManualWakeupKey, false);
            return PutToSleep(character);
        }
    }

    /// <summary>
    /// For a registered, tamed horse whose flag is set, only the sleep animation trigger is
    /// replayed; AI and physics are not touched here.
    /// </summary>
    public static void LoadSleepState(Character character)
    {
        if (character == null || !CanSleep(character.gameObject))
            return;

        if (!character.IsTamed())
            return;

        bool isAsleep = IsAsleep(character);

        if (isAsleep)
            character.m_zanim.SetTrigger(k_SleepTrigger);
    }
}
