using TMPro;
using UnityEngine;

/// <summary>
/// A box around one text, used for the weapon tooltip's upgrade lines; the caller shows or hides
/// the box.
/// </summary>
public class UI_SimpleTextBox : MonoBehaviour
{
    public TextMeshProUGUI text;

    public void SetText(string value)
    {
        text.text = value ?? "";
    }
}
