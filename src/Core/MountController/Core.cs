using UnityEngine;

using CreatureMapping = WildHorses.Registration.Mapping.Creature;

namespace WildHorses.Core.MountController {
  /// <summary>
  /// Decides which creatures WildHorses manages and which may fly.
  /// </summary>
  public static class Core {
    private static readonly string ModPrefix = "WildHorses";

    /// <summary>
    /// Generates a unique RPC method name with mod prefix to avoid conflicts
    /// </summary>
    public static string GetRpcName(string baseName) {
      // For example, "Sync" becomes "WildHorses_Sync", keeping it distinct from other handlers
      // using the same base name.
      return $"{ModPrefix}_{baseName}";
    }

    /// <summary>
    /// Determines if a creature should be managed by WildHorses
    /// </summary>
    public static bool ShouldManageCreature(GameObject creature) {
      if (creature == null) return false;

      // Clean up prefab name by removing Unity clone suffix
      string prefabName = creature.name.Replace("(Clone)", "").Trim();

      // Check against managed creatures list
      return CreatureMapping.ManagedCreatures.Contains(prefabName);
    }

    /// <summary>
    /// Determines if a creature should be managed by WildHorses
    /// </summary>
    public static bool ShouldManageCreature(Sadle instance) {
      // Null when either the saddle or its MonsterAI is missing.
      if (instance?.m_monsterAI == null) return false;
      return ShouldManageCreature(instance.m_monsterAI.gameObject);
    }

    /// <summary>
    /// Determines if a flying creature type is allowed airborne mode
    /// </summary>
    public static bool IsFlyingCreature(string prefabName) {
      // Expects an already cleaned prefab name; no suffix is stripped here.
      return CreatureMapping.FlyingCreatures.Contains(prefabName);
    }
  }
}
