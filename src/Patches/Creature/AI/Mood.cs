/*
 * Derives a mood label for "wh_" prefabs and shows it in place of the tameable status string. A
 * pet is stored as the time of a successful plain interaction, keyed by the Tameable's instance
 * id, and the entry is dropped when the character is destroyed. GetMoodState checks its conditions
 * in a fixed priority, and the first match wins.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WildHorses.Registration;

namespace WildHorses.Patches.Creature.AI;

public static class Mood
{
    private const float HappyDuration = 10f;
    
    public enum MoodState
    {
        Content,
        Happy,
        Hurt,
        Angry,
        Scared,
        Suspicious
    }
    
    /// <summary>
    /// Keyed by Tameable instance id, which identifies the object only while it exists; hence the
    /// removal on destroy.
    /// </summary>
    private static readonly Dictionary<int, float> _lastPetTimes = new Dictionary<int, float>();
    
    public static MoodState GetMoodState(Character character)
    {
        if (character == null) return MoodState.Content;
        
        Tameable tameable = character.GetComponent<Tameable>();
        MonsterAI monsterAI = character.GetComponent<MonsterAI>();
        
        // Below half health gives Hurt even if the horse was just petted. Next, a pet within
        // HappyDuration (10s) gives Happy, then being alerted gives Angry, then having a target
        // gives Suspicious.
        if (character.GetHealthPercentage() < 0.5f) return MoodState.Hurt;
        
        if (tameable != null && _lastPetTimes.TryGetValue(tameable.GetInstanceID(), out float lastPet))
        {
            if (Time.time - lastPet < HappyDuration) return MoodState.Happy;
        }
        
        if (monsterAI != null && monsterAI.IsAlerted()) return MoodState.Angry;
        if (monsterAI != null && monsterAI.HaveTarget()) return MoodState.Suspicious;
        
        return MoodState.Content;
    }
    
    public static string GetMoodText(MoodState mood)
    {
        return mood switch
        {
            MoodState.Happy => "Happy",
            MoodState.Hurt => "Hurt",
            MoodState.Angry => "Angry",
            MoodState.Scared => "Scared",
            MoodState.Suspicious => "Suspicious",
            _ => "Content"
        };
    }
    
    [HarmonyPatch(typeof(Tameable))]
    public static class TameableMoodPatches
    {
        [HarmonyPatch("GetStatusString")]
        [HarmonyPostfix]
        public static void GetStatusString_Postfix(Tameable __instance, ref string __result)
        {
            if (__instance == null || __instance.m_character == null) return;
            
            string prefabName = global::Utils.GetPrefabName(__instance.gameObject);
            // For "wh_" prefabs the game's status string is replaced entirely by the mood word.
            if (!prefabName.StartsWith("wh_")) return;
            
            MoodState mood = GetMoodState(__instance.m_character);
            __result = GetMoodText(mood);
        }
        
        [HarmonyPatch("Interact")]
        [HarmonyPostfix]
        public static void Interact_Postfix(Tameable __instance, bool __result, bool hold, bool alt)
        {
            // Only a successful interaction that is neither a hold nor the alternate action counts
            // as petting; each pet just refreshes the stored time.
            if (!__result || hold || alt) return;
            if (__instance == null) return;
            
            string prefabName = global::Utils.GetPrefabName(__instance.gameObject);
            if (!prefabName.StartsWith("wh_")) return;
            
            _lastPetTimes[__instance.GetInstanceID()] = Time.time;
        }
    }
    
    [HarmonyPatch(typeof(Character))]
    public static class CharacterMoodPatches
    {
        [HarmonyPatch("OnDestroy")]
        [HarmonyPostfix]
        public static void OnDestroy_Postfix(Character __instance)
        {
            if (__instance == null) return;
            
            // Removes the entry under the Tameable id, the same key used when petting.
            Tameable tameable = __instance.GetComponent<Tameable>();
            if (tameable != null)
            {
                _lastPetTimes.Remove(tameable.GetInstanceID());
            }
        }
    }
}
