using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace WildHorses.Tests;

/// <summary>The fixture's world is the server; a client world, started apart as another program, joins it.</summary>
[Collection("World")]
public class SyncTests
{
    [Fact]
    public void AServersSyncedSettingAndPublishedYamlReachAClientAndAreAppliedThere()
    {
        var range = Registration.Config.Range;
        var sleep = Registration.Config.ToggleSleep;
        (float Range, KeyboardShortcut Sleep) before = (range.Value, sleep.Value);
        string path = Path.Combine(ContentTests.Dir, "Creatures.yml"), text = File.ReadAllText(path);
        try
        {
            range.Value = 40f;
            sleep.Value = new KeyboardShortcut(KeyCode.K);
            // The edited file lacks a creature: when the world's item database wakes, the server adds
            // it, saves the file and publishes it.
            File.WriteAllText(path, Regex.Replace(text.Set("wh_horse_white_wild", "health", "777"), @"(?ms)^wh_horse_foal_ruby_wild:.*?\n(?=\S|\z)", ""));
            ObjectDB.instance.Awake();

            Assembly client = StartClient();
            Type config = client.GetType("WildHorses.Registration.Config")!;
            dynamic clientRange = config.GetProperty("Range")!.GetValue(null), clientSleep = config.GetProperty("ToggleSleep")!.GetValue(null);
            Assert.Equal(40f, (float)clientRange.Value);
            Assert.Equal("P", clientSleep.Value.MainKey.ToString());
            Assembly game = AssemblyLoadContext.GetLoadContext(client)!.Assemblies.Single(a => a.GetName().Name == "Game");
            dynamic prefab = ((dynamic)game.GetType("ZNetScene")!.GetField("instance")!.GetValue(null)).GetPrefab("wh_horse_white_wild");
            Assert.Equal(777f, (float)((dynamic)prefab.GetComponent(game.GetType("Humanoid"))).m_health);

            range.Value = 30f;
            Assert.Equal(30f, (float)clientRange.Value);
        }
        finally
        {
            (range.Value, sleep.Value) = before;
            File.WriteAllText(path, text);
            ContentTests.FirstSpawn();
        }
    }

    [Fact]
    public void ABadYamlFileLogsWhereItFailsAndKeepsThePreviousValues()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("wh_horse_white_wild");
        ContentTests.EditYaml("Creatures.yml", y => y.Set("wh_horse_white_wild", "health", "777"), () =>
        {
            ContentTests.FirstSpawn();
            string path = Path.Combine(ContentTests.Dir, "Creatures.yml"), bad = File.ReadAllText(path).Set("wh_horse_white_wild", "speed", "a: b");
            File.WriteAllText(path, bad);
            int line = bad.Substring(0, bad.IndexOf("speed: a: b", StringComparison.Ordinal)).Count(c => c == '\n') + 1;
            ContentTests.FirstSpawn();
            Assert.Contains(World.Log, l => l.Contains("Error loading creature config") && l.Contains($"(Line: {line}, Col: "));
            Assert.Equal(777f, prefab.GetComponent<Humanoid>().m_health);
            Assert.Equal(777f, YAML.Creature.GetConfig("wh_horse_white_wild").Health);
        });
    }

    /// <summary>Starts a client world in its own load context, as another program would run, and returns its plug-in.</summary>
    private static Assembly StartClient()
    {
        string role = Environment.GetEnvironmentVariable("WH_ROLE");
        Environment.SetEnvironmentVariable("WH_ROLE", "client");
        try { return NextStart.Run(Path.Combine(Paths.BepInExRootPath, "client-" + Guid.NewGuid().ToString("N"))); }
        finally { Environment.SetEnvironmentVariable("WH_ROLE", role); }
    }
}
