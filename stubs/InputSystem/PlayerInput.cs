// Stand-in for Unity's Input System (UnityEngine.InputSystem): PlayerInput, which holds the player's actions and
// current control scheme and hands on every action callback (onActionTriggered) and scheme change
// (onControlsChanged), as with Unity's "Invoke C# Events" behaviour. The start wires the game's handlers to
// the actions and sets defaultControlScheme ("Keyboard&Mouse" on the desktop). As with Unity's automatic scheme
// switching, the activity of a device the current scheme does not play with (a gamepad's button while on
// "Keyboard&Mouse") switches to the asset's scheme for that device first, before its bindings act.
using System;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] InputActionAsset m_Actions;
        [SerializeField] string m_DefaultControlScheme;
        string m_CurrentControlScheme;
        [NonSerialized] InputActionAsset m_Hooked;

        public event Action<InputAction.CallbackContext> onActionTriggered;
        public event Action<PlayerInput> onControlsChanged;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                Unhook();
                m_Actions = value;
                if (isActiveAndEnabled) Hook();
            }
        }

        public string defaultControlScheme
        {
            get => m_DefaultControlScheme;
            set => m_DefaultControlScheme = value;
        }

        public string currentControlScheme => m_CurrentControlScheme ?? m_DefaultControlScheme;

        // Switches the scheme (as when the player picks up another device): as in Unity, the actions then bind
        // only the scheme's controls (the binding mask of its group); and tells the listeners.
        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            if (m_CurrentControlScheme == controlScheme) return true;
            m_CurrentControlScheme = controlScheme;
            if (m_Actions != null) m_Actions.bindingMask = InputBinding.MaskByGroup(controlScheme);
            onControlsChanged?.Invoke(this);
            return true;
        }

        void OnEnable()
        {
            Hook();
            InputSystem.onDeviceUsed += SwitchToDevice;
        }

        void OnDisable()
        {
            Unhook();
            InputSystem.onDeviceUsed -= SwitchToDevice;
        }

        void Hook()
        {
            if (m_Actions == null || m_Hooked == m_Actions) return;
            m_Hooked = m_Actions;
            foreach (InputActionMap map in m_Actions.actionMaps) map.actionTriggered += HandOn;
            // As Unity's PlayerInput on enabling, the actions (shared with the other scenes) bind only the current
            // scheme's controls, at first the default scheme's.
            m_Actions.bindingMask = InputBinding.MaskByGroup(currentControlScheme);
            // Activating input with no default action map set enables every action, as Unity's PlayerInput does.
            m_Actions.Enable();
        }

        void Unhook()
        {
            if (m_Hooked == null) return;
            foreach (InputActionMap map in m_Hooked.actionMaps) map.actionTriggered -= HandOn;
            m_Hooked = null;
        }

        void HandOn(InputAction.CallbackContext context) => onActionTriggered?.Invoke(context);

        // A device was used: one the current scheme does not play with switches to the asset's scheme for it.
        void SwitchToDevice(InputDevice device)
        {
            if (m_Actions == null) return;
            InputControlScheme? current = m_Actions.FindControlScheme(currentControlScheme);
            if (current != null && current.Value.SupportsDevice(device)) return;
            InputControlScheme? scheme = InputControlScheme.FindControlSchemeForDevice(device, m_Actions.controlSchemes);
            if (scheme != null) SwitchCurrentControlScheme(scheme.Value.name, device);
        }
    }
}
