/*
 * Open fills one row from a MicroActionInformation. A null action hides the whole row but is still
 * stored in Action. Otherwise the icon and input line are shown or hidden according to whether
 * they have content.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One action row of the weapon tooltip: the action's icon, name, description and the input that
/// triggers it.
/// </summary>
public class UI_WeaponSkillTooltip : MonoBehaviour
{
    public Image iconImage;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI inputText;

    public MicroActionInformation Action { get; private set; }

    public void Open(MicroActionInformation action)
    {
        Action = action;
        if (action == null)
        {
            gameObject.SetActive(false);
            return;
        }

        if (iconImage)
        {
            iconImage.sprite = action.icon;
            // The sprite converts to a bool through Unity's object test, so a missing icon hides
            // its object.
            iconImage.gameObject.SetActive(action.icon);
        }

        if (nameText)
        {
            // The name is converted with the first two flags off and the third on, unlike the
            // description.
            nameText.text = KeywordDatabase.Convert(action.name.ToString(), false, false, true);
        }

        if (descriptionText)
        {
            descriptionText.text = KeywordDatabase.Convert(action.description.ToString(), true, true);
        }

        if (inputText)
        {
            // An empty or null input name hides the input line.
            inputText.text = action.inputActionName ?? "";
            inputText.gameObject.SetActive(!string.IsNullOrEmpty(action.inputActionName));
        }
    }
}
