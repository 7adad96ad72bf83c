using System.Collections;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using WildHorses.YAML;

namespace WildHorses.YAML.Utils;

/// <summary>
/// Reloads every config only on the first spawn; later respawns do nothing here.
/// </summary>
[HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
[HarmonyPriority(Priority.VeryLow)]
public static class Reload
{
    public static bool PlayerHasSpawned { get; internal set; } = false;
    public static bool IsInitialLoad { get; private set; } = false;

    [UsedImplicitly]
    private static void Postfix(bool ___m_firstSpawn)
    {
        if (___m_firstSpawn)
        {
            // Set before the reloads so they skip their success messages.
            IsInitialLoad = true;
            
            WildHorsesPlugin.ItemYaml?.ReloadAndApply();
            Attack.ReloadAndApply();
            Creature.ReloadAndApply();
            Piece.ReloadAndApply();
            Saddle.ReloadAndApply();
            Inventory.ReloadAndApply();
            
            Game.instance.StartCoroutine(DelayedEnableMessages());
        }
    }

    /// <summary>
    /// After 5 seconds, later reloads report success in the log.
    /// </summary>
    private static IEnumerator DelayedEnableMessages()
    {
        yield return new WaitForSeconds(5.0f);
        PlayerHasSpawned = true;
        IsInitialLoad = false;
    }
}
