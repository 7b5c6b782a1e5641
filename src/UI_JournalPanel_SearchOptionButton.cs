using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A toggle-like option button of the journal and dimension pocket searches (a rarity, a tag,
/// favourites, a lore category). It carries a data string that the owner reads back in the click
/// callback, and shows whether it is selected.
/// </summary>
public class UI_JournalPanel_SearchOptionButton : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Image iconImage;
    [Tooltip("선택되었을 때 켜지는 표시.")]
    public GameObject selectedObject;
    public Button button;

    /// <summary>
    /// The option's value: a rarity name, a category id, "FAVORITE", "NONE", ...
    /// </summary>
    public string data = "";

    public bool IsSelected { get; private set; }

    private Action<UI_JournalPanel_SearchOptionButton> onClick;

    private void Awake()
    {
        if (!button)
        {
            button = GetComponent<Button>();
        }

        if (button)
        {
            button.onClick.AddListener(Click);
        }
    }

    /// <summary>
    /// A colour with zero alpha keeps the prefab's text colour; a null icon hides the icon.
    /// </summary>
    public void Initialize(string showText, string data, Action<UI_JournalPanel_SearchOptionButton> onClick, Color color, Sprite icon = null)
    {
        this.data = data;
        this.onClick = onClick;

        UpdateShowText(showText);
        if (text && color.a > 0f)
        {
            text.color = color;
        }

        if (iconImage)
        {
            iconImage.sprite = icon;
            iconImage.gameObject.SetActive(icon);
        }

        SetSelected(false);
    }

    public void UpdateShowText(string showText)
    {
        if (text)
        {
            text.text = showText;
        }
    }

    public void SetSelected(bool value)
    {
        IsSelected = value;
        if (selectedObject)
        {
            selectedObject.SetActive(value);
        }
    }

    public void Click()
    {
        onClick?.Invoke(this);
    }
}
