/*
 * Refreshes the mod's creature, attack, item and piece configs from their prefabs after ObjectDB
 * wakes, running after other postfixes because of its last priority.
 */
using HarmonyLib;
using WildHorses.Registration;

namespace WildHorses.Patches;

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
[HarmonyPriority(Priority.Last)]
public static class ObjectDBInit
{
    static void Postfix(ObjectDB __instance)
    {
        // Both lookups must succeed, so an ObjectDB that lacks vanilla Wood or the mod's own item
        // skips the refresh.
        if (__instance.GetItemPrefab("Wood") == null)
        {
            return;
        }

        if (__instance.GetItemPrefab("wh_horse_white_wild_kick") == null)
        {
            return;
        }

        Registration.Creature.RefreshConfigsFromPrefabs();
        Registration.Attack.RefreshConfigsFromPrefabs();
        Registration.Item.RefreshConfigsFromPrefabs();
        Registration.Piece.RefreshConfigsFromPrefabs();
    }
}
