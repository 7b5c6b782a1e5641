/*
 * Cuts a selected range out of the shown text and stores the result whenever the shown text
 * differs from the stored text. This runs every LateUpdate and before each typed character. Append
 * then puts the caret one step past the insert.
 */
using UnityEngine;
using UnityEngine.UI;

public class FixedInputField : InputField
{
    public void Remove()
    {
        if (m_TextComponent == null)
        {
            return;
        }

        if (m_TextComponent.text.Equals(m_Text) == true)
        {
            return;
        }

        int caretSelectPositionMin = Mathf.Min(m_CaretSelectPosition, m_CaretPosition);
        int caretSelectPositionMax = Mathf.Max(m_CaretSelectPosition, m_CaretPosition);

        if (caretSelectPositionMin == caretSelectPositionMax)
        {
            return;
        }

        // The cut drops one character past the selection end, clamped to the length. E.g. shown
        // "abcdef" with selection 1 to 3 leaves "aef".
        int forIndex = caretSelectPositionMax + 1;
        if (m_TextComponent.text.Length <= forIndex)
        {
            forIndex = m_TextComponent.text.Length;
        }

        m_Text =
            m_TextComponent
            .text.Substring(0, caretSelectPositionMin) +
            m_TextComponent.text.Substring(forIndex, m_TextComponent.text.Length - forIndex);

        m_CaretSelectPosition = Mathf.Clamp(m_CaretSelectPosition, 0, caretSelectPositionMin);
        m_CaretPosition = m_CaretSelectPosition;

        UpdateLabel();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        Remove();
    }

    protected override void Append(char input)
    {
        if (0 < characterLimit && characterLimit <= m_Text.Length)
        {
            return;
        }

        Remove();

        int cachedCaretPosition = m_CaretPosition;

        base.Append(input);

        int addedCount = m_CaretPosition - cachedCaretPosition;
        // E.g. if the base call left the caret where it was, addedCount is 0 and both caret
        // positions move forward by one, clamped to the text length.
        int caretShiftCount = 1 - addedCount;
        if (caretShiftCount == 0)
        {
            return;
        }
        m_CaretSelectPosition = Mathf.Clamp(m_CaretSelectPosition + caretShiftCount, 0, m_Text.Length);
        m_CaretPosition = m_CaretSelectPosition;
    }
}
