/*
 * Passes UI select and deselect events to listeners through OnSelected and OnDeselected, which do
 * the actual tooltip work; disabling the object resets Showing to false.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_TooltipOpener : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
	public bool Showing { get; set; }
	public UI_BaseTooltip LastTooltip { get; set; }

	public event Action<UI_TooltipOpener> OnSelected;
	public event Action<UI_TooltipOpener> OnDeselected;
	
	void OnDisable()
	{
		Showing = false;
	}

	public void OnSelect(BaseEventData eventData)
	{
		// 발동할 수 있도록 전달
		OnSelected?.Invoke(this);
	}

	public void OnDeselect(BaseEventData eventData)
	{
		// 해제할 수 있도록 전달
		OnDeselected?.Invoke(this);
	}
}
