using System.Linq;
using UnityEngine;

namespace WildHorses.Tests;

/// <summary>What a test does in the world, through the game's own paths: spawn, tame, keys, frames.</summary>
public static class Scene
{
    public static Player Player => Player.m_localPlayer;

    /// <summary>Removes every creature of the add-on and every dropped item, and puts the player back at the origin.</summary>
    public static void Clear()
    {
        if (Player.IsAttached()) Player.AttachStop(); // before its mount goes, so the dismount sees it
        foreach (Character character in Character.GetAllCharacters().ToList().Where(c => c.name.StartsWith("wh_")))
            ZNetScene.instance.Destroy(character.gameObject);
        foreach (ItemDrop item in Object.FindObjectsOfType<ItemDrop>())
            ZNetScene.instance.Destroy(item.gameObject);
        Player.transform.position = Vector3.zero;
        Engine.Step();
    }

    public static Character Spawn(string prefab, Vector3 position)
    {
        var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        Engine.Step();
        return go.GetComponent<Character>();
    }

    /// <summary>A horse spawned in front of the player and tamed as the game tames it.</summary>
    public static Character SpawnTamed(string prefab = "wh_horse_white_wild", float distance = 2f)
    {
        Character horse = Spawn(prefab, Player.transform.position + Vector3.forward * distance);
        horse.GetComponent<Tameable>().Tame();
        Engine.Step();
        return horse;
    }

    /// <summary>Presses a key for one frame, with the modifiers held.</summary>
    public static void Press(KeyCode key, params KeyCode[] modifiers)
    {
        foreach (KeyCode modifier in modifiers) Input.Press(modifier);
        Input.Press(key);
        Engine.Step();
        Input.Release(key);
        foreach (KeyCode modifier in modifiers) Input.Release(modifier);
        Engine.Step();
    }

    public static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();
}
