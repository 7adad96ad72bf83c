using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;

namespace WildHorses;

/// <summary>
/// The start: BepInEx adds this component, and Awake binds the settings, starts the YAML files,
/// runs the registrations and applies the Harmony patches.
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
public class WildHorsesPlugin : BaseUnityPlugin
{
    internal const string ModName = "WildHorses";
    internal const string ModVersion = "1.0.0";
    internal const string Author = "WelriDor";
    private const string ModGUID = Author + "." + ModName;

    public static WildHorsesPlugin context;
    public static ManualLogSource WildHorsesLogger;

    private static readonly ConfigSync ConfigSync = new(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

    private readonly Harmony _harmony = new(ModGUID);

    private void Awake()
    {
        context = this;
        WildHorsesLogger = Logger;

        Registration.Config.RegisterAll(Config, ModGUID);

        _harmony.PatchAll(typeof(WildHorsesPlugin).Assembly);
        WildHorsesLogger.LogInfo($"{ModName} {ModVersion} loaded, {_harmony.GetPatchedMethods().Count()} methods patched");
    }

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
