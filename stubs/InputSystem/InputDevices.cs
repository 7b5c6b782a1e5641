// Stand-in for Unity's Input System (UnityEngine.InputSystem): the devices and their controls. A keyboard and a
// mouse exist from the start, as on the desktop; a gamepad or touchscreen exists once InputSystem.AddDevice
// adds one. Controls are found by their path under the device ("leftButton", "dpad/up"); a button that a
// binding names but the device does not list is made on first use.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> m_Children = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        internal override object ValueAsObject => null;
        internal override bool IsActuated => false;

        protected InputDevice(string layout)
        {
            this.layout = layout;
            name = layout;
            device = this;
        }

        internal T Add<T>(string controlPath) where T : InputControl, new()
        {
            int slash = controlPath.LastIndexOf('/');
            T control = new T
            {
                name = slash < 0 ? controlPath : controlPath.Substring(slash + 1),
                device = this,
                parent = slash < 0 ? this : m_Children[controlPath.Substring(0, slash)],
                layout = typeof(T).Name.Replace("Control", "")
            };
            m_Children[controlPath] = control;
            return control;
        }

        internal IEnumerable<InputControl> Children => m_Children.Values;

        internal InputControl GetChild(string controlPath)
        {
            if (m_Children.TryGetValue(controlPath, out InputControl control)) return control;
            // Unity finds no control for a name that the device does not list; this stub makes a
            // button for any unknown name without a slash, and gives null only for a path that has
            // one.
            return controlPath.Contains("/") ? null : AddButton(controlPath);
        }

        internal virtual ButtonControl AddButton(string controlName) => Add<ButtonControl>(controlName);

        internal virtual void OnButtonChanged(ButtonControl button)
        {
        }

        // Makes this the device that the class's `current` answers.
        public virtual void MakeCurrent()
        {
        }
    }

    public class Keyboard : InputDevice
    {
        internal static Keyboard s_Current;

        public Keyboard() : base("Keyboard")
        {
            anyKey = Add<ButtonControl>("anyKey");
            shiftKey = Add<ButtonControl>("shift");
        }

        public static Keyboard current
        {
            get
            {
                InputSystem.EnsureDevices();
                return s_Current;
            }
        }

        public override void MakeCurrent() => s_Current = this;

        internal override ButtonControl AddButton(string controlName) => Add<KeyControl>(controlName);

        // Keys are named as in Unity ("enter", "upArrow", "leftCtrl", "semicolon", ...).
        KeyControl Key(string keyName) => (KeyControl)GetChild(keyName);

        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }

        public KeyControl enterKey => Key("enter");
        public KeyControl escapeKey => Key("escape");
        public KeyControl tabKey => Key("tab");
        public KeyControl upArrowKey => Key("upArrow");
        public KeyControl downArrowKey => Key("downArrow");
        public KeyControl leftCtrlKey => Key("leftCtrl");
        public KeyControl rightCtrlKey => Key("rightCtrl");
        public KeyControl leftShiftKey => Key("leftShift");
        public KeyControl rightShiftKey => Key("rightShift");
        public KeyControl semicolonKey => Key("semicolon");
        public KeyControl quoteKey => Key("quote");
        public KeyControl rightBracketKey => Key("rightBracket");

        // anyKey and shift follow the keys under them.
        internal override void OnButtonChanged(ButtonControl button)
        {
            if (button == anyKey || button == shiftKey) return;
            if (button.name == "leftShift" || button.name == "rightShift") shiftKey.ApplyValue(leftShiftKey.isPressed || rightShiftKey.isPressed ? 1f : 0f);
            bool any = false;
            foreach (InputControl control in Children)
            {
                if (control is KeyControl key && key.isPressed) any = true;
            }
            anyKey.ApplyValue(any ? 1f : 0f);
        }
    }

    public class Mouse : InputDevice
    {
        internal static Mouse s_Current;

        public Mouse() : base("Mouse")
        {
            position = Add<Vector2Control>("position");
            leftButton = Add<ButtonControl>("leftButton");
        }

        public static Mouse current
        {
            get
            {
                InputSystem.EnsureDevices();
                return s_Current;
            }
        }

        public override void MakeCurrent() => s_Current = this;

        // In screen pixels, from the bottom-left corner.
        public Vector2Control position { get; }
        /// <summary>
        /// This stub's mouse has only position and leftButton, while Unity's Mouse also has
        /// rightButton, middleButton, scroll and delta.
        /// </summary>
        public ButtonControl leftButton { get; }
    }

    public class Gamepad : InputDevice
    {
        internal static Gamepad s_Current;

        public Gamepad() : this("Gamepad")
        {
        }

        // A gamepad of a more specific layout, e.g. "DualShock4GamepadHID" (InputSystem.AddDevice(layout)).
        internal Gamepad(string layout) : base(layout)
        {
            buttonSouth = Add<ButtonControl>("buttonSouth");
            buttonEast = Add<ButtonControl>("buttonEast");
            buttonWest = Add<ButtonControl>("buttonWest");
            buttonNorth = Add<ButtonControl>("buttonNorth");
            startButton = Add<ButtonControl>("start");
            leftStick = Add<Vector2Control>("leftStick");
            rightStick = Add<Vector2Control>("rightStick");
            dpad = Add<DpadControl>("dpad");
            dpad.up = Add<ButtonControl>("dpad/up");
            dpad.down = Add<ButtonControl>("dpad/down");
            dpad.left = Add<ButtonControl>("dpad/left");
            dpad.right = Add<ButtonControl>("dpad/right");
        }

        public static Gamepad current => s_Current;

        public override void MakeCurrent() => s_Current = this;

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }
        /// <summary>
        /// This stub's gamepad has no shoulder buttons, triggers, select button or stick buttons,
        /// all of which Unity's Gamepad has.
        /// </summary>
        public DpadControl dpad { get; }

        internal override void OnButtonChanged(ButtonControl button)
        {
            if (button.parent == dpad)
            {
                dpad.Recompute();
                InputSystem.ControlChanged(dpad);
            }
        }
    }

    public class Touchscreen : InputDevice
    {
        internal static Touchscreen s_Current;

        public Touchscreen() : base("Touchscreen")
        {
            primaryTouch = Add<TouchControl>("primaryTouch");
            primaryTouch.press = Add<ButtonControl>("primaryTouch/press");
            primaryTouch.position = Add<Vector2Control>("primaryTouch/position");
        }

        public static Touchscreen current => s_Current;

        public override void MakeCurrent() => s_Current = this;

        /// <summary>
        /// Only the primary touch's press and position exist here, while Unity's Touchscreen also
        /// lists each touch under touches.
        /// </summary>
        public TouchControl primaryTouch { get; }
    }
}
