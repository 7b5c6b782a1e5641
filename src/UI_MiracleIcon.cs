/*
 * Shows a miracle's sprite and, when selected, opens the shared miracle tooltip for it, anchored
 * to tooltipPosition when that is set. SetMiracle assigns the prefab, and SetMiracleToUnknown
 * shows a placeholder sprite and turns tooltips off.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MiracleIcon : UIBase, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    Miracle miraclePrefab;
    public Image iconImage;
    public RectTransform tooltipPosition;

    public bool showTooltip = true;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (!showTooltip)
        {
            return;
        }

        // Without a prefab there is nothing to describe, so no tooltip opens.
        if (miraclePrefab == null)
        {
            return;
        }
        UIManager.Instance.GetElement<UI_MiracleTooltip>()
            .Open(this, rectTransform, Vector2.zero, miraclePrefab);
        if (tooltipPosition != null)
        {
            UIManager.Instance.GetElement<UI_MiracleTooltip>().AttachToUITarget(tooltipPosition);
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    public void SetMiracleToUnknown(Sprite unknownMiracleSprite)
    {
        // SetMiracle does not turn showTooltip back on, so a later SetMiracle still shows no
        // tooltip unless the flag is set again.
        showTooltip = false;
        iconImage.sprite = unknownMiracleSprite;
        UpdateIconSizes();
    }

    public void SetMiracle(Miracle miraclePrefab)
    {
        this.miraclePrefab = miraclePrefab;
        iconImage.sprite = miraclePrefab.miracleImage;
        UpdateIconSizes();
    }

    private void UpdateIconSizes()
    {
        // Resizes the icon to the Image's preferred size, so each sprite is shown at its own
        // native size.
        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
    }
}
