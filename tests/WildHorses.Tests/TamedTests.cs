/*
 * Tests for tamed horses in the shared "World" fixture. Each test calls Start to clear the scene
 * and inventory, spawns tamed horses, and then drives the game through key presses (Scene.Press,
 * Say), console lines (Console) or item use (Use). Set and User return an Undo, so inside a using
 * block a setting or the WH_USER_ID user changes only for that block and is restored even when an
 * assertion throws. Results are read from each horse's ZDO strings, its MonsterAI follow target,
 * Sleep.IsAsleep and the message lists the presses add to.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using WildHorses.Patches.Creature.AI;
using Xunit;
using Config = WildHorses.Registration.Config;

namespace WildHorses.Tests;

/// <summary>Tamed horses: ownership, follow, sleep; each test from a cleared world with a horse tamed by the game's path.</summary>
[Collection("World")]
public class TamedTests
{
    /// <summary>
    /// A second user id, distinct from the owner id the taming test expects; wrapping a press in
    /// User(OtherUser) makes the local player act as a non-owner.
    /// </summary>
    internal const string OtherUser = "76561190000000002";

    /// <summary>Sets a setting for the test; disposing puts the old value back.</summary>
    internal static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        // Captured before the change so the Undo closure can write it back when the using block
        // ends.
        T old = entry.Value;
        entry.Value = value;
        return new Undo(() => entry.Value = old);
    }

    /// <summary>The local platform user for the test (WH_USER_ID); disposing restores it.</summary>
    internal static IDisposable User(string id)
    {
        // Null when the variable was unset; restoring null removes the variable again, so the
        // environment ends as it began.
        string old = Environment.GetEnvironmentVariable("WH_USER_ID");
        Environment.SetEnvironmentVariable("WH_USER_ID", id);
        return new Undo(() => Environment.SetEnvironmentVariable("WH_USER_ID", old));
    }

    /// <summary>
    /// Dispose runs the stored action on every call, so disposing twice restores twice.
    /// </summary>
    internal sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>An item of that prefab, as an inventory holds it.</summary>
    internal static ItemDrop.ItemData Item(string prefab, int stack = 1)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        item.m_stack = stack;
        return item;
    }

    /// <summary>An item put into the player's inventory (first free slot: the hotbar first).</summary>
    internal static ItemDrop.ItemData Give(string prefab, int stack = 1)
    {
        // Give returns the same object it added, so Use can pass that exact item to
        // TryUseItemOnInteractable.
        ItemDrop.ItemData item = Item(prefab, stack);
        Scene.Player.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>The player uses the item on the horse, as the game does with the item in hand.</summary>
    internal static bool Use(string prefab, Character horse) =>
        Scene.Player.TryUseItemOnInteractable(Give(prefab), horse.gameObject, false);

    /// <summary>
    /// Empties the inventory list directly, so each test's first Give lands in a known first free
    /// slot, then runs 60 engine steps before the test acts.
    /// </summary>
    internal static void Start()
    {
        Scene.Clear();
        Scene.Player.GetInventory().m_inventory.Clear();
        Engine.Step(60);
    }

    /// <summary>Types the line into the game console and returns the first line of its answer.</summary>
    private static string Console(string line)
    {
        // Counts the existing lines first; Skip(seen + 1) passes every older line and the one line
        // the command adds ahead of its answer, and First throws when no answer follows.
        int seen = Host.Console.m_chatBuffer.Count;
        Host.Type(line);
        return Host.Console.m_chatBuffer.Skip(seen + 1).First();
    }

    /// <summary>Presses the key (with modifiers held) and returns the messages shown meanwhile.</summary>
    internal static string[] Say(KeyCode key, params KeyCode[] modifiers)
    {
        // Only messages added by this press are returned; a press that shows nothing gives an
        // empty array.
        int seen = MessageHud.instance.m_messages.Count;
        Scene.Press(key, modifiers);
        return MessageHud.instance.m_messages.Skip(seen).ToArray();
    }

    /// <summary>
    /// Null while MonsterAI has no follow target; a following horse reports the player's
    /// GameObject.
    /// </summary>
    private static GameObject Follows(Character horse) => horse.GetComponent<MonsterAI>().GetFollowTarget();

    [Fact]
    public void TamingRecordsTheOwnerAndOnlyTheOwnerMayInteractOrMount()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        ZDO zdo = horse.m_nview.GetZDO();
        // Tamed with no WH_USER_ID set, the owner id must be this fixed value and the owner name
        // must be the local player's.
        Assert.Equal("76561190000000001", zdo.GetString("tamed_owner_steamid"));
        Assert.Equal(Scene.Player.GetPlayerName(), zdo.GetString("tamed_owner_name"));

        using (Set(Config.Ownership, true))
        {
            using (User(OtherUser))
            {
                Assert.Equal(new[] { "You don't own this creature!" }, Say(KeyCode.E));
                Assert.Equal(new[] { "You don't own any tamed creatures" }, Say(KeyCode.N));
            }
            // The non-owner's E press left the horse without a follow target.
            Assert.Null(Follows(horse));
            Assert.True(Use("wh_horse_saddle", horse));
            // Once the horse is saddled, a non-owner's E gets a different refusal from the one
            // before saddling, and the player does not mount.
            using (User(OtherUser)) Assert.Equal(new[] { "This creature belongs to someone else!" }, Say(KeyCode.E));
            Assert.False(Scene.Player.IsRiding());
            // The owner's E on the saddled horse mounts it.
            Scene.Press(KeyCode.E);
            Assert.True(Scene.Player.IsRiding());
        }
    }

    [Fact]
    public void OwnershipCommandsAnswerAndChangeTheOwner()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        // A second owned horse 30 units away, so the list command counts two while checkownership
        // acts only on the horse in front of the player.
        Scene.SpawnTamed(distance: 30f);
        var other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(50f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
        other.m_playerName = "Other";
        // Registers the extra player under OtherUser, so the transfer command can find "Other" by
        // name and record that id.
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_characterID = other.GetZDOID(), m_userInfo = { m_id = new Splatform.PlatformUserID(default, OtherUser) } });
        try
        {
            Engine.Step();
            Assert.Equal("$wh_horse_white is owned by: Player", Console("wh.checkownership"));
            Assert.Equal("Found 2 WildHorses creatures owned by Player:", Console("wh.listownedcreatures"));
            Assert.Equal("Player 'Nobody' not found.", Console("wh.transferownership Nobody"));
            Assert.Equal("Transferred ownership of $wh_horse_white to Other", Console("wh.transferownership Other"));
            Assert.Equal(("Other", OtherUser), (horse.m_nview.GetZDO().GetString("tamed_owner_name"), horse.m_nview.GetZDO().GetString("tamed_owner_steamid")));
            Assert.Equal("$wh_horse_white is owned by: Other", Console("wh.checkownership"));
            Assert.Equal("Found 1 WildHorses creatures owned by Other:", Console("wh.listownedcreatures Other"));
            Assert.Equal("Removed ownership of $wh_horse_white", Console("wh.removeownership"));
            // Removing ownership leaves an empty id string, which checkownership then reports as
            // "No Owner".
            Assert.Equal("", horse.m_nview.GetZDO().GetString("tamed_owner_steamid"));
            Assert.Equal("$wh_horse_white is owned by: No Owner", Console("wh.checkownership"));
            // The horse is moved and the engine stepped; ownership stays removed afterwards.
            horse.transform.position = new Vector3(0f, 0f, 6f);
            Engine.Step();
            Assert.Equal("$wh_horse_white is owned by: No Owner", Console("wh.checkownership"));
            // Turned 180 degrees, the player faces no creature, so checkownership finds none.
            Scene.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Assert.Equal("No tameable creature found. Make sure you're looking at a tamed creature.", Console("wh.checkownership"));
            // Only the horse 30 units away is still owned by Player.
            Assert.Equal("Found 1 WildHorses creatures owned by Player:", Console("wh.listownedcreatures"));

            // Tamed beside the other player, it is the other player's; loaded again, only the owner's peer takes its ZDO.
            Character tamedByOther = Scene.Spawn("wh_horse_white_wild", new Vector3(48f, 0f, 0f));
            tamedByOther.GetComponent<Tameable>().Tame();
            ZDO zdo = tamedByOther.m_nview.GetZDO();
            Assert.Equal(("Other", OtherUser), (zdo.GetString("tamed_owner_name"), zdo.GetString("tamed_owner_steamid")));
            // Gives the ZDO to session 99 before the object is unloaded.
            zdo.SetOwner(99);
            UnityEngine.Object.Destroy(tamedByOther.gameObject);
            Engine.Step(2);
            // Reloaded under the default user, who is not the recorded owner, the ZDO stays with
            // owner 99.
            Assert.Equal(99, zdo.GetOwner());
            using (User(OtherUser))
            {
                // With WH_USER_ID set to the recorded owner, the reload takes the ZDO for this
                // session.
                UnityEngine.Object.Destroy(Character.GetAllCharacters().Single(c => c.GetZDOID() == zdo.m_uid).gameObject);
                Engine.Step(2);
            }
            Assert.Equal(ZDOMan.instance.m_sessionID, zdo.GetOwner());
        }
        finally
        {
            // Runs even after a failed assertion, so later tests in the shared World never see the
            // fake player.
            ZNet.instance.m_players.Clear();
            ZNetScene.instance.Destroy(other.gameObject);
        }
    }

    [Fact]
    public void FollowKeyTogglesTheOwnedHorsesInRange()
    {
        Start();
        // Three owned horses: near and second are inside follow range and far at 100 units is
        // outside it, hence the "(2/3)" counts.
        Character near = Scene.SpawnTamed(), second = Scene.SpawnTamed(distance: 6f), far = Scene.SpawnTamed(distance: 100f);
        Scene.Press(KeyCode.E);
        Assert.Equal(Scene.Player.gameObject, Follows(near));
        // With near already following after E, the first N turns following off for the horses in
        // range.
        Assert.Contains("Your creatures will no longer follow you (2/3)", Say(KeyCode.N));
        Assert.Null(Follows(near));
        Engine.Step(50);
        Assert.Contains("Your creatures will now follow you (2/3)", Say(KeyCode.N));
        Assert.Equal(Scene.Player.gameObject, Follows(near));
        Assert.Equal(Scene.Player.gameObject, Follows(second));
        Assert.Null(Follows(far));

        using (Set(Config.Follow, false))
        {
            Engine.Step(50);
            // With Follow disabled, N answers with only this message and changes nothing.
            Assert.Equal(new[] { "Creature follow system is disabled" }, Say(KeyCode.N));
        }
    }

    [Fact]
    public void ShiftFollowKeyCommandsOnlyTheLastRiddenHorse()
    {
        Start();
        Character ridden = Scene.SpawnTamed(), other = Scene.SpawnTamed(distance: 10f);
        Use("wh_horse_saddle", ridden);
        Scene.Press(KeyCode.E);
        Assert.True(Scene.Player.IsRiding());
        // Dismounts, so the horse counts as the last one ridden; Shift+N then commands it alone,
        // "(1/1)", and the other horse 10 units away is left alone.
        Scene.Player.AttachStop();
        Engine.Step(50);
        Assert.Contains("Your creatures will now follow you (1/1)", Say(KeyCode.N, KeyCode.LeftShift));
        Assert.Equal(Scene.Player.gameObject, Follows(ridden));
        Assert.Null(Follows(other));
    }

    [Fact]
    public void AFollowingHorseKeepsTheFollowDistance()
    {
        Start();
        using (Set(Config.FollowDistance, 8f))
        {
            // Spawned 2.5 units away, inside the 8-unit setting; after the player moves to z = -25
            // and 400 steps pass, the horse has closed to about 8 units rather than to the player.
            Character horse = Scene.SpawnTamed(distance: 2.5f);
            Scene.Press(KeyCode.E);
            Scene.Player.transform.position = new Vector3(0f, 0f, -25f);
            Engine.Step(400);
            float gap = Vector3.Distance(horse.transform.position, Scene.Player.transform.position);
            Assert.InRange(gap, 7.5f, 8.01f);
        }
    }

    [Fact]
    public void SleepKeyPutsToSleepAndWakesAndASleepingHorseRefusesInteraction()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        Scene.Press(KeyCode.P);
        Assert.Equal("$wh_horse_white is now sleeping", Scene.LastMessage);
        Assert.True(Sleep.IsAsleep(horse));
        // E on a sleeping horse only reports that it sleeps and does not set a follow target.
        Scene.Press(KeyCode.E);
        Assert.Equal("$wh_horse_white is sleeping", Scene.LastMessage);
        Assert.Null(Follows(horse));
        Scene.Press(KeyCode.P);
        Assert.Equal("$wh_horse_white is now awake", Scene.LastMessage);
        Assert.False(Sleep.IsAsleep(horse));
    }

    [Fact]
    public void DamageWakesASleepingHorseAndSleepComesBackOnLoad()
    {
        Start();
        Character horse = Scene.SpawnTamed();
        Scene.Press(KeyCode.P);
        // Blunt damage clears both the plug-in's sleep state and MonsterAI.m_sleeping.
        horse.Damage(new HitData { m_damage = { m_blunt = 5f } });
        Assert.False(Sleep.IsAsleep(horse));
        Assert.False(horse.GetComponent<MonsterAI>().m_sleeping);

        Scene.Press(KeyCode.P);
        // Put back to sleep, then unloaded and reloaded by ZDOID; sleep must return with the
        // "sleep" animation trigger and the AI sleeping.
        ZDOID id = horse.GetZDOID();
        UnityEngine.Object.Destroy(horse.gameObject);
        Engine.Step(2);
        Character loaded = Character.GetAllCharacters().Single(c => c.GetZDOID() == id);
        Assert.True(Sleep.IsAsleep(loaded));
        Assert.Contains("sleep", loaded.m_zanim.m_triggers);
        Assert.True(loaded.GetComponent<MonsterAI>().m_sleeping);
    }
}
