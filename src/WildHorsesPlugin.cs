using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace WildHorses;

/// <summary>
/// The start: BepInEx adds this component, and Awake binds the settings, starts the YAML files,
/// loads the asset bundle, runs the registrations and applies the Harmony patches.
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
public class WildHorsesPlugin : BaseUnityPlugin
{
    internal const string ModName = "WildHorses";
    internal const string ModVersion = "1.0.0";
    internal const string Author = "WelriDor";
    private const string ModGUID = Author + "." + ModName;
    private const string BundleName = "wh_bundle";

    public static WildHorsesPlugin context;
    public static ManualLogSource WildHorsesLogger;
    public static YAML.Item ItemYaml;

    private static readonly ConfigSync ConfigSync = new(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

    private readonly Harmony _harmony = new(ModGUID);

    private void Awake()
    {
        context = this;
        WildHorsesLogger = Logger;

        Registration.Config.RegisterAll(Config, ModGUID);

        // Each YAML file is started, with its synced value, before the registrations that feed it.
        YAML.Creature.Initialize(ConfigSync);
        YAML.Attack.Initialize(ConfigSync);
        YAML.Saddle.Initialize(ConfigSync);
        YAML.Inventory.Initialize(ConfigSync);
        ItemYaml = new YAML.Item("Items", ConfigSync);

        GetAssetBundle(BundleName);
        // The shader fix reads the bundle, so it starts once the bundle is loaded.
        Utils.VanillaShaders.InitLogFilter();
        Utils.VanillaShaders.RegisterAssetBundle(BundleName);

        Registration.Effect.RegisterAll(BundleName);
        Registration.Creature.RegisterAll(BundleName);
        Registration.Creature.SubscribeToYamlReload();
        Registration.Attack.RegisterAll(BundleName);
        Registration.Item.RegisterAll(BundleName);
        Registration.Piece.RegisterAll(BundleName);
        Registration.Saddle.RegisterAll(BundleName);
        Registration.Inventory.RegisterAll();
        Registration.Commands.RegisterCommands();

        // Without these no creature can sleep, and the mounted camera never takes over.
        Patches.Creature.AI.Sleep.Init();
        Patches.Creature.Camera.RegisterMountPrefix("wh_");

        _harmony.PatchAll(typeof(WildHorsesPlugin).Assembly);
        WildHorsesLogger.LogInfo($"{ModName} {ModVersion} loaded, {_harmony.GetPatchedMethods().Count()} methods patched");
    }

    /// <summary>Each frame, on the game's thread, the YAML files saved since the last one are applied.</summary>
    private void Update() => YAML.Utils.Reload.ApplySaved();

    /// <summary>The plug-in's embedded asset bundle of that name, loaded once.</summary>
    public static AssetBundle GetAssetBundle(string name) => ItemManager.PrefabManager.RegisterAssetBundle(name);

    /// <summary>Binds a setting, and registers it with the ConfigSync as synchronized or not.</summary>
    public ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
    {
        ConfigEntry<T> configEntry = Config.Bind(group, name, value, description);
        SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
        syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
        return configEntry;
    }

    public ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) =>
        config(group, name, value, new ConfigDescription(description), synchronizedSetting);
}
