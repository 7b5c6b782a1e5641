using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Marks drawn over an inventory cell while a stone tablet or charm is selected: level up or
/// down arrows for the cells the tablet affects, the sprite of the item that must be placed on a
/// cell (placement conditions, connected charms) and a frame for cells that hold a charm.
/// </summary>
public class UI_StoneTabletAppliedFrame : MonoBehaviour
{
    public GameObject lvUpObject;
    public GameObject lvDownObject;
    public Image placedImage;
    public GameObject charmFrame;

    public void HideAll()
    {
        LVUpSetActive(false);
        LVDownSetActive(false);
        SetActivePlaced(null, false);
        SetActiveCharm(false);
    }

    public void LVUpSetActive(bool active)
    {
        if (lvUpObject)
        {
            lvUpObject.SetActive(active);
        }
    }

    public void LVDownSetActive(bool active)
    {
        if (lvDownObject)
        {
            lvDownObject.SetActive(active);
        }
    }

    /// <summary>
    /// Shows sprite on the cell (what has to be placed there); false hides it.
    /// </summary>
    public void SetActivePlaced(Sprite sprite, bool active)
    {
        if (!placedImage)
        {
            return;
        }

        if (active)
        {
            placedImage.sprite = sprite;
            placedImage.rectTransform.sizeDelta = new Vector2(placedImage.preferredWidth, placedImage.preferredHeight);
        }

        placedImage.gameObject.SetActive(active);
    }

    public void SetActiveCharm(bool active)
    {
        if (charmFrame)
        {
            charmFrame.SetActive(active);
        }
    }
}
