using System.IO;
using BepInEx;
using UnityEngine;

namespace Example;

/// <summary>
/// The host's part, as the game and BepInEx play it, and no more: BepInEx's paths point at a
/// folder, the plug-in is loaded as BepInEx loads it, then the world starts and the local player
/// spawns.
/// </summary>
public static class Host
{
    public static Console Console { get; private set; }

    public static void Start(string root)
    {
        Paths.SetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        Chainloader.Load(typeof(WildHorses.WildHorsesPlugin).Assembly);
        StartWorld();
    }

    /// <summary>
    /// The game's start: the network, the scene with its prefabs, the item database, the HUD and
    /// the console wake in that order, then the first spawn of the local player.
    /// </summary>
    private static void StartWorld()
    {
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        var scene = main.AddComponent<ZNetScene>();
        var db = main.AddComponent<ObjectDB>();
        var game = main.AddComponent<Game>();
        GameContent.FillWorld(scene, db, game);
        main.AddComponent<AudioMan>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<EnemyHud>();
        main.AddComponent<InventoryGui>();
        main.AddComponent<Chat>();
        main.SetActive(true);

        Console = new GameObject("Console").AddComponent<Console>();
        new GameObject("Main Camera").AddComponent<GameCamera>();
        Game.instance.RequestRespawn(0f);
        Engine.Step();
    }

    /// <summary>Types a line into the game console, then lets the world run a few frames.</summary>
    public static void Type(string line)
    {
        Console.InputText(line);
        Engine.Step(5);
    }
}
