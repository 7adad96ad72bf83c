using System.IO;
using BepInEx;
using UnityEngine;

namespace Example;

/// <summary>
/// The host's part, as the game and BepInEx play it, and no more: BepInEx's paths point at a
/// folder, the plug-in is loaded as BepInEx loads it, then the world starts.
/// </summary>
public static class Host
{
    public static Console Console { get; private set; }

    public static void Start(string root)
    {
        Paths.SetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        Chainloader.Load(typeof(WildHorses.WildHorsesPlugin).Assembly);

        Console = new GameObject("Console").AddComponent<Console>();
        Engine.Step();
    }

    /// <summary>Types a line into the game console, then lets the world run a few frames.</summary>
    public static void Type(string line)
    {
        Console.InputText(line);
        Engine.Step(5);
    }
}
