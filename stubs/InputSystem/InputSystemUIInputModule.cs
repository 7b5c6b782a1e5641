// Stand-in for Unity's Input System UI module (UnityEngine.InputSystem.UI): InputSystemUIInputModule. It turns
// its navigation actions into UI events on the selected object, as the real module does: move sends a move
// event (repeated while held), submit and cancel send theirs when pressed. Pointer input is not processed
// here; the start clicks UI objects directly.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        [SerializeField] InputActionReference m_MoveAction;
        [SerializeField] InputActionReference m_SubmitAction;
        [SerializeField] InputActionReference m_CancelAction;
        [SerializeField] float m_MoveRepeatDelay = 0.5f;
        [SerializeField] float m_MoveRepeatRate = 0.1f;
        float m_NextMoveTime = float.PositiveInfinity;

        public InputActionReference move
        {
            get => m_MoveAction;
            set => m_MoveAction = value;
        }

        public InputActionReference submit
        {
            get => m_SubmitAction;
            set => m_SubmitAction = value;
        }

        public InputActionReference cancel
        {
            get => m_CancelAction;
            set => m_CancelAction = value;
        }

        public float moveRepeatDelay
        {
            get => m_MoveRepeatDelay;
            set => m_MoveRepeatDelay = value;
        }

        public float moveRepeatRate
        {
            get => m_MoveRepeatRate;
            set => m_MoveRepeatRate = value;
        }

        // As the real module does, the actions it reads are enabled while it is.
        protected override void OnEnable()
        {
            base.OnEnable();
            foreach (InputActionReference reference in new[] { m_MoveAction, m_SubmitAction, m_CancelAction })
            {
                if (reference != null && reference.action != null) reference.action.Enable();
            }
        }

        public override void Process()
        {
            if (eventSystem == null || !eventSystem.sendNavigationEvents) return;
            GameObject selected = eventSystem.currentSelectedGameObject;
            ProcessMove(selected);
            if (Pressed(m_SubmitAction) && selected != null) ExecuteEvents.Execute(selected, GetBaseEventData(), ExecuteEvents.submitHandler);
            else if (Pressed(m_CancelAction) && selected != null) ExecuteEvents.Execute(selected, GetBaseEventData(), ExecuteEvents.cancelHandler);
        }

        static bool Pressed(InputActionReference reference) => reference != null && reference.action != null && reference.action.WasPressedThisFrame();

        void ProcessMove(GameObject selected)
        {
            InputAction action = m_MoveAction != null ? m_MoveAction.action : null;
            Vector2 value = action != null && action.enabled ? action.ReadValue<Vector2>() : Vector2.zero;
            if (value == Vector2.zero)
            {
                m_NextMoveTime = float.PositiveInfinity;
                return;
            }
            float now = Time.unscaledTime;
            bool first = float.IsPositiveInfinity(m_NextMoveTime);
            if (!first && now < m_NextMoveTime) return;
            m_NextMoveTime = now + (first ? m_MoveRepeatDelay : m_MoveRepeatRate);
            AxisEventData axis = GetAxisEventData(value.x, value.y, 0.6f);
            if (selected != null && axis.moveDir != MoveDirection.None) ExecuteEvents.Execute(selected, axis, ExecuteEvents.moveHandler);
        }
    }
}
