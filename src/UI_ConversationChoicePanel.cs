/*
 * Shows a list of conversation choices as buttons and reports the index of the one picked.
 * SetChoices must be called before the panel opens, because OnOpened reads the stored list.
 * OnOpened makes one icon per choice and wires each click to set SelectedChoiceIdx and call the
 * callback, also closing the panel when clickToClose is set. It then picks the first active icon
 * as the default selection, which OnControlEnabled hands to the EventSystem. OnClosed destroys the
 * icons. ConversationChoice holds a choice's localized name, whether it is shown, and an optional
 * graph node.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using XNode;

public class UI_ConversationChoicePanel : UIBase {
    
    public RectTransform contentsZone;

    public UI_ConversationChoiceIcon iconPrefab;

    readonly List<UI_ConversationChoiceIcon> icons = new List<UI_ConversationChoiceIcon>();

    public int SelectedChoiceIdx { get; private set; }

    private List<ConversationChoice> choices;
    private Action<int> onSelectChoice;
    /// <summary>
    /// When true, a click also closes the panel after the callback has run.
    /// </summary>
    private bool clickToClose = true;

    public void SetChoices(List<ConversationChoice> choices, Action<int> onSelectChoice, bool clickToClose = true) {
        this.choices = choices;
        this.onSelectChoice = onSelectChoice;
        this.clickToClose = clickToClose;
    }

    public override void OnOpened() {
        base.OnOpened();

        for (int i = 0; i < choices.Count; ++i) {
            var newIcon = Instantiate(iconPrefab, Vector3.zero, Quaternion.identity, contentsZone);
            // The loop index is passed so that a click reports the position in the caller's list,
            // hidden entries included.
            newIcon.Initialize(choices[i], i);

            if(clickToClose)
                newIcon.onClick += (UI_ConversationChoiceIcon button) => {
                    SelectedChoiceIdx = button.idxInChoices;
                    onSelectChoice?.Invoke(button.idxInChoices);
                    Close();
                };
            else
                newIcon.onClick += (UI_ConversationChoiceIcon button) => {
                    SelectedChoiceIdx = button.idxInChoices;
                    onSelectChoice?.Invoke(button.idxInChoices);
                };

            icons.Add(newIcon);
        }

        // Hidden choices are skipped. If no choice is active, defaultSelectable keeps whatever
        // value it already had.
        if(icons.Count > 0) {
            for(int i = 0; i < icons.Count; ++i) {
                if(icons[i].gameObject.activeSelf) {
                    defaultSelectable = icons[i].gameObject;
                    break;
                }
            }
        }
    }

    protected override void OnControlEnabled() {
        base.OnControlEnabled();

        if (defaultSelectable && EventSystem.current)
            EventSystem.current.SetSelectedGameObject(defaultSelectable);
    }

    public override void OnClosed() {
        base.OnClosed();

        ClearIcons();
    }

    void ClearIcons() {
        // This clearing is needed because OnOpened appends to icons. Without it, a reopened panel
        // would also show the icons from the last opening.
        foreach(var icon in icons) {
            Destroy(icon.gameObject);
        }
        icons.Clear();
    }
}

[System.Serializable]
public class ConversationChoice {
    public LocalizedString Name { get;}
    public bool IsActive { get;}

    public Node Node { get; }

    public ConversationChoice(LocalizedString name, bool active, Node node) {
        Name = name;
        IsActive = active;
        Node = node;
    }

    /// <summary>
    /// A choice that leads to no graph node (props asking a plain question).
    /// </summary>
    public ConversationChoice(LocalizedString name, bool active) : this(name, active, null) {
    }
}
