/*
 * A box that lists one button per element name and reports which one was clicked by its index.
 * Open clears the buttons of any previous use, clones buttonOrigin for each name, makes the first
 * clone the default selection, and only then opens. A click invokes the callback with that index
 * and closes the box.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MessageBox_List : UI_MessageBox
{
    public TextMeshProUGUI text;
    public Button buttonOrigin;
    public Transform content;

    event System.Action<int> ClickButton;
    List<Button> listButtons = new List<Button>();

    public override void OnClosed()
    {
        base.OnClosed();
        ClickButton = null;

        foreach(var buttons in listButtons)
        {
            GameObject.Destroy(buttons.gameObject);
        }
        listButtons.Clear();
    }

    public void Open(string message, System.Action<int> onClickList, IEnumerable<string> elementNames)
    {
        text.text = message;
        ClickButton = onClickList;
        
        foreach (var buttons in listButtons)
        {
            GameObject.Destroy(buttons.gameObject);
        }
        listButtons.Clear();

        int index = 0;
        foreach (var elementName in elementNames)
        {
            var newButton = GameObject.Instantiate(buttonOrigin, content);
            newButton.gameObject.SetActive(true);
            // Each lambda captures its own copy, because index keeps changing. With names ["A",
            // "B", "C"], the buttons report 0, 1 and 2 rather than all reporting 3.
            var closingIndex = index;
            newButton.onClick.AddListener(()=>
            {
                ClickListButton(closingIndex);
            });
            // The box opens only below, so the new button is still inactive here.
            var newText = newButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (newText)
            {
                newText.text = elementName;
            }
            listButtons.Add(newButton);
            index++;
        }
       
        if (listButtons.Count > 0)
        {
            // With no names there are no buttons, and the previous defaultSelectable is kept.
            defaultSelectable = listButtons[0].gameObject;
        }

        Open();
    }

    public void ClickListButton(int idx)
    {
        ClickButton?.Invoke(idx);
        Close();
    }
}
