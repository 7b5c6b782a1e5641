using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Grid entry for one farm ability. Selecting it through the EventSystem opens the farm ability
/// tooltip for its ability. A click raises OnClicked. The separate selection cursor is toggled by
/// SelectAbility and DeselectAbility.
/// </summary>
public class UI_FarmElement : MonoBehaviour, ISelectHandler, IEventSystemHandler, IDeselectHandler, IUITooltipOpener
{
    public bool Showing
    {
        get;
        set;
    }
    public UI_BaseTooltip LastTooltip
    {
        get;
        set;
    }
    
    public Image image;
    public RectTransform selectedCursor;
    public FarmAbility prefab;
    private RectTransform rectTransform;

    public event Action<UI_FarmElement> OnClicked;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void Initialize(FarmAbility prefab)
    {
        selectedCursor.gameObject.SetActive(false);
        this.prefab = prefab;
    }
    public void OnSelect(BaseEventData eventData)
    {
        // Passes the ability itself as the tooltip data and anchors the tooltip at this element
        // with no offset.
        UIManager.Instance.GetElement<UI_FarmAbilityTooltip>().Open(this, rectTransform, Vector2.zero, prefab);
    }
    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }
    
    public void OnClick()
    {
        OnClicked?.Invoke(this);
    }

    /// <summary>
    /// Only shows the marker; which ability counts as chosen is up to the OnClicked listener.
    /// </summary>
    public void SelectAbility()
    {
        selectedCursor.gameObject.SetActive(true);
    }
    public void DeselectAbility()
    {
        selectedCursor.gameObject.SetActive(false);
    }
}
