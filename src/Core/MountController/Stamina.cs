/*
 * Gates attacks and jumps of managed saddled creatures on the saddle's stamina, and spends that
 * stamina when the action starts. A Harmony postfix on Sadle.Awake attaches a Stamina component,
 * and that component finds the creature's ZNetView in its own Awake. Prefixes on Character.Jump
 * and Humanoid.StartAttack then ask the component whether the action is affordable, and they
 * cancel the game's method by returning false when it is not. Attack cost and cooldown come from
 * per-attack YAML values when those are enabled and positive, and otherwise from the global
 * config. One static timestamp holds the attack cooldown for every mount.
 */
using HarmonyLib;
using UnityEngine;
using WildHorses.Registration;

namespace WildHorses.Core.MountController
{
    public class Stamina : MonoBehaviour
    {
        /// <summary>
        /// This class only ever sets it to true, in Update, once the saddle's stamina drops below
        /// the global attack cost.
        /// </summary>
        internal static bool s_wasStaminaDrained;
        /// <summary>
        /// Time.time of the last mounted attack that was allowed. It is static, so one cooldown
        /// window covers all mounts together.
        /// </summary>
        internal static float s_lastAttackTime;

        private ZNetView m_nview = null;
        private Sadle m_saddle = null;

        private void Awake()
        {
            // The component sits on the saddle object, and the network view is taken from the
            // creature the saddle belongs to. If either lookup fails the view stays null, and
            // UseStamina and CanAttack then bail out.
            m_saddle = GetComponent<Sadle>();
            m_nview = m_saddle?.GetCharacter()?.GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (m_saddle != null)
            {
                float stamina = m_saddle.GetStamina();
                // Polled every frame against the global attack cost, never against a per-attack
                // cost.
                if (stamina < Config.AttackStaminaCost.Value) s_wasStaminaDrained = true;
            }
        }

        private void UseStamina(float amount)
        {
            // Only the owner of the creature's network object writes the new stamina to the ZDO.
            if (!(m_saddle && m_nview && m_nview.IsValid()) || !m_nview.IsOwner()) return;

            float current = m_saddle.GetStamina();
            // A cost larger than what remains spends nothing instead of clamping to zero. For
            // example, 10 stamina and a cost of 15 leaves the stamina at 10.
            if (current < amount) return;

            float newStamina = Mathf.Max(0f, current - amount);
            m_nview.GetZDO()?.Set(ZDOVars.s_stamina, newStamina);
        }

        public bool CanAttack(string attackPrefabName = null)
        {
            if (!Config.AttackStaminaDrain.Value) return true;
            // With drain on, a missing saddle or network view refuses the attack.
            if (!(m_saddle && m_nview) || !m_nview.IsValid()) return false;

            float current = m_saddle.GetStamina();
            float cost = GetAttackStaminaCost(attackPrefabName);
            return current >= cost;
        }

        public bool CanJump()
        {
            if (!Config.JumpStaminaDrain.Value) return true;

            // Unlike CanAttack, no network view is needed here. A missing saddle counts as zero
            // stamina, so any positive jump cost blocks the jump.
            float current = m_saddle ? m_saddle.GetStamina() : 0f;
            float cost = Config.JumpStaminaCost.Value;
            return current >= cost;
        }

        public void OnAttackStart(string attackPrefabName = null)
        {
            if (!Config.AttackStaminaDrain.Value) return;
            float cost = GetAttackStaminaCost(attackPrefabName);
            UseStamina(cost);
        }

        public void OnJumpStart()
        {
            if (!Config.JumpStaminaDrain.Value) return;
            UseStamina(Config.JumpStaminaCost.Value);
        }

        /// <summary>
        /// A per-attack YAML cost is used only when per-attack values are enabled, a prefab name is
        /// known and the value is above zero. Zero or a missing value falls back to the global
        /// cost.
        /// </summary>
        private float GetAttackStaminaCost(string attackPrefabName)
        {
            if (Config.UsePerAttackValues.Value && !string.IsNullOrEmpty(attackPrefabName))
            {
                float? cost = YAML.Attack.GetAttackStaminaCost(attackPrefabName);
                if (cost.HasValue && cost.Value > 0f) return cost.Value;
            }
            return Config.AttackStaminaCost.Value;
        }

        private static float GetAttackCooldown(string attackPrefabName)
        {
            if (Config.UsePerAttackValues.Value && !string.IsNullOrEmpty(attackPrefabName))
            {
                float? cooldown = YAML.Attack.GetAttackCooldown(attackPrefabName);
                if (cooldown.HasValue && cooldown.Value > 0f) return cooldown.Value;
            }
            return Config.AttackCooldown.Value;
        }

        /// <summary>
        /// Returns the prefix result for StartAttack, where false cancels the attack. The first
        /// branch handles a Humanoid that has a saddle among its children, and the second handles a
        /// riding player whose doodad controller is a saddle. Unmanaged creatures, or creatures
        /// without a Stamina component, fall through to true.
        /// </summary>
        public static bool HandleMountedAttack(Humanoid instance)
        {
            // The weapon's drop prefab name is the key for per-attack lookups. It is null when
            // there is no weapon, and then the global values are used.
            string attackPrefabName = instance.GetCurrentWeapon()?.m_dropPrefab?.name;

            Sadle saddle = instance.GetComponentInChildren<Sadle>();
            if (saddle != null)
            {
                if (!Core.ShouldManageCreature(saddle)) return true;

                Stamina stamina = saddle.GetComponent<Stamina>();
                if (stamina != null)
                {
                    if (!stamina.CanAttack(attackPrefabName)) return false;

                    float cooldown = GetAttackCooldown(attackPrefabName);
                    // Suppose the cooldown is 2 s and the last attack was at time 10. An attack at
                    // 11.5 is refused, while one at 12 passes.
                    if (Time.time - s_lastAttackTime < cooldown) return false;

                    stamina.OnAttackStart(attackPrefabName);
                    // The timestamp changes only after stamina has been spent, so a refused attack
                    // does not restart the cooldown.
                    s_lastAttackTime = Time.time;
                    return true;
                }
            }

            Player player = instance as Player;
            if (player != null && player.IsRiding())
            {
                Sadle riddenSaddle = player.m_doodadController as Sadle;
                if (riddenSaddle != null)
                {
                    if (!Core.ShouldManageCreature(riddenSaddle)) return true;

                    Stamina stamina = riddenSaddle.GetComponent<Stamina>();
                    if (stamina != null)
                    {
                        // This branch checks the cooldown before stamina, but both checks must
                        // pass on either path.
                        float cooldown = GetAttackCooldown(attackPrefabName);
                        if (Time.time - s_lastAttackTime < cooldown) return false;

                        if (!stamina.CanAttack(attackPrefabName)) return false;

                        stamina.OnAttackStart(attackPrefabName);
                        s_lastAttackTime = Time.time;
                        return true;
                    }
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Sadle))]
    public static class SaddleStaminaPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(Sadle __instance)
        {
            // A component is added only for managed creatures that have a character, and never
            // when one is already present.
            if (__instance == null) return;
            if (!Core.ShouldManageCreature(__instance)) return;

            Character character = __instance.GetCharacter();
            if (character == null) return;

            if (__instance.GetComponent<Stamina>() != null) return;

            __instance.gameObject.AddComponent<Stamina>();
        }
    }

    [HarmonyPatch(typeof(Character))]
    public static class CharacterStaminaPatch
    {
        [HarmonyPatch("Jump")]
        [HarmonyPrefix]
        private static bool JumpPrefix(Character __instance)
        {
            // Returning false skips the game's jump entirely. Stamina is spent here, before the
            // jump runs.
            Sadle saddle = __instance.GetComponentInChildren<Sadle>();
            if (saddle != null)
            {
                if (!Core.ShouldManageCreature(saddle)) return true;

                Stamina stamina = saddle.GetComponent<Stamina>();
                if (stamina != null)
                {
                    if (!stamina.CanJump()) return false;
                    stamina.OnJumpStart();
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid))]
    public static class HumanoidStaminaPatch
    {
        [HarmonyPatch("StartAttack")]
        [HarmonyPrefix]
        private static bool StartAttackPrefix(Humanoid __instance)
        {
            return Stamina.HandleMountedAttack(__instance);
        }
    }
}
