using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A tab's button: UI_Tab marks it active or not and it shows that with its sprite; it can carry
/// an icon of its own.
/// </summary>
public class UI_TabButton : MonoBehaviour
{
    public Image butttonImage;
    public Sprite activeSprite;
    public Sprite inactiveSprite;
    public Image tabIconImage;

    public bool IsActivated { get; set; }

    public void SetTabIcon(Sprite icon)
    {
        if (!tabIconImage)
        {
            return;
        }

        tabIconImage.sprite = icon;
        tabIconImage.gameObject.SetActive(icon);
        if (icon)
        {
            tabIconImage.rectTransform.sizeDelta = new Vector2(tabIconImage.preferredWidth, tabIconImage.preferredHeight);
        }
    }

    public virtual void UpdateSprite()
    {
        if (!butttonImage)
        {
            return;
        }

        Sprite sprite = IsActivated ? activeSprite : inactiveSprite;
        if (sprite)
        {
            butttonImage.sprite = sprite;
        }
    }
}
