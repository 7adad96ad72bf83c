using HarmonyLib;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.Awake))]
public static class GameCamera_Awake_Patch
{
    /// <summary>
    /// Applies the configured distances on each camera wake. Later config changes are also pushed
    /// to this camera while the game runs.
    /// </summary>
    static void Postfix(GameCamera __instance)
    {
        __instance.m_minDistance = Registration.Config.CameraMinDistance.Value;
        __instance.m_maxDistance = Registration.Config.CameraMaxDistance.Value;
        Registration.Config.CameraMinDistance.SettingChanged += (sender, args) =>
        {
            __instance.m_minDistance = Registration.Config.CameraMinDistance.Value;
        };

        Registration.Config.CameraMaxDistance.SettingChanged += (sender, args) =>
        {
            __instance.m_maxDistance = Registration.Config.CameraMaxDistance.Value;
        };
    }
}
