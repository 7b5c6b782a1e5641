/*
 * A confirmation box that shows a title, one image prefab and one text prefab, with a confirm
 * button. Open swaps in new instances of the prefabs. Update forwards submit presses and releases
 * to the confirm button only while this box is interactable. The yes callback runs once on
 * confirm, and the box then closes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MessageBox_ImageYes : UI_MessageBox
{
    public TextMeshProUGUI titleText;
    public RectTransform panelZone;
    public RectTransform imageZone;
    public RectTransform imageObject;
    public RectTransform textObject;

    public UI_DelayedButtonClickAction confirmButton;

    event System.Action YesAction;

    private void Update()
    {
        // SubmitControlAction 처리
        if (CanvasGroup.interactable)
        {
            // Press and release go to OnDown and OnUp separately, so the delayed button can
            // measure how long submit is held.
            if (PlayerInputController.Instance.uiInputModule.submit.action.WasPressedThisFrame())
            {
                confirmButton.OnDown();
                Debug.Log("Start");
            }
            else if (PlayerInputController.Instance.uiInputModule.submit.action.WasReleasedThisFrame())
            {
                confirmButton.OnUp();
                Debug.Log("Stop");
            }
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        YesAction = null;
    }

    public void Open(string title, RectTransform imagePrefab, RectTransform textPrefab, System.Action yes)
    {
        // Earlier instances are destroyed so reopening the same box never stacks images or texts.
        if(imageObject)
        {
            GameObject.Destroy(imageObject.gameObject);
            imageObject = null;
        }

        if(textObject)
        {
            GameObject.Destroy(textObject.gameObject);
            textObject = null;
        }

        Open();
        if (titleText)
        {
            titleText.text = title;
        }
        if (imagePrefab)
        {
            // A null prefab leaves its zone empty.
            imageObject = Instantiate(imagePrefab, imageZone);
        }
        if (textPrefab)
        {
            textObject = Instantiate(textPrefab, panelZone);
        }

        // Moves the confirm button to the end of its parent's child list, after any text instance
        // just added to the same parent.
        confirmButton.transform.SetAsLastSibling();
        YesAction = yes;
    }

    public void ClickYes()
    {
        YesAction?.Invoke();
        Close();
    }
}
