/*
 * Gives the local player a separate, adjustable camera while riding a creature whose prefab name
 * starts with a registered prefix. A Player.Update postfix detects mounting through the player's
 * attach point. It calls Activate once, then HandleInput every frame, and Deactivate when the
 * player dismounts. A GameCamera.UpdateCamera postfix adds the stored position and rotation
 * offsets after the game has placed the camera. Offset, rotation and zoom live in static fields
 * shared by these paths and are stored per mount prefab in PlayerPrefs. They can be replaced by up
 * to ten presets parsed from config strings, which console commands write, list and clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Register = WildHorses.Registration;

namespace WildHorses.Patches.Creature
{
    public static class Camera
    {
        
        /// <summary>
        /// Prefixes compared case-insensitively against prefab names; filled by RegisterMountPrefix
        /// and read by IsRegisteredMount on every mount check.
        /// </summary>
        private static readonly HashSet<string> s_registeredPrefixes = new HashSet<string>();
        /// <summary>
        /// Registers a mount prefix to use custom camera settings.
        /// </summary>
        public static void RegisterMountPrefix(string prefix)
        {
            // Null or empty prefixes are ignored, since an empty prefix would make StartsWith
            // match every prefab name; a repeated prefix is stored once.
            if (!string.IsNullOrEmpty(prefix) && !s_registeredPrefixes.Contains(prefix))
            {
                s_registeredPrefixes.Add(prefix);
            }
        }

        /// <summary>
        /// Checks if a prefab name starts with any registered mount prefix.
        /// </summary>
        public static bool IsRegisteredMount(string prefabName)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(prefabName)) return false;
            foreach (var prefix in s_registeredPrefixes)
            {
                // Example: with prefix "wh_" registered, "WH_Horse" matches because of
                // OrdinalIgnoreCase, while "horse_wh_" does not, since only the start of the name
                // is compared.
                if (prefabName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        #region State
        
        /// <summary>
        /// True between Activate and Deactivate; both check it so each runs once per mount session,
        /// and HandleInput and ApplyCameraOffset do nothing while it is false.
        /// </summary>
        public static bool IsActive { get; private set; }
        /// <summary>
        /// Mount whose prefab name keys the PlayerPrefs entries written by SaveCameraSettings;
        /// cleared by Deactivate.
        /// </summary>
        private static Character s_currentMount = null;
        /// <summary>
        /// The game camera's maximum and current distance, captured by Activate before they are
        /// overwritten and written back by Deactivate.
        /// </summary>
        private static float s_savedMaxDistance;
        private static float s_savedDistance;
        
        /// <summary>
        /// Camera position offset in player-local space.
        /// X = left/right, Y = up/down, Z = forward/back
        /// </summary>
        private static Vector3 s_cameraOffset = Vector3.zero;
        
        /// <summary>
        /// Camera rotation offset.
        /// X = pitch (up/down), Y = yaw (left/right)
        /// </summary>
        private static Vector2 s_cameraRotation = Vector2.zero;

        // Preset tracking
        private static int s_currentPresetIndex = 0;
        /// <summary>
        /// Presets parsed from the config slots by LoadPresets, in slot order with empty or
        /// unparsable slots skipped, so a list index is not a slot number: with only slots 2 and 5
        /// filled, index 0 is slot 2.
        /// </summary>
        private static readonly List<(string name, Vector3 offset, Vector3 rot, string mode, string bone)> s_presets = new List<(string, Vector3, Vector3, string, string)>();
        
        #endregion

        #region Preset Methods
        
        // Format: "name,offsetX,offsetY,offsetZ,rotX,rotY,rotZ,attachMode,attachBone"
        // Example: "Shoulder,0.5,0,0,0,0,0,Root,Spine1"
        private static void LoadPresets()
        {
            // Clearing first lets a reload after wh.camera or wh.camera.clear drop removed or
            // changed slots instead of appending to the old entries.
            s_presets.Clear();

            // Read from config entries directly
            var configEntries = new[]
            {
                Register.Config.CameraPreset1, Register.Config.CameraPreset2, Register.Config.CameraPreset3,
                Register.Config.CameraPreset4, Register.Config.CameraPreset5, Register.Config.CameraPreset6,
                Register.Config.CameraPreset7, Register.Config.CameraPreset8, Register.Config.CameraPreset9,
                Register.Config.CameraPreset10
            };

            foreach (var configEntry in configEntries)
            {
                // A null entry or a blank value counts as an unused slot.
                if (configEntry == null || string.IsNullOrWhiteSpace(configEntry.Value)) continue;

                var preset = ParsePreset(configEntry.Value);
                // A value that ParsePreset rejects is dropped without a message, and the remaining
                // presets still load.
                if (preset.HasValue) s_presets.Add(preset.Value);
            }

            // Any reload restarts cycling from the first preset: the next press shows it.
            s_currentPresetIndex = -1;
        }

        /// <summary>
        /// Returns null unless the value has a non-empty name and three offsets that parse as
        /// invariant-culture floats; later fields are optional. For "Shoulder,0.5,0,0" the result
        /// is name Shoulder, offset (0.5, 0, 0), zero rotation, mode Root and an empty bone.
        /// </summary>
        private static (string, Vector3, Vector3, string, string)? ParsePreset(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            string[] parts = value.Split(',');
            if (parts.Length < 4) return null;
            
            string name = parts[0].Trim();
            if (string.IsNullOrEmpty(name)) return null;
            
            if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetX)) return null;
            if (!float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetY)) return null;
            if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetZ)) return null;
            
            float rotX = 0f;
            float rotY = 0f;
            float rotZ = 0f;
            // Rotation needs at least six fields; with exactly five, the fifth is ignored. A
            // rotation part that fails to parse is left at 0 by TryParse instead of rejecting the
            // preset.
            if (parts.Length >= 6)
            {
                float.TryParse(parts[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rotX);
                float.TryParse(parts[5].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rotY);
            }
            if (parts.Length >= 7)
            {
                float.TryParse(parts[6].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rotZ);
            }
            
            string mode = "Root";
            string bone = "";
            if (parts.Length >= 8)
            {
                mode = parts[7].Trim();
                // A blank eighth field falls back to Root, the same as leaving it out.
                if (string.IsNullOrEmpty(mode)) mode = "Root";
            }
            if (parts.Length >= 9)
            {
                bone = parts[8].Trim();
            }

            // rotZ is kept in the tuple, but HandleInput copies only the x and y of the rotation
            // when a preset is chosen.
            return (name, new Vector3(offsetX, offsetY, offsetZ), new Vector3(rotX, rotY, rotZ), mode, bone);
        }
        #endregion
        
        #region Detection
        
        /// <summary>
        /// Check if local player is mounting a companion.
        /// Returns true if player is attached to a registered mount and outputs the mount.
        /// </summary>
        public static bool IsPlayerMounted(out Character mount)
        {
            mount = null;
            
            // Each check returns with mount left null, so callers can rely on mount being non-null
            // exactly when the result is true.
            if (Player.m_localPlayer == null) return false;
            if (!Player.m_localPlayer.IsAttached()) return false;
            
            // The Player sits in an attach anchor - find the parent character (the mount)
            Transform attachPoint = Player.m_localPlayer.m_attachPoint;
            if (attachPoint == null) return false;
            
            // Find the Character that owns this attach point
            Character potentialMount = attachPoint.GetComponentInParent<Character>();
            // GetComponentInParent searches the attach point itself and then its ancestors, so the
            // nearest Character above the seat is taken as the mount.
            if (potentialMount == null) return false;
            
            // Check if it's a registered mount
            string name = global::Utils.GetPrefabName(potentialMount.gameObject);
            // Creatures outside the registered prefixes return false, so riding them leaves the
            // normal camera untouched.
            if (!IsRegisteredMount(name)) return false;
            
            mount = potentialMount;
            return true;
        }
        
        #endregion
        
        #region Activation/Deactivation
        
        public static void Activate(Character mount)
        {
            if (IsActive) return;
            // If the game camera does not exist yet, nothing is set and IsActive stays false, so
            // the Player.Update postfix tries again on the next frame.
            if (GameCamera.instance == null) return;
            
            s_currentMount = mount;
			IsActive = true;
            
            // Save original values
            s_savedMaxDistance = GameCamera.instance.m_maxDistance;
            // Both values are captured before any change so Deactivate can put the camera back as
            // it was.
            s_savedDistance = GameCamera.instance.m_distance;
            
            // Apply mount camera settings
            GameCamera.instance.m_maxDistance = Register.Config.CameraMaxDistance.Value;
            // The current distance is pulled into the configured range; for example 12 with a
            // range of 2 to 10 becomes 10. LoadCameraSettings may replace it with a saved zoom, so
            // that call has to come after this one.
            GameCamera.instance.m_distance = Mathf.Clamp(s_savedDistance, Register.Config.CameraMinDistance.Value, Register.Config.CameraMaxDistance.Value);
            
            // Load presets
            LoadPresets();
            
            // Load saved camera settings
            LoadCameraSettings(mount);
        }
        
        /// <summary>
        /// Restores the saved distances and zeroes the position offset; the rotation offset is left
        /// as is until LoadCameraSettings loads or zeroes it on the next Activate.
        /// </summary>
        public static void Deactivate()
        {
            if (!IsActive) return;
            // Without a game camera the method returns before clearing IsActive, so the session
            // stays active until a later call can restore the distances.
            if (GameCamera.instance == null) return;

            GameCamera.instance.m_maxDistance = s_savedMaxDistance;
            GameCamera.instance.m_distance = s_savedDistance;
			IsActive = false;
            s_currentMount = null;
            s_cameraOffset = Vector3.zero;
        }
        
        #endregion
        
        #region Input Handling
        
        public static void HandleInput()
        {
            // Called every frame while mounted; each held key adds its speed once per call, so the
            // adjustment per second follows the frame rate.
            if (!IsActive || GameCamera.instance == null) return;
            
            // Mouse wheel zoom
            float scroll = Input.mouseScrollDelta.y;
            // Holding Left Control leaves the wheel to other uses. Scrolling forward shrinks the
            // distance: scroll 1 with zoom speed 0.5 takes 6 to 5.5, then the clamp keeps it in
            // the configured range.
            if (scroll != 0f && !Input.GetKey(KeyCode.LeftControl))
            {
                GameCamera.instance.m_distance -= scroll * Register.Config.CameraZoomSpeed.Value;
                GameCamera.instance.m_distance = Mathf.Clamp(GameCamera.instance.m_distance, Register.Config.CameraMinDistance.Value, Register.Config.CameraMaxDistance.Value);
            }
            
            // Adjustment controls
            float adjustSpeed = Register.Config.CameraAdjustSpeed.Value;
            float rotateSpeed = Register.Config.CameraRotateSpeed.Value;
            
            bool forwardMod = Input.GetKey(Register.Config.CameraForwardModifier.Value.MainKey);
            // The rotate modifier wins over the forward modifier, so with both held, up and down
            // change pitch. Holding left and right together cancels out within one call.
            bool rotateMod = Input.GetKey(Register.Config.CameraRotateModifier.Value.MainKey);
            
            // Left/Right
            if (Input.GetKey(Register.Config.CameraAdjustLeft.Value.MainKey))
            {
                if (rotateMod)
                    s_cameraRotation.y -= rotateSpeed;
                else
                    s_cameraOffset += new Vector3(-adjustSpeed, 0, 0);
            }
            if (Input.GetKey(Register.Config.CameraAdjustRight.Value.MainKey))
            {
                if (rotateMod)
                    s_cameraRotation.y += rotateSpeed;
                else
                    s_cameraOffset += new Vector3(adjustSpeed, 0, 0);
            }
            
            // Up/Down/Forward/Back
            if (Input.GetKey(Register.Config.CameraAdjustUp.Value.MainKey))
            {
                // Up lowers pitch and down raises it, because a positive Euler x tilts the camera
                // downward in Unity.
                if (rotateMod)
                    s_cameraRotation.x -= rotateSpeed;
                else if (forwardMod)
                    s_cameraOffset += new Vector3(0, 0, adjustSpeed);
                else
                    s_cameraOffset += new Vector3(0, adjustSpeed, 0);
            }
            if (Input.GetKey(Register.Config.CameraAdjustDown.Value.MainKey))
            {
                if (rotateMod)
                    s_cameraRotation.x += rotateSpeed;
                else if (forwardMod)
                    s_cameraOffset += new Vector3(0, 0, -adjustSpeed);
                else
                    s_cameraOffset += new Vector3(0, -adjustSpeed, 0);
            }
            
            // Reset
            if (Register.Config.CameraResetKey.Value.IsDown())
            {
                s_cameraOffset = Vector3.zero;
                s_cameraRotation = Vector2.zero;
                GameCamera.instance.m_distance = 6f;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Camera reset");
            }
            
            // Save
            if (Register.Config.CameraSaveKey.Value.IsDown())
            {
                // The saved values belong to the current mount's prefab, so every mount of that
                // prefab shares them.
                SaveCameraSettings();
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Camera saved! Offset: ({s_cameraOffset.x:F2}, {s_cameraOffset.y:F2}, {s_cameraOffset.z:F2}) Rot: ({s_cameraRotation.x:F1}, {s_cameraRotation.y:F1})");
            }
            
            // Preset switching
            if (Register.Config.CameraPresetKey.Value.IsDown() && s_presets.Count > 0)
            {
                // LoadPresets leaves the index at -1, so the first press shows the first preset.
                // With three presets the order is 0, 1, 2, 0.
                s_currentPresetIndex = (s_currentPresetIndex + 1) % s_presets.Count;
                var preset = s_presets[s_currentPresetIndex];
                s_cameraOffset = preset.offset;
                s_cameraRotation = new Vector2(preset.rot.x, preset.rot.y);
                // Attach mode is always overwritten by the preset's mode (Root when the preset
                // gave none). The attach bone changes only when the preset names one, so a preset
                // without a bone keeps the previous bone.
                if (Register.Config.CameraAttachMode != null)
                    Register.Config.CameraAttachMode.Value = preset.mode;
                if (Register.Config.CameraAttachBone != null && !string.IsNullOrEmpty(preset.bone))
                    Register.Config.CameraAttachBone.Value = preset.bone;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Camera: {preset.name}");
            }
            
        }

        #endregion
        
        #region Camera Application
        
        /// <summary>
        /// Runs after GameCamera.UpdateCamera, so the offsets are added to the position and
        /// rotation the game has just computed for that frame.
        /// </summary>
        public static void ApplyCameraOffset()
        {
            if (!IsActive || GameCamera.instance == null || Player.m_localPlayer == null) return;
            
            // Apply position offset in player's local space
            if (s_cameraOffset != Vector3.zero)
            {
                Transform playerTransform = Player.m_localPlayer.transform;
                // TransformDirection rotates the offset by the player's rotation without scale or
                // translation; with the player facing world +X, an offset of (0, 0, 1) becomes (1,
                // 0, 0), one unit ahead of the player.
                Vector3 worldOffset = playerTransform.TransformDirection(s_cameraOffset);
                GameCamera.instance.transform.position += worldOffset;
            }
            
            // Apply rotation offset
            if (s_cameraRotation != Vector2.zero)
            {
                // Multiplying on the right applies pitch and yaw around the camera's own axes
                // after its computed orientation; roll is always zero here.
                GameCamera.instance.transform.rotation *= Quaternion.Euler(s_cameraRotation.x, s_cameraRotation.y, 0f);
            }
        }
        
        #endregion
        
        #region Persistence
        
        private static void SaveCameraSettings()
        {
            // Without a current mount there is no prefab name to key by, so nothing is written.
            if (s_currentMount == null || GameCamera.instance == null) return;
            
            string prefabName = global::Utils.GetPrefabName(s_currentMount.gameObject);
            // Example: a mount whose prefab name is wh_horse stores under keys such as
            // MountCamera_wh_horse_Zoom and MountCamera_wh_horse_OffsetX.
            string keyPrefix = $"MountCamera_{prefabName}_";
            
            PlayerPrefs.SetFloat(keyPrefix + "Zoom", GameCamera.instance.m_distance);
            PlayerPrefs.SetFloat(keyPrefix + "OffsetX", s_cameraOffset.x);
            PlayerPrefs.SetFloat(keyPrefix + "OffsetY", s_cameraOffset.y);
            PlayerPrefs.SetFloat(keyPrefix + "OffsetZ", s_cameraOffset.z);
            PlayerPrefs.SetFloat(keyPrefix + "RotX", s_cameraRotation.x);
            PlayerPrefs.SetFloat(keyPrefix + "RotY", s_cameraRotation.y);
            // PlayerPrefs.Save writes the values out at once instead of waiting for the
            // application to quit.
            PlayerPrefs.Save();
        }
        
        /// <summary>
        /// Called by Activate after presets load; offset and rotation are either loaded or reset to
        /// zero, so values from a previous mount do not carry over, while a missing zoom leaves the
        /// distance Activate set.
        /// </summary>
        private static void LoadCameraSettings(Character mount)
        {
            string prefabName = global::Utils.GetPrefabName(mount.gameObject);
            string keyPrefix = $"MountCamera_{prefabName}_";
            
            if (PlayerPrefs.HasKey(keyPrefix + "Zoom") && GameCamera.instance != null)
            {
                float zoom = PlayerPrefs.GetFloat(keyPrefix + "Zoom");
                // A saved zoom is clamped again to the current config, so a saved 15 with a
                // maximum of 10 is applied as 10.
                GameCamera.instance.m_distance = Mathf.Clamp(zoom, Register.Config.CameraMinDistance.Value, Register.Config.CameraMaxDistance.Value);
            }
            
            // Only OffsetX is checked because SaveCameraSettings writes X, Y and Z together; a
            // missing Y or Z would read as 0 from GetFloat.
            if (PlayerPrefs.HasKey(keyPrefix + "OffsetX"))
            {
                s_cameraOffset = new Vector3(
                    PlayerPrefs.GetFloat(keyPrefix + "OffsetX"),
                    PlayerPrefs.GetFloat(keyPrefix + "OffsetY"),
                    PlayerPrefs.GetFloat(keyPrefix + "OffsetZ")
                );
            }
            else
            {
                s_cameraOffset = Vector3.zero;
            }
            
            if (PlayerPrefs.HasKey(keyPrefix + "RotX"))
            {
                s_cameraRotation = new Vector2(
                    PlayerPrefs.GetFloat(keyPrefix + "RotX"),
                    PlayerPrefs.GetFloat(keyPrefix + "RotY")
                );
            }
            else
            {
                s_cameraRotation = Vector2.zero;
            }
        }
        
        #endregion





        [HarmonyPatch(typeof(Player), "Update")]
        public static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Update runs for every Player instance; only the local player drives the camera.
                if (__instance != Player.m_localPlayer) return;

                if (IsPlayerMounted(out Character mount))
                {
                    // Activate runs once per mounting, then HandleInput runs every frame while the
                    // player stays on a registered mount.
                    if (!IsActive && mount != null)
                        Activate(mount);
                    
                    HandleInput();
                }
                else if (IsActive)
                {
                    // Dismounting, or sitting on an unregistered creature, restores the original
                    // camera distances.
                    Deactivate();
                }
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        public static class GameCamera_UpdateCamera_Patch
        {
            private static void Postfix(GameCamera __instance)
            {
                // Runs on every camera update; ApplyCameraOffset itself returns at once while no
                // mount session is active.
                ApplyCameraOffset();
            }
        }

        /// <summary>
        /// Adds three console commands when the terminal initializes: wh.camera stores the current
        /// offset as a preset, wh.camera.list prints the slots, and wh.camera.clear empties one.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class AddCameraCommands
        {
            private static void Postfix()
            {
                new Terminal.ConsoleCommand("wh.camera", "[preset#] [name] - Save current camera position to preset (1-10). Example: wh.camera 1 Shoulder", args =>
                {
                    // args[0] is the command word, so at least a slot number and one name word are
                    // required.
                    if (args.Length < 3)
                    {
                        args.Context.AddString("Usage: wh.camera [preset#] [name]");
                        args.Context.AddString("Example: wh.camera 1 Right Shoulder");
                        return;
                    }

                    if (!int.TryParse(args[1], out int presetNum) || presetNum < 1 || presetNum > 10)
                    {
                        args.Context.AddString("Error: Preset number must be between 1 and 10");
                        return;
                    }

                    // Words after the slot number are joined with spaces: "wh.camera 1 Right
                    // Shoulder" gives the name Right Shoulder.
                    string name = string.Join(" ", args.Args, 2, args.Length - 2);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        args.Context.AddString("Error: Preset name cannot be empty");
                        return;
                    }

                    // Only six fields are written, offsets with two decimals and rotation with
                    // one, for example "Right Shoulder,0.50,0.00,0.00,-5.0,10.0"; ParsePreset then
                    // fills rotZ with 0, mode with Root and bone with empty.
                    string value = string.Format(CultureInfo.InvariantCulture, "{0},{1:F2},{2:F2},{3:F2},{4:F1},{5:F1}", name, s_cameraOffset.x, s_cameraOffset.y, s_cameraOffset.z, s_cameraRotation.x, s_cameraRotation.y);

                    // Save to config
                    switch (presetNum)
                    {
                        // Writing the slot's config value is what keeps the preset; the list used
                        // by the preset key changes only with the LoadPresets call that follows,
                        // which also restarts cycling.
                        case 1: Register.Config.CameraPreset1.Value = value; break;
                        case 2: Register.Config.CameraPreset2.Value = value; break;
                        case 3: Register.Config.CameraPreset3.Value = value; break;
                        case 4: Register.Config.CameraPreset4.Value = value; break;
                        case 5: Register.Config.CameraPreset5.Value = value; break;
                        case 6: Register.Config.CameraPreset6.Value = value; break;
                        case 7: Register.Config.CameraPreset7.Value = value; break;
                        case 8: Register.Config.CameraPreset8.Value = value; break;
                        case 9: Register.Config.CameraPreset9.Value = value; break;
                        case 10: Register.Config.CameraPreset10.Value = value; break;
                    }

                    // Reload presets
                    LoadPresets();

                    args.Context.AddString($"Saved preset {presetNum}: \"{name}\" Offset: ({s_cameraOffset.x:F2}, {s_cameraOffset.y:F2}, {s_cameraOffset.z:F2}) Rot: ({s_cameraRotation.x:F1}, {s_cameraRotation.y:F1})");
                });

                new Terminal.ConsoleCommand("wh.camera.list", "List all configured camera presets", args =>
                {
                    args.Context.AddString("Camera Presets:");
                    var configEntries = new[]
                    {
                        (1, Register.Config.CameraPreset1), (2, Register.Config.CameraPreset2), (3, Register.Config.CameraPreset3),
                        (4, Register.Config.CameraPreset4), (5, Register.Config.CameraPreset5), (6, Register.Config.CameraPreset6),
                        (7, Register.Config.CameraPreset7), (8, Register.Config.CameraPreset8), (9, Register.Config.CameraPreset9),
                        (10, Register.Config.CameraPreset10)
                    };

                    foreach (var (slot, config) in configEntries)
                    {
                        // Raw config strings are printed as stored, so a slot whose text
                        // ParsePreset rejects still shows here, though the preset key skips it.
                        if (config != null && !string.IsNullOrWhiteSpace(config.Value))
                            args.Context.AddString($"  {slot}: {config.Value}");
                        else
                            args.Context.AddString($"  {slot}: (empty)");
                    }
                    args.Context.AddString($"\nCurrent: Offset ({s_cameraOffset.x:F2}, {s_cameraOffset.y:F2}, {s_cameraOffset.z:F2}) Rot ({s_cameraRotation.x:F1}, {s_cameraRotation.y:F1})");
                });

                new Terminal.ConsoleCommand("wh.camera.clear", "[preset#] - Clear a camera preset (1-10)", args =>
                {
                    if (args.Length < 2)
                    {
                        args.Context.AddString("Usage: wh.camera.clear [preset#]");
                        return;
                    }

                    if (!int.TryParse(args[1], out int presetNum) || presetNum < 1 || presetNum > 10)
                    {
                        args.Context.AddString("Error: Preset number must be between 1 and 10");
                        return;
                    }

                    switch (presetNum)
                    {
                        // An empty string marks the slot as unused; LoadPresets skips it and the
                        // cycle restarts from the first remaining preset.
                        case 1: Register.Config.CameraPreset1.Value = ""; break;
                        case 2: Register.Config.CameraPreset2.Value = ""; break;
                        case 3: Register.Config.CameraPreset3.Value = ""; break;
                        case 4: Register.Config.CameraPreset4.Value = ""; break;
                        case 5: Register.Config.CameraPreset5.Value = ""; break;
                        case 6: Register.Config.CameraPreset6.Value = ""; break;
                        case 7: Register.Config.CameraPreset7.Value = ""; break;
                        case 8: Register.Config.CameraPreset8.Value = ""; break;
                        case 9: Register.Config.CameraPreset9.Value = ""; break;
                        case 10: Register.Config.CameraPreset10.Value = ""; break;
                    }

                    LoadPresets();
                    args.Context.AddString($"Cleared preset {presetNum}");
                });
            }
        }
    }
}
