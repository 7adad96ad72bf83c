using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using WildHorses.YAML;

namespace WildHorses.YAML.Utils;

/// <summary>
/// Reloads every config on the first spawn; later respawns do nothing here. From then on a file
/// saved while the world runs is reloaded on its own, in the plug-in's next frame.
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
            Watch();
            
            Game.instance.StartCoroutine(DelayedEnableMessages());
        }
    }

    private static readonly Dictionary<string, Action> ReloadByFile = new()
    {
        ["Items.yml"] = () => WildHorsesPlugin.ItemYaml?.ReloadAndApply(),
        ["Attacks.yml"] = Attack.ReloadAndApply,
        ["Creatures.yml"] = Creature.ReloadAndApply,
        ["Pieces.yml"] = Piece.ReloadAndApply,
        ["Saddle.yml"] = Saddle.ReloadAndApply,
        ["Inventory.yml"] = Inventory.ReloadAndApply
    };

    /// <summary>Names of the files saved, noticed on the watcher's thread.</summary>
    private static readonly ConcurrentQueue<string> Saved = new();
    /// <summary>Each file's text as its last reload left it, so the plug-in's own writes start no new round.</summary>
    private static readonly Dictionary<string, string> Applied = new();
    private static FileSystemWatcher? _watcher;

    private static void Watch()
    {
        if (_watcher != null) return;
        _watcher = new FileSystemWatcher(Path.Combine(Paths.ConfigPath, "WelriDor", "WildHorses"), "*.yml");
        _watcher.Changed += (_, e) => Saved.Enqueue(e.Name!);
        _watcher.Created += (_, e) => Saved.Enqueue(e.Name!);
        _watcher.Renamed += (_, e) => Saved.Enqueue(e.Name!);
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// On the game's thread, each frame: reloads and applies each saved file whose text is not the
    /// one its last reload left.
    /// </summary>
    public static void ApplySaved()
    {
        while (Saved.TryDequeue(out string? name))
        {
            string path = Path.Combine(_watcher!.Path, name);
            if (!ReloadByFile.TryGetValue(name, out Action? reload) || !File.Exists(path)) continue;
            if (Applied.TryGetValue(name, out string? text) && text == File.ReadAllText(path)) continue;
            reload();
            Applied[name] = File.ReadAllText(path);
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
