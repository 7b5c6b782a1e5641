// Stand-in for TextMeshPro (TMPro): TMP_InputField. Text, caret and selection are held; onValueChanged, onSubmit,
// onEndEdit, onSelect and onDeselect really reach their listeners. There are no key events: text is set (or appended),
// and a submit event reaching a focused single-line field acts as its Enter key.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// m_Text is the one store of the field's text, and every change goes through SetText or
    /// Insert. Both keep the anchor (m_StringPosition) and caret (m_StringSelectPosition) inside
    /// the text, push the shown string through UpdateLabel, then raise onValueChanged. Focus is the
    /// m_AllowInput flag: activation requests only set m_ShouldActivateNextUpdate, and LateUpdate
    /// acts on it, saving m_OriginalText and placing the selection. DeactivateInputField restores
    /// that text after a cancel, then raises onEndEdit.
    /// </summary>
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum InputType
        {
            Standard,
            AutoCorrect,
            Password
        }

        public enum CharacterValidation
        {
            None,
            Digit,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            Regex,
            EmailAddress,
            CustomValidator
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class TextSelectionEvent : UnityEvent<string, int, int>
        {
        }

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private InputType m_InputType = InputType.Standard;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] private TextSelectionEvent m_OnTextSelection = new TextSelectionEvent();
        [SerializeField] private TextSelectionEvent m_OnEndTextSelection = new TextSelectionEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private float m_CaretBlinkRate = 0.85f;
        [SerializeField] private int m_CaretWidth = 1;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private bool m_OnFocusSelectAll = true;
        [SerializeField] private bool m_ResetOnDeActivation = true;
        [SerializeField] private bool m_RestoreOriginalTextOnEscape = true;
        [SerializeField] private bool m_ShouldActivateOnSelect = true;

        private OnValidateInput m_OnValidateInput;
        private bool m_AllowInput;
        private bool m_ShouldActivateNextUpdate;
        private bool m_WasCanceled;
        private string m_OriginalText = string.Empty;
        protected int m_StringPosition;
        protected int m_StringSelectPosition;

        protected TMP_InputField()
        {
        }

        // ---- text ----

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

        protected void SetText(string value, bool sendCallback = true)
        {
            value = (value ?? string.Empty).Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine)
            {
                value = value.Replace("\n", string.Empty).Replace("\t", string.Empty);
            }
            // Text set here is never passed through onValidateInput or characterValidation, unlike
            // TMP, which filters each character of a new text as typing would; only Append
            // validates in this stub.
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
            {
                value = value.Substring(0, m_CharacterLimit);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            m_StringPosition = Mathf.Min(m_StringPosition, m_Text.Length);
            m_StringSelectPosition = Mathf.Min(m_StringSelectPosition, m_Text.Length);
            UpdateLabel();
            if (sendCallback)
            {
                SendOnValueChanged();
            }
        }

        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get => m_Placeholder;
            set
            {
                m_Placeholder = value;
                UpdateLabel();
            }
        }

        public RectTransform textViewport
        {
            get => m_TextViewport;
            set => m_TextViewport = value;
        }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                // Unlike TMP, this setter gives Autocorrected InputType.Standard rather than
                // AutoCorrect, and it never forces a single line for the numeric, alphanumeric,
                // name, email, password or pin types. It also keeps the previous validation for
                // Name, EmailAddress and Custom, where TMP sets Name and EmailAddress validation.
                m_InputType = value == ContentType.Password || value == ContentType.Pin ? InputType.Password : InputType.Standard;
                switch (value)
                {
                    case ContentType.IntegerNumber:
                        m_CharacterValidation = CharacterValidation.Integer;
                        break;
                    case ContentType.DecimalNumber:
                        m_CharacterValidation = CharacterValidation.Decimal;
                        break;
                    case ContentType.Alphanumeric:
                        m_CharacterValidation = CharacterValidation.Alphanumeric;
                        break;
                    case ContentType.Pin:
                        m_CharacterValidation = CharacterValidation.Digit;
                        break;
                    case ContentType.Standard:
                    case ContentType.Autocorrected:
                    case ContentType.Password:
                        m_CharacterValidation = CharacterValidation.None;
                        break;
                }
                UpdateLabel();
            }
        }

        public InputType inputType
        {
            get => m_InputType;
            set => m_InputType = value;
        }

        public LineType lineType
        {
            get => m_LineType;
            set => m_LineType = value;
        }

        public bool multiLine => m_LineType == LineType.MultiLineNewline || m_LineType == LineType.MultiLineSubmit;

        public CharacterValidation characterValidation
        {
            get => m_CharacterValidation;
            set => m_CharacterValidation = value;
        }

        public OnValidateInput onValidateInput
        {
            get => m_OnValidateInput;
            set => m_OnValidateInput = value;
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                {
                    text = m_Text.Substring(0, m_CharacterLimit);
                }
            }
        }

        public char asteriskChar
        {
            get => m_AsteriskChar;
            set => m_AsteriskChar = value;
        }

        public bool readOnly
        {
            get => m_ReadOnly;
            set => m_ReadOnly = value;
        }

        public bool richText
        {
            get => m_RichText;
            set => m_RichText = value;
        }

        /// <summary>
        /// The blink rate and caret width are only stored, since this stub draws no caret, while
        /// TMP renders a blinking caret of this width.
        /// </summary>
        public float caretBlinkRate
        {
            get => m_CaretBlinkRate;
            set => m_CaretBlinkRate = value;
        }

        public int caretWidth
        {
            get => m_CaretWidth;
            set => m_CaretWidth = value;
        }

        public bool onFocusSelectAll
        {
            get => m_OnFocusSelectAll;
            set => m_OnFocusSelectAll = value;
        }

        public bool resetOnDeActivation
        {
            get => m_ResetOnDeActivation;
            set => m_ResetOnDeActivation = value;
        }

        public bool restoreOriginalTextOnEscape
        {
            get => m_RestoreOriginalTextOnEscape;
            set => m_RestoreOriginalTextOnEscape = value;
        }

        public bool shouldActivateOnSelect
        {
            get => m_ShouldActivateOnSelect;
            set => m_ShouldActivateOnSelect = value;
        }

        // ---- events ----

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        /// <summary>
        /// This stub never raises onTextSelection or onEndTextSelection, while TMP raises them as a
        /// text selection is made and when it ends.
        /// </summary>
        public TextSelectionEvent onTextSelection { get => m_OnTextSelection; set => m_OnTextSelection = value; }
        public TextSelectionEvent onEndTextSelection { get => m_OnEndTextSelection; set => m_OnEndTextSelection = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        protected void SendOnValueChanged()
        {
            m_OnValueChanged.Invoke(m_Text);
        }

        protected void SendOnEndEdit()
        {
            m_OnEndEdit.Invoke(m_Text);
        }

        protected void SendOnSubmit()
        {
            m_OnSubmit.Invoke(m_Text);
        }

        protected void SendOnFocus()
        {
            m_OnSelect.Invoke(m_Text);
        }

        protected void SendOnFocusLost()
        {
            m_OnDeselect.Invoke(m_Text);
        }

        // ---- caret and selection ----

        public bool isFocused => m_AllowInput;

        public int caretPosition
        {
            get => m_StringSelectPosition;
            set
            {
                selectionAnchorPosition = value;
                selectionFocusPosition = value;
            }
        }

        public int stringPosition
        {
            get => caretPosition;
            set => caretPosition = value;
        }

        public int selectionAnchorPosition
        {
            get => m_StringPosition;
            set => m_StringPosition = Mathf.Clamp(value, 0, m_Text.Length);
        }

        public int selectionFocusPosition
        {
            get => m_StringSelectPosition;
            set => m_StringSelectPosition = Mathf.Clamp(value, 0, m_Text.Length);
        }

        public int selectionStringAnchorPosition
        {
            get => selectionAnchorPosition;
            set => selectionAnchorPosition = value;
        }

        public int selectionStringFocusPosition
        {
            get => selectionFocusPosition;
            set => selectionFocusPosition = value;
        }

        public void MoveTextEnd(bool shift)
        {
            m_StringSelectPosition = m_Text.Length;
            if (!shift)
            {
                m_StringPosition = m_StringSelectPosition;
            }
        }

        public void MoveTextStart(bool shift)
        {
            m_StringSelectPosition = 0;
            if (!shift)
            {
                m_StringPosition = 0;
            }
        }

        /// <summary>
        /// Both line moves go to the end or start of the whole text, ignoring ctrl and line breaks.
        /// In TMP they stop at the current line's end or start, and only ctrl moves to the end or
        /// start of the text.
        /// </summary>
        public void MoveToEndOfLine(bool shift, bool ctrl)
        {
            MoveTextEnd(shift);
        }

        public void MoveToStartOfLine(bool shift, bool ctrl)
        {
            MoveTextStart(shift);
        }

        // ---- editing ----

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
            int insertionPoint = Math.Min(m_StringPosition, m_StringSelectPosition);
            if (m_OnValidateInput != null)
            {
                input = m_OnValidateInput(m_Text, insertionPoint, input);
            }
            else if (m_CharacterValidation != CharacterValidation.None)
            {
                input = Validate(m_Text, insertionPoint, input);
            }
            if (input == 0)
            {
                return;
            }
            Insert(input);
        }

        private void Insert(char c)
        {
            DeleteSelection();
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit)
            {
                return;
            }
            m_Text = m_Text.Insert(m_StringPosition, c.ToString());
            m_StringPosition++;
            m_StringSelectPosition = m_StringPosition;
            UpdateLabel();
            SendOnValueChanged();
        }

        private void DeleteSelection()
        {
            if (m_StringPosition == m_StringSelectPosition)
            {
                return;
            }
            int start = Math.Min(m_StringPosition, m_StringSelectPosition);
            int end = Math.Max(m_StringPosition, m_StringSelectPosition);
            m_Text = m_Text.Substring(0, start) + m_Text.Substring(end);
            m_StringPosition = start;
            m_StringSelectPosition = start;
        }

        protected char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Digit:
                    return ch >= '0' && ch <= '9' ? ch : '\0';
                case CharacterValidation.Integer:
                    if (ch >= '0' && ch <= '9')
                    {
                        return ch;
                    }
                    return ch == '-' && pos == 0 && !text.Contains("-") ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (ch >= '0' && ch <= '9')
                    {
                        return ch;
                    }
                    if (ch == '-' && pos == 0 && !text.Contains("-"))
                    {
                        return ch;
                    }
                    return (ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(",") ? ch : '\0';
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) && ch < 128 ? ch : '\0';
                // Name, Regex, EmailAddress and CustomValidator fall here and let every character
                // through, whereas TMP filters input for each of them.
                default:
                    return ch;
            }
        }

        /// <summary>
        /// Puts the shown text into the text component and shows the placeholder while empty.
        /// </summary>
        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                string shown = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
                m_TextComponent.text = shown.Length == 0 ? "\u200B" : shown;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            }
        }

        // ---- focus ----

        /// <summary>
        /// Focuses the field at the next LateUpdate, as TMP does.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            m_ShouldActivateNextUpdate = true;
        }

        private void ActivateInputFieldInternal()
        {
            if (EventSystem.current == null)
            {
                return;
            }
            if (EventSystem.current.currentSelectedGameObject != gameObject)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            if (m_OnFocusSelectAll)
            {
                m_StringPosition = 0;
                m_StringSelectPosition = m_Text.Length;
            }
            else
            {
                MoveTextEnd(false);
            }
            UpdateLabel();
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput)
            {
                return;
            }
            m_AllowInput = false;
            if (m_WasCanceled && m_RestoreOriginalTextOnEscape)
            {
                text = m_OriginalText;
            }
            if (m_ResetOnDeActivation)
            {
                m_StringSelectPosition = m_StringPosition;
            }
            SendOnEndEdit();
            if (clearSelection)
            {
                m_StringPosition = 0;
                m_StringSelectPosition = 0;
            }
            UpdateLabel();
        }

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                if (!isFocused)
                {
                    ActivateInputFieldInternal();
                }
                m_ShouldActivateNextUpdate = false;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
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
            SendOnFocus();
            if (m_ShouldActivateOnSelect)
            {
                ActivateInputField();
            }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            SendOnFocusLost();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            ActivateInputField();
        }

        /// <summary>
        /// This method only marks the event used while the field is focused. TMP also reads the
        /// frame's queued key events here and applies them to the text and caret.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (isFocused)
            {
                eventData.Use();
            }
        }

        /// <summary>
        /// Focused and not multi-line-newline: the Enter key (onSubmit, then onEndEdit as the field
        /// deactivates). Not focused: the field activates.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            if (isFocused && m_LineType != LineType.MultiLineNewline)
            {
                SendOnSubmit();
                DeactivateInputField();
                return;
            }
            if (!isFocused)
            {
                m_ShouldActivateNextUpdate = true;
            }
        }

        /// <summary>
        /// The Escape key: the edit is cancelled (the original text restored if so set) and the field deactivates.
        /// </summary>
        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !isFocused)
            {
                return;
            }
            m_WasCanceled = true;
            DeactivateInputField();
        }
    }
}
