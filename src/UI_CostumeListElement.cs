/*
 * A list entry for one costume. If the costume is unlocked, it shows the costume's name and icon;
 * if not, it shows a gray "???". It also picks a background from the saved clear count and a
 * hard-mode background from the saved highest hard-mode score. It forwards select, deselect and
 * click events, passing itself as the argument, and SetEquipCursor shows or hides the equipped
 * marker.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using UnityEngine.EventSystems;

public class UI_CostumeListElement : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    public UI_BratavexButton button;
    public TextMeshProUGUI nameText;
    public Image iconImage;
    public RectTransform equippedCursor;

    [Header("Background")]
    public Image backgroundImage;

    [Header("HardMode")]
    public Image hardModeBackgroundImage;
    public Sprite hardModeGoldSprite;
    public Sprite hardModePlatinumSprite;
    public Sprite hardModeEmeraldSprite;
    public Sprite hardModeDiamondSprite;

    /// <summary>
    /// Four slots by default, each pairing a clear count with a sprite.
    /// </summary>
    public ClearBackground[] clearBackgrounds = new ClearBackground[4];
    public RectTransform rectTransform { get; private set; }
    public CostumeEntity Costume { get; private set; }
    public event Action<UI_CostumeListElement> OnClicked;
    public event Action<UI_CostumeListElement> OnSelected;
    public event Action<UI_CostumeListElement> OnDeselected;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    public void Initialize(CostumeEntity costume)
    {
        Costume = costume;

        SetEquipCursor(false);

        // Default and Dungreed costumes are always shown. Other costumes are shown only once
        // CostumeDatabase reports them unlocked.
        if (costume.costumeType == ECostumeUnlockType.Default || costume.costumeType == ECostumeUnlockType.Dungreed || CostumeDatabase.IsUnlocked(costume.id))
        {
            nameText.text = costume.aName.ToString();
            iconImage.sprite = costume.icon;
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        }
        else
        {
            nameText.text = "???";
            nameText.color = Color.gray;
        }

        int clearedCount = SaveManager.Current.GetInt($"CostumeCleared_{costume.id}", 0);
        bool isBGActivated = false;

        // Every threshold that is met overwrites the sprite, so the last one met in array order
        // wins. For example, with thresholds 1, 3, 5, 10 and 6 clears, the third sprite is shown.
        for (int i = 0; i < clearBackgrounds.Length; i++)
        {
            if (clearedCount >= clearBackgrounds[i].cleared)
            {
                backgroundImage.enabled = true;
                backgroundImage.sprite = clearBackgrounds[i].sprite;
                isBGActivated = true;
            }
        }
        // If no threshold is met, the background is hidden, so reused entries don't keep an old
        // sprite.
        if (!isBGActivated) backgroundImage.enabled = false;

        int hardModeClearedPoint = SaveManager.Current.GetInt($"HardModeClearedHighestPoint_Costume_{costume.id}", 0);
        // Scores are checked from the highest tier down, and each branch returns. A score of 42
        // gets emerald only, and a score below 15 hides the image.
        if (hardModeClearedPoint >= 50)
        {
            hardModeBackgroundImage.enabled = true;
            hardModeBackgroundImage.sprite = hardModeDiamondSprite;
            return;
        }
        if (hardModeClearedPoint >= 40)
        {
            hardModeBackgroundImage.enabled = true;
            hardModeBackgroundImage.sprite = hardModeEmeraldSprite;
            return;
        }
        if (hardModeClearedPoint >= 30)
        {
            hardModeBackgroundImage.enabled = true;
            hardModeBackgroundImage.sprite = hardModePlatinumSprite;
            return;
        }
        if (hardModeClearedPoint >= 15)
        {
            hardModeBackgroundImage.enabled = true;
            hardModeBackgroundImage.sprite = hardModeGoldSprite;
            return;
        }

        hardModeBackgroundImage.enabled = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        OnSelected?.Invoke(this);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        OnDeselected?.Invoke(this);
    }

    public void OnClick()
    {
        OnClicked?.Invoke(this);
    }

    public void SetEquipCursor(bool active)
    {
        equippedCursor.gameObject.SetActive(active);
    }

    [Serializable]
    public class ClearBackground
    {
        /// <summary>
        /// Minimum saved clear count needed to use this sprite.
        /// </summary>
        public int cleared;
        public Sprite sprite;
    }
}
