using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

using RegistrationConfig = WildHorses.Registration.Config;

namespace WildHorses.Core.MountController {
  /// <summary>
  /// Edge detection on top of ZInput, updated once per Player.Update. A press stays latched while
  /// the key is held, until GetKeyDown consumes it or the key is released.
  /// </summary>
  public static class Input {
    private class KeyState {
      public bool WasPressed { get; set; } = false;
      public bool IsDown { get; set; } = false;
      public float LastPressTime { get; set; } = 0f;
      public float LastReleaseTime { get; set; } = 0f;
    }

    /// <summary>
    /// Shared by all callers. Keys are only added here and removed only by RefreshConfigKeys.
    /// </summary>
    private static readonly Dictionary<KeyCode, KeyState> s_keyStates = new Dictionary<KeyCode, KeyState>();
    
    /// <summary>
    /// Updates all tracked input states. Called every frame to ensure consistency.
    /// </summary>
    public static void Update() {
      // Ensure configured keys are being tracked
      if (RegistrationConfig.AutoRunKey != null)
        EnsureKeyTracked(RegistrationConfig.AutoRunKey.Value.MainKey);
      EnsureKeyTracked(KeyCode.W);
      EnsureKeyTracked(KeyCode.A);  
      EnsureKeyTracked(KeyCode.S);
      EnsureKeyTracked(KeyCode.D);
      EnsureKeyTracked(KeyCode.Space);
      EnsureKeyTracked(KeyCode.Mouse0);
      EnsureKeyTracked(KeyCode.Mouse1);
      EnsureKeyTracked(KeyCode.Mouse2);
      
      // Update state for all tracked keys
      foreach (KeyCode key in s_keyStates.Keys) {
        var state = s_keyStates[key];
        bool currentKeyDown = ZInput.GetKey(key, true);
        
        // Detect state changes
        if (currentKeyDown && !state.IsDown) {
          // Key just pressed
          state.WasPressed = true;
          state.LastPressTime = Time.time;
        } else if (state.WasPressed && !currentKeyDown) {
          // Key was pressed, now consumed or released
          state.WasPressed = false;
          state.LastReleaseTime = Time.time;
        }
        
        state.IsDown = currentKeyDown;
      }
    }
    
    public static bool GetKeyDown(KeyCode key) {
      EnsureKeyTracked(key);
      
      if (s_keyStates[key].WasPressed) {
        // Only the first caller per press gets true from the latch.
        s_keyStates[key].WasPressed = false; // Consume the press event
        return true;
      }
      
      // Also try direct ZInput as fallback for config keys
      if (ZInput.GetKeyDown(key, true)) {
        return true;
      }
      
      return false;
    }
    
    public static bool GetKey(KeyCode key) {
      EnsureKeyTracked(key);
      
      // The tracked state dates from the last Update; the direct check reflects the current state.
      bool trackedResult = s_keyStates[key].IsDown;
      
      // Also try direct ZInput as fallback for config keys
      if (!trackedResult) {
        if (ZInput.GetKey(key, true)) {
          return true;
        }
      }
      
      return trackedResult;
    }
    
    /// <summary>
    /// Ensures a key is being tracked by the input system
    /// </summary>
    private static void EnsureKeyTracked(KeyCode key) {
      if (!s_keyStates.ContainsKey(key)) {
        s_keyStates[key] = new KeyState();
      }
    }
    
    /// <summary>
    /// Ensures a key string is being tracked (for config keys that are stored as strings)
    /// </summary>
    private static void EnsureKeyTracked(string keyString) {
      // Key names are parsed by enum name, e.g. "LeftShift". Strings that do not parse are
      // ignored.
      if (string.IsNullOrEmpty(keyString)) return;
      
      // Try to parse as KeyCode
      if (System.Enum.TryParse<KeyCode>(keyString, out KeyCode keyCode)) {
        EnsureKeyTracked(keyCode);
      }
    }
    
    /// <summary>
    /// Forces a refresh of all tracked keys to handle config changes
    /// </summary>
    public static void RefreshConfigKeys() {
      // Clear tracking for all keys that might be config keys
      s_keyStates.Clear();
      
      // Re-establish tracking
      if (RegistrationConfig.AutoRunKey != null)
        EnsureKeyTracked(RegistrationConfig.AutoRunKey.Value.MainKey);
      
      // Re-add essential keys
      EnsureKeyTracked(KeyCode.W);
      EnsureKeyTracked(KeyCode.A);  
      EnsureKeyTracked(KeyCode.S);
      EnsureKeyTracked(KeyCode.D);
      EnsureKeyTracked(KeyCode.Space);
      EnsureKeyTracked(KeyCode.Mouse0);
      EnsureKeyTracked(KeyCode.Mouse1);
      EnsureKeyTracked(KeyCode.Mouse2);
    }
  }
  
  /// <summary>
  /// Hooks into the main player update loop to ensure input is processed every frame
  /// </summary>
  [HarmonyPatch(typeof(Player), "Update")]
  public static class InputUpdatePatch {
    private static void Postfix() {
      // Ensure we're updating input tracking every frame
      if (Player.m_localPlayer != null) {
        Input.Update();
      }
    }
  }
}
