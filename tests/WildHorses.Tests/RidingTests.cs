/*
 * Tests riding a saddled horse. Mount saddles a tamed horse through the item-use path and mounts
 * with the interact key. Tests then press or hold keys, or type console commands, and check the
 * horse, rider, camera and settings. Set and EditYaml return Restore objects, so a using
 * declaration puts a config entry or YAML file back when the test ends, in reverse order of
 * declaration. EditYaml takes the reload method and calls it after editing and again after
 * restoring. Stamina is read from the saddle component and written straight into the horse's ZDO,
 * so each action can start from a known amount.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;
using Config = WildHorses.Registration.Config;

namespace WildHorses.Tests;

/// <summary>Riding a saddled horse: controls, stamina, auto-run, animations, the mounted camera and input blocking.</summary>
[Collection("World")]
public class RidingTests
{
    /// <summary>
    /// The same config folder the content tests edit.
    /// </summary>
    private static readonly string YamlFolder = Path.Combine(Paths.ConfigPath, "WelriDor", "WildHorses");

    /// <summary>A tamed horse in front of the player, saddled with the saddle item and mounted with the interact key.</summary>
    private static Character Mount(string horsePrefab = "wh_horse_white_wild")
    {
        // Clearing first makes the new horse the only one the interact key can reach.
        Scene.Clear();
        Character horse = Scene.SpawnTamed(horsePrefab);
        GameObject prefab = ObjectDB.instance.GetItemPrefab("wh_horse_saddle");
        ItemDrop.ItemData saddle = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        saddle.m_dropPrefab = prefab;
        Scene.Player.GetInventory().AddItem(saddle);
        // Uses the saddle item on the horse the way a player would, rather than through the
        // AddSaddle RPC.
        Scene.Player.TryUseItemOnInteractable(saddle, horse.gameObject, false);
        Scene.Press(KeyCode.E);
        Assert.True(Scene.Player.IsRiding());
        return horse;
    }

    private static void Dismount()
    {
        // One frame after AttachStop lets the game finish the dismount before the test checks
        // anything.
        Scene.Player.AttachStop();
        Engine.Step();
    }

    /// <summary>Sets a setting for the rest of a test; disposing puts the old value back.</summary>
    private static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        // The old value is read before the change so Dispose can restore it.
        T old = entry.Value;
        entry.Value = value;
        return new Restore(() => entry.Value = old);
    }

    /// <summary>Edits a YAML file of the plug-in and reloads it as the first spawn does; disposing puts it back.</summary>
    private static IDisposable EditYaml(string file, Func<string, string> edit, Action reload)
    {
        string path = Path.Combine(YamlFolder, file), text = File.ReadAllText(path);
        string edited = edit(text);
        // Fails when the edit changed nothing, which would otherwise let the test pass on default
        // values.
        Assert.NotEqual(text, edited);
        File.WriteAllText(path, edited);
        reload();
        // Restoring writes the text back and then reloads, so later tests see the defaults.
        return new Restore(() => { File.WriteAllText(path, text); reload(); });
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    private static float Stamina(Character horse) => horse.GetComponentInChildren<Sadle>().GetStamina();
    private static void SetStamina(Character horse, float value) => horse.m_nview.GetZDO().Set(ZDOVars.s_stamina, value);

    [Fact]
    public void MountedJumpMakesTheHorseJumpAndTheMouseButtonsStartItsKickAndStomp()
    {
        var horse = (Humanoid)Mount();
        // The player's own counters are kept to show that the inputs drive the horse, not the
        // rider.
        int playerJumps = Scene.Player.m_jumps, playerAttacks = Scene.Player.m_attacks;
        Scene.Press(KeyCode.Space);
        Assert.Equal((1, playerJumps), (horse.m_jumps, Scene.Player.m_jumps));

        // Sixty frames separate the actions. A press right after an attack is refused, as the
        // stamina test shows.
        Engine.Step(60);
        Scene.Press(KeyCode.Mouse0);
        Assert.Equal("wh_horse_white_wild_kick", horse.GetCurrentWeapon().m_dropPrefab.name);
        Assert.Equal((1, "attack_kick"), (horse.m_attacks, horse.m_currentAttack.m_attackAnimation));

        Engine.Step(60);
        Scene.Press(KeyCode.Mouse1);
        Assert.Equal((2, "attack_stomp"), (horse.m_attacks, horse.m_currentAttack.m_attackAnimation));
        Assert.Equal(playerAttacks, Scene.Player.m_attacks);
        Assert.True(Scene.Player.IsRiding());
    }

    [Fact]
    public void WithDrainsOnJumpsAndAttacksCostTheSaddlesStaminaAndAreRefusedBelowIt()
    {
        using var jumpDrain = Set(Config.JumpStaminaDrain, true);
        using var attackDrain = Set(Config.AttackStaminaDrain, true);
        var horse = (Humanoid)Mount();

        SetStamina(horse, 100f);
        Scene.Press(KeyCode.Space);
        // A jump costs about 10 stamina; the range allows a little regeneration in the same frame.
        Assert.InRange(100f - Stamina(horse), 9.8f, 10f);

        Engine.Step(60);
        SetStamina(horse, 100f);
        Scene.Press(KeyCode.Mouse0);
        // The kick costs about 20.
        Assert.InRange(100f - Stamina(horse), 19.8f, 20f);
        Scene.Press(KeyCode.Mouse1);
        Assert.Equal(1, horse.m_attacks); // still cooling down

        Engine.Step(60);
        // With 5 stamina both the jump and the kick are refused: the counters stay at 1 and the
        // player is still riding.
        SetStamina(horse, 5f);
        Scene.Press(KeyCode.Space);
        Scene.Press(KeyCode.Mouse0);
        Assert.Equal((1, 1), (horse.m_jumps, horse.m_attacks));
        Assert.True(Scene.Player.IsRiding());
    }

    [Fact]
    public void PerAttackStaminaComesFromAttacksYml()
    {
        using var attackDrain = Set(Config.AttackStaminaDrain, true);
        using var perAttack = Set(Config.UsePerAttackValues, true);
        using var yaml = EditYaml("Attacks.yml",
            text => new Regex(@"(?<=wh_horse_white_wild_kick:[\s\S]*?\n  stamina: )0(?= )").Replace(text, "35", 1),
            YAML.Attack.ReloadAndApply);
        var horse = (Humanoid)Mount();
        Engine.Step(60);
        SetStamina(horse, 100f);
        Scene.Press(KeyCode.Mouse0);
        Assert.Equal(1, horse.m_attacks);
        // With per-attack values on, the kick costs the 35 from the file instead of the default
        // 20.
        Assert.InRange(100f - Stamina(horse), 34.8f, 35f);
    }

    [Fact]
    public void AutoRunKeyRunsTheHorseTowardTheLookDirectionUntilS()
    {
        Character horse = Mount();
        Sadle sadle = horse.GetComponentInChildren<Sadle>();
        float z = horse.transform.position.z;
        // R starts auto-run: within 10 frames the saddle is at Run speed and the horse has moved
        // more than 2 m along +z.
        Scene.Press(KeyCode.R);
        Engine.Step(10);
        Assert.Equal(Sadle.Speed.Run, sadle.m_speed);
        Assert.True(horse.transform.position.z > z + 2f);

        // S stops it. One frame lets the stop take effect before z is measured, then 10 more
        // frames show no movement.
        Scene.Press(KeyCode.S);
        Engine.Step();
        z = horse.transform.position.z;
        Engine.Step(10);
        Assert.Equal(z, horse.transform.position.z, 3);

        // With the menu open, R is ignored; the finally block hides the menu even if the press
        // throws.
        Menu.m_visible = true;
        try { Scene.Press(KeyCode.R); }
        finally { Menu.m_visible = false; }
        Engine.Step(10);
        Assert.Equal(z, horse.transform.position.z, 3);
    }

    [Fact]
    public void MountingOffsetsTheSeatAsSaddleYmlSaysAndGivesTheRiderTheRidingController()
    {
        // The first "    offset_y: 0" line in Saddle.yml becomes 0.3; the seat's height below
        // checks it.
        using var yaml = EditYaml("Saddle.yml", text => new Regex(@"(?m)^    offset_y: 0(?= )").Replace(text, "    offset_y: 0.3", 1),
            YAML.Saddle.ReloadAndApply);
        Character horse = Mount();
        Transform seat = horse.GetComponentInChildren<Sadle>().m_attachPoint;
        Animator animator = Scene.Player.GetComponentInChildren<Animator>();
        // 1.9 is the default seat height of 1.6 plus the 0.3 offset; after dismounting it is 1.6
        // again.
        Assert.Equal(1.9f, seat.localPosition.y, 4);
        AssertRiding(animator);
        // The horse's ZDO records the riding controller name while ridden and holds an empty
        // string after dismount.
        Assert.Equal("wh_riding", horse.m_nview.GetZDO().GetString(Patches.Creature.Animation.Riding.ZDO_RIDING_CONTROLLER));

        Dismount();
        Assert.Equal(1.6f, seat.localPosition.y, 4);
        Assert.Equal("Player_animator", animator.runtimeAnimatorController.name);
        Assert.Equal("", horse.m_nview.GetZDO().GetString(Patches.Creature.Animation.Riding.ZDO_RIDING_CONTROLLER));

        // Another player's client: its player object comes from its ZDO, and its RPCs arrive from its session.
        var zdo = new ZDO(new ZDOID(2, 9000), horse.transform.position, "Player".GetStableHashCode()) { m_owner = 2 };
        ZDOMan.instance.m_objectsByID[zdo.m_uid] = zdo;
        Engine.Step();
        ZNetView other = ZNetScene.instance.m_instances[zdo];
        Animator otherAnimator = other.GetComponentInChildren<Animator>();
        try
        {
            // The RPC is handled as if sent from session 2, applying and then restoring the riding
            // controller on that player's animator.
            other.HandleRPC(2, "WH_ApplyRidingController", "wh_riding");
            AssertRiding(otherAnimator);
            other.HandleRPC(2, "WH_RestoreRidingController");
            Assert.Equal("Player_animator", otherAnimator.runtimeAnimatorController.name);
        }
        finally { ZNetScene.instance.Destroy(other.gameObject); }

        // Mount clears the scene for each horse, and the local player's animator must get the
        // riding controller for every managed creature.
        foreach (string prefab in Registration.Mapping.Creature.ManagedCreatures)
        {
            Mount(prefab);
            AssertRiding(animator);
        }
    }

    private static void AssertRiding(Animator animator)
    {
        var controller = Assert.IsType<AnimatorOverrideController>(animator.runtimeAnimatorController);
        Assert.Equal("Player_animator", controller.runtimeAnimatorController.name);
        // The override controller must replace the player's riding walk clip with a clip from the
        // bundle's wh_riding controller.
        AnimationClip walk = controller.animationClips.Single(c => c.name == "riding_horse_walk");
        Assert.Contains(controller[walk], WildHorsesPlugin.GetAssetBundle("wh_bundle").LoadAsset<RuntimeAnimatorController>("wh_riding").animationClips);
    }

    [Fact]
    public void AnAlertedHorseOfEachColourSwitchesToItsCombatControllerAndBackKeepingItsParameters()
    {
        foreach (string prefab in Registration.Mapping.Creature.ManagedCreatures)
        {
            Scene.Clear();
            Character horse = Scene.Spawn(prefab, new Vector3(200f, 0f, 0f));
            Animator animator = horse.GetComponentInChildren<Animator>();
            Assert.Equal("Horse", animator.runtimeAnimatorController.name);
            // These parameters are set before the switch to show that changing controllers keeps
            // their values.
            animator.SetFloat("forward_speed", 2.5f);
            animator.SetBool("onGround", true);

            horse.GetBaseAI().SetAlerted(true);
            Engine.Step();
            Assert.Equal(("Horse_Combat", 2.5f, true), (animator.runtimeAnimatorController.name, animator.GetFloat("forward_speed"), animator.GetBool("onGround")));

            horse.GetBaseAI().SetAlerted(false);
            Engine.Step();
            Assert.Equal(("Horse", 2.5f, true), (animator.runtimeAnimatorController.name, animator.GetFloat("forward_speed"), animator.GetBool("onGround")));
        }
    }

    /// <summary>Where the mounted camera's offset moves the camera from where the game put it (the player faces +z).</summary>
    private static Vector3 CameraOffset()
    {
        GameCamera camera = GameCamera.instance;
        // The game puts the camera at the eye, m_distance back along -z. Subtracting that position
        // leaves the mounted offset, which is why the player must face +z.
        return camera.transform.position - (Scene.Player.m_eye.position - Vector3.forward * camera.m_distance);
    }

    private static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    private static void Hold(int frames, params KeyCode[] keys)
    {
        // Keys are held across all the frames and released only after the last one.
        foreach (KeyCode key in keys) Input.Press(key);
        Engine.Step(frames);
        foreach (KeyCode key in keys) Input.Release(key);
    }

    [Fact]
    public void TheMountedCameraZoomsMovesCyclesResetsAndSavesForTheMount()
    {
        // Clears saved camera settings so no earlier save changes the starting values.
        PlayerPrefs.DeleteAll();
        GameCamera camera = GameCamera.instance;
        using var min = Set(Config.CameraMinDistance, 2f);
        using var max = Set(Config.CameraMaxDistance, 8f);
        // The distance settings reach the camera right away, without mounting.
        Assert.Equal((2f, 8f), (camera.m_minDistance, camera.m_maxDistance));
        Scene.Clear();
        float before = camera.m_distance;

        Mount();
        // A large scroll either way clamps the zoom to the 8 m maximum or the 2 m minimum.
        Input.mouseScrollDelta = new Vector2(0f, -100f);
        Engine.Step();
        Assert.Equal(8f, camera.m_distance);
        Input.mouseScrollDelta = new Vector2(0f, 100f);
        Engine.Step();
        Assert.Equal(2f, camera.m_distance);

        // Offsets move 0.02 per frame: 10 frames up give y 0.2, 5 frames of shift with down give z
        // -0.1, and 5 frames right give x 0.1.
        Hold(10, KeyCode.UpArrow);
        Hold(5, KeyCode.DownArrow, KeyCode.LeftShift);
        Hold(5, KeyCode.RightArrow);
        AssertNear(new Vector3(0.1f, 0.2f, -0.1f), CameraOffset());
        // Control with left turns the camera 1° per frame, so 30 frames give a 30° turn to the
        // left.
        Hold(30, KeyCode.LeftArrow, KeyCode.LeftControl);
        AssertNear(Quaternion.Euler(0f, -30f, 0f) * Vector3.forward, camera.transform.forward);

        // Backspace steps through presets: first centred with no offset, then pushed back 0.5 m.
        Scene.Press(KeyCode.Backspace);
        Assert.Equal("Camera: Centered", Scene.LastMessage);
        AssertNear(Vector3.zero, CameraOffset());
        Scene.Press(KeyCode.Backspace);
        Assert.Equal("Camera: Pushed Back", Scene.LastMessage);
        AssertNear(new Vector3(0f, 0f, -0.5f), CameraOffset());
        // Insert resets the distance to 6 and the offset to zero.
        Scene.Press(KeyCode.Insert);
        Assert.Equal("Camera reset", Scene.LastMessage);
        Assert.Equal(6f, camera.m_distance);
        AssertNear(Vector3.zero, CameraOffset());

        Hold(5, KeyCode.UpArrow);
        // Home saves the current setup, an offset of 0.1 up from 5 frames of up arrow at a
        // distance of 6. Dismounting puts back the unmounted distance and view, and the next mount
        // loads the save.
        Scene.Press(KeyCode.Home);
        Assert.StartsWith("Camera saved!", Scene.LastMessage);
        Dismount();
        Assert.Equal((before, 8f), (camera.m_distance, camera.m_maxDistance));
        AssertNear(Vector3.forward, camera.transform.forward);

        Mount();
        Assert.Equal(6f, camera.m_distance);
        AssertNear(new Vector3(0f, 0.1f, 0f), CameraOffset());
        Dismount();
    }

    [Fact]
    public void CameraCommandsSaveListAndClearPresets()
    {
        PlayerPrefs.DeleteAll();
        Mount();
        Hold(5, KeyCode.RightArrow);
        // Preset 5 stores the name and the current offset; the 0.1 from holding right is its first
        // number.
        Host.Type("wh.camera 5 Side View");
        Assert.Equal("Side View,0.10,0.00,0.00,0.0,0.0", Config.CameraPreset5.Value);
        Host.Type("wh.camera.list");
        Assert.Contains("  5: Side View,0.10,0.00,0.00,0.0,0.0", Host.Console.m_chatBuffer);
        Host.Type("wh.camera.clear 5");
        Assert.Equal(("Cleared preset 5", ""), (Host.Console.m_chatBuffer.Last(), Config.CameraPreset5.Value));

        // Out of range (11), not a number (x) and zero all give the same range error.
        foreach (string line in new[] { "wh.camera 11 Far", "wh.camera x Far", "wh.camera.clear 0" })
        {
            Host.Type(line);
            Assert.Equal("Error: Preset number must be between 1 and 10", Host.Console.m_chatBuffer.Last());
        }
        // A preset number without a name shows the usage example instead of saving.
        Host.Type("wh.camera 5");
        Assert.Equal("Example: wh.camera 1 Right Shoulder", Host.Console.m_chatBuffer.Last());
        Dismount();
    }

    /// <summary>What the player's controller step gave the player, with every control key held for one frame.</summary>
    private static (Vector3 move, bool run, bool jump, bool attack, bool block, bool crouch) ControlsWithEveryKeyHeld()
    {
        Player player = Scene.Player;
        int jumps = player.m_jumps, attacks = player.m_attacks;
        // Every control key is held for a single frame, so each counter can rise by at most one.
        Hold(1, KeyCode.W, KeyCode.LeftShift, KeyCode.Space, KeyCode.Mouse0, KeyCode.Mouse2, KeyCode.LeftControl);
        return (player.m_moveDir, player.m_run, player.m_jumps > jumps, player.m_attacks > attacks, player.m_blocking, player.m_crouchToggled);
    }

    [Fact]
    public void AnOpenUIKeepsTheControlsFromThePlayer()
    {
        Scene.Clear();
        try
        {
            // The menu blocks every control. The inventory blocks only attack, block and crouch,
            // leaving move, run and jump. With nothing open, all six work.
            Menu.m_visible = true;
            Assert.Equal((Vector3.zero, false, false, false, false, false), ControlsWithEveryKeyHeld());
            Menu.m_visible = false;
            InventoryGui.instance.m_visible = true; // the inventory leaves the player free to move
            Assert.Equal((Vector3.forward, true, true, false, false, false), ControlsWithEveryKeyHeld());
            InventoryGui.instance.m_visible = false;
            Assert.Equal((Vector3.forward, true, true, true, true, true), ControlsWithEveryKeyHeld());
        }
        finally
        {
            // Both screens are closed and the scene cleared even if an assertion failed.
            Menu.m_visible = InventoryGui.instance.m_visible = false;
            Scene.Clear();
        }
    }
}
