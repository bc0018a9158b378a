/*
 * Closes the pause menu if it is showing, and logs a line naming the given context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using TMPro;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    private static void HNoMenu(string what)
    {
        // Nothing is hidden or logged unless the menu is visible and its instance exists.
        if (!global::Menu.IsVisible() || global::Menu.instance == null) return;
        global::Menu.instance.Hide();
        Line("  ! " + what + ": the pause menu was open - closed");
    }
}
