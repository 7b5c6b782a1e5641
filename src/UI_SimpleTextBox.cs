using TMPro;
using UnityEngine;

/// <summary>
/// A box around one text (used for the weapon tooltip's upgrade lines); the box hides while the
/// text is empty.
/// </summary>
public class UI_SimpleTextBox : MonoBehaviour
{
    public TextMeshProUGUI text;
    public bool hideWhenEmpty = false;

    public void SetText(string value)
    {
        text.text = KeywordDatabase.Convert(value ?? "", true, true);
        if (hideWhenEmpty)
        {
            gameObject.SetActive(!string.IsNullOrEmpty(value));
        }
    }
}
