/*
 * When selected, it opens the shared common tooltip anchored at rectTransform with the row's
 * passive entity as its content. Deselecting or disabling only clears Showing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_PassiveElement_ShowDescription : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    public RectTransform rectTransform;
    public UI_PassiveElement passive;
    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public void OnSelect(BaseEventData eventData)
    {
        UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, rectTransform, Vector2.zero, passive.passiveEntity);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    private void OnDisable()
    {
        Showing = false;
    }
}
