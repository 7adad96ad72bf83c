/*
 * Tests for the console's wh.add and wh.remove commands and for the scene, material, sound and
 * footstep handling, run in the shared "World" fixture. Most tests start from Scene.Clear and end
 * with it, so they do not depend on each other's creatures. Commands are typed through Host.Type,
 * and answers are read from the console chat buffer. Creatures selects every character whose name
 * starts with "wh_", and that count is what the spawn and remove checks measure.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace WildHorses.Tests;

/// <summary>The world: the console's spawn and remove commands, the scene's guards, effects, sounds and footsteps.</summary>
[Collection("World")]
public class WorldTests
{
    /// <summary>
    /// The five wild prefabs "wh.add horse" must spawn, one each.
    /// </summary>
    private static readonly string[] Horses =
        { "wh_horse_white_wild", "wh_horse_black_wild", "wh_horse_brown_wild", "wh_horse_gray_wild", "wh_horse_palomino_wild" };

    /// <summary>
    /// The last chat line; tests read it straight after a command.
    /// </summary>
    private static string Answer => Host.Console.m_chatBuffer.Last();

    private static List<Character> Creatures() =>
        Character.GetAllCharacters().Where(c => c.name.StartsWith("wh_")).ToList();

    [Fact]
    public void AddHorseSpawnsTheFiveWildHorsesOnARingAroundThePlayer()
    {
        Scene.Clear();
        // Moved off the origin, so the ring is checked relative to the player and not to the world
        // origin.
        Scene.Player.transform.position = new Vector3(10f, 2f, -4f);

        Host.Type("wh.add horse");

        Assert.Equal("Spawned 5 horse creatures", Answer);
        Assert.Equal(Horses.OrderBy(n => n), Creatures().Select(c => c.gameObject.GetPrefabName()).OrderBy(n => n));

        Host.Type("wh.add all");
        Assert.Equal("Spawned 5 creatures", Answer);
        // "all" adds another five, so all ten sit 0.5 above the player and 5 units from it
        // horizontally.
        Assert.Equal(10, Creatures().Count);
        foreach (Character horse in Creatures())
        {
            Vector3 offset = horse.transform.position - Scene.Player.transform.position;
            Assert.Equal(0.5f, offset.y, 3);
            Assert.Equal(5f, new Vector3(offset.x, 0f, offset.z).magnitude, 3);
        }
        Scene.Clear();
    }

    [Fact]
    public void AddAnswersUsageUnknownTypeAndMissingPlayer()
    {
        Scene.Clear();
        Host.Type("wh.add");
        // Index ^2: one more line follows the usage and unknown-type answers.
        Assert.Equal("Usage: wh.add <type|all>", Host.Console.m_chatBuffer[^2]);
        Host.Type("wh.add pony");
        Assert.Equal("Unknown type: pony", Host.Console.m_chatBuffer[^2]);

        Player player = Player.m_localPlayer;
        // With no local player, the command must answer without spawning; the finally block
        // restores the player even if the command throws.
        Player.m_localPlayer = null;
        try { Host.Console.TryRunCommand("wh.add horse"); }
        finally { Player.m_localPlayer = player; }
        Assert.Equal("No local player found", Answer);
        Assert.Empty(Creatures());
    }

    [Fact]
    public void RemoveHorseDestroysOnlyTheListedColoursAndRemoveAllTheRest()
    {
        Scene.Clear();
        Host.Type("wh.add horse");
        Character cosmic = Scene.Spawn("wh_horse_cosmic_wild", Vector3.forward * 8f);
        Character foal = Scene.Spawn("wh_horse_foal_white_wild", Vector3.right * 8f);
        List<ZDO> zdos = Creatures().Select(c => c.GetComponent<ZNetView>().GetZDO()).ToList();

        // Capital "Horse" still matches the horse type; cosmic and foal are not among the colours
        // it lists, so they survive until "all".
        Host.Type("wh.remove Horse");

        Assert.Equal("Removed 5 horse creatures", Answer);
        Assert.Equal(new[] { cosmic, foal }, Creatures());

        Host.Type("wh.remove all");

        Assert.Equal("Removed 2 WildHorses creatures", Answer);
        Assert.Empty(Creatures());
        // Removal also deletes each ZDO, and the scene keeps no instance keyed by one of them.
        Assert.All(zdos, zdo => Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid)));
        Assert.DoesNotContain(ZNetScene.instance.m_instances.Keys, zdos.Contains);
    }

    [Fact]
    public void SceneDropsDestroyedInstancesAndNullZdosBeforeItsPasses()
    {
        Scene.Clear();
        Character horse = Scene.Spawn("wh_horse_white_wild", Vector3.forward * 3f);
        ZDO zdo = horse.GetComponent<ZNetView>().GetZDO();

        // Unloaded behind the scene's back: its ZNetView is gone while the scene still lists it.
        Object.Destroy(horse.gameObject);
        // The ZDO is still listed, so the scene builds a new instance for it; "back" is that new
        // ZNetView, not the destroyed one.
        ZNetScene.instance.CreateDestroyObjects();
        ZNetView back = ZNetScene.instance.m_instances[zdo];
        Assert.True(back != null && back.gameObject != null);
        Assert.NotSame(horse.GetComponent<ZNetView>(), back);

        // A null is put into each list: the pass drops both nulls, leaves the live ZDOs in near
        // and keeps the rebuilt instance.
        var near = ZDOMan.instance.m_objectsByID.Values.Append(null).ToList();
        var distant = new List<ZDO> { null };
        ZNetScene.instance.RemoveObjects(near, distant);
        Assert.Equal(ZDOMan.instance.m_objectsByID.Values, near);
        Assert.Empty(distant);
        Assert.True(ZNetScene.instance.m_instances[zdo] == back);
        Scene.Clear();
    }

    [Fact]
    public void BundleMaterialsAreSwappedForTheGamesOfTheSameName()
    {
        // Finds the game's material by name in its non-networked prefabs; Single throws on none or
        // duplicates.
        Material Game(string name) => ZNetScene.instance.m_nonNetViewPrefabs
            .SelectMany(p => p.GetComponentsInChildren<Renderer>(true)).SelectMany(r => r.sharedMaterials).Single(m => m.name == name);

        var crit = Object.Instantiate(ZNetScene.instance.GetPrefab("fx_wh_horse_crit"), Vector3.zero, Quaternion.identity);
        var tamed = Object.Instantiate(ZNetScene.instance.GetPrefab("fx_wh_horse_tamed"));

        Assert.Equal(new[] { Game("hit_sparks"), Game("blood_splat") }, crit.GetComponent<Renderer>().sharedMaterials);
        // The plug-in's own materials have no game counterpart and stay.
        Assert.Equal(new[] { "wh_hearts", "wh_sparkle" }, tamed.GetComponent<Renderer>().sharedMaterials.Select(m => m.name));
        Object.Destroy(crit);
        Object.Destroy(tamed);

        // A networked spawn of the bundle gets the game's working shader on its own materials.
        Scene.Clear();
        Character horse = Scene.Spawn("wh_horse_white_wild", Vector3.forward * 3f);
        Shader shader = horse.GetComponentInChildren<Renderer>().sharedMaterials[0].shader;
        Assert.Equal("Custom/Creature", shader.name);
        // Checks that the shader is supported as well as named correctly.
        Assert.True(shader.isSupported);
        Scene.Clear();
    }

    [Fact]
    public void BundleSoundsPlayThroughTheGamesSfxGroup()
    {
        AudioMixerGroup sfx = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX")[0];
        var sources = ItemManager.PrefabManager.RegisterAssetBundle("wh_bundle").LoadAllAssets<GameObject>()
            .SelectMany(p => p.GetComponentsInChildren<AudioSource>(true)).ToList();

        // Guards Assert.All, which would pass on an empty list.
        Assert.NotEmpty(sources);
        Assert.All(sources, s => Assert.Same(sfx, s.outputAudioMixerGroup));
        Assert.Equal("Master/SFX", sfx.path);
    }

    [Fact]
    public void FootstepsOfHorsesAndFoalsFollowTheSetting()
    {
        Scene.Clear();
        FootStep horse = Scene.Spawn("wh_horse_white_wild", Vector3.forward * 3f).GetComponent<FootStep>();
        FootStep foal = Scene.Spawn("wh_horse_foal_ruby_wild", Vector3.right * 3f).GetComponent<FootStep>();
        FootStep player = Scene.Player.GetComponent<FootStep>();
        bool setting = Registration.Config.Footstep.Value;
        try
        {
            // With footsteps off, the horse and the foal count no step while the player still
            // counts one; turned on, every one of them counts. The finally block restores the
            // setting.
            int playerSteps = player.m_steps;
            Registration.Config.Footstep.Value = false;
            foreach (FootStep step in new[] { horse, foal, player }) step.OnFoot(step.transform);
            Assert.Equal((0, 0, playerSteps + 1), (horse.m_steps, foal.m_steps, player.m_steps));

            Registration.Config.Footstep.Value = true;
            foreach (FootStep step in new[] { horse, foal, player }) step.OnFoot(step.transform);
            Assert.Equal((1, 1, playerSteps + 2), (horse.m_steps, foal.m_steps, player.m_steps));
        }
        finally { Registration.Config.Footstep.Value = setting; }
        Scene.Clear();
    }
}
