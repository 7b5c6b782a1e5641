/*
 * Icon button for a Miracle instance. When selected, it opens the shared miracle tooltip offset by
 * (10, 10), and it clears Showing on deselect or disable. Initialize must run first to set the
 * instance and its sprite.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MiracleButton : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    /// <summary>
    /// Caches the transform cast to RectTransform the first time it is read.
    /// </summary>
    public RectTransform rectTransform
    {
        get
        {
            if (!_rectTransform)
            {
                _rectTransform = transform as RectTransform;
            }
            return _rectTransform;
        }
    }
    public Image iconImage;
    public Miracle connectedInstance;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    private void OnDisable()
    {
        Showing = false;
    }

    public void Initialize(Miracle instance)
    {
        this.connectedInstance = instance;
        iconImage.sprite = instance.miracleImage;
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (connectedInstance)
        {
            UIManager.Instance.GetElement<UI_MiracleTooltip>().Open(this, rectTransform, new Vector2(10, 10), connectedInstance);
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }
}
