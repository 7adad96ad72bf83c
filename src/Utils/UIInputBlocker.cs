/*
 * Stops player input while certain game windows are open by patching Player.SetControls to zero
 * the incoming controls. There are two tiers: movement is cleared only for the blocking windows,
 * while attack, block and crouch are also cleared when the inventory is open.
 */
using HarmonyLib;
using UnityEngine;

namespace WildHorses.Utils;

[HarmonyPatch]
public static class UIInputBlocker
{
    public static bool IsUIOpen()
    {
        if (Console.IsVisible()) return true;
        if (Chat.instance != null && Chat.instance.HasFocus()) return true;
        if (InventoryGui.IsVisible()) return true;
        if (Menu.IsVisible()) return true;
        if (TextInput.IsVisible()) return true;
        if (StoreGui.IsVisible()) return true;
        if (Minimap.IsOpen()) return true;
        return false;
    }
    
    /// <summary>
    /// Same checks as IsUIOpen except the inventory, so the player can still walk with the
    /// inventory open.
    /// </summary>
    public static bool IsMovementBlockingUIOpen()
    {
        if (Console.IsVisible()) return true;
        if (Chat.instance != null && Chat.instance.HasFocus()) return true;
        if (Menu.IsVisible()) return true;
        if (TextInput.IsVisible()) return true;
        if (StoreGui.IsVisible()) return true;
        if (Minimap.IsOpen()) return true;
        return false;
    }
    
    /// <summary>
    /// VeryHigh priority makes this prefix run before lower-priority prefixes, so they and the
    /// original method see the cleared ref values.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static void SetControls_Prefix(ref Vector3 movedir, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
        ref bool run, ref bool autoRun)
    {
        if (IsMovementBlockingUIOpen())
        {
            movedir = Vector3.zero;
            run = false;
            autoRun = false;
            jump = false;
        }
        
        if (IsUIOpen())
        {
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            block = false;
            blockHold = false;
            crouch = false;
        }
    }
}
