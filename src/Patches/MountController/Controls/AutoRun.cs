/*
 * Keeps the local rider's managed mount running forward without held movement keys. After
 * Sadle.ApplyControlls, the postfix reads the configured toggle key and the S key, updates two
 * static flags, and while auto-run is on sends the "Controls" RPC through the saddle's network
 * view with the flattened, normalized look direction, Run speed and the ride skill factor. The
 * flags are static, so every saddle shares them, and they keep their values while the player is
 * not riding because the postfix returns early then. SadleRPC registers the handler that receives
 * this RPC on managed saddles.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WildHorses.Registration;

namespace WildHorses.Patches.MountController.Controls
{
    public static class AutoRun
    {
        /// <summary>
        /// Set by the toggle key and cleared only by pressing S while riding a managed mount with
        /// no UI open.
        /// </summary>
        private static bool s_autoRunEnabled = false;
        /// <summary>
        /// Flipped by the toggle key only while auto-run is already on; reset to false whenever
        /// auto-run starts or stops.
        /// </summary>
        private static bool s_cameraUnlocked = false;

        [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
        public static class AutoRunPatch
        {
            private static void Postfix(Sadle __instance, ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool block)
            {
                if (Player.m_localPlayer == null) return;
                if (!Player.m_localPlayer.IsRiding()) return;

                if (!Core.MountController.Core.ShouldManageCreature(__instance))
                {
                    return;
                }
                
                // Pokud je UI otevřené, nepřijímej input
                if (Utils.UIInputBlocker.IsUIOpen())
                {
                    return;
                }

                // Kontrola klávesy pro toggle
                bool hasAutoRunKey = WildHorses.Registration.Config.AutoRunKey != null;
                // The && keeps AutoRunKey.Value from being read when no key is configured; only
                // MainKey is tested, so the shortcut's modifier keys are not required.
                bool autoRunKeyDown = hasAutoRunKey && Core.MountController.Input.GetKeyDown(WildHorses.Registration.Config.AutoRunKey.Value.MainKey);
                // The first press turns auto-run on with the camera flag off; each later press
                // only flips the camera flag.
                if (hasAutoRunKey && autoRunKeyDown)
                {
                    // Pokud už je auto-run zapnutý, přepni camera unlock
                    if (s_autoRunEnabled)
                    {
                        s_cameraUnlocked = !s_cameraUnlocked;
                    }
                    else
                    {
                        // Zapni auto-run
                        s_autoRunEnabled = true;
                        s_cameraUnlocked = false;
                    }
                }

                // Vypni auto-run při stisku S
                if (Core.MountController.Input.GetKeyDown(KeyCode.S) && s_autoRunEnabled)
                {
                    // S is tested after the toggle key, so pressing both in the same frame turns
                    // auto-run on and then off again.
                    s_autoRunEnabled = false;
                    s_cameraUnlocked = false;
                }
                else if (s_autoRunEnabled)
                {
                    // Auto-run - nastav směr a rychlost
                    float skill = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
                    
                    // Směr podle kamery
                    Vector3 autoRunDir;
                    if (s_cameraUnlocked)
                    {
                        autoRunDir = lookDir;
                    }
                    else
                    {
                        autoRunDir = lookDir;
                    }
                    
                    // Flattening keeps the run horizontal; looking straight down, e.g. (0,-1,0),
                    // becomes zero and no RPC is sent that frame.
                    autoRunDir.y = 0;
                    if (autoRunDir != Vector3.zero)
                    {
                        autoRunDir.Normalize();
                        
                        // Vždy používej run speed
                        Sadle.Speed speed = Sadle.Speed.Run;

                        // Pošli RPC
                        __instance.m_nview.InvokeRPC(Core.MountController.Core.GetRpcName("Controls"), autoRunDir, (int)speed, skill);
                    }
                }
            }
        }

        // Patch pro camera unlock
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        public static class CameraPatch
        {
            /// <summary>
            /// Returns early unless auto-run and the camera flag are both on and the local player
            /// is riding.
            /// </summary>
            private static void Postfix(GameCamera __instance)
            {
                if (!s_autoRunEnabled || !s_cameraUnlocked) return;
                if (Player.m_localPlayer == null || !Player.m_localPlayer.IsRiding()) return;

                if (!ZInput.GetMouseButton(1))
                {
                }
            }
        }
    }
}
