/*
 * Shows one key's sprite and name on an icon and keeps the key for later lookups; a missing image
 * or text reference is skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Icon of one key held in the player's KeyStorage.
/// </summary>
public class UI_EffectIcon_Key : MonoBehaviour
{
    public Image iconImage;
    public TextMeshProUGUI nameText;

    public KeyStorage.Key Key { get; private set; }

    public void Initialize(KeyStorage.Key key)
    {
        Key = key;

        if (iconImage)
        {
            iconImage.sprite = key.keySprite;
            // The sprite converts to bool, so the image is hidden when the key has no sprite.
            iconImage.enabled = key.keySprite;
        }
        if (nameText)
        {
            nameText.text = key.keyName != null ? key.keyName.ToString() : key.id;
        }
    }
}
