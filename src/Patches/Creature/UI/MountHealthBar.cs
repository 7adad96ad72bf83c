/*
 * Adjusts the HUD mount health bar while the player rides a wh_ creature through a Sadle. After
 * Hud.UpdateMount runs, it reads the two mount health bars by reflection. When the mount's Armor
 * reports armor left, it hides them and shows a blue clone of the fast bar filled to the armor
 * fraction. Otherwise it hides that clone and fills both health bars with the mount's health
 * percentage. Clones are cached per mount and destroyed together with that character.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WildHorses.Patches.Creature.Systems;
using WildHorses.YAML;

namespace WildHorses.Patches.Creature.UI
{
    // Extends the player's HUD mount health bar at bottom-right to also show for wh_ creatures
    [HarmonyPatch(typeof(Hud), "UpdateMount")]
    public static class MountHealthBar
    {
        /// <summary>
        /// One cloned armor bar per mount, created the first time it is needed and removed in
        /// OnMountCharacterDestroy.
        /// </summary>
        private static readonly Dictionary<Character, GuiBar> MountArmorBars = new Dictionary<Character, GuiBar>();

        private static void Postfix(Hud __instance, Player player, float dt)
        {
            if (player == null || !player.IsRiding())
                return;

            // Only riding through a Sadle counts; the mount is the Character the saddle sits on.
            var sadle = player.GetDoodadController() as Sadle;
            if (sadle == null)
                return;

            // The mount is found by searching up from the saddle, so the saddle must sit under the
            // creature's Character.
            var mount = sadle.GetComponentInParent<Character>();
            if (mount == null)
                return;

            string prefabName = mount.name.Replace("(Clone)", "").Trim();
            if (!prefabName.StartsWith("wh_"))
                return;

            // Get HUD bars
            var fastBarField = AccessTools.Field(typeof(Hud), "m_mountHealthBarFast");
            var slowBarField = AccessTools.Field(typeof(Hud), "m_mountHealthBarSlow");
            // The fields are looked up by name; if either is missing or not a GuiBar, the postfix
            // leaves the HUD as the game set it.
            var fastBar = fastBarField?.GetValue(__instance) as GuiBar;
            var slowBar = slowBarField?.GetValue(__instance) as GuiBar;

            if (fastBar == null || slowBar == null)
                return;

            // Check if mount has armor
            var armorComponent = mount.GetComponent<WildHorses.Patches.Creature.Systems.Armor>();
            if (armorComponent != null)
            {
                float maxArmor = armorComponent.GetMaxArmor();
                float currentArmor = armorComponent.GetCurrentArmor();

                // Both checks are needed: a zero maximum would divide by zero, and zero current
                // armor falls through to the health display. Example: 30 of 120 armor fills the
                // bar to 0.25.
                if (maxArmor > 0 && currentArmor > 0)
                {
                    // Mount has armor -- show armor bar instead
                    if (!MountArmorBars.TryGetValue(mount, out GuiBar armorBar) || armorBar == null)
                    {
                        armorBar = CreateMountArmorBar(fastBar);
                        if (armorBar != null)
                            MountArmorBars[mount] = armorBar;
                    }

                    if (armorBar != null)
                    {
                        armorBar.gameObject.SetActive(true);
                        armorBar.SetValue(currentArmor / maxArmor);
                    }

                    // Hide original health bars
                    fastBar.gameObject.SetActive(false);
                    slowBar.gameObject.SetActive(false);
                    return;
                }
            }

            // No armor remaining -- hide armor bar if it exists
            if (MountArmorBars.TryGetValue(mount, out GuiBar hiddenArmorBar) && hiddenArmorBar != null)
                hiddenArmorBar.gameObject.SetActive(false);

            // Force both bars visible
            float healthPercent = mount.GetHealthPercentage();

            // Both bars are forced active and set to the same value each frame, which undoes the
            // hiding done while armor was shown.
            fastBar.gameObject.SetActive(true);
            slowBar.gameObject.SetActive(true);
            fastBar.SetValue(healthPercent);
            slowBar.SetValue(healthPercent);
        }

        private static GuiBar CreateMountArmorBar(GuiBar sourceBar)
        {
            if (sourceBar == null)
                return null;

            // Clone the fast bar (the visible one the player is looking at)
            GameObject newBarObject = UnityEngine.Object.Instantiate(sourceBar.gameObject, sourceBar.transform.parent);
            newBarObject.name = "MountArmorBar";

            // Keep default position (bottom-right, same as health bar)
            RectTransform rectTransform = newBarObject.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                RectTransform originalRect = sourceBar.GetComponent<RectTransform>();
                // The clone sits under the same parent at the fast bar's anchored position, so it
                // covers the health bar it replaces.
                rectTransform.anchoredPosition = originalRect.anchoredPosition;
            }

            GuiBar armorBar = newBarObject.GetComponent<GuiBar>();
            if (armorBar != null)
            {
                armorBar.SetColor(new Color(0.3f, 0.6f, 1f)); // Blue
            }

            return armorBar;
        }

        [HarmonyPatch(typeof(Character), "OnDestroy")]
        [HarmonyPostfix]
        private static void OnMountCharacterDestroy(Character __instance)
        {
            // Characters that were never ridden have no entry and are ignored here.
            if (MountArmorBars.TryGetValue(__instance, out GuiBar armorBar))
            {
                if (armorBar != null)
                    UnityEngine.Object.Destroy(armorBar.gameObject);
                MountArmorBars.Remove(__instance);
            }
        }
    }
}
