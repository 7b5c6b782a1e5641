/*
 * Adds hover-to-select behaviour to any UI object without a Selectable component. Entering selects
 * the object in the EventSystem and raises OnSelected. Leaving clears the selection only if this
 * object still holds it, then raises OnDeselected. Disabling the object also releases the
 * selection.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_BratavexSelectable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public System.Action OnSelected;
    public System.Action OnDeselected;

    private void OnDisable()
    {
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (EventSystem.current)
        {
            EventSystem.current.SetSelectedGameObject(this.gameObject);
        }
        // OnSelected is raised even when there is no current EventSystem.
        OnSelected?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        OnDeselected?.Invoke();
    }
}
