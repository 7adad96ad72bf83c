/*
 * Runs a server and a client in one process: the fixture world is the server, and StartClient
 * starts a second world from a fresh BepInEx root in its own load context with WH_ROLE set to
 * client. The first test changes two settings and five YAML files on the server, starts a session
 * so the server publishes them, then reads the client's values through reflection and dynamic,
 * since the client's types are not the test's types. It then changes values while both run and
 * waits for them on the client; its finally block writes back the saved files and starts a session
 * again. The second test loads a broken file and checks the earlier values stay.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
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
        // The text of each file is saved before any edit so the finally block can write it back
        // unchanged.
        string[] files = { "Creatures.yml", "Attacks.yml", "Items.yml", "Saddle.yml", "Inventory.yml" };
        var texts = files.ToDictionary(f => f, f => File.ReadAllText(Path.Combine(ContentTests.Dir, f)));
        try
        {
            // Range is a synchronized entry and ToggleSleep a local one, so the client should take
            // 40 but keep its own P.
            range.Value = 40f;
            sleep.Value = new KeyboardShortcut(KeyCode.K);
            ContentTests.EditFile("Creatures.yml", y => y.Set("wh_horse_white_wild", "health", "777"));
            ContentTests.EditFile("Attacks.yml", y => y.Set("wh_horse_white_wild_kick", "blunt", "44"));
            ContentTests.EditFile("Items.yml", y => y.Set("wh_horse_saddle", "weight", "12"));
            ContentTests.EditFile("Saddle.yml", y => y.Set("horse", "offset_z", "0.2"));
            ContentTests.EditFile("Inventory.yml", y => y.Set("wh_horse_white_wild", "width", "5"));
            // The server reads its files at the start of a session and publishes each one.
            ContentTests.FirstSpawn();

            // The client starts only after FirstSpawn, so the server already holds the edited
            // settings and files when the client joins.
            Assembly client = StartClient();
            Type config = client.GetType("WildHorses.Registration.Config")!;
            dynamic clientRange = config.GetProperty("Range")!.GetValue(null), clientSleep = config.GetProperty("ToggleSleep")!.GetValue(null);
            Assert.Equal(40f, (float)clientRange.Value);
            Assert.Equal("P", clientSleep.Value.MainKey.ToString());
            // The client's own copy of Game is needed; the test's ZNetScene type would read the
            // server's instance.
            Assembly game = AssemblyLoadContext.GetLoadContext(client)!.Assemblies.Single(a => a.GetName().Name == "Game");
            dynamic prefab = ((dynamic)game.GetType("ZNetScene")!.GetField("instance")!.GetValue(null)).GetPrefab("wh_horse_white_wild");
            Assert.Equal(777f, (float)((dynamic)prefab.GetComponent(game.GetType("Humanoid"))).m_health);
            // Attack damages and item weight are read from the shared data of the item's ItemDrop
            // in the client's ObjectDB.
            dynamic Shared(string item) => ((dynamic)((dynamic)game.GetType("ObjectDB")!.GetField("instance")!.GetValue(null)).GetItemPrefab(item)
                .GetComponent(game.GetType("ItemDrop"))).m_itemData.m_shared;
            Assert.Equal((44f, 12f), ((float)Shared("wh_horse_white_wild_kick").m_damages.m_blunt, (float)Shared("wh_horse_saddle").m_weight));
            dynamic Yaml(string type, params object[] args) => client.GetType("WildHorses.YAML." + type)!.GetMethod("GetConfig")!.Invoke(null, args);
            // The offset was set on the "horse" entry and is read here for the black wild horse,
            // so that entry covers it on the client.
            Assert.Equal((0.2f, 5), ((float)Yaml("Saddle", "horse", "wh_horse_black_wild").OffsetZ, (int)Yaml("Inventory", "wh_horse_white_wild").Width));

            range.Value = 30f;
            // The synced value is checked at once, with no frame stepped between the change and
            // the check.
            Assert.Equal(30f, (float)clientRange.Value);
            // Saved on the server while both run: the server reloads it and the client applies it.
            ContentTests.EditFile("Creatures.yml", y => y.Set("wh_horse_white_wild", "speed", "11"));
            // A saved file reaches the client only after frames run, so the test steps until the
            // client's prefab shows the new speed.
            ContentTests.StepUntil(() => (float)((dynamic)prefab.GetComponent(game.GetType("Character"))).m_speed == 11f);
            Assert.Equal(11f, (float)((dynamic)prefab.GetComponent(game.GetType("Character"))).m_speed);
        }
        finally
        {
            (range.Value, sleep.Value) = before;
            // Each file gets back its saved text, and FirstSpawn reloads and publishes them again
            // so later tests in the collection start from those values.
            foreach (var text in texts) File.WriteAllText(Path.Combine(ContentTests.Dir, text.Key), text.Value);
            ContentTests.FirstSpawn();
        }
    }

    [Fact]
    public void ABadYamlFileLogsWhereItFailsAndKeepsThePreviousValues()
    {
        // The prefab is fetched before the edits, so the same object is checked after the failed
        // load.
        GameObject prefab = ZNetScene.instance.GetPrefab("wh_horse_white_wild");
        ContentTests.EditYaml("Creatures.yml", y => y.Set("wh_horse_white_wild", "health", "777"), () =>
        {
            ContentTests.FirstSpawn();
            // Setting the value to "a: b" produces the line "speed: a: b", which YAML rejects
            // because a mapping value cannot start another mapping on the same line.
            string path = Path.Combine(ContentTests.Dir, "Creatures.yml"), bad = File.ReadAllText(path).Set("wh_horse_white_wild", "speed", "a: b");
            File.WriteAllText(path, bad);
            // Lines are counted from one: with 12 newlines before the bad text, line is 13, which
            // the log message must name.
            int line = bad.Substring(0, bad.IndexOf("speed: a: b", StringComparison.Ordinal)).Count(c => c == '\n') + 1;
            ContentTests.FirstSpawn();
            Assert.Contains(World.Log, l => l.Contains("Error loading creature config") && l.Contains($"(Line: {line}, Col: "));
            // Both the prefab and the loaded config keep 777 from the last good load.
            Assert.Equal(777f, prefab.GetComponent<Humanoid>().m_health);
            Assert.Equal(777f, YAML.Creature.GetConfig("wh_horse_white_wild").Health);
        });
    }

    /// <summary>Starts a client world in its own load context, as another program would run, and returns its plug-in.</summary>
    private static Assembly StartClient()
    {
        // The old WH_ROLE is put back in finally so the fixture world keeps its role; if it was
        // unset, setting null removes the variable again.
        string role = Environment.GetEnvironmentVariable("WH_ROLE");
        Environment.SetEnvironmentVariable("WH_ROLE", "client");
        // A new folder name from a GUID for each call gives every client its own config folder
        // under the BepInEx root.
        try { return NextStart.Run(Path.Combine(Paths.BepInExRootPath, "client-" + Guid.NewGuid().ToString("N"))); }
        finally { Environment.SetEnvironmentVariable("WH_ROLE", role); }
    }
}
