using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Another player's mouse cursor on a shared UI (the world map), tinted with that player's colour.
/// </summary>
public class MultiplayerMouseCursor : MonoBehaviour
{
    public Image image;
    // Cursor sprite per player index; the colour list is used where no sprite is set.
    public Sprite[] playerSprites = new Sprite[0];
    public Color[] playerColors = new Color[]
    {
        new Color(1f, 0.36f, 0.36f),
        new Color(0.36f, 0.6f, 1f),
        new Color(0.45f, 0.9f, 0.4f),
        new Color(1f, 0.85f, 0.3f),
    };

    [HideInInspector]
    public RectTransform rectTransform;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        if (!image)
        {
            image = GetComponentInChildren<Image>(true);
        }
    }

    public void SetPlayerIdx(int idx)
    {
        if (!image || idx < 0)
        {
            return;
        }

        if (playerSprites.Length > 0 && playerSprites.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Repeat))
        {
            image.sprite = playerSprites.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Repeat);
            image.color = Color.white;
        }
        else if (playerColors.Length > 0)
        {
            image.color = playerColors.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Repeat);
        }
    }
}
