// Stand-in for Unity's Input System (UnityEngine.InputSystem): InputAction with its phases and callbacks.
//
// How the start and tests give input (stand-in only, documented here):
//   action.Press() / action.Release()   press or release a button action;
//   action.SetValue(value)              set a value action (e.g. a Vector2 for Move, a float for Scroll).
// Or set a bound control on a device (Keyboard.current.enterKey.Press(), Mouse.current.position.SetValue(...)):
// every enabled action bound to it follows. As with real input, either is queued and takes effect at the start
// of the next frame (EngineLoop.Tick; or InputSystem.Update() to apply it at once). Then the callbacks fire
// as in the real system, only while the action is enabled:
//   Button:      press -> started, performed; release -> canceled.
//   Value:       leaving the default value -> started, performed; each further change -> performed;
//                back to the default value -> canceled.
//   PassThrough: each change -> performed.
// and WasPressedThisFrame / WasReleasedThisFrame / WasPerformedThisFrame / triggered hold during that frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public struct InputBinding
    {
        public string name;
        public string path;
        public string overridePath;
        public string groups;
        public string action;
        public Guid id;

        public InputBinding(string path, string action = null, string groups = null)
        {
            name = null;
            this.path = path;
            overridePath = null;
            this.groups = groups;
            this.action = action;
            id = Guid.NewGuid();
        }

        public string effectivePath => !string.IsNullOrEmpty(overridePath) ? overridePath : path;

        // A mask that lets the bindings of one group (a control scheme) through.
        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        // Whether this binding is in one of the mask's groups (groups are separated by ';').
        internal bool MatchesGroups(InputBinding mask)
        {
            if (string.IsNullOrEmpty(mask.groups)) return true;
            if (string.IsNullOrEmpty(groups)) return false;
            foreach (string g in groups.Split(';'))
            {
                foreach (string m in mask.groups.Split(';'))
                {
                    if (string.Equals(g.Trim(), m.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }
    }

    public sealed class InputAction
    {
        static int s_ControlsVersion;

        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        InputControl[] m_Controls;
        int m_ControlsAt = -1;
        object m_Value;
        InputControl m_ActiveControl;
        int m_PressFrame = -1;
        int m_ReleaseFrame = -1;
        int m_PerformFrame = -1;
        bool m_Enabled;

        public string name { get; }
        public InputActionType type { get; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(new InputBinding(binding, name));
        }

        public bool enabled => m_Enabled;

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());

        // The controls the bindings name on the devices that exist now (those of the asset's binding mask).
        public ReadOnlyArray<InputControl> controls => new ReadOnlyArray<InputControl>(ResolvedControls());

        public bool triggered => WasPerformedThisFrame();

        public void Enable()
        {
            if (m_Enabled) return;
            m_Enabled = true;
            phase = InputActionPhase.Waiting;
            InputSystem.ActionEnabled(this, true);
        }

        // Disabling an action in progress cancels it, as in Unity.
        public void Disable()
        {
            if (!m_Enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Fire(canceled, InputActionPhase.Canceled, m_ActiveControl);
            m_Enabled = false;
            m_Value = null;
            m_ActiveControl = null;
            phase = InputActionPhase.Disabled;
            InputSystem.ActionEnabled(this, false);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled || m_Value == null) return default;
            if (m_Value is TValue value) return value;
            throw new InvalidOperationException("Cannot read value of type '" + typeof(TValue).Name + "' from action '" + name + "' holding a " + m_Value.GetType().Name);
        }

        public bool IsPressed() => m_Enabled && Magnitude(m_Value) >= 0.5f;
        public bool WasPressedThisFrame() => m_PressFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => m_ReleaseFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => m_PerformFrame == Time.frameCount;

        // Stand-in only: presses a button action (or any action, with the value 1) as its control would.
        public void Press(InputControl control = null) => InputSystem.QueueEvent(() => Drive(1f, control));

        // Stand-in only: releases what Press pressed.
        public void Release(InputControl control = null) => InputSystem.QueueEvent(() => Drive(0f, control));

        // Stand-in only: sets the action's value as its control would.
        public void SetValue<TValue>(TValue value, InputControl control = null) where TValue : struct => InputSystem.QueueEvent(() => Drive(value, control));

        // The value given as the control gives it: a value that actuates it uses its device.
        void Drive(object value, InputControl control)
        {
            if (Magnitude(value) > 0f) InputSystem.DeviceUsed(control);
            Apply(value, control);
        }

        internal void ResetState()
        {
            m_Enabled = false;
            m_Value = null;
            m_ActiveControl = null;
            m_PressFrame = m_ReleaseFrame = m_PerformFrame = -1;
            phase = InputActionPhase.Disabled;
        }

        internal bool IsBoundTo(InputControl control) => Array.IndexOf(ResolvedControls(), control) >= 0;

        // Bindings or devices changed: controls are found again on next use.
        internal static void ControlsChanged() => s_ControlsVersion++;

        internal void BindingsChanged() => m_ControlsAt = -1;

        InputControl[] ResolvedControls()
        {
            if (m_Controls == null || m_ControlsAt != s_ControlsVersion)
            {
                List<InputControl> found = new List<InputControl>();
                InputBinding? mask = actionMap != null && actionMap.asset != null ? actionMap.asset.bindingMask : null;
                foreach (InputBinding binding in m_Bindings)
                {
                    if (mask.HasValue && !binding.MatchesGroups(mask.Value)) continue;
                    foreach (InputControl c in InputSystem.FindControls(binding.effectivePath))
                    {
                        if (!found.Contains(c)) found.Add(c);
                    }
                }
                m_Controls = found.ToArray();
                m_ControlsAt = s_ControlsVersion;
            }
            return m_Controls;
        }

        static float Magnitude(object value)
        {
            switch (value)
            {
                case null: return 0f;
                case float f: return Mathf.Abs(f);
                case int i: return Mathf.Abs(i);
                case bool b: return b ? 1f : 0f;
                case Vector2 v2: return v2.magnitude;
                case Vector3 v3: return v3.magnitude;
                default: return 1f;
            }
        }

        internal void Apply(object value, InputControl control)
        {
            if (!m_Enabled) return;
            if (control == null)
            {
                InputControl[] bound = ResolvedControls();
                control = bound.Length > 0 ? bound[0] : null;
            }

            bool wasPressed = Magnitude(m_Value) >= 0.5f;
            bool wasActuated = Magnitude(m_Value) > 0f;
            m_Value = value;
            m_ActiveControl = control;
            bool isPressed = Magnitude(value) >= 0.5f;
            bool isActuated = Magnitude(value) > 0f;
            if (!wasPressed && isPressed) m_PressFrame = Time.frameCount;
            if (wasPressed && !isPressed) m_ReleaseFrame = Time.frameCount;

            switch (type)
            {
                case InputActionType.Button:
                    if (!wasPressed && isPressed)
                    {
                        Fire(started, InputActionPhase.Started, control);
                        Perform(control);
                    }
                    else if (wasPressed && !isPressed)
                    {
                        Fire(canceled, InputActionPhase.Canceled, control);
                    }
                    break;
                case InputActionType.Value:
                    if (!wasActuated && isActuated)
                    {
                        Fire(started, InputActionPhase.Started, control);
                        Perform(control);
                    }
                    else if (wasActuated && isActuated)
                    {
                        Perform(control);
                    }
                    else if (wasActuated)
                    {
                        Fire(canceled, InputActionPhase.Canceled, control);
                    }
                    break;
                default:
                    Perform(control);
                    break;
            }

            if (phase == InputActionPhase.Canceled || (type == InputActionType.PassThrough && !isActuated)) phase = InputActionPhase.Waiting;
        }

        void Perform(InputControl control)
        {
            m_PerformFrame = Time.frameCount;
            Fire(performed, InputActionPhase.Performed, control);
        }

        void Fire(Action<CallbackContext> callbacks, InputActionPhase newPhase, InputControl control)
        {
            phase = newPhase;
            CallbackContext context = new CallbackContext(this, control, newPhase);
            // The map's and asset's listeners (PlayerInput's among them) hear every action of theirs.
            actionMap?.Notify(context);
            if (callbacks == null) return;
            foreach (Action<CallbackContext> callback in callbacks.GetInvocationList())
            {
                // The Input System logs a listener's exception and carries on with the others.
                try
                {
                    callback(context);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputControl m_Control;
            readonly InputActionPhase m_Phase;

            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase)
            {
                m_Action = action;
                m_Control = control;
                m_Phase = phase;
                time = Time.realtimeSinceStartupAsDouble;
            }

            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public InputActionPhase phase => m_Phase;
            public double time { get; }

            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;

            // A default context (no action) reads the default value, as in Unity.
            public TValue ReadValue<TValue>() where TValue : struct => m_Action != null ? m_Action.ReadValue<TValue>() : default;

            public bool ReadValueAsButton() => m_Action != null && m_Action.IsPressed();
        }
    }
}
