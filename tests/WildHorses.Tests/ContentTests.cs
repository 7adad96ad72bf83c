/*
 * Checks the plug-in's YAML-driven content: creatures, attack items, saddle items, seat offsets,
 * container sizes and pieces. Each must be registered, written to its file in the plug-in's config
 * folder, and any edited value must reach prefabs, live objects and config lookups. Most edits go
 * through EditYaml, which writes the changed text, runs the checks, then writes the original text
 * back and calls FirstSpawn. FirstSpawn triggers a session's first spawn by setting Game's private
 * m_firstSpawn flag around RequestRespawn, which reloads every file. YamlEdit rewrites one
 * indented key under a named entry, so the tests depend on that layout. The last test saves files
 * while the world runs and waits for the reloads with StepUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WildHorses.Tests;

[Collection("World")]
public class ContentTests
{
    /// <summary>
    /// Seven colours. Every creature, foal and attack name checked below is built from them.
    /// </summary>
    private static readonly string[] Colours = { "white", "black", "gray", "brown", "palomino", "cosmic", "ruby" };
    /// <summary>
    /// Six effect keys, in the same order as the six config properties compared at the end of the
    /// creature test.
    /// </summary>
    private static readonly string[] Effects = { "rest_start_sfx", "rest_start_vfx", "rest_end_sfx", "rest_end_vfx", "respawn_sfx", "respawn_vfx" };
    internal static string Dir => Path.Combine(Paths.ConfigPath, "WelriDor", "WildHorses");

    [Fact]
    public void CreaturesAreRegisteredAndAnEditedValueReachesPrefabAndLiveHorsesAtTheFirstSpawn()
    {
        Scene.Clear();
        // Fourteen names: the adult and the foal of each colour.
        var names = Colours.SelectMany(c => new[] { $"wh_horse_{c}_wild", $"wh_horse_foal_{c}_wild" }).ToList();
        string yaml = File.ReadAllText(Path.Combine(Dir, "Creatures.yml"));
        Assert.All(names, n => Assert.NotNull(ZNetScene.instance.GetPrefab(n)));
        // The leading newline makes each match a top-level key at the start of a line, not part of
        // a longer line.
        Assert.All(names, n => Assert.Contains($"\n{n}:", yaml));
        // The spawner list is found by its GameObject's name and keyed by spawner name.
        // ToDictionary would throw on a duplicate name.
        var spawns = GameObject.Find("WildHorses Spawns").GetComponent<SpawnSystemList>().m_spawners.ToDictionary(s => s.m_name);
        // Exactly one spawner per creature and foal, with no extra ones.
        Assert.Equal(names.OrderBy(n => n), spawns.Keys.OrderBy(n => n));
        Assert.All(spawns.Values, s => Assert.False(s.m_enabled));
        // Three default values checked at once: brown's and cosmic's spawn chances and black's
        // spawn distance.
        Assert.Equal((100f, 0.1f, 1f), (spawns["wh_horse_brown_wild"].m_spawnChance, spawns["wh_horse_cosmic_wild"].m_spawnChance, spawns["wh_horse_black_wild"].m_spawnDistance));
        GameObject prefab = ZNetScene.instance.GetPrefab("wh_horse_white_wild");
        Assert.Equal((600f, 1800f), (prefab.GetComponent<Tameable>().m_fedDuration, prefab.GetComponent<Tameable>().m_tamingTime));
        Assert.Equal(15, prefab.GetComponent<MonsterAI>().m_consumeItems.Count);
        var drops = prefab.GetComponent<CharacterDrop>().m_drops;
        // Assert.Single fails unless the white horse drops exactly one item, and returns that
        // drop.
        var tar = Assert.Single(drops);
        Assert.Equal(("Tar", 1, 2, 0f), (tar.m_prefab.name, tar.m_amountMin, tar.m_amountMax, tar.m_chance));

        // This horse is spawned before the edit, so the checks inside show that a reload also
        // updates horses that already exist.
        Character live = Scene.Spawn("wh_horse_white_wild", Vector3.forward * 3);
        // The drops value is written as an inline YAML map giving Tar an amount range of 2 to 3
        // and a 0.5 chance.
        EditYaml("Creatures.yml", y => y.Set("wh_horse_white_wild", "health", "777").Set("wh_horse_white_wild", "name", "Snowy")
            .Set("wh_horse_white_wild", "speed", "7").Set("wh_horse_white_wild", "fed_duration", "300").Set("wh_horse_white_wild", "swim_depth", "1.5")
            .Set("wh_horse_white_wild", "drops", "{Tar: {amount: {min: 2, max: 3}, drop_chance: 0.5}}")
            .SetAll("wh_horse_white_wild", Effects.Select(k => (k, "fx_" + k))), () =>
        {
            FirstSpawn();
            Assert.Equal((777f, 7f, 300f, 1.5f), (prefab.GetComponent<Humanoid>().m_health, prefab.GetComponent<Character>().m_speed, prefab.GetComponent<Tameable>().m_fedDuration, prefab.GetComponent<Character>().m_swimDepth));
            Assert.Equal((777f, 7f, 300f), (((Humanoid)live).m_health, live.m_speed, live.GetComponent<Tameable>().m_fedDuration));
            Assert.Equal(("Snowy", "Snowy"), (prefab.GetComponent<Character>().m_name, live.m_name));
            tar = Assert.Single(prefab.GetComponent<CharacterDrop>().m_drops);
            Assert.Equal(("Tar", 2, 3, 0.5f), (tar.m_prefab.name, tar.m_amountMin, tar.m_amountMax, tar.m_chance));
            var config = YAML.Creature.GetConfig("wh_horse_white_wild");
            Assert.Equal(Effects.Select(k => "fx_" + k), new[] { config.RestStartSFX, config.RestStartVFX, config.RestEndSFX, config.RestEndVFX, config.RespawnSFX, config.RespawnVFX });
        });
        // After EditYaml restored the file and reloaded it, health is back to 250, so the restore
        // really takes effect.
        Assert.Equal(250f, prefab.GetComponent<Humanoid>().m_health);
        // An empty drops section leaves the prefab's drops as they are.
        prefab.GetComponent<CharacterDrop>().m_drops = drops;
        Scene.Clear();
    }

    [Fact]
    public void AttacksAreItemsAndAnEditedValueReachesTheItemAndThePerAttackCosts()
    {
        var names = Colours.SelectMany(c => new[] { $"wh_horse_{c}_wild_kick", $"wh_horse_{c}_wild_stomp" }).ToList();
        string yaml = File.ReadAllText(Path.Combine(Dir, "Attacks.yml"));
        Assert.All(names, n => Assert.NotNull(ObjectDB.instance.GetItemPrefab(n)));
        Assert.All(names, n => Assert.Contains($"\n{n}:", yaml));

        // The shared item data is read once. Reading the same object after the reload shows the
        // reload writes into the existing item data.
        var shared = ObjectDB.instance.GetItemPrefab("wh_horse_white_wild_kick").GetComponent<ItemDrop>().m_itemData.m_shared;
        EditYaml("Attacks.yml", y => y.Set("wh_horse_white_wild_kick", "blunt", "44").Set("wh_horse_white_wild_kick", "attack_stamina", "9")
            .SetAll("wh_horse_white_wild_kick", new[] { ("ai_attack_range", "3.5"), ("ai_attack_range_min", "0.5"), ("ai_attack_interval", "4"), ("ai_attack_max_angle", "45") })
            .Set("wh_horse_white_wild_kick", "stamina", "12")
            .Set("wh_horse_white_wild_kick", "cooldown", "1.5"), () =>
        {
            FirstSpawn();
            Assert.Equal((44f, 9f), (shared.m_damages.m_blunt, shared.m_attack.m_attackStamina));
            Assert.Equal((3.5f, 0.5f, 4f, 45f), (shared.m_aiAttackRange, shared.m_aiAttackRangeMin, shared.m_aiAttackInterval, shared.m_aiAttackMaxAngle));
            // Stamina cost and cooldown per attack come from the YAML lookup, not from the item.
            Assert.Equal((12f, 1.5f), (YAML.Attack.GetAttackStaminaCost("wh_horse_white_wild_kick"), YAML.Attack.GetAttackCooldown("wh_horse_white_wild_kick")));
        });
        // Defaults after the restore: 30 blunt and 15 attack stamina.
        Assert.Equal((30f, 15f), (shared.m_damages.m_blunt, shared.m_attack.m_attackStamina));
    }

    [Fact]
    public void SaddleItemsAreRegisteredWithRecipesAndAnEditedItemIsApplied()
    {
        // Single throws unless exactly one recipe makes the item.
        Recipe Recipe(string item) => ObjectDB.instance.m_recipes.Single(r => r.m_item.name == item);
        // Resources are joined as name plus amount, for example "LeatherScraps10" for 10 leather
        // scraps.
        Assert.Equal(("piece_workbench", 2, "LeatherScraps10 DeerHide4 Wood4"), (Recipe("wh_horse_saddle").m_craftingStation.name,
            Recipe("wh_horse_saddle").m_minStationLevel, string.Join(" ", Recipe("wh_horse_saddle").m_resources.Select(r => r.m_resItem.name + r.m_amount))));
        Assert.Equal("forge", Recipe("wh_horse_saddle_armor").m_craftingStation.name);
        Assert.Contains("\nwh_horse_saddle_armor:", File.ReadAllText(Path.Combine(Dir, "Items.yml")));

        var shared = ObjectDB.instance.GetItemPrefab("wh_horse_saddle").GetComponent<ItemDrop>().m_itemData.m_shared;
        // The file's "Forge" station value is resolved to the station prefab named "forge".
        EditYaml("Items.yml", y => y.Set("wh_horse_saddle", "weight", "12").Set("wh_horse_saddle", "LeatherScraps", "6")
            .Set("wh_horse_saddle", "crafting_station", "Forge"), () =>
        {
            FirstSpawn();
            Assert.Equal(12f, shared.m_weight);
            Assert.Equal("forge", Recipe("wh_horse_saddle").m_craftingStation.name);
            Assert.Equal(6, Recipe("wh_horse_saddle").m_resources.Single(r => r.m_resItem.name == "LeatherScraps").m_amount);
        });
        Assert.Equal((10f, "piece_workbench"), (shared.m_weight, Recipe("wh_horse_saddle").m_craftingStation.name));

        // A description with a colon and a hash is read back as written after the file is saved.
        EditYaml("Items.yml", y => y.Set("wh_horse_saddle", "description", "\"Rides: well #1\"").Set("wh_horse_saddle", "weight", ""), () =>
        {
            ObjectDB.instance.Awake(); // the refresh fills the weight and saves the file
            // EditFile changes the file the plug-in just saved without restoring it; the
            // surrounding EditYaml restores the whole file afterwards.
            EditFile("Items.yml", y => y.Set("wh_horse_saddle", "weight", "12"));
            FirstSpawn();
            var config = WildHorsesPlugin.ItemYaml.GetConfig("wh_horse_saddle");
            // The quotes are not part of the value read back, and the colon and hash survive.
            Assert.Equal(("Rides: well #1", 12f), (config.Description, config.Weight));
        });
    }

    [Fact]
    public void AnEditedSeatOffsetIsWhatTheSaddleConfigGives()
    {
        Assert.Equal("attach_lox", YAML.Saddle.GetConfig("horse", "wh_horse_white_wild").AnimationTrigger);
        // offset_z under the shared "horse" entry applies to horses without their own values. The
        // white horse gets an override entry with only offset_y.
        EditYaml("Saddle.yml", y => y.Set("horse", "offset_z", "0.2").Set("wh_horse_white_wild", "override", "true")
            .Set("wh_horse_white_wild", "offset_y", "0.3"), () =>
        {
            FirstSpawn();
            // The black horse takes the shared offset_z of 0.2 and keeps the default offset_y of
            // 0.
            Assert.Equal((0f, 0.2f), (YAML.Saddle.GetConfig("horse", "wh_horse_black_wild").OffsetY, YAML.Saddle.GetConfig("horse", "wh_horse_black_wild").OffsetZ));
            // An override entry replaces the shared values entirely: the white horse's offset_z is
            // 0, not the shared 0.2.
            Assert.Equal((0.3f, 0f), (YAML.Saddle.GetConfig("horse", "wh_horse_white_wild").OffsetY, YAML.Saddle.GetConfig("horse", "wh_horse_white_wild").OffsetZ));
        });
    }

    [Fact]
    public void AnEditedInventorySizeIsTheSizeOfATamedHorsesContainer()
    {
        Scene.Clear();
        string yaml = File.ReadAllText(Path.Combine(Dir, "Inventory.yml"));
        // The file's top-level keys are exactly the seven adult horses in colour order; foals have
        // no inventory entry.
        Assert.Equal(Colours.Select(c => $"wh_horse_{c}_wild"), Regex.Matches(yaml, @"(?m)^(\w+):").Select(m => m.Groups[1].Value));
        Assert.Equal(3, Scene.SpawnTamed().GetComponentInChildren<Container>().GetInventory().GetWidth());
        // "[5" opens a YAML flow sequence that is never closed, so the file cannot be parsed.
        EditYaml("Inventory.yml", y => y.Set("wh_horse_white_wild", "width", "[5"), () =>
        {
            string broken = File.ReadAllText(Path.Combine(Dir, "Inventory.yml"));
            WildHorses.Registration.Inventory.RegisterAll(); // as at the start: a file that does not parse is left for the user to fix
            // The broken file is left byte for byte as the user wrote it, not rewritten with
            // defaults.
            Assert.Equal(broken, File.ReadAllText(Path.Combine(Dir, "Inventory.yml")));
        });

        EditYaml("Inventory.yml", y => y.Set("wh_horse_white_wild", "width", "5").Set("wh_horse_white_wild", "height", "2"), () =>
        {
            FirstSpawn();
            // A tamed horse spawned after the reload gets the edited 5 by 2 container.
            Inventory inventory = Scene.SpawnTamed().GetComponentInChildren<Container>().GetInventory();
            Assert.Equal((5, 2), (inventory.GetWidth(), inventory.GetHeight()));
        });
        Scene.Clear();
    }

    [Fact]
    public void PiecesFileIsWrittenAndReadBack()
    {
        // The first commit registers no piece: the file holds its header only.
        Assert.Equal("# WildHorses pieces. Each entry is keyed by the piece's prefab name.\n", File.ReadAllText(Path.Combine(Dir, "Pieces.yml")));
        // Appends a new top-level entry with one key, since the file holds no entries to edit.
        EditYaml("Pieces.yml", y => y + "wh_stable:\n  health: 400\n", () =>
        {
            FirstSpawn();
            Assert.Equal(400f, YAML.Piece.GetConfig("wh_stable").Health);
        });
        // After the restore and reload the piece entry is gone again.
        Assert.Null(YAML.Piece.GetConfig("wh_stable"));
    }

    [Fact]
    public void TheWorldsItemDatabaseRefreshesMissingEntriesFromThePrefabs()
    {
        // Three whole entries, one from each file, are deleted to test that the refresh adds
        // entries back.
        var entries = new[] { ("Creatures.yml", "wh_horse_foal_ruby_wild"), ("Attacks.yml", "wh_horse_ruby_wild_stomp"), ("Items.yml", "wh_horse_saddle_armor") };
        var texts = entries.ToDictionary(e => e.Item1, e => File.ReadAllText(Path.Combine(Dir, e.Item1)));
        try
        {
            foreach (var (file, entry) in entries)
                File.WriteAllText(Path.Combine(Dir, file), Regex.Replace(texts[file], $@"(?ms)^{entry}:.*?\n(?=\S|\z)", ""));
            // Values deleted from entries the file keeps.
            EditFile("Creatures.yml", y => y.Set("wh_horse_gray_wild", "health", "").Set("wh_horse_brown_wild", "food_heal_multiplier", ""));
            EditFile("Attacks.yml", y => y.Set("wh_horse_white_wild_kick", "blunt", "").Set("wh_horse_white_wild_kick", "knockback", ""));
            EditFile("Items.yml", y => y.Set("wh_horse_saddle", "weight", ""));
            // The edited files are loaded as they stand: the deleted stomp entry has no stats
            // until the refresh.
            FirstSpawn();
            Assert.Null(YAML.Attack.GetStats("wh_horse_ruby_wild_stomp"));

            // The item database's Awake refreshes the files, adding back each deleted entry with
            // values taken from its prefab.
            ObjectDB.instance.Awake();
            Assert.All(entries, e => Assert.Contains($"\n{e.Item2}:", File.ReadAllText(Path.Combine(Dir, e.Item1))));
            // Defaults written back for the ruby foal: health 80 and a single Tar drop.
            Assert.Equal(80f, YAML.Creature.GetConfig("wh_horse_foal_ruby_wild").Health);
            Assert.Equal("Tar", Assert.Single(YAML.Creature.GetConfig("wh_horse_foal_ruby_wild").Drops).Key);
            Assert.Equal((20f, 10f), (YAML.Attack.GetStats("wh_horse_ruby_wild_stomp").Damage.Blunt, YAML.Attack.GetStats("wh_horse_ruby_wild_stomp").Damage.Pierce));
            Assert.Equal(20f, WildHorsesPlugin.ItemYaml.GetConfig("wh_horse_saddle_armor").Weight);

            // Filled from the prefabs and saved, so the next session's reload keeps them.
            FirstSpawn();
            // Emptied values are filled: gray's health equals its prefab health and brown's food
            // heal multiplier is 1.
            Assert.Equal((ZNetScene.instance.GetPrefab("wh_horse_gray_wild").GetComponent<Humanoid>().m_health, 1f),
                (YAML.Creature.GetConfig("wh_horse_gray_wild").Health, YAML.Creature.GetConfig("wh_horse_brown_wild").FoodHealMultiplier));
            var kick = YAML.Attack.GetStats("wh_horse_white_wild_kick");
            Assert.Equal((30f, ObjectDB.instance.GetItemPrefab("wh_horse_white_wild_kick").GetComponent<ItemDrop>().m_itemData.m_shared.m_attackForce), (kick.Damage.Blunt, kick.Knockback));
            Assert.Equal(10f, WildHorsesPlugin.ItemYaml.GetConfig("wh_horse_saddle").Weight);
        }
        finally
        {
            // Every file is written back before the final reload, even when an assertion failed.
            foreach (var text in texts) File.WriteAllText(Path.Combine(Dir, text.Key), text.Value);
            FirstSpawn();
        }
    }

    [Fact]
    public void AFileSavedWhileTheWorldRunsIsReloadedOnceOnTheGamesThreadAndApplied()
    {
        Scene.Clear();
        Engine.Step(260); // past the quiet window of the first spawn's reloads
        string[] files = { "Creatures", "Attacks", "Items", "Saddle", "Inventory", "Pieces" };
        // Counts success lines in the log for one file. The inventory file's log tag is
        // "Inventories.yml", not its file name.
        int Reloads(string file) => World.Log.Count(l => l.Contains($"[{(file == "Inventory" ? "Inventories" : file)}.yml] ✔ Config reloaded successfully"));
        var before = files.ToDictionary(f => f, Reloads);
        // The five other files, whose text is kept so they can be rewritten unchanged plus a
        // newline.
        var texts = files.Skip(1).ToDictionary(f => f, f => File.ReadAllText(Path.Combine(Dir, f + ".yml")));
        EditYaml("Creatures.yml", y => y.Set("wh_horse_black_wild", "speed", "11"), () =>
        {
            // An extra newline is a real change to each file, enough to start a reload for all six
            // files at once.
            foreach (var text in texts) File.WriteAllText(Path.Combine(Dir, text.Key + ".yml"), text.Value + "\n");
            Thread.Sleep(300);
            // After 300 ms without a frame the new speed is not applied yet, so the reload waits
            // for the game's thread to step.
            Assert.Equal(5f, YAML.Creature.GetConfig("wh_horse_black_wild").Speed);

            StepUntil(() => files.All(f => Reloads(f) > before[f]));
            StepUntil(() => false, 30); // the plug-in's own writes of those reloads start no new round
            // Exactly one reload per file: no file reloads twice, despite six saves close together
            // and the plug-in's own writes.
            Assert.All(files, f => Assert.Equal(before[f] + 1, Reloads(f)));
            // A horse spawned after the reload has the edited speed of 11 instead of the default
            // 5.
            Assert.Equal(11f, Scene.Spawn("wh_horse_black_wild", Vector3.forward * 3).m_speed);
            // The five files lose the added newline here; EditYaml restores Creatures.yml itself.
            foreach (var text in texts) File.WriteAllText(Path.Combine(Dir, text.Key + ".yml"), text.Value);
        });
        Scene.Clear();
    }

    /// <summary>Lets the world run, a frame each 10 ms, until the condition holds or the frames are spent.</summary>
    internal static void StepUntil(Func<bool> done, int frames = 300)
    {
        // Stops as soon as the condition holds. With the default 300 frames it waits at least
        // about 3 s. It returns silently when the condition never holds, so callers check the
        // result with their own asserts.
        for (int i = 0; i < frames && !done(); i++)
        {
            Thread.Sleep(10);
            Engine.Step();
        }
    }

    /// <summary>
    /// Writes the edit and keeps no copy of the old text; the caller must restore the file.
    /// </summary>
    internal static void EditFile(string file, Func<string, string> edit) =>
        File.WriteAllText(Path.Combine(Dir, file), edit(File.ReadAllText(Path.Combine(Dir, file))));

    /// <summary>
    /// The first spawn of a session, as after joining a world (the game starts each session with
    /// m_firstSpawn set): Reload reloads every file then.
    /// </summary>
    internal static void FirstSpawn()
    {
        // Traverse reaches the private field that marks a session's first spawn.
        var firstSpawn = Traverse.Create(Game.instance).Field<bool>("m_firstSpawn");
        firstSpawn.Value = true;
        Game.instance.RequestRespawn(0f);
        // Cleared straight away, so only this respawn request is treated as a first spawn.
        firstSpawn.Value = false;
        // One frame lets the requested respawn, and the reloads that come with it, run.
        Engine.Step();
    }

    /// <summary>Edits a YAML file, runs the checks, then puts the file back and reloads it.</summary>
    internal static void EditYaml(string file, Func<string, string> edit, Action checks)
    {
        // The original text is kept in memory so it can be written back in the finally block.
        string path = Path.Combine(Dir, file), text = File.ReadAllText(path);
        File.WriteAllText(path, edit(text));
        try { checks(); }
        finally
        {
            File.WriteAllText(path, text);
            // The reload follows the restore even when a check threw, so the next test sees the
            // original values.
            FirstSpawn();
        }
    }
}

internal static class YamlEdit
{
    /// <summary>The value of the first key of that name after the entry's line, its comment kept.</summary>
    public static string Set(this string yaml, string entry, string key, string value)
    {
        // Ordinal search for the first occurrence of "entry:" anywhere in the text, not only at
        // the start of a line.
        int start = yaml.IndexOf(entry + ":", StringComparison.Ordinal);
        // Searching from the entry's position finds the first indented line with that key after
        // it. The match stops before a '#' or the end of the line. Math.Max keeps the start index
        // at 0 when the entry is absent, so the assert below reports it.
        Match match = new Regex($@"(?m)^([ \t]+{key}:)[^#\n]*").Match(yaml, Math.Max(start, 0));
        Assert.True(start >= 0 && match.Success, $"{entry}: {key} not in the file");
        // For example, "  health: 250 # hp" set to 777 becomes "  health: 777 # hp". The key and
        // its indentation are kept, the old value is replaced and the comment is left in place. An
        // empty value leaves just the key, which YAML reads as null.
        return yaml.Remove(match.Index, match.Length).Insert(match.Index, $"{match.Groups[1].Value} {value} ");
    }

    /// <summary>
    /// Applies each pair through Set in order on the running text, so later edits see earlier ones.
    /// </summary>
    public static string SetAll(this string yaml, string entry, IEnumerable<(string Key, string Value)> values) =>
        values.Aggregate(yaml, (y, v) => y.Set(entry, v.Key, v.Value));
}
