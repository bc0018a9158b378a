// Stand-in for the Unity engine: the Input System package (UnityEngine.InputSystem, .LowLevel, .UI); no devices send input.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, Tab = 3, E = 19 }

    public class InputDevice { public bool enabled { get; set; } = true; }
    public class Keyboard : InputDevice { public static Keyboard current { get; set; } }

    public struct InputBinding
    {
        public string path { get; set; }
        public string effectivePath => path;
    }

    public sealed class InputAction
    {
        readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
    }

    public class InputSettings : ScriptableObject
    {
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate, ProcessEventsManually }
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
        public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public static class InputSystem
    {
        static InputSettings s_Settings;
        public static InputSettings settings { get => s_Settings ??= ScriptableObject.CreateInstance<InputSettings>(); set => s_Settings = value; }
        /// <summary>
        /// Queued state events are dropped in this stub; the Input System queues them and applies
        /// them to the device on its next update.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, LowLevel.IInputStateTypeInfo { }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }
    public struct KeyboardState : IInputStateTypeInfo
    {
        readonly Key[] m_Pressed;
        public KeyboardState(params Key[] pressedKeys) { m_Pressed = pressedKeys; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.UIBehaviour { }
}
