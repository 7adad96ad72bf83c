using UnityEngine;

namespace WildHorses.Patches.Creature.Systems
{
/// <summary>
/// One-hit armor buffer per creature. The ZDO owner runs regen and writes the values, while other
/// clients only mirror them from the ZDO.
/// </summary>
public class Armor : MonoBehaviour
{
    // ZDO key hashes — using the documented GetStableHashCode()
    // so the values are deterministic across all clients for multiplayer compatibility.
    static readonly int ZDO_ARMOR     = "ArmorBuffer_Current".GetStableHashCode();
    static readonly int ZDO_MAX_ARMOR = "ArmorBuffer_Max".GetStableHashCode();

    Character character = null;
    ZNetView nview      = null;

    float currentArmor;
    float lastDamageTime;
    float maxArmor;
    float regenDelay;
    float regenRate;

    void Awake() {
        character = GetComponent<Character>();
        nview     = GetComponent<ZNetView>();
    }

    void Update() {
        if (!nview || !nview.IsValid()) return;

        if (!nview.IsOwner()) {
            // Non-owner: mirror value from ZDO
            currentArmor = nview.GetZDO().GetFloat(ZDO_ARMOR, 0f);
            maxArmor     = nview.GetZDO().GetFloat(ZDO_MAX_ARMOR, 0f);
            return;
        }

        // A max of zero means Initialize has not run or armor is off, so there is nothing to
        // regenerate.
        if (maxArmor <= 0f) return;

        // Regenerate only when entity is at full health
        if (character.GetHealthPercentage() < 1f) return;

        // Regenerate after regenDelay seconds of peace
        if (currentArmor < maxArmor && Time.time - lastDamageTime >= regenDelay) {
            // With regenRate 5 and a 0.02 s frame, armor grows by 0.1 per frame and stops at
            // maxArmor.
            currentArmor = Mathf.Min(currentArmor + regenRate * Time.deltaTime, maxArmor);
            nview.GetZDO().Set(ZDO_ARMOR, currentArmor);
        }
    }

    public void Initialize(float armorAmount, float armorRegenRate, float armorRegenDelay) {
        if (!nview || !nview.IsValid()) return;

        maxArmor     = armorAmount;
        regenRate    = armorRegenRate;
        regenDelay   = armorRegenDelay;

        if (nview.IsOwner()) {
            // Only fill armor when it is put on: first spawn (key doesn't exist yet), or again
            // after removal set the max to zero. On reload, restore the previously saved value.
            if (nview.GetZDO().GetFloat(ZDO_MAX_ARMOR, 0f) <= 0f) {
                currentArmor = maxArmor;
                nview.GetZDO().Set(ZDO_ARMOR, currentArmor);
            } else {
                currentArmor = nview.GetZDO().GetFloat(ZDO_ARMOR, 0f);
            }
            nview.GetZDO().Set(ZDO_MAX_ARMOR, maxArmor);
        }
    }

    /// <summary>
    /// Absorbs all incoming damage into the armor buffer.
    /// Returns 0 if armor was available (fully absorbed), or the original damage otherwise.
    /// </summary>
    public float AbsorbDamage(float incomingDamage) {
        if (!nview || !nview.IsValid()) return incomingDamage;
        // Any positive armor, even 0.1, swallows the whole hit, so a 500-damage blow is fully
        // blocked and the buffer empties.
        if (currentArmor <= 0f) return incomingDamage;

        // Absorb entire hit — drain armor to zero
        currentArmor = 0f;
        // Restarts the regen delay, so refilling waits regenDelay seconds from this hit.
        lastDamageTime = Time.time;

        // On a non-owner the local zero is overwritten from the ZDO on the next Update.
        if (nview.IsOwner()) {
            nview.GetZDO().Set(ZDO_ARMOR, currentArmor);
        }

        return 0f;
    }

    public void OnEnteredCombat() {
        // Entering combat delays regen without spending armor.
        lastDamageTime = Time.time;
    }

    public float GetCurrentArmor() {
        if (!nview || !nview.IsValid()) return 0f;
        return nview.IsOwner() ? currentArmor : nview.GetZDO().GetFloat(ZDO_ARMOR, 0f);
    }

    public float GetMaxArmor() {
        if (!nview || !nview.IsValid()) return 0f;
        return nview.IsOwner() ? maxArmor : nview.GetZDO().GetFloat(ZDO_MAX_ARMOR, 0f);
    }

    /// <summary>
    /// Allows external systems to change the max armor
    /// amount and immediately reflect it on the entity.
    /// </summary>
    public void SetMaxArmor(float newMaxArmor) {
        // Only the owner may change max armor, so each ZDO has a single writer.
        if (!nview || !nview.IsValid() || !nview.IsOwner()) return;

        maxArmor = newMaxArmor;
        nview.GetZDO().Set(ZDO_MAX_ARMOR, maxArmor);

        // If current armor exceeds the new max, clamp it
        if (currentArmor > maxArmor) {
            currentArmor = maxArmor;
            nview.GetZDO().Set(ZDO_ARMOR, currentArmor);
        }
    }

    /// <summary>
    /// Restores armor by the given amount up to the current max.
    /// </summary>
    public void RestoreArmor(float amount) {
        if (!nview || !nview.IsValid() || !nview.IsOwner()) return;

        currentArmor = Mathf.Min(currentArmor + amount, maxArmor);
        nview.GetZDO().Set(ZDO_ARMOR, currentArmor);
    }
}
}
