// Stand-in for the host game: ZInput, the game's named buttons over keyboard, mouse and gamepad (here nothing is pressed).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public string GetActionPath(bool gamepad) => "";
        public string Name = "";
        public InputAction ButtonAction;
        public bool Pressed;
        public void Press() => Pressed = true;
        public void Release() => Pressed = false;
    }

    public static ZInput instance;
    public static Dictionary<string, string> s_keyLocalizationMap = new Dictionary<string, string>();
    public static bool VirtualKeyboardOpen;
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static Vector3 pointerPosition => Internal_GetPointerPosition();
    private static Vector3 Internal_GetPointerPosition() => Vector3.zero;

    public static void Initialize() { if (instance == null) instance = new ZInput(); }

    public static bool GetButton(string name) => instance != null && instance.GetButtonDef(name).Pressed;
    /// <summary>
    /// Down is the same as held here, so it stays true on every frame while a button is pressed. In
    /// the game it is true only on the frame the press starts.
    /// </summary>
    public static bool GetButtonDown(string name) => GetButton(name);
    public static bool GetButtonUp(string name) => false;
    public static void ResetButtonStatus(string name) { }
    public static bool GetKey(KeyCode key, bool logWarning = true) => false;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => false;
    public static bool GetMouseButton(int button) => false;
    public static bool GetMouseButtonDown(int button) => false;
    public static float GetMouseScrollWheel() => 0f;
    public static bool IsGamepadActive() => false;
    public static bool IsExclusiveGamepadActive() => false;
    public static bool IsMouseActive() => Internal_IsMouseActive();
    private static bool Internal_IsMouseActive() => true;
    public static string KeyCodeToPath(KeyCode keyCode, bool isGamepad = false) => "<Keyboard>/" + keyCode.ToString().ToLowerInvariant();

    /// <summary>
    /// Unknown names get a new unpressed ButtonDef on demand, so no lookup ever fails.
    /// </summary>
    public ButtonDef GetButtonDef(string name)
    {
        if (!m_buttons.TryGetValue(name, out ButtonDef def)) m_buttons[name] = def = new ButtonDef { Name = name };
        return def;
    }

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false) => emptyStringOnMissing ? "" : name;
}
