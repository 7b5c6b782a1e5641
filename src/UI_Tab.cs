using UnityEngine;

/// <summary>
/// A row of tab buttons and their contents: selecting a tab marks its button active and shows its
/// content only. The owner gets back what should take the focus (the content's selection on
/// open, or the tab's button).
/// </summary>
public class UI_Tab : MonoBehaviour
{
    public UI_TabButton[] tabButtons = new UI_TabButton[0];
    public UI_TabContent[] tabContents = new UI_TabContent[0];

    /// <summary>
    /// The selected tab's index; -1 before any tab was selected.
    /// </summary>
    public int CurrentSelectedTab { get; private set; } = -1;

    public void SelectTab(int idx, out GameObject selectable)
    {
        selectable = null;
        int count = Mathf.Max(tabButtons.Length, tabContents.Length);
        if (count == 0)
        {
            return;
        }

        idx = Mathf.Clamp(idx, 0, count - 1);
        CurrentSelectedTab = idx;

        for (int i = 0; i < tabButtons.Length; i++)
        {
            if (tabButtons[i])
            {
                tabButtons[i].IsActivated = i == idx;
                tabButtons[i].UpdateSprite();
            }
        }

        for (int i = 0; i < tabContents.Length; i++)
        {
            if (tabContents[i])
            {
                tabContents[i].gameObject.SetActive(i == idx);
            }
        }

        if (idx < tabContents.Length && tabContents[idx] && tabContents[idx].selectionOnOpened)
        {
            selectable = tabContents[idx].selectionOnOpened;
        }
        else if (idx < tabButtons.Length && tabButtons[idx])
        {
            selectable = tabButtons[idx].gameObject;
        }
    }
}
