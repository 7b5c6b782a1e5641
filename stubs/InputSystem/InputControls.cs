// Stand-in for Unity's Input System (UnityEngine.InputSystem): controls as holders of their current value.
// The start and tests set a control as a device would (SetValue, or Press/Release on a button). As with a real
// device, the change is queued and reaches the game at the start of the next frame (EngineLoop.EarlyUpdate, or
// an explicit InputSystem.Update()): then the control takes the value, wasPressedThisFrame holds for that
// frame, and the enabled actions bound to the control follow.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }

        public virtual string layout { get; internal set; }
        public string displayName => InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);

        // "/Device/control/child", as in Unity.
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal abstract object ValueAsObject { get; }

        internal abstract bool IsActuated { get; }

        public override string ToString() => layout + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue m_Value;

        public TValue ReadValue() => m_Value;

        internal override object ValueAsObject => m_Value;

        internal override bool IsActuated => !m_Value.Equals(default(TValue));

        // Stand-in only: sets the control's value as its device would (queued for the next input update).
        public void SetValue(TValue value) => InputSystem.QueueEvent(() => ApplyValue(value));

        internal void ApplyValue(TValue value)
        {
            if (m_Value.Equals(value)) return;
            TValue old = m_Value;
            m_Value = value;
            OnValueChanged(old);
            InputSystem.ControlChanged(this);
        }

        internal virtual void OnValueChanged(TValue old)
        {
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
    }

    public class ButtonControl : AxisControl
    {
        internal int m_PressFrame = -1;
        internal int m_ReleaseFrame = -1;

        public float pressPoint => 0.5f;

        public bool isPressed => m_Value >= pressPoint;
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;

        // Stand-in only: presses or releases the button as its device would.
        public void Press() => SetValue(1f);
        public void Release() => SetValue(0f);

        internal override void OnValueChanged(float old)
        {
            bool was = old >= pressPoint;
            if (!was && isPressed) m_PressFrame = Time.frameCount;
            if (was && !isPressed) m_ReleaseFrame = Time.frameCount;
            if (was != isPressed && device != null) device.OnButtonChanged(this);
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
    }

    // The d-pad: a 2D value made from its four buttons.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        internal void Recompute()
        {
            m_Value = new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
        }
    }

    public class TouchControl : InputControl
    {
        public ButtonControl press { get; internal set; }
        public Vector2Control position { get; internal set; }

        internal override object ValueAsObject => position.ReadValue();
        internal override bool IsActuated => press.isPressed;
    }
}
