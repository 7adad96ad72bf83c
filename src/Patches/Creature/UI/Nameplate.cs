/*
 * Restyles the floating nameplates of wh_ creatures after EnemyHud.UpdateHuds has positioned and
 * filled them; Priority.Last makes this postfix run after other postfixes on that method. For
 * every active nameplate of such a creature it tints the name by state. It then shows either a
 * blue armor bar or one of the game's three health bars, and raises the nameplate above the
 * creature. Armor bars are clones of an existing health bar, cached per Character and destroyed
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using WildHorses.Patches.Creature.Systems;
using WildHorses.YAML;

namespace WildHorses.Patches.Creature.UI
{
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    [HarmonyPriority(Priority.Last)]
    public static class Nameplate
    {
        /// <summary>
        /// The clone is made from whichever health bar matched the creature's state when it was
        /// first needed, and it is not replaced if that state later changes.
        /// </summary>
        private static readonly Dictionary<Character, GuiBar> ArmorBars = new Dictionary<Character, GuiBar>();

        private static void Postfix(EnemyHud __instance, Player player)
        {
            // m_huds is read by reflection each frame; if it is missing or of another type, the
            // postfix does nothing.
            var hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
            var huds = hudsField?.GetValue(__instance) as Dictionary<Character, EnemyHud.HudData>;
            if (huds == null) return;

            var mainCamera = global::Utils.GetMainCamera();
            if (mainCamera == null) return;

            foreach (var kvp in huds)
            {
                Character character = kvp.Key;
                EnemyHud.HudData hudData = kvp.Value;

                if (character == null || hudData == null || hudData.m_gui == null)
                    continue;

                // Only modify nameplates that are active and visible
                if (!hudData.m_gui.activeSelf)
                    continue;

                // Check if this is one of our creatures
                string prefabName = character.name.Replace("(Clone)", "").Trim();
                if (!prefabName.StartsWith("wh_"))
                    continue;

                // Update health bar color based on mount state and aggression
                UpdateHealthBar(character, hudData);

                // Adjust position to be raised slightly
                UpdatePosition(character, hudData, mainCamera);
            }
        }

        private static void UpdateHealthBar(Character character, EnemyHud.HudData hudData)
        {
            Color targetColor;

            // Tamed wins over aggravated, so a tamed creature is always green; untamed ones are
            // red when their BaseAI is aggravated and yellow otherwise.
            bool isTamed = character.IsTamed();
            bool isAggressive = false;

            if (isTamed)
            {
                targetColor = new Color(0.2f, 1f, 0.2f);
            }
            else
            {
                var baseAI = character.GetBaseAI();
                if (baseAI != null && baseAI.IsAggravated())
                {
                    targetColor = new Color(1f, 0.2f, 0.2f);
                    isAggressive = true;
                }
                else
                {
                    targetColor = new Color(1f, 1f, 0.2f);
                }
            }

            if (hudData.m_name != null)
                hudData.m_name.color = targetColor;

            // Check if this creature has armor
            var armorComponent = character.GetComponent<WildHorses.Patches.Creature.Systems.Armor>();
            if (armorComponent != null)
            {
                float maxArmor = armorComponent.GetMaxArmor();
                float currentArmor = armorComponent.GetCurrentArmor();

                // Armor is shown only while some is left and the maximum is positive; example: 45
                // of 90 armor fills the bar to 0.5 and all three health bars are hidden.
                if (maxArmor > 0 && currentArmor > 0)
                {
                    // Creature has armor remaining - show armor bar instead
                    if (!ArmorBars.TryGetValue(character, out GuiBar armorBar) || armorBar == null)
                    {
                        armorBar = CreateArmorBar(hudData, isTamed, isAggressive);
                        if (armorBar != null)
                            ArmorBars[character] = armorBar;
                    }

                    if (armorBar != null)
                    {
                        armorBar.gameObject.SetActive(true);
                        armorBar.SetValue(currentArmor / maxArmor);
                    }

                    // Hide existing health bar
                    hudData.m_healthFast?.gameObject.SetActive(false);
                    hudData.m_healthSlow?.gameObject.SetActive(false);
                    if (hudData.m_healthFastFriendly != null)
                        hudData.m_healthFastFriendly.gameObject.SetActive(false);

                    // Returning early keeps the health bars hidden until the armor runs out.
                    return;
                }
            }

            // No armor remaining - hide armor bar if it exists
            if (ArmorBars.TryGetValue(character, out GuiBar hiddenBar) && hiddenBar != null)
            {
                hiddenBar.gameObject.SetActive(false);
            }

            // Original health bar logic
            float healthPercent = character.GetHealthPercentage();

            // Each state shows one health bar and hides the other two: tamed uses the friendly
            // fast bar, aggressive the fast bar and neutral the slow bar.
            if (isTamed)
            {
                // Tamed - show fast friendly bar
                if (hudData.m_healthFastFriendly != null)
                {
                    hudData.m_healthFastFriendly.gameObject.SetActive(true);
                    hudData.m_healthFastFriendly.SetValue(healthPercent);
                }
                hudData.m_healthFast?.gameObject.SetActive(false);
                hudData.m_healthSlow?.gameObject.SetActive(false);
            }
            else if (isAggressive)
            {
                // Aggressive - show fast bar
                hudData.m_healthFast?.gameObject.SetActive(true);
                hudData.m_healthFast?.SetValue(healthPercent);
                if (hudData.m_healthFastFriendly != null)
                    hudData.m_healthFastFriendly.gameObject.SetActive(false);
                hudData.m_healthSlow?.gameObject.SetActive(false);
            }
            else
            {
                // Neutral - show slow bar
                hudData.m_healthSlow?.gameObject.SetActive(true);
                hudData.m_healthSlow?.SetValue(healthPercent);
                hudData.m_healthFast?.gameObject.SetActive(false);
                if (hudData.m_healthFastFriendly != null)
                    hudData.m_healthFastFriendly.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Chooses the source bar in the same state order as the health display and falls back to
        /// the slow bar when the preferred one is missing; if there is no slow bar either, no armor
        /// bar is made, and the caller still hides the health bars.
        /// </summary>
        private static GuiBar CreateArmorBar(EnemyHud.HudData hudData, bool isTamed, bool isAggressive)
        {
            GuiBar sourceBar = null;

            // Select which existing bar to clone based on state
            if (isTamed && hudData.m_healthFastFriendly != null)
                sourceBar = hudData.m_healthFastFriendly;
            else if (isAggressive && hudData.m_healthFast != null)
                sourceBar = hudData.m_healthFast;
            else if (hudData.m_healthSlow != null)
                sourceBar = hudData.m_healthSlow;

            if (sourceBar == null)
                return null;

            // Clone the source bar GameObject
            GameObject newBarObject = UnityEngine.Object.Instantiate(sourceBar.gameObject, sourceBar.transform.parent);
            newBarObject.name = "ArmorBar";

            // Position it directly above/overlapping the original bar
            RectTransform rectTransform = newBarObject.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                RectTransform originalRect = sourceBar.GetComponent<RectTransform>();
                // Copying anchoredPosition puts the clone exactly over the source bar, so it takes
                // that bar's place on screen.
                rectTransform.anchoredPosition = originalRect.anchoredPosition;
            }

            // Get the GuiBar component and set it to blue
            GuiBar armorBar = newBarObject.GetComponent<GuiBar>();
            if (armorBar != null)
            {
                armorBar.SetColor(new Color(0.3f, 0.6f, 1f)); // Blue
            }

            return armorBar;
        }

        private static void UpdatePosition(Character character, EnemyHud.HudData hudData, UnityEngine.Camera mainCamera)
        {
            Vector3 characterCenter = character.GetCenterPoint();
            float raiseDistance = 1.5f;

            Vector3 raisedPosition = characterCenter + Vector3.up * raiseDistance;

            // The raised point is turned into a scaled screen point and applied only when it is in
            // front of the camera (z > 0) and inside the screen; otherwise the position UpdateHuds
            // set is kept.
            Vector3 screenPoint = global::Utils.WorldToScreenPointScaled(mainCamera, raisedPosition);

            if (screenPoint.z > 0 && screenPoint.x >= 0 && screenPoint.x <= Screen.width &&
                screenPoint.y >= 0 && screenPoint.y <= Screen.height)
            {
                hudData.m_gui.transform.position = screenPoint;
            }
        }

        [HarmonyPatch(typeof(Character), "OnDestroy")]
        [HarmonyPostfix]
        private static void OnCharacterDestroy(Character __instance)
        {
            // This postfix runs alongside the mount bar cleanup in MountHealthBar, and each clears
            // only its own dictionary.
            if (ArmorBars.TryGetValue(__instance, out GuiBar armorBar))
            {
                if (armorBar != null)
                    UnityEngine.Object.Destroy(armorBar.gameObject);
                ArmorBars.Remove(__instance);
            }
        }
    }
}
