using HarmonyLib;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.Awake))]
public static class GameCamera_Awake_Patch
{
    private static bool s_subscribed;

    /// <summary>
    /// Applies the configured distances on each camera wake. Later config changes are also pushed
    /// to the live camera while the game runs; the handlers are added once.
    /// </summary>
    static void Postfix(GameCamera __instance)
    {
        __instance.m_minDistance = Registration.Config.CameraMinDistance.Value;
        __instance.m_maxDistance = Registration.Config.CameraMaxDistance.Value;
        if (s_subscribed) return;
        s_subscribed = true;
        Registration.Config.CameraMinDistance.SettingChanged += (sender, args) =>
        {
            if (GameCamera.instance != null) GameCamera.instance.m_minDistance = Registration.Config.CameraMinDistance.Value;
        };

        Registration.Config.CameraMaxDistance.SettingChanged += (sender, args) =>
        {
            if (GameCamera.instance != null) GameCamera.instance.m_maxDistance = Registration.Config.CameraMaxDistance.Value;
        };
    }
}
