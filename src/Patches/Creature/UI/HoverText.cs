/*
 * Rewrites the hover text of tamed creatures whose prefab name starts with "wh_", running after
 * other postfixes: it turns "Tame, " into "Tamed · " and adds " · Bound" when the creature's ZDO
 * id is a key of CreatureToShrine.
 */
using HarmonyLib;
using WildHorses.Patches.Creature.Systems.Respawn;

namespace WildHorses.Patches.Creature.UI
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    public static class HoverText
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (__instance == null || !__instance.IsTamed()) return;
            var prefabName = global::Utils.GetPrefabName(__instance.gameObject);
            if (!prefabName.StartsWith("wh_")) return;

            __result = __result.Replace("Tame, ", "Tamed · ");

            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            var uid = nview.GetZDO().m_uid;

            if (!CreatureToShrine.ContainsKey(uid)) return;

            // The tag goes after the first "Tamed": "Tamed · Happy" becomes "Tamed · Bound ·
            // Happy"; without "Tamed" in the text, nothing is added.
            int tamedIdx = __result.IndexOf("Tamed");
            if (tamedIdx >= 0)
            {
                int insertPos = tamedIdx + "Tamed".Length;
                __result = __result.Insert(insertPos, " · Bound");
            }
        }
    }
}
