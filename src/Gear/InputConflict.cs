using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear;

// Stops a vanilla button from firing on a key that one of our cells also uses.
// Only keys of cells the player has count: food and potion cells up to the
// player's count, and the arrow key while there are arrow cells and it is live.
[HarmonyPatch]
internal static class InputConflict
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton));
    }

    private static void Postfix(string name, ref bool __result)
    {
        // Only a button that reads true can be blocked; there is nothing to do otherwise.
        if (!__result || !Module.On || !Player.m_localPlayer || ZInput.instance == null)
        {
            return;
        }
        var p = Player.m_localPlayer;
        // While the player takes no input, vanilla buttons are left alone.
        if (!p.TakeInput())
        {
            return;
        }
        var def = ZInput.instance.GetButtonDef(name);
        if (def == null)
        {
            return;
        }

        for (var g = 0; g < 3; g++)
        {
            // A food key counts only for food cells the player has, up to the first three.
            if (g < State.FoodCount(p) && Conflicts(def, Module.FoodKeys[g].Value))
            {
                __result = false;
                return;
            }
        }
        if (Module.PotionKeys != null)
        {
            for (var g = 0; g < Module.PotionKeys.Length; g++)
            {
                // Each potion key likewise counts only up to the player's potion count.
                if (g < State.PotionCount(p) && Conflicts(def, Module.PotionKeys[g].Value))
                {
                    __result = false;
                    return;
                }
            }
        }
        // The arrow key counts only with arrow cells and while ArrowKeyLive says so.
        if (State.ArrowCount(p) > 0 && Module.ArrowKeyLive(p) && Conflicts(def, Module.ArrowKey.Value))
        {
            __result = false;
        }
    }

    private static bool Conflicts(ZInput.ButtonDef button, KeyboardShortcut shortcut)
    {
        // A button is only blocked while the matching shortcut is held, modifiers included.
        if (!shortcut.IsPressed())
        {
            return false;
        }
        // KeyCode and the input system's keyboard control names differ
        // (Alpha1/1, LeftControl/leftCtrl).
        var key = shortcut.MainKey.ToString().ToLowerInvariant();
        // Strips "alpha", so Alpha1 becomes "1" to match "<Keyboard>/1".
        if (key.StartsWith("alpha", System.StringComparison.Ordinal))
        {
            key = key.Substring(5);
        }
        if (key == "leftcontrol") key = "leftctrl";
        if (key == "rightcontrol") key = "rightctrl";
        foreach (var binding in button.ButtonAction.bindings)
        {
            // effectivePath includes overrides, so rebinds in vanilla settings are taken into
            // account.
            if (string.Equals(binding.effectivePath, "<Keyboard>/" + key,
                System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
