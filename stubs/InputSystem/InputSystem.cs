// Stand-in for Unity's Input System (UnityEngine.InputSystem): InputSystem (devices, layouts, and the routing of
// control changes to the enabled actions bound to them), InputControlPath and ReadOnlyArray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        static bool s_DevicesMade;

        // The base of each derived layout that has one (Unity's built-in layouts, as far as the game names them).
        static readonly Dictionary<string, string> s_BaseLayouts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mouse", "Pointer" },
            { "Touchscreen", "Pointer" },
            { "DualShockGamepad", "Gamepad" },
            { "DualShock4GamepadHID", "DualShockGamepad" },
            { "DualSenseGamepadHID", "DualShockGamepad" },
            { "XInputController", "Gamepad" },
            { "XInputControllerWindows", "XInputController" },
            { "XboxOneGampad", "XInputController" },
            { "SwitchProControllerHID", "Gamepad" }
        };

        static readonly Queue<Action> s_Queue = new Queue<Action>();

        // Input given by the start or a test waits here for the next input update.
        internal static void QueueEvent(Action inputEvent)
        {
            EnsureDevices();
            s_Queue.Enqueue(inputEvent);
        }

        // The input update: queued input reaches the controls and actions (and their callbacks run). The player
        // loop runs it at the start of each frame; a test may run it itself.
        public static void Update()
        {
            while (s_Queue.Count > 0) s_Queue.Dequeue()();
        }

        public static ReadOnlyArray<InputDevice> devices
        {
            get
            {
                EnsureDevices();
                return new ReadOnlyArray<InputDevice>(s_Devices.ToArray());
            }
        }

        internal static void EnsureDevices()
        {
            if (s_DevicesMade) return;
            s_DevicesMade = true;
            if (!s_HookedLoop)
            {
                s_HookedLoop = true;
                EngineLoop.EarlyUpdate += Update;
                EngineLoop.Resetting += ResetState;
            }
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        static bool s_HookedLoop;

        // EngineLoop.Reset (between tests): the enabled actions are disabled without callbacks and the devices
        // start afresh (a new keyboard and mouse, nothing pressed), as the frame count starts again.
        static void ResetState()
        {
            s_Queue.Clear();
            foreach (InputAction action in s_EnabledActions.ToArray()) action.ResetState();
            s_EnabledActions.Clear();
            s_Devices.Clear();
            Keyboard.s_Current = null;
            Mouse.s_Current = null;
            Gamepad.s_Current = null;
            Touchscreen.s_Current = null;
            s_DevicesMade = false;
            InputAction.ControlsChanged();
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            TDevice device = new TDevice();
            if (name != null) device.name = name;
            return (TDevice)Register(device);
        }

        // Adds a device of a layout by name, e.g. "DualShock4GamepadHID".
        public static InputDevice AddDevice(string layout, string name = null)
        {
            InputDevice device;
            if (IsFirstLayoutBasedOnSecond(layout, "Gamepad")) device = new Gamepad(layout);
            else if (IsFirstLayoutBasedOnSecond(layout, "Keyboard")) device = new Keyboard();
            else if (IsFirstLayoutBasedOnSecond(layout, "Mouse")) device = new Mouse();
            else if (IsFirstLayoutBasedOnSecond(layout, "Touchscreen")) device = new Touchscreen();
            else throw new ArgumentException("Cannot find layout '" + layout + "'", nameof(layout));
            if (name != null) device.name = name;
            return Register(device);
        }

        static InputDevice Register(InputDevice device)
        {
            EnsureDevices();
            s_Devices.Add(device);
            device.MakeCurrent();
            InputAction.ControlsChanged();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!s_Devices.Remove(device)) return;
            if (Keyboard.s_Current == device) Keyboard.s_Current = null;
            if (Mouse.s_Current == device) Mouse.s_Current = null;
            if (Gamepad.s_Current == device) Gamepad.s_Current = null;
            if (Touchscreen.s_Current == device) Touchscreen.s_Current = null;
            InputAction.ControlsChanged();
        }

        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            if (string.IsNullOrEmpty(firstLayoutName) || string.IsNullOrEmpty(secondLayoutName)) return false;
            for (string layout = firstLayoutName; layout != null; layout = s_BaseLayouts.TryGetValue(layout, out string b) ? b : null)
            {
                if (string.Equals(layout, secondLayoutName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // The controls a binding path names: "<Layout>/control/child" on every device of that layout, or
        // "/DeviceName/control" on the named device.
        internal static List<InputControl> FindControls(string path)
        {
            List<InputControl> result = new List<InputControl>();
            if (string.IsNullOrEmpty(path)) return result;
            EnsureDevices();
            string devicePart;
            string controlPath;
            bool byLayout = path.StartsWith("<");
            if (byLayout)
            {
                int close = path.IndexOf('>');
                if (close < 0) return result;
                devicePart = path.Substring(1, close - 1);
                controlPath = path.Substring(close + 1).TrimStart('/');
            }
            else
            {
                string[] parts = path.TrimStart('/').Split(new[] { '/' }, 2);
                devicePart = parts[0];
                controlPath = parts.Length > 1 ? parts[1] : "";
            }
            foreach (InputDevice device in s_Devices)
            {
                bool match = byLayout ? IsFirstLayoutBasedOnSecond(device.layout, devicePart) : string.Equals(device.name, devicePart, StringComparison.OrdinalIgnoreCase);
                if (!match) continue;
                InputControl control = controlPath.Length == 0 ? device : device.GetChild(controlPath);
                if (control != null) result.Add(control);
            }
            return result;
        }

        internal static void ActionEnabled(InputAction action, bool enabled)
        {
            s_EnabledActions.Remove(action);
            if (enabled) s_EnabledActions.Add(action);
        }

        // A device was used (a control of it actuated): PlayerInput switches to its scheme if the current one
        // does not play with it.
        internal static event Action<InputDevice> onDeviceUsed;

        internal static void DeviceUsed(InputControl control)
        {
            if (control?.device != null) onDeviceUsed?.Invoke(control.device);
        }

        // A control changed: its device counts as used, then the enabled actions bound to it follow, as in the
        // Input System's update.
        internal static void ControlChanged(InputControl control)
        {
            if (control.IsActuated) DeviceUsed(control);
            foreach (InputAction action in s_EnabledActions.ToArray())
            {
                if (action.enabled && action.IsBoundTo(control)) action.Apply(control.ValueAsObject, control);
            }
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 2,
            UseShortNames = 4
        }

        // The control a binding path names on that device, or null.
        public static InputControl TryFindControl(InputControl control, string path) => InputSystem.FindControls(path).Find(c => c.device == control.device);

        // "<Gamepad>/dpad/up" or "/Gamepad/dpad/up" gives "D-Pad/Up [Gamepad]"-style names: each part in
        // words ("leftButton" is "Left Button"), the device last unless omitted.
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string trimmed = path.TrimStart('/');
            string device;
            string rest;
            if (trimmed.StartsWith("<"))
            {
                int close = trimmed.IndexOf('>');
                device = close < 0 ? trimmed : trimmed.Substring(1, close - 1);
                rest = close < 0 ? "" : trimmed.Substring(close + 1).TrimStart('/');
            }
            else
            {
                string[] parts = trimmed.Split(new[] { '/' }, 2);
                device = parts[0];
                rest = parts.Length > 1 ? parts[1] : "";
            }
            List<string> words = new List<string>();
            foreach (string part in rest.Split('/'))
            {
                if (part.Length > 0) words.Add(Words(part));
            }
            string result = string.Join("/", words);
            if ((options & HumanReadableStringOptions.OmitDevice) == 0 && device.Length > 0) result += " [" + device + "]";
            return result;
        }

        static string Words(string camel)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < camel.Length; i++)
            {
                char c = camel[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && !char.IsUpper(camel[i - 1])) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;

        public ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
        }

        public int Count => m_Array == null ? 0 : m_Array.Length;

        public TValue this[int index] => m_Array[index];

        public TValue[] ToArray() => m_Array == null ? new TValue[0] : (TValue[])m_Array.Clone();

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? new TValue[0])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
