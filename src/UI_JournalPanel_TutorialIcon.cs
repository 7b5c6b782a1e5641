using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Added at run time to a tutorial entry of the journal's lore tab: a click on the entry's button
/// opens that tutorial.
/// </summary>
public class UI_JournalPanel_TutorialIcon : MonoBehaviour
{
    private Action onClick;
    private Button button;

    public void Initialize(Action onClick)
    {
        this.onClick = onClick;

        if (!button)
        {
            button = GetComponent<Button>();
            if (button)
            {
                button.onClick.AddListener(Click);
            }
        }
    }

    public void Click()
    {
        onClick?.Invoke();
    }
}
