using HarmonyLib;
using UnityEngine;

namespace WildHorses.Patches.Creature.AI {
  /// <summary>
  /// Applies only to tamed creatures whose prefab starts with "wh_". While ridden, staying or
  /// following, alerts, fleeing, enemy search and target updates are blocked unless the creature
  /// was hurt in the last 5 s, its rider in the last 3 s, or (when following) the followed player
  /// in the last 5 s. Fire avoidance is blocked in these modes regardless. Tamed creatures in none
  /// of these modes behave normally.
  /// </summary>
  [HarmonyPatch]
  public static class TamedAI {
    private const float ATTACK_REACTION_WINDOW = 5f;
    private const float RIDER_ATTACK_REACTION_WINDOW = 3f;

    // Helper method to identify WildHorses creatures by prefix
    private static bool IsOurCreature(MonsterAI monsterAI) {
      if (monsterAI == null) return false;

      string prefabName = global::Utils.GetPrefabName(monsterAI.gameObject);
      // The prefix check is case-sensitive.
      return prefabName.StartsWith("wh_");
    }

    // Check if a tamed creature is currently being ridden
    private static bool IsBeingRidden(MonsterAI monsterAI, Tameable tameable) {
      if (tameable == null || tameable.m_saddle == null) return false;
      return tameable.m_saddle.HaveValidUser();
    }

    // Check if a tamed creature is in stay mode (no follow target and stay set)
    private static bool IsInStayMode(MonsterAI monsterAI) {
      // When horse has follow target, it's not in stay mode
      var followTarget = monsterAI.GetFollowTarget();
      if (followTarget != null) return false;

      // Check the stay flag in ZDO
      var nview = monsterAI.GetComponent<ZNetView>();
      if (nview == null || !nview.IsValid()) return false;

      var zdo = nview.GetZDO();
      if (zdo == null) return false;

      // The "patrol" key in ZDO typically determines stay vs follow mode
      return zdo.GetBool(ZDOVars.s_patrol, false);
    }

    // Check if horse has a follow target (in follow mode)
    private static bool IsInFollowMode(MonsterAI monsterAI) {
      return monsterAI.GetFollowTarget() != null;
    }

    // Check if the follow target (player) was recently damaged
    private static bool WasOwnerRecentlyAttacked(MonsterAI monsterAI) {
      var followTarget = monsterAI.GetFollowTarget();
      if (followTarget == null) return false;

      var player = followTarget.GetComponent<Player>();
      if (player == null) return false;

      // Use reflection to access Player's private field
      var timeSinceHurt = Traverse.Create(player).Field("m_timeSinceHurt").GetValue<float>();

      // Allow reaction if player was hurt recently
      return timeSinceHurt < ATTACK_REACTION_WINDOW;
    }

    // Check if the tamed creature was recently attacked
    private static bool WasRecentlyAttacked(MonsterAI monsterAI) {
      var timeSinceHurt = Traverse.Create(monsterAI).Field("m_timeSinceHurt").GetValue<float>();

      // Allow reaction if the creature was hurt recently
      if (timeSinceHurt < ATTACK_REACTION_WINDOW) {
        return true;
      }

      // Also check if rider was attacked (for mounted horses)
      var tameable = monsterAI.GetComponent<Tameable>();
      if (tameable != null && tameable.m_saddle != null && tameable.m_saddle.HaveValidUser()) {
        var rider = GetRider(tameable);
        if (rider != null) {
          var riderTimeSinceHurt = Traverse.Create(rider).Field("m_timeSinceHurt").GetValue<float>();
          // The rider window (3 s) is shorter than the creature's own (5 s).
          if (riderTimeSinceHurt < RIDER_ATTACK_REACTION_WINDOW) return true;
        }
      }

      return false;
    }

    // Get the rider from a tamed creature
    private static Player GetRider(Tameable tameable) {
      if (tameable == null || tameable.m_saddle == null) return null;

      var nview = tameable.m_saddle.GetComponentInParent<ZNetView>();
      if (nview == null || !nview.IsValid()) return null;

      var zdo = nview.GetZDO();
      if (zdo == null) return null;

      // Get the current user ID
      var userID = zdo.GetLong(ZDOVars.s_user, 0);
      if (userID == 0) return null;

      // Find the player with this user ID
      var players = Player.GetAllPlayers();
      foreach (var player in players) {
        // Matched against the user ID in each player's ZDOID; null if no loaded player matches.
        if (player.GetZDOID().UserID == userID) {
          return player;
        }
      }

      return null;
    }

    // Tamed creatures keep running their normal AI update; alerts are filtered by the patches below
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    [HarmonyPrefix]
    private static bool UpdateAI_Prefix(MonsterAI __instance, float dt, ref bool __result) {
      if (!IsOurCreature(__instance)) return true;
      if (!__instance.m_character.IsTamed()) return true; // Only target tamed creatures

      var tameable = __instance.GetComponent<Tameable>();
      if (tameable == null) return true;

      return true;
    }

    // Completely block the SetAlerted method for tamed creatures that don't have a reason to be alert
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetAlerted))]
    [HarmonyPrefix]
    private static bool SetAlerted_Prefix(MonsterAI __instance, bool alert) {
      if (!IsOurCreature(__instance)) return true;
      if (!__instance.m_character.IsTamed()) return true; // Only target tamed creatures

      // If the creature is trying to become alerted
      if (alert) {
        var tameable = __instance.GetComponent<Tameable>();
        bool isBeingRidden = tameable != null && IsBeingRidden(__instance, tameable);
        bool isInStayMode = IsInStayMode(__instance);
        bool isInFollowMode = IsInFollowMode(__instance);

        // Check if they have a reason to be alert (any reaction configured)
        if (isBeingRidden || isInStayMode || isInFollowMode) {
          bool wasRecentlyAttacked = WasRecentlyAttacked(__instance);

          // For follow mode, also check owner attacks
          if (isInFollowMode && !wasRecentlyAttacked) {
            wasRecentlyAttacked = WasOwnerRecentlyAttacked(__instance);
          }

          // Only allow alert if recently attacked
          if (!wasRecentlyAttacked) {
            // Skipping SetAlerted leaves the alert state unchanged.
            return false; // Block the alert completely - they don't have a reaction for this case
          }
        }
      }

      return true; // Allow the original method to run
    }

    // Block the Flee method for tamed creatures without a reason to be alert
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Flee))]
    [HarmonyPrefix]
    private static bool Flee_Prefix(BaseAI __instance, ref bool __result) {
      // Only MonsterAI instances are filtered; other BaseAI types always run the original.
      var monsterAI = __instance as MonsterAI;
      if (monsterAI == null) return true;
      if (!IsOurCreature(monsterAI)) return true;
      if (!__instance.m_character.IsTamed()) return true; // Only target tamed creatures

      var tameable = __instance.GetComponent<Tameable>();
      bool isBeingRidden = tameable != null && IsBeingRidden(monsterAI, tameable);
      bool isInStayMode = IsInStayMode(monsterAI);
      bool isInFollowMode = IsInFollowMode(monsterAI);

      // Only allow fleeing if they have a reason to be alert
      if (isBeingRidden || isInStayMode || isInFollowMode) {
        bool wasRecentlyAttacked = WasRecentlyAttacked(monsterAI);

        // For follow mode, also check owner attacks
        if (isInFollowMode && !wasRecentlyAttacked) {
          wasRecentlyAttacked = WasOwnerRecentlyAttacked(monsterAI);
        }

        if (!wasRecentlyAttacked) {
          // False reports that the creature did not flee.
          __result = false; // Block fleeing - they don't have a reason to flee
          return false;
        }
      }

      return true;
    }

    // Block the AvoidFire method for tamed creatures without a reason to be alert
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.AvoidFire))]
    [HarmonyPrefix]
    private static bool AvoidFire_Prefix(BaseAI __instance, ref bool __result) {
      var monsterAI = __instance as MonsterAI;
      if (monsterAI == null) return true;
      if (!IsOurCreature(monsterAI)) return true;
      if (!__instance.m_character.IsTamed()) return true; // Only target tamed creatures

      var tameable = __instance.GetComponent<Tameable>();
      bool isBeingRidden = tameable != null && IsBeingRidden(monsterAI, tameable);
      bool isInStayMode = IsInStayMode(monsterAI);
      bool isInFollowMode = IsInFollowMode(monsterAI);

      // Block fire avoidance while ridden, staying or following
      if (isBeingRidden || isInStayMode || isInFollowMode) {
        __result = false; // Block fire avoidance
        return false;
      }

      return true;
    }

    // Block the FindEnemy method for tamed creatures without a reason to be alert
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
    [HarmonyPrefix]
    private static bool FindEnemy_Prefix(BaseAI __instance, ref Character __result) {
      var monsterAI = __instance as MonsterAI;
      if (monsterAI == null) return true;
      if (!IsOurCreature(monsterAI)) return true;
      if (!__instance.m_character.IsTamed()) return true; // Only target tamed creatures

      var tameable = __instance.GetComponent<Tameable>();
      bool isBeingRidden = tameable != null && IsBeingRidden(monsterAI, tameable);
      bool isInStayMode = IsInStayMode(monsterAI);
      bool isInFollowMode = IsInFollowMode(monsterAI);

      // Only allow enemy finding if they have a reason to be alert
      if (isBeingRidden || isInStayMode || isInFollowMode) {
        bool wasRecentlyAttacked = WasRecentlyAttacked(monsterAI);

        // For follow mode, also check owner attacks
        if (isInFollowMode && !wasRecentlyAttacked) {
          wasRecentlyAttacked = WasOwnerRecentlyAttacked(monsterAI);
        }

        if (!wasRecentlyAttacked) {
          // Null reports that no enemy was found.
          __result = null; // Block enemy finding - they don't have a reason to look for enemies
          return false;
        }
      }

      return true;
    }

    // Additional patch to prevent target updates for conditional-reaction creatures
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    [HarmonyPrefix]
    private static bool UpdateTarget_Prefix(MonsterAI __instance) {
      if (!IsOurCreature(__instance)) return true;
      if (!__instance.m_character.IsTamed()) return true; // Only target tamed creatures

      var tameable = __instance.GetComponent<Tameable>();
      bool isBeingRidden = tameable != null && IsBeingRidden(__instance, tameable);
      bool isInStayMode = IsInStayMode(__instance);
      bool isInFollowMode = IsInFollowMode(__instance);

      // If in conditional reaction mode, only allow targeting if recently attacked
      if (isBeingRidden || isInStayMode || isInFollowMode) {
        bool wasRecentlyAttacked = WasRecentlyAttacked(__instance);

        // For follow mode, also check owner attacks
        if (isInFollowMode && !wasRecentlyAttacked) {
          wasRecentlyAttacked = WasOwnerRecentlyAttacked(__instance);
        }

        if (!wasRecentlyAttacked) {
          // Skipping UpdateTarget leaves the current target as it was.
          return false; // Skip target updates - they don't have a reason to target enemies
        }
      }

      return true;
    }
  }
}
