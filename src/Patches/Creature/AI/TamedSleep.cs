using HarmonyLib;
using WildHorses.Registration;

namespace WildHorses.Patches.Creature.AI {
  [HarmonyPatch(typeof(Player))]
  public static class PlayerSleepPatch {
    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    public static void Update(Player __instance) {
      if (__instance == null || !__instance.m_nview.IsValid()) return;
      if (__instance.IsDead()) return;

      // Check for horse toggle command
      if (WildHorses.Registration.Config.ToggleSleep != null && ZInput.GetKeyDown(WildHorses.Registration.Config.ToggleSleep.Value.MainKey, true) && !WildHorses.Utils.UIInputBlocker.IsUIOpen()) {
        // Find the tameable character we're hovering over
        Character targetCharacter = null;

        // Only tamed creatures that Sleep handles can be toggled. The hovered object is tried
        // first, then the hovered creature.
        if (__instance.m_hovering != null && __instance.m_hovering.TryGetComponent<Character>(out var hoveredCharacter)) {
          if (hoveredCharacter.IsTamed() && Sleep.CanSleep(hoveredCharacter.gameObject)) {
            targetCharacter = hoveredCharacter;
          }
        }

        // Also check hovered creature
        if (targetCharacter == null && __instance.m_hoveringCreature != null) {
          if (__instance.m_hoveringCreature.IsTamed() && Sleep.CanSleep(__instance.m_hoveringCreature.gameObject)) {
            targetCharacter = __instance.m_hoveringCreature;
          }
        }

        if (targetCharacter != null) {
          // The state is read before toggling so the message names the new state. Nothing is shown
          // if the toggle did not change anything.
          bool wasAsleep = Sleep.IsAsleep(targetCharacter);
          bool actuallyToggled = Sleep.ToggleSleep(targetCharacter);
          if (actuallyToggled) {
            string newState = wasAsleep ? targetCharacter.m_name + " is now awake" : targetCharacter.m_name + " is now sleeping";
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, newState);
          }
        }
      }
    }
  }

  [HarmonyPatch(typeof(Tameable))]
  public static class TameableSleepPatch {
    [HarmonyPatch("Interact")]
    [HarmonyPrefix]
    public static bool Interact(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result) {
      // Check if this is a WildHorses sleeping creature
      if (__instance == null || __instance.m_character == null) return true;
      // Creatures that Sleep does not handle keep the normal Interact.
      if (!Sleep.CanSleep(__instance.gameObject)) return true;
      
      // Don't show messages during drag operations
      if (hold || alt) return true;

      // If the creature is asleep, prevent normal interaction and show message
      if (Sleep.IsAsleep(__instance.m_character)) {
        // Interacting with a sleeping creature is refused: the original method is skipped and
        // false is returned.
        user.Message(MessageHud.MessageType.Center, $"{__instance.m_character.m_name} is sleeping");
        __result = false;
        return false; // Skip the original Interact method
      }

      return true; // Continue with normal Interact
    }

    [HarmonyPatch("GetHoverText")]
    [HarmonyPostfix]
    public static void GetHoverText(Tameable __instance, ref string __result) {
      // Only modify hover text for our sleeping creatures
      if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
      if (__instance.m_character == null || !__instance.m_character.IsTamed()) return;
      if (!Sleep.CanSleep(__instance.gameObject)) return;

      // Matches these exact substrings, so the key hint is not appended twice.
      if (__result.Contains("sleep") || __result.Contains("Sleep") || __result.Contains("Wake")) return;

      string extraText = Sleep.IsAsleep(__instance.m_character) ? "Wake Up" : "Sleep";
      // "P" is only the text shown when no config entry exists.
      string toggleKey = WildHorses.Registration.Config.ToggleSleep != null ? WildHorses.Registration.Config.ToggleSleep.Value.MainKey.ToString() : "P";
      __result = __result + Localization.instance.Localize("\n[<color=yellow><b>" + toggleKey + "</b></color>] " + extraText);
    }
  }

  [HarmonyPatch(typeof(MonsterAI))]
  public static class MonsterAISleepPatch {
    [HarmonyPatch("Awake")]
    [HarmonyPostfix]
    public static void Awake(MonsterAI __instance) {
      if (__instance == null || __instance.m_character == null) return;

      // Only apply to WildHorses sleeping creatures
      if (!Sleep.CanSleep(__instance.gameObject)) return;

      // Persisted sleep is restored only for tamed creatures, when their AI starts.
      if (__instance.m_character.IsTamed()) {
        // Load persistent sleep state when AI starts
        Sleep.LoadSleepState(__instance.m_character);
      }
    }

    [HarmonyPatch("SetFollowTarget")]
    [HarmonyPostfix]
    public static void SetFollowTarget(MonsterAI __instance, UnityEngine.GameObject go) {
      if (__instance == null || __instance.m_character == null) return;

      // Only apply to WildHorses sleeping creatures
      if (!Sleep.CanSleep(__instance.gameObject)) return;

      // If setting a follow target and creature is asleep, wake them up
      if (go != null && Sleep.IsAsleep(__instance.m_character)) {
        Sleep.WakeUp(__instance.m_character, sendRpc: false);
      }
    }

    [HarmonyPatch("UpdateAI")]
    [HarmonyPrefix]
    public static bool UpdateAI(MonsterAI __instance, float dt, ref bool __result) {
      if (__instance == null || __instance.m_character == null) return true;

      // Only apply to WildHorses sleeping creatures
      if (!Sleep.CanSleep(__instance.gameObject)) return true;

      if (!__instance.m_character.IsTamed()) return true;

      // Check if creature is asleep or resting
      Rest restComponent = __instance.GetComponent<Rest>();
      // The resting check must come before the asleep check. While resting, m_sleeping is forced
      // false and the whole AI update is skipped, so Rest alone drives movement.
      if (restComponent != null && restComponent.IsResting()) {
        // Creature is resting - let rest behavior handle it completely
        __instance.m_sleeping = false;
        __instance.m_targetCreature = null;
        __instance.m_targetStatic = null;

        __result = false;
        return false; // Skip AI updates - rest behavior manages movement
      }

      bool isAsleep = Sleep.IsAsleep(__instance.m_character);
      // An asleep creature keeps m_sleeping set and has no targets. Returning false skips
      // MonsterAI.UpdateAI for this frame.
      if (isAsleep) {
        // Creature is asleep - skip all AI updates and force sleep state
        __instance.m_sleeping = true;
        __instance.m_targetCreature = null;
        __instance.m_targetStatic = null;

        __result = false;
        return false; // Skip rest of AI update
      }

      // Creature should be awake - don't override AI behavior
      if (__instance.m_sleeping) {
        __instance.m_sleeping = false;
        __instance.ResetPatrolPoint();

        if (__instance.m_character.m_body != null && __instance.m_character.m_body.isKinematic) {
          __instance.m_character.m_body.isKinematic = false;
          __instance.m_character.m_body.linearVelocity = UnityEngine.Vector3.zero;
        }
      }

      return true; // Continue normal AI behavior
    }
  }

  [HarmonyPatch(typeof(Character))]
  public static class CharacterSleepPatch {
    [HarmonyPatch("RPC_Damage")]
    [HarmonyPostfix]
    public static void OnDamage(Character __instance, HitData hit) {
      if (__instance == null) return;

      // Only apply to WildHorses sleeping creatures
      if (!Sleep.CanSleep(__instance.gameObject)) return;
      if (!__instance.IsTamed()) return;

      // Wake up when taking damage (this is a completely separate path from player interactions)
      if (Sleep.IsAsleep(__instance)) {
        Sleep.WakeUp(__instance, sendRpc: false);

        // Also wake up MonsterAI
        MonsterAI monsterAI = __instance.GetComponent<MonsterAI>();
        if (monsterAI != null) {
          monsterAI.m_sleeping = false;
          monsterAI.ResetPatrolPoint();

          if (__instance.m_body != null && __instance.m_body.isKinematic) {
            __instance.m_body.isKinematic = false;
            __instance.m_body.linearVelocity = UnityEngine.Vector3.zero;
          }
        }
      }
    }
  }
}
