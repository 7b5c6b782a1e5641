/*
 * A button for one conversation choice. It shows the choice's converted name, keeps the choice's
 * index in the list, passes clicks to whoever subscribed to onClick, and shows a key glyph while
 * it is the selected UI object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class UI_ConversationChoiceIcon : MonoBehaviour, ISelectHandler, IDeselectHandler {
	
    public TextMeshProUGUI nameText;
    public int idxInChoices;

    public Action<UI_ConversationChoiceIcon> onClick;

    public GameObject selectKeyglyph;

    private void Start()
    {
        // If this object is already selected when it starts, no OnSelect event arrives, so the
        // glyph is turned on here to match.
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
        {
            selectKeyglyph.SetActive(true);
        }
    }

    private void OnDisable()
    {
        selectKeyglyph.SetActive(false);
    }

    public void Initialize(ConversationChoice choice, int idx) {

        nameText.text = KeywordDatabase.Convert(choice.Name.ToString(), false, false, true);

        idxInChoices = idx;

        // Inactive choices are hidden, not removed, so every icon keeps its original list index.
        if (!choice.IsActive)
            gameObject.SetActive(false);
    }

    public void Click() {
        onClick?.Invoke(this);
    }

    public void OnSelect(BaseEventData eventData)
    {
        selectKeyglyph.SetActive(true);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        selectKeyglyph.SetActive(false);
    }
}
