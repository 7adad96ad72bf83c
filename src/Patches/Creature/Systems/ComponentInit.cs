/*
 * Runs after each Tameable wakes, looks up its creature config by prefab name and, when resting is
 * enabled with a rest piece set, ensures a Rest component exists and initializes it from that
 * config.
 */
using HarmonyLib;
using WildHorses.Patches.Creature.AI;
using WildHorses.YAML;
using WildHorses.YAML.Utils;

namespace WildHorses.Patches.Creature.Systems;

[HarmonyPatch]
public static class ComponentInit
{
	[HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
	[HarmonyPostfix]
	private static void Tameable_Awake(Tameable __instance)
	{
		if (!__instance || !__instance.m_nview || !__instance.m_nview.IsValid()) return;

		// Spawned instances carry a "(Clone)" suffix, so "Horse(Clone)" becomes the config key
		// "Horse".
		string prefabName = __instance.gameObject.name.Replace("(Clone)", "");
		CreatureConfig config = YAML.Creature.GetConfig(prefabName);
		
		if (config is not { RestEnabled: true } ||
		    string.IsNullOrEmpty(config.RestPiecePrefab)) return;

		// Reusing an existing Rest keeps a repeated Awake from adding a second one.
		Rest restComponent = __instance.GetComponent<Rest>();
		if (restComponent == null)
			restComponent = __instance.gameObject.AddComponent<Rest>();

		// An unset radius falls back to 50.
		restComponent.Initialize(
			Time.ParseTimeString(config.RestStartTime),
			Time.ParseTimeString(config.RestEndTime),
			config.RestPiecePrefab ?? "",
			config.RestHealthRegen!.Value,
			config.RestStaminaRegen!.Value,
			config.RestArmorRegen!.Value,
			config.RestRadius ?? 50f
		);
	}
}
