/*
 * Shows one instance of an image prefab inside the panel until it is closed. The previous instance
 * is destroyed on every Open and on close. The close button is wired once in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a lore entry drawn as an image (a dialog prop's image prefab) over the screen until
/// closed.
/// </summary>
public class UI_LorePanel : UIBase
{
    public RectTransform imageZone;
    public Button closeButton;

    private GameObject shownImage;

    protected override void Awake()
    {
        base.Awake();
        if (closeButton)
        {
            closeButton.onClick.AddListener(Close);
        }
    }

    public void Open(GameObject imagePrefab)
    {
        ClearImage();
        if (imagePrefab)
        {
            // Without an image zone, the image goes under the panel's own transform.
            shownImage = Instantiate(imagePrefab, imageZone ? imageZone : transform);
            shownImage.SetActive(true);
        }

        Open();
        if (closeButton)
        {
            // Focus goes to the close button so a controller can close the panel.
            defaultSelectable = closeButton.gameObject;
            DoControlSelection(defaultSelectable);
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearImage();
    }

    private void ClearImage()
    {
        if (shownImage)
        {
            Destroy(shownImage);
        }

        shownImage = null;
    }
}
