/*
 * A clickable arrow next to a selection box. Pointer down steps the parent box forward when
 * direction is positive and back when it is negative; zero does nothing. Hovering swaps the
 * sprite, and disabling resets it so the arrow does not stay highlighted.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_HorizontalSelectionBox_Arrow : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler
{
    public int direction = 1; // 1 : right, -1 : left

    public Image image;
    public Sprite normalSprite;
    public Sprite enterSprite;

    public UI_HorizontalSelectionBox parent;

    private void OnDisable()
    {
        image.sprite = normalSprite;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (direction > 0)
        {
            parent.ChangeNext();
        }
        else if (direction < 0)
        {
            parent.ChangePrev();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        image.sprite = enterSprite;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        image.sprite = normalSprite;
    }
}
