/*
 * Declares the mod's settings as shared static ConfigEntry handles and binds every one of them
 * inside RegisterAll. Each entry goes through one of two helper pairs: LocalConfig binds directly
 * on the plugin's BepInEx ConfigFile, while SyncConfig passes the same arguments to the plugin's
 * own config method with a trailing true. The helpers and RegisterAll all read
 * WildHorsesPlugin.context, so RegisterAll must run after that context is set. Until it does,
 * every handle stays null, and any code that reads .Value from a handle would then throw.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace WildHorses.Registration;

/// <summary>
/// Static holder, so the rest of the mod reads settings through Config.X.Value without passing an
/// instance around; the handles are assigned only by RegisterAll.
/// </summary>
public static class Config
{
    /// <summary>
    /// Keybinds are stored as BepInEx KeyboardShortcut values, so the user can set a main key plus
    /// modifiers in the config file.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> ToggleSleep { get; private set; }
    public static ConfigEntry<KeyboardShortcut> FeedKey { get; private set; }

    /// <summary>
    /// The two modifiers change what the four adjust keys do; per their descriptions, holding
    /// neither, the forward modifier, or the rotate modifier selects a different camera motion for
    /// the same arrow keys.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> CameraForwardModifier { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraRotateModifier { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraAdjustUp { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraAdjustDown { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraAdjustLeft { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraAdjustRight { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraPresetKey { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraResetKey { get; private set; }
    public static ConfigEntry<KeyboardShortcut> CameraSaveKey { get; private set; }
    /// <summary>
    /// Zoom limits and speeds are plain floats; the f suffix on their defaults in RegisterAll is
    /// what makes the generic helpers infer float and match these ConfigEntry&lt;float&gt; types.
    /// </summary>
    public static ConfigEntry<float> CameraMinDistance { get; private set; }
    public static ConfigEntry<float> CameraMaxDistance { get; private set; }
    public static ConfigEntry<float> CameraZoomSpeed { get; private set; }
    public static ConfigEntry<float> CameraAdjustSpeed { get; private set; }
    public static ConfigEntry<float> CameraRotateSpeed { get; private set; }
    public static ConfigEntry<string> CameraAttachMode { get; private set; }
    public static ConfigEntry<string> CameraAttachBone { get; private set; }
    /// <summary>
    /// Ten fixed preset slots, each a single comma-separated string rather than structured fields,
    /// so the whole preset is one line in the config file.
    /// </summary>
    public static ConfigEntry<string> CameraPreset1 { get; private set; }
    public static ConfigEntry<string> CameraPreset2 { get; private set; }
    public static ConfigEntry<string> CameraPreset3 { get; private set; }
    public static ConfigEntry<string> CameraPreset4 { get; private set; }
    public static ConfigEntry<string> CameraPreset5 { get; private set; }
    public static ConfigEntry<string> CameraPreset6 { get; private set; }
    public static ConfigEntry<string> CameraPreset7 { get; private set; }
    public static ConfigEntry<string> CameraPreset8 { get; private set; }
    public static ConfigEntry<string> CameraPreset9 { get; private set; }
    public static ConfigEntry<string> CameraPreset10 { get; private set; }
    
    public static ConfigEntry<bool> RidingAnimations { get; private set; }
    public static ConfigEntry<KeyboardShortcut> AutoRunKey { get; private set; }
    public static ConfigEntry<bool> Follow { get; private set; }
    public static ConfigEntry<KeyboardShortcut> FollowKey { get; private set; }
    public static ConfigEntry<float> Range { get; private set; }

    /// <summary>
    /// A field rather than an auto-property and internal instead of public, so it is visible only
    /// within this assembly; RegisterAll assigns it like the properties.
    /// </summary>
    internal static ConfigEntry<bool> Ownership;
    public static ConfigEntry<float> FollowDistance { get; private set; }

    /// <summary>
    /// The boolean drain switches and the cost and cooldown floats are separate entries, so a cost
    /// keeps its value in the file even while its drain switch is off.
    /// </summary>
    public static ConfigEntry<bool> JumpStaminaDrain { get; private set; }
    public static ConfigEntry<bool> AttackStaminaDrain { get; private set; }
    public static ConfigEntry<bool> UsePerAttackValues { get; private set; }
    public static ConfigEntry<float> JumpStaminaCost { get; private set; }
    public static ConfigEntry<float> AttackStaminaCost { get; private set; }
    public static ConfigEntry<float> AttackCooldown { get; private set; }

    public static ConfigEntry<bool> PreventGrowth { get; private set; }

    public static ConfigEntry<bool> PlayerFollowSound { get; private set; }
    public static ConfigEntry<bool> PlayerFollowAnimation { get; private set; }
    public static ConfigEntry<bool> CreatureFollowSound { get; private set; }
    public static ConfigEntry<bool> CreatureFollowAnimation { get; private set; }

    public static ConfigEntry<bool> Footstep { get; private set; }
    public static ConfigEntry<bool> Inventory { get; private set; }
    public static ConfigEntry<KeyboardShortcut> InventoryKey { get; private set; }
    public static ConfigEntry<bool> RanchLocation { get; private set; }

    /// <summary>
    /// Binds a setting that is not routed through the plugin's config method; returns null instead
    /// of throwing when the plugin context is not yet set, so the caller's handle simply stays
    /// null.
    /// </summary>
    public static ConfigEntry<T> LocalConfig<T>(string section, string key, T defaultValue, string description)
    {
        if (WildHorsesPlugin.context == null) return null;
        // BepInEx Bind creates the entry with defaultValue when the key is absent from the file
        // and otherwise loads the stored value; the string description is wrapped into a
        // ConfigDescription by that overload.
        return WildHorsesPlugin.context.Config.Bind(section, key, defaultValue, description);
    }

    /// <summary>
    /// Same as the string overload but accepts a full ConfigDescription, which can carry
    /// acceptable-value ranges or tags; it also returns null when the context exists but its Config
    /// is null.
    /// </summary>
    public static ConfigEntry<T> LocalConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        if (WildHorsesPlugin.context == null || WildHorsesPlugin.context.Config == null) return null;
        return WildHorsesPlugin.context.Config.Bind(section, key, defaultValue, description);
    }
    
    /// <summary>
    /// Routes binding through the plugin's own config method instead of Config.Bind, always passing
    /// true as the final argument; like LocalConfig it returns null when the context is missing.
    /// </summary>
    public static ConfigEntry<T> SyncConfig<T>(string section, string key, T defaultValue, string description)
    {
        if (WildHorsesPlugin.context == null) return null;
        return WildHorsesPlugin.context.config(section, key, defaultValue, description, true);
    }

    /// <summary>
    /// ConfigDescription variant of SyncConfig; it checks only the context for null before
    /// delegating, the same as the string overload.
    /// </summary>
    public static ConfigEntry<T> SyncConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        if (WildHorsesPlugin.context == null) return null;
        return WildHorsesPlugin.context.config(section, key, defaultValue, description, true);
    }

    /// <summary>
    /// Binds every setting in a fixed order, choosing LocalConfig or SyncConfig per entry; all
    /// keybinds and most camera tuning go through LocalConfig, while gameplay rules go through
    /// SyncConfig.
    /// </summary>
    public static void RegisterAll(ConfigFile config, string modGuid)
    {
        // With no context, the whole block is skipped and every handle keeps its default null, not
        // a fallback value.
        if (WildHorsesPlugin.context != null)
        {
            // Section and key names carry two-digit prefixes, so their order in the file follows
            // the numbers when sorted by name; renaming a section or key makes Bind create a new
            // entry and leaves the old stored value behind.
            ToggleSleep = LocalConfig("02 - General Keybinds", "03 - Sleep",
                new KeyboardShortcut(KeyCode.P), "Key used to toggle sleep state of tamed creatures");

            FeedKey = LocalConfig("02 - General Keybinds", "04 - Feed Creature",
                new KeyboardShortcut(KeyCode.F), "Key used to feed tamed creatures with food in hotbar");

            CameraForwardModifier = LocalConfig("03 - Camera Keybinds", "01 - Forward/Back Modifier",
                new KeyboardShortcut(KeyCode.LeftShift), "Hold this key + Up/Down to move camera forward/back");

            CameraRotateModifier = LocalConfig("03 - Camera Keybinds", "02 - Rotate Modifier",
                new KeyboardShortcut(KeyCode.LeftControl), "Hold this key + arrows to rotate camera");

            CameraAdjustUp = LocalConfig("03 - Camera Keybinds", "03 - Adjust Up Key",
                new KeyboardShortcut(KeyCode.UpArrow), "Move camera up, forward, or pitch up");

            CameraAdjustDown = LocalConfig("03 - Camera Keybinds", "04 - Adjust Down Key",
                new KeyboardShortcut(KeyCode.DownArrow), "Move camera down, back, or pitch down");

            CameraAdjustLeft = LocalConfig("03 - Camera Keybinds", "05 - Adjust Left Key",
                new KeyboardShortcut(KeyCode.LeftArrow), "Move camera left or yaw left");

            CameraAdjustRight = LocalConfig("03 - Camera Keybinds", "06 - Adjust Right Key",
                new KeyboardShortcut(KeyCode.RightArrow), "Move camera right or yaw right");

            CameraPresetKey = LocalConfig("03 - Camera Keybinds", "07 - Preset Cycle Key",
                new KeyboardShortcut(KeyCode.Backspace), "Cycle through camera presets");

            CameraResetKey = LocalConfig("03 - Camera Keybinds", "08 - Reset Key",
                new KeyboardShortcut(KeyCode.Insert), "Reset camera position and zoom to default");

            CameraSaveKey = LocalConfig("03 - Camera Keybinds", "09 - Save Key",
                new KeyboardShortcut(KeyCode.Home), "Save camera settings for this mount type");

            // The zoom and adjust speeds stay per-user through LocalConfig, whereas attach mode
            // and bone below go through SyncConfig even though they sit in the same section.
            CameraMinDistance = LocalConfig("04 - Camera Settings", "01 - Min Zoom", 1f,
                "Minimum zoom level for the camera");

            CameraMaxDistance = LocalConfig("04 - Camera Settings", "02 - Max Zoom", 100f,
                "Maximum zoom level for the camera");

            CameraZoomSpeed = LocalConfig("04 - Camera Settings", "03 - Zoom Speed", 2f,
                "How fast the camera zooms when scrolling");

            CameraAdjustSpeed = LocalConfig("04 - Camera Settings", "04 - Adjust Speed", 0.02f,
                "How fast the camera position adjusts when using arrow keys");

            CameraRotateSpeed = LocalConfig("04 - Camera Settings", "05 - Rotate Speed", 1f,
                "How fast the camera rotates when using Ctrl + arrow keys");

            // Stored as a free-form string, so values other than Root or Bone are not rejected at
            // this point.
            CameraAttachMode = SyncConfig("04 - Camera Settings", "06 - Attach Mode", "Root",
                "Attach mode for mounts: 'Root' or 'Bone'");

            CameraAttachBone = SyncConfig("04 - Camera Settings", "07 - Attach Bone", "",
                "Bone name when using 'Bone' mode");

            // Worked example of the nine-field format using preset 3's default: "Right
            // Shoulder,0.5,0,-0.2,0,0,0,Root," reads as name Right Shoulder, X 0.5, Y 0, Z -0.2,
            // all three rotations 0, mode Root, and an empty Bone field after the trailing comma.
            CameraPreset1 = LocalConfig("05 - Camera Presets", "Preset 01", "Centered,0,0,0,0,0,0,Root,",
                "Camera preset 1 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset2 = LocalConfig("05 - Camera Presets", "Preset 02", "Pushed Back,0,0,-0.5,0,0,0,Root,",
                "Camera preset 2 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset3 = LocalConfig("05 - Camera Presets", "Preset 03", "Right Shoulder,0.5,0,-0.2,0,0,0,Root,",
                "Camera preset 3 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset4 = LocalConfig("05 - Camera Presets", "Preset 04", "Left Shoulder,-0.5,0,-0.2,0,0,0,Root,",
                "Camera preset 4 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            // Slots 5 through 10 default to an empty string, so a fresh file holds four filled
            // presets and six empty slots.
            CameraPreset5 = LocalConfig("05 - Camera Presets", "Preset 05", "",
                "Camera preset 5 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset6 = LocalConfig("05 - Camera Presets", "Preset 06", "",
                "Camera preset 6 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset7 = LocalConfig("05 - Camera Presets", "Preset 07", "",
                "Camera preset 7 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset8 = LocalConfig("05 - Camera Presets", "Preset 08", "",
                "Camera preset 8 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset9 = LocalConfig("05 - Camera Presets", "Preset 09", "",
                "Camera preset 9 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");

            CameraPreset10 = LocalConfig("05 - Camera Presets", "Preset 10", "",
                "Camera preset 10 - Format: Name,X,Y,Z,RotX,RotY,RotZ,Mode,Bone");
            
            // Feature toggles like this one are routed through SyncConfig, while the matching
            // keybinds (AutoRunKey, FollowKey, InventoryKey) go through LocalConfig, so each
            // player can choose their own keys.
            RidingAnimations = SyncConfig("06 - Riding Animations", "01 - Custom Animations", true,
                "Whether to enable or disable custom riding animations");
            
            AutoRunKey = LocalConfig("07 - Misc Controls", "01 - AutoRun Key",
                new KeyboardShortcut(KeyCode.R), "Key used to toggle autorun mode");

            Follow = SyncConfig("08 - Follow Controls", "01 - Follow", true,
                "Whether to enable or disable the creature follow system");
            
            FollowKey = LocalConfig("08 - Follow Controls", "02 - Follow Key",
                new KeyboardShortcut(KeyCode.N), "Key used to toggle creature follow mode");
            
            // Range is the reach of the follow command, distinct from FollowDistance below, which
            // is the spacing kept while following; both are floats with defaults of 75 and 5.
            Range = SyncConfig("08 - Follow Controls", "03 - Follow Range", 75f,
                "Maximum distance at which creatures will respond to the follow command");
            
            // Assigned into the internal field, not a property; its default of false means the
            // ownership system starts disabled in a new config file.
            Ownership = SyncConfig("09 - Tames", "01 - Ownership System", false,
                "Whether to enable or disable the creature ownership system. When disabled, any player can interact with any tamed creature.");
            
            FollowDistance = SyncConfig("09 - Tames", "02 - Follow Distance", 5f,
                "Distance that tamed creatures will maintain when following the player");
            
            // All stamina entries default so that a fresh file drains nothing: both drain switches
            // start false, even though the costs default to 10 for jumps and 20 for attacks.
            JumpStaminaDrain = SyncConfig("10 - Stamina","01 - Jumping Drains Stamina", false,
                "Whether to enable or disable stamina drain when jumping");
            
            AttackStaminaDrain = SyncConfig("10 - Stamina","02 - Attacking Drains Stamina", false,
                "Whether to enable or disable stamina drain when attacking");
            
            UsePerAttackValues = SyncConfig("10 - Stamina","03 - Use Per-Attack Values", false,
                "Whether to enable or disable if all attacks should use global values or per-attack values defined in Attacks.yml");
            
            JumpStaminaCost = SyncConfig("10 - Stamina","04 - Jump Stamina Cost", 10f,
                "Amount of stamina drained per jump");
            
            AttackStaminaCost = SyncConfig("10 - Stamina","05 - Attack Stamina Cost (Global)", 20f,
                "Amount of stamina drained per attack");
            
            AttackCooldown = SyncConfig("10 - Stamina","06 - Attack Cooldown (Global)", 1f,
                "Cooldown between attacks");
            
            // Defaults to false, so juveniles grow up normally unless this is changed.
            PreventGrowth = SyncConfig("11 - Juveniles","01 - Prevent Juveniles From Growing Up", false,
                "Whether to enable or disable if juvenile creatures (foals) will never grow up into adults");
            
            PlayerFollowSound = SyncConfig("12 - Follow Effects","01 - Player Follow Sound", true,
                "Whether to enable or disable player sound effect when follow command is used");
            
            PlayerFollowAnimation = SyncConfig("12 - Follow Effects","02 - Player Follow Animation", true,
                "Whether to enable or disable player animation when follow command is used");
            
            CreatureFollowSound = SyncConfig("12 - Follow Effects","03 - Creature Follow Sound", true,
                "Whether to enable or disable creature sound effect when follow command is used");
            
            CreatureFollowAnimation = SyncConfig("12 - Follow Effects","04 - Creature Follow Animation", true,
                "Whether to enable or disable creature animation when follow command is used");
            
            // The only effects toggle bound with LocalConfig; the four follow-effect switches
            // above go through SyncConfig.
            Footstep = LocalConfig("13 - Footstep Effects", "01 - Footstep SFX/VFX", true,
                "Whether to enable or disable sound and visual effects for creature footsteps");
            
            Inventory = SyncConfig("14 - Inventory", "01 - Inventory", true,
                "Whether to enable or disable the inventory system for tamed mounts");

            InventoryKey = LocalConfig("14 - Inventory", "02 - Inventory Key",
                new KeyboardShortcut(KeyCode.LeftAlt), "Key used to open the inventory of a tamed mount");
            
            // The description ties this value to world generation, so changing it affects only
            // newly created worlds, not ones already generated.
            RanchLocation = SyncConfig("15 - Location", "01 - Ranch Location", true,
                "Enable/disable the ranch location spawning in the world (requires a new world). Set to false if you only want wild horses to spawn naturally (requires manual enabling of spawn settings)");
        }
    }

}
