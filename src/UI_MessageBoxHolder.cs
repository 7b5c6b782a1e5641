/*
 * Hosts a stack of message boxes of several kinds inside contentsZone. Every Open method follows
 * the same order: open the holder if it is closed, instantiate the chosen prefab under
 * contentsZone, fill it, subscribe to its close event, append it to openedBoxes, and call
 * OnlyActiveLastSibling. When a box closes, OnMessagexBoxClosed unsubscribes, removes and destroys
 * it, and runs OnlyActiveLastSibling again. So only the newest box takes input, and the holder
 * closes itself once the list is empty.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MessageBoxHolder : UIBase
{
    [Header("Message Box Prefabs")]
    public UI_MessageBox_Yes yesPrefab;
    public UI_MessageBox_Yes yesLongClickPrefab;
    public UI_MessageBox_YesNo yesNoPrefab;
    public UI_MessageBox_YesNo yesNoNegativePrefab;
    public UI_MessageBox_ImageYes imageYesPrefab;
    public UI_MessageBox_MultiImageYes multiImageYesPrefab;
    public UI_MessageBox_TitleYes titleYesPrefab;
    public UI_MessageBox_InputYesNo inputYesNoPrefab;
    public UI_MessageBox_ImageYes shrineImageYesPrefab;
    public UI_EarlyAccessEndPopup earlyAccessEndPopupPrefab;
    public UI_MessageBox_Yes hardModeTutorialPopupPrefab;

    [Header("Contents")]
    public RectTransform contentsZone;

    /// <summary>
    /// Kept in opening order; the last entry is the box on top that receives input.
    /// </summary>
    List<UI_MessageBox> openedBoxes = new List<UI_MessageBox>();

    public override void OnClosed()
    {
        base.OnClosed();

        // Walks backwards because a box that closes through OnMessagexBoxClosed is removed from
        // this list, which would shift the entries not yet visited in a forward loop.
        for (int i = openedBoxes.Count - 1; i >= 0; i--)
        {
            openedBoxes[i].ForceClose();
        }
    }

    public UI_MessageBox OpenYesNo(string message, System.Action yes, System.Action no = null, bool negative = false)
    {
        if (!IsOpened)
        {
            Open();
        }

        // The negative flag only picks a different yes/no prefab; both are opened with the same
        // arguments.
        var box = Instantiate(!negative ? yesNoPrefab : yesNoNegativePrefab, contentsZone);
        box.Open(KeywordDatabase.Convert(message), yes, no);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenYes(string message, System.Action yes = null)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(yesPrefab, contentsZone);
        box.Open(KeywordDatabase.Convert(message), yes);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenYes_LongClick(string message, System.Action yes)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(yesLongClickPrefab, contentsZone);
        box.Open(KeywordDatabase.Convert(message), yes);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenImageYes(string title, RectTransform imagePrefab, RectTransform textPrefab, System.Action yes = null)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(imageYesPrefab, contentsZone);
        box.Open(KeywordDatabase.Convert(title), imagePrefab, textPrefab, yes);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenMultiImageYes(string title, RectTransform[] imagePrefabs, RectTransform[] textPrefabs, System.Action yes)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(multiImageYesPrefab, contentsZone);
        box.Open(KeywordDatabase.Convert(title), imagePrefabs, textPrefabs, yes);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenImageYes_Shrine(RectTransform imagePrefab, RectTransform textPrefab, System.Action yes)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(shrineImageYesPrefab, contentsZone);
        // The title is null, so the shrine box gets no title text.
        box.Open(null, imagePrefab, textPrefab, yes);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenTitleYes(string title, string message, System.Action yes)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(titleYesPrefab, contentsZone);
        box.Open(KeywordDatabase.Convert(title), KeywordDatabase.Convert(message), yes);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenInputYesNoPrefab(string message, System.Action<string> yes, System.Action<string> no, string defaultInput, string placeHolderText, bool allowEmpty)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(inputYesNoPrefab, contentsZone);
        // Unlike the other variants, the message is passed as given, without
        // KeywordDatabase.Convert.
        box.Open(message, yes, no, defaultInput, placeHolderText, allowEmpty);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenHardModeTutorialPopup(System.Action yes)
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(hardModeTutorialPopupPrefab, contentsZone);
        // An empty message is passed; the prefab supplies its own content.
        box.Open("", yes);
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    public UI_MessageBox OpenEarlyAccessPopup()
    {
        if (!IsOpened)
        {
            Open();
        }

        var box = Instantiate(earlyAccessEndPopupPrefab, contentsZone);
        box.Open();
        box.onCloseMessageBox += OnMessagexBoxClosed;
        openedBoxes.Add(box);
        OnlyActiveLastSibling();

        return box;
    }

    private void OnMessagexBoxClosed(UI_MessageBox messageBox)
    {
        // Unsubscribes before destroying so the destroyed box keeps no reference to this holder.
        messageBox.onCloseMessageBox -= OnMessagexBoxClosed;
        openedBoxes.Remove(messageBox);
        GameObject.Destroy(messageBox.gameObject);

        OnlyActiveLastSibling();
    }

    public void OnlyActiveLastSibling()
    {
        try
        {
            if (openedBoxes.Count > 0)
            {
                for (int i = openedBoxes.Count - 1; i >= 0; i--)
                {
                    // Unity's overloaded == treats destroyed objects as null, so boxes destroyed
                    // elsewhere are purged here before their CanvasGroup is touched.
                    if (openedBoxes[i] == null)
                    {
                        openedBoxes.RemoveAt(i);
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }

        if (openedBoxes.Count > 0)
        {
            try
            {
                foreach (var box in openedBoxes)
                {
                    // All boxes are first made non-interactive and non-raycast-blocking. Then only
                    // the last one is enabled, so boxes underneath cannot be clicked through the
                    // top one.
                    box.CanvasGroup.interactable = false;
                    box.CanvasGroup.blocksRaycasts = false;
                }

                openedBoxes[openedBoxes.Count - 1].CanvasGroup.interactable = true;
                openedBoxes[openedBoxes.Count - 1].CanvasGroup.blocksRaycasts = true;

                // Control selection moves to the top box's defaultSelectable each time the stack
                // changes, including when a box closes and an older one becomes the top.
                DoControlSelection(openedBoxes[openedBoxes.Count - 1].defaultSelectable);
            }
            catch(System.Exception e)
            {
                Debug.LogException(e);
            }
        }
        else
        {
            // The last box has gone, so the holder closes as well; its OnClosed then finds nothing
            // left to force-close.
            Close();
        }
    }
}
