// Stand-in for the Unity engine (UnityEngine.UI): the legacy InputField (text, caret and selection held; onValueChanged,
// onSubmit and onEndEdit really invoked). A submit event reaching a focused single-line field acts as its Enter key.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class EndEditEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private EndEditEvent m_OnDidEndEdit = new EndEditEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] protected string m_Text = string.Empty;

        protected int m_CaretPosition;
        protected int m_CaretSelectPosition;

        private bool m_AllowInput;
        private bool m_ShouldActivateNextUpdate;

        protected InputField()
        {
        }

        /// <summary>
        /// Setting a different text invokes onValueChanged.
        /// </summary>
        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            value = value ?? string.Empty;
            if (m_LineType == LineType.SingleLine)
            {
                value = value.Replace("\n", string.Empty).Replace("\t", string.Empty);
            }
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
            {
                value = value.Substring(0, m_CharacterLimit);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            m_CaretPosition = Mathf.Min(m_CaretPosition, m_Text.Length);
            m_CaretSelectPosition = Mathf.Min(m_CaretSelectPosition, m_Text.Length);
            UpdateLabel();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        public Text textComponent
        {
            get => m_TextComponent;
            set => m_TextComponent = value;
        }

        public Graphic placeholder
        {
            get => m_Placeholder;
            set => m_Placeholder = value;
        }

        public LineType lineType
        {
            get => m_LineType;
            set => m_LineType = value;
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set => m_CharacterLimit = Math.Max(0, value);
        }

        public bool readOnly
        {
            get => m_ReadOnly;
            set => m_ReadOnly = value;
        }

        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public EndEditEvent onEndEdit { get => m_OnDidEndEdit; set => m_OnDidEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public bool isFocused => m_AllowInput;

        public int caretPosition
        {
            get => m_CaretSelectPosition;
            set
            {
                m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length);
                m_CaretSelectPosition = m_CaretPosition;
            }
        }

        public int selectionAnchorPosition
        {
            get => m_CaretPosition;
            set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length);
        }

        public int selectionFocusPosition
        {
            get => m_CaretSelectPosition;
            set => m_CaretSelectPosition = Mathf.Clamp(value, 0, m_Text.Length);
        }

        /// <summary>
        /// Types the characters at the caret, replacing the selection, as key presses would.
        /// </summary>
        protected virtual void Append(string input)
        {
            if (m_ReadOnly || input == null)
            {
                return;
            }
            foreach (char c in input)
            {
                if (c >= ' ' || c == '\t' || c == '\n')
                {
                    Append(c);
                }
            }
        }

        protected virtual void Append(char input)
        {
            if (m_ReadOnly || char.IsSurrogate(input))
            {
                return;
            }
            if (input == '\n' && m_LineType != LineType.MultiLineNewline)
            {
                return;
            }
            // Unlike Unity, no character validation or onValidateInput runs before the character
            // is inserted.
            Insert(input);
        }

        private void Insert(char c)
        {
            if (m_ReadOnly)
            {
                return;
            }
            Delete();
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit)
            {
                return;
            }
            m_Text = m_Text.Insert(m_CaretPosition, c.ToString());
            m_CaretPosition++;
            m_CaretSelectPosition = m_CaretPosition;
            m_OnValueChanged.Invoke(m_Text);
        }

        private void Delete()
        {
            if (m_CaretPosition == m_CaretSelectPosition)
            {
                return;
            }
            int start = Math.Min(m_CaretPosition, m_CaretSelectPosition);
            int end = Math.Max(m_CaretPosition, m_CaretSelectPosition);
            m_Text = m_Text.Substring(0, start) + m_Text.Substring(end);
            m_CaretPosition = start;
            m_CaretSelectPosition = start;
        }

        /// <summary>
        /// Puts the text into the text component and shows the placeholder while empty.
        /// </summary>
        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = m_Text;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            }
        }

        public void ActivateInputField()
        {
            // Unity also returns when there is no text component or it has no font; here a field
            // without a text component still becomes focused.
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            m_ShouldActivateNextUpdate = true;
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput)
            {
                return;
            }
            m_AllowInput = false;
            m_CaretSelectPosition = m_CaretPosition;
            m_OnDidEndEdit.Invoke(m_Text);
        }

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                if (!isFocused && EventSystem.current != null)
                {
                    if (EventSystem.current.currentSelectedGameObject != gameObject)
                    {
                        EventSystem.current.SetSelectedGameObject(gameObject);
                    }
                    m_AllowInput = true;
                    m_CaretPosition = 0;
                    m_CaretSelectPosition = m_Text.Length;
                }
                m_ShouldActivateNextUpdate = false;
            }
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            m_ShouldActivateNextUpdate = false;
            DeactivateInputField();
            base.OnDisable();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            ActivateInputField();
        }

        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            // The event is consumed, but no keys are read. Unity processes the queued keyboard
            // events here, while in this stub text arrives only through text, SetTextWithoutNotify
            // or Append.
            if (isFocused)
            {
                eventData.Use();
            }
        }

        /// <summary>
        /// Focused and single-line: the Enter key (onSubmit, then onEndEdit). Not focused: the field activates.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            if (isFocused && m_LineType != LineType.MultiLineNewline)
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
                return;
            }
            if (!isFocused)
            {
                m_ShouldActivateNextUpdate = true;
            }
        }
    }
}
