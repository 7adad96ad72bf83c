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
        int section = old.IndexOf("\nwh_horse_white_wild:", StringComparison.Ordinal);
        foreach (var (key, value) in values)
            text = new Regex($"(?m)^  {key}:.*$").Replace(text, $"  {key}: {value}", 1, section);
        File.WriteAllText(path, text);
        WildHorses.YAML.Creature.ReloadAndApply();
        return new Undo(() => { File.WriteAllText(path, old); WildHorses.YAML.Creature.ReloadAndApply(); });
    }

    private static void Hit(Character horse, float damage) => horse.Damage(new HitData { m_damage = { m_blunt = damage } });
    private static Container Bag(Character horse) => horse.GetComponentInChildren<Container>();
    private static ItemDrop[] Dropped(string prefab) => Object.FindObjectsOfType<ItemDrop>().Where(i => i.name == prefab + "(Clone)").ToArray();

    private static Character Armoured(float armour)
    {
        Character horse = Scene.SpawnTamed();
        Use("wh_horse_saddle", horse);
        Use("wh_horse_saddle_armor", horse);
        return horse;
    }

    [Fact]
    public void InTheRestWindowAHorseWalksToItsPieceSleepsThereAndHealsUntilTheWindowEnds()
    {
        Start();
        GameObject bed = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), new Vector3(6f, 0f, 2f), Quaternion.identity);
        try
        {
            using var rest = Creatures(("rest_enabled", "true"), ("rest_piece_prefab", "piece_workbench"));
            Character horse = Scene.SpawnTamed();
            Hit(horse, 100f);
            Engine.Step(50);
            Assert.False(Sleep.IsAsleep(horse));
            float hurt = horse.GetHealth();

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
        Assert.Equal(new[] { "No food in hotbar" }, Say(KeyCode.F));
        ItemDrop.ItemData berries = Give("Blueberries", 3);
        Give("Raspberry");
        Assert.Empty(Say(KeyCode.F));
        Assert.Equal(3, berries.m_stack);

        Hit(horse, 50f);
        float hurt = horse.GetHealth();
        Assert.Equal(new[] { "Fed $wh_horse_white (+8 HP)" }, Say(KeyCode.F));
        Assert.Equal(hurt + 8f, horse.GetHealth());
        Assert.Equal(2, berries.m_stack);
        Assert.Equal(new[] { "Healing cooldown: 10s" }, Say(KeyCode.F));
    }

    [Fact]
    public void AHurtHorseEatsFromItsSaddlebag()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        GameObject carrot = ObjectDB.instance.GetItemPrefab("Carrot");
        ItemDrop.ItemData food = carrot.GetComponent<ItemDrop>().m_itemData.Clone();
        food.m_dropPrefab = carrot;
        Bag(horse).GetInventory().AddItem(food);
        Hit(horse, 100f);
        float hurt = horse.GetHealth();
        Engine.Step(250);
        Assert.Equal(hurt + 10f, horse.GetHealth());
        Assert.Empty(Bag(horse).GetInventory().GetAllItems());
    }

    [Fact]
    public void AltInteractOpensTheSaddlebagSizedByInventoryYml()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        try
        {
            Scene.Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.Same(Bag(horse), InventoryGui.instance.m_currentContainer);
            Assert.Equal((3, 1), (Bag(horse).GetInventory().GetWidth(), Bag(horse).GetInventory().GetHeight()));
        }
        finally { InventoryGui.instance.Hide(); }
    }

    [Fact]
    public void SaddlebagItemsDropOnDeathUnlessARespawnFlagKeepsThem()
    {
        Start();
        foreach (bool keep in new[] { true, false })
            using (Creatures(("respawn_save_inventory", keep ? "true" : "false")))
            {
                Character horse = Scene.SpawnTamed();
                GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
                ItemDrop.ItemData item = wood.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = wood;
                item.m_stack = 7;
                Bag(horse).GetInventory().AddItem(item);
                Hit(horse, 1000f);
                Engine.Step();
                Assert.Equal(keep ? 0 : 1, Dropped("Wood").Length);
            }
        Assert.Equal(7, Dropped("Wood").Single().m_itemData.m_stack);
    }
}
