/*
 * Covers care of tamed horses in the shared world: resting at a piece, feeding by key and from the
 * saddlebag, opening the saddlebag and what it drops on death, saddles and armour, the armour
 * buffer, status and hover text, and nameplate and mount bars. Each test first calls Start,
 * imported from TamedTests, and builds horses through Scene. Creatures rewrites keys of the white
 * horse in Creatures.yml and reloads them; the Undo it returns writes the old text back and
 * reloads again on disposal, so tests hold it in a using. Small helpers read the saddlebag,
 * dropped items, shown child objects and the active nameplate bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using WildHorses.Patches.Creature.AI;
using WildHorses.Patches.Creature.Systems;
using Xunit;
using static WildHorses.Tests.TamedTests;
using Object = UnityEngine.Object;

namespace WildHorses.Tests;

/// <summary>Caring for tamed horses: rest, feeding, saddlebag, saddles and armour, status, hover texts and bars.</summary>
[Collection("World")]
public class TamedCareTests
{
    /// <summary>Edits the white horse's keys in Creatures.yml and reloads it as the game does; disposing restores the file.</summary>
    private static IDisposable Creatures(params (string key, string value)[] values)
    {
        string path = Path.Combine(Paths.ConfigPath, "WelriDor", "WildHorses", "Creatures.yml");
        string old = File.ReadAllText(path), text = old;
        // The search for each key starts at the white horse's heading, so the same key in entries
        // above it is left alone.
        int section = old.IndexOf("\nwh_horse_white_wild:", StringComparison.Ordinal);
        foreach (var (key, value) in values)
            text = new Regex($"(?m)^  {key}:.*$").Replace(text, $"  {key}: {value}", 1, section);
        File.WriteAllText(path, text);
        // Reloading right away applies the edit to prefabs already in the world without starting a
        // session.
        WildHorses.YAML.Creature.ReloadAndApply();
        return new Undo(() => { File.WriteAllText(path, old); WildHorses.YAML.Creature.ReloadAndApply(); });
    }

    /// <summary>
    /// The hit carries only blunt damage and no attacker.
    /// </summary>
    private static void Hit(Character horse, float damage) => horse.Damage(new HitData { m_damage = { m_blunt = damage } });
    private static Container Bag(Character horse) => horse.GetComponentInChildren<Container>();
    /// <summary>
    /// Spawned items carry the "(Clone)" suffix Unity adds to instantiated objects, so names are
    /// matched with it.
    /// </summary>
    private static ItemDrop[] Dropped(string prefab) => Object.FindObjectsOfType<ItemDrop>().Where(i => i.name == prefab + "(Clone)").ToArray();

    /// <summary>
    /// The saddle goes on before the armour because armour is refused on a horse with no saddle.
    /// </summary>
    private static Character Armoured()
    {
        Character horse = Scene.SpawnTamed();
        Use("wh_horse_saddle", horse);
        Use("wh_horse_saddle_armor", horse);
        return horse;
    }

    /// <summary>
    /// Utils.FindChild finds the child by name, and activeSelf reads that child's own flag, not
    /// whether its parents are active.
    /// </summary>
    private static bool Shown(Character horse, string child) => global::Utils.FindChild(horse.transform, child).gameObject.activeSelf;
    private static (int, int) Size(Character horse) => (Bag(horse).GetInventory().GetWidth(), Bag(horse).GetInventory().GetHeight());

    [Fact]
    public void InTheRestWindowAHorseWalksToItsPieceSleepsThereAndHealsUntilTheWindowEnds()
    {
        Start();
        // The workbench at (6, 0, 2) is the piece named as rest_piece_prefab below, so the horse
        // has somewhere to walk to.
        GameObject bed = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), new Vector3(6f, 0f, 2f), Quaternion.identity);
        try
        {
            using var rest = Creatures(("rest_enabled", "true"), ("rest_piece_prefab", "piece_workbench"));
            Character horse = Scene.SpawnTamed();
            Hit(horse, 100f);
            // At midday the hurt horse stays awake for 50 frames, so the healing checked later
            // happens inside the rest window.
            Engine.Step(50);
            Assert.False(Sleep.IsAsleep(horse));
            float hurt = horse.GetHealth();

            // A day fraction of 0.9 falls inside the rest window and 0.5 outside it.
            EnvMan.instance.m_dayFraction = 0.9f;
            Engine.Step(100);
            Assert.True(horse.GetComponent<Rest>().IsResting());
            Assert.InRange(Vector3.Distance(horse.transform.position, bed.transform.position), 0f, 3f);
            Assert.True(Sleep.IsAsleep(horse));
            Assert.True(horse.GetHealth() > hurt);

            EnvMan.instance.m_dayFraction = 0.5f;
            Engine.Step(2);
            Assert.False(horse.GetComponent<Rest>().IsResting());
            Assert.False(Sleep.IsAsleep(horse));
        }
        finally
        {
            // The day is reset in finally so later tests in the collection do not start inside the
            // rest window.
            EnvMan.instance.m_dayFraction = 0.5f;
            ZNetScene.instance.Destroy(bed);
        }
    }

    [Fact]
    public void FeedKeyFeedsTheFirstFoodOfTheHotbarToAHurtHorseWithACooldown()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        Give("Wood");
        // Wood in the hotbar is not food, so F only reports that no food was found.
        Assert.Equal(new[] { "No food in hotbar" }, Say(KeyCode.F));
        ItemDrop.ItemData berries = Give("Blueberries", 3);
        Give("Raspberry");
        // With food present but the horse at full health, F says nothing and no berry is used.
        Assert.Empty(Say(KeyCode.F));
        Assert.Equal(3, berries.m_stack);

        Hit(horse, 50f);
        float hurt = horse.GetHealth();
        // Blueberries, given before the raspberry, are the food eaten, healing 8 and leaving a
        // stack of 2.
        Assert.Equal(new[] { "Fed $wh_horse_white (+8 HP)" }, Say(KeyCode.F));
        Assert.Equal(hurt + 8f, horse.GetHealth());
        Assert.Equal(2, berries.m_stack);
        // A second press right after feeding is refused and reports the cooldown.
        Assert.Equal(new[] { "Healing cooldown: 10s" }, Say(KeyCode.F));
    }

    [Fact]
    public void AHurtHorseEatsFromItsSaddlebag()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        Bag(horse).GetInventory().AddItem(Item("Carrot"));
        Hit(horse, 100f);
        float hurt = horse.GetHealth();
        // Over 250 frames the hurt horse eats the single carrot, which heals 10 and leaves the bag
        // empty.
        Engine.Step(250);
        Assert.Equal(hurt + 10f, horse.GetHealth());
        Assert.Empty(Bag(horse).GetInventory().GetAllItems());
    }

    [Fact]
    public void AltInteractOpensTheSaddlebagWhoseItemsDropOnDeathUnlessARespawnFlagKeepsThem()
    {
        Start();
        Character opened = Scene.SpawnTamed();
        Scene.Press(KeyCode.E, KeyCode.LeftAlt);
        Container shown = InventoryGui.instance.m_currentContainer;
        // The GUI is closed so the later press starts with no container open.
        InventoryGui.instance.Hide();
        Assert.Same(Bag(opened), shown);
        Assert.Equal((3, 1), Size(opened));
        var setting = WildHorses.Registration.Config.Inventory;
        // With the Inventory setting off, Alt+E opens nothing and the hint leaves the hover text;
        // the Undo turns it back on.
        setting.Value = false;
        using (new Undo(() => setting.Value = true))
        {
            Scene.Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.DoesNotContain("Open Inventory", opened.GetComponent<Tameable>().GetHoverText());
        }
        // The keeping pass runs first: it drops no wood, so the second pass adds the one stack of
        // 7 that 357 finds; in the other order the keeping pass would already see a dropped stack.
        foreach (bool keep in new[] { true, false })
            using (Creatures(("respawn_save_inventory", keep ? "true" : "false")))
            {
                Character horse = Scene.SpawnTamed();
                Bag(horse).GetInventory().AddItem(Item("Wood", 7));
                Hit(horse, 1000f);
                Engine.Step();
                Assert.Equal(keep ? 0 : 1, Dropped("Wood").Length);
            }
        Assert.Equal(7, Dropped("Wood").Single().m_itemData.m_stack);
    }

    [Fact]
    public void SaddleItemsSaddleUpgradeAndComeBackWhenTheSaddleIsTakenOff()
    {
        Start();
        // A buffer of 40 sets the maximum armour checked at 382.
        using var armour = Creatures(("armor_buffer_amount", "40"));
        Character wild = Scene.Spawn("wh_horse_white_wild", new Vector3(0f, 0f, 20f));
        // Use returns false on a wild horse, which gets the taming message.
        Assert.False(Use("wh_horse_saddle", wild));
        Assert.Equal("You must tame this creature first!", Scene.LastMessage);
        Character foal = Scene.Spawn("wh_horse_foal_white_wild", new Vector3(0f, 0f, 30f));
        foal.GetComponent<Tameable>().Tame();
        // The foal is tamed, yet the saddle still does not fit it.
        Use("wh_horse_saddle", foal);
        Assert.Equal("This $wh_horse_saddle cannot be used on $wh_horse_foal_white", Scene.LastMessage);

        Character horse = Scene.SpawnTamed();
        Use("wh_horse_saddle_armor", horse);
        Assert.Equal("Cannot apply $wh_horse_saddle_armor - $wh_horse_white needs a Horse Saddle first!", Scene.LastMessage);
        Assert.True(Use("wh_horse_saddle", horse));
        Assert.Equal("$wh_horse_saddle applied to $wh_horse_white", Scene.LastMessage);
        Assert.True(horse.GetComponent<Tameable>().HaveSaddle());
        Assert.True(Use("wh_horse_saddle_armor", horse));
        Assert.Equal("Horse Saddle upgraded with $wh_horse_saddle_armor", Scene.LastMessage);
        Assert.True(Shown(horse, "saddlearmor"));
        Assert.Equal(40f, horse.GetComponent<Armor>().GetMaxArmor());
        // The armoured saddle enlarges the bag from 3 by 1 to 4 by 3.
        Assert.Equal((4, 3), Size(horse));
        Use("wh_horse_saddle_armor", horse);
        Assert.Equal("$wh_horse_white already has a Armored Horse Saddle", Scene.LastMessage);
        Assert.Equal(4, Scene.Player.GetInventory().GetAllItems().Count); // the three refused and the second armour, not the two used
        // The two Wood stacks lie inside the base bag; both Tar stacks lie in row 2, outside it.
        foreach (var (prefab, x, y) in new[] { ("Wood", 0, 0), ("Wood", 1, 0), ("Tar", 3, 2), ("Tar", 0, 2) })
            Bag(horse).GetInventory().AddItem(Item(prefab), x, y);

        Scene.Press(KeyCode.E, KeyCode.LeftShift);
        Assert.False(horse.GetComponent<Tameable>().HaveSaddle());
        Assert.False(Shown(horse, "saddlearmor"));
        Assert.Equal((3, 1), Size(horse));
        Assert.Equal(3, Bag(horse).GetInventory().GetAllItems().Count); // what lay outside the base bag fills it, the rest drops
        // Of the two Tar, one moves into the one free base slot beside the Wood and the other
        // drops, giving 3 items and 1 dropped Tar.
        Assert.Single(Dropped("Tar"));
        // Taking the saddle off drops both the saddle and the armour as items.
        Assert.Single(Dropped("wh_horse_saddle"));
        Assert.Single(Dropped("wh_horse_saddle_armor"));

        Engine.Step(); // the armour is off: no armour bar, and a hit reaches health
        Assert.Same(Plate(horse).m_healthFastFriendly, ShownBar(Plate(horse)));
        float full = horse.GetHealth();
        Hit(horse, 40f);
        Assert.Equal(full - 40f, horse.GetHealth());
        horse.Heal(40f);
        Use("wh_horse_saddle", horse);
        Use("wh_horse_saddle_armor", horse);
        Hit(horse, 40f);
        // Refitting the armour gives a full buffer of 40, which takes all of the second 40 hit.
        Assert.Equal(full, horse.GetHealth());
    }

    [Fact]
    public void TheArmourBufferAbsorbsAWholeHitAndRegeneratesAfterItsDelayAtFullHealth()
    {
        Start();
        using var armour = Creatures(("armor_buffer_amount", "40"), ("armor_regen_rate", "5"), ("armor_regen_delay", "5"));
        Character horse = Armoured();
        Armor buffer = horse.GetComponent<Armor>();
        float full = horse.GetMaxHealth();
        // The 100 hit is larger than the 40 buffer, yet health stays full and the buffer falls to
        // 0: the buffer takes the whole hit.
        Hit(horse, 100f);
        Assert.Equal(full, horse.GetHealth());
        Assert.Equal(0f, buffer.GetCurrentArmor());
        Hit(horse, 30f);
        Assert.Equal(full - 30f, horse.GetHealth());

        // While the horse is below full health the buffer does not refill, even after 300 frames.
        Engine.Step(300);
        Assert.Equal(0f, buffer.GetCurrentArmor());
        horse.Heal(30f);
        Engine.Step(50);
        // Once healed to full, the buffer regrows at the configured rate after its delay, and the
        // range allows for frame timing.
        Assert.InRange(buffer.GetCurrentArmor(), 4f, 6f);
    }

    [Fact]
    public void StatusFollowsTheMoodAndTheHoverTextShowsTamedAndTheHints()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        Tameable tameable = horse.GetComponent<Tameable>();
        MonsterAI ai = horse.GetComponent<MonsterAI>();
        string hover = tameable.GetHoverText();
        Assert.StartsWith("$wh_horse_white ( Tamed · Content )", hover);
        Assert.Contains("<b>F</b></color>] Feed", hover);
        Assert.Contains("<b>P</b></color>] Sleep", hover);
        // The hint shows the held modifier with the $KEY_Use token for the use key.
        Assert.Contains("<b>LeftAlt + $KEY_Use</b></color>] Open Inventory", hover);

        Scene.Press(KeyCode.E);
        // Using the horse once makes its status Happy.
        Assert.Equal("Happy", tameable.GetStatusString());
        Hit(horse, 130f);
        Assert.Equal("Hurt", tameable.GetStatusString());
        horse.Heal(130f);
        Engine.Step(500);
        // After the heal and 500 frames the status settles back to Content.
        Assert.Equal("Content", tameable.GetStatusString());
        ai.m_targetCreature = Scene.Player;
        // A target alone gives Suspicious, and alerted on top of it gives Angry.
        Assert.Equal("Suspicious", tameable.GetStatusString());
        ai.m_alerted = true;
        Assert.Equal("Angry", tameable.GetStatusString());

        Scene.Press(KeyCode.P);
        // P puts the horse to sleep, so the hint turns to Wake Up.
        Assert.Contains("<b>P</b></color>] Wake Up", tameable.GetHoverText());
    }

    private static EnemyHud.HudData Plate(Character character) =>
        Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue<Dictionary<Character, EnemyHud.HudData>>()[character];

    /// <summary>
    /// Single requires exactly one active bar on the plate.
    /// </summary>
    private static GuiBar ShownBar(EnemyHud.HudData plate) => plate.m_gui.GetComponentsInChildren<GuiBar>().Single(b => b.gameObject.activeSelf);

    [Fact]
    public void NameplatesColourTheNameAndShowTheBarOfTheStateOrTheArmour()
    {
        Start();
        using var armour = Creatures(("armor_buffer_amount", "40"));
        Character tamed = Scene.SpawnTamed(), armoured = Armoured();
        armoured.transform.position = new Vector3(0f, 0f, 5f);
        Character wild = Scene.Spawn("wh_horse_white_wild", new Vector3(0f, 0f, 10f));
        Character angry = Scene.Spawn("wh_horse_black_wild", new Vector3(0f, 0f, 15f));
        HitData hit = new() { m_damage = { m_blunt = 5f } };
        // The attacker is the player, so the black horse is hit by the player and shows as angry.
        hit.SetAttacker(Scene.Player);
        angry.Damage(hit);
        Engine.Step();

        // Tamed, wild and angry horses get green, yellow and red names and, in turn, the friendly
        // fast, slow and fast health bars.
        Assert.Equal((0.2f, 1f, 0.2f), Rgb(Plate(tamed).m_name.color));
        Assert.Same(Plate(tamed).m_healthFastFriendly, ShownBar(Plate(tamed)));
        Assert.Equal((1f, 1f, 0.2f), Rgb(Plate(wild).m_name.color));
        Assert.Same(Plate(wild).m_healthSlow, ShownBar(Plate(wild)));
        Assert.Equal((1f, 0.2f, 0.2f), Rgb(Plate(angry).m_name.color));
        Assert.Same(Plate(angry).m_healthFast, ShownBar(Plate(angry)));
        GuiBar armourBar = ShownBar(Plate(armoured));
        // The armoured horse shows a full ArmorBar in blue in place of its health bar.
        Assert.Equal(("ArmorBar", 1f), (armourBar.name, armourBar.m_value));
        Assert.Equal((0.3f, 0.6f, 1f), Rgb(armourBar.m_color));

        Hit(armoured, 10f);
        Engine.Step();
        // After a 10 hit, the plate shows the friendly health bar in place of the ArmorBar.
        Assert.Same(Plate(armoured).m_healthFastFriendly, ShownBar(Plate(armoured)));
    }

    private static (float, float, float) Rgb(Color c) => (c.r, c.g, c.b);

    [Fact]
    public void RidingShowsTheMountsArmourThenItsHealthInTheHudMountBar()
    {
        Start();
        using var armour = Creatures(("armor_buffer_amount", "40"));
        Character horse = Armoured();
        // E mounts the armoured horse in front of the player.
        Scene.Press(KeyCode.E);
        Assert.True(Scene.Player.IsRiding());
        string[] Shown() => Hud.instance.m_mountPanel.GetComponentsInChildren<GuiBar>().Where(b => b.gameObject.activeSelf).Select(b => b.name + " " + b.m_value).ToArray();
        Assert.Equal(new[] { "Stamina 1", "MountArmorBar 1" }, Shown());

        Hit(horse, 10f);
        Hit(horse, 50f);
        Engine.Step();
        // After both hits the armour bar is gone and the health bars read 0.8, so the 50 hit
        // reached health.
        Assert.Equal(new[] { "HealthFast 0.8", "HealthSlow 0.8", "Stamina 1" }, Shown());
    }
}
