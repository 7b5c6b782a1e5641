/*
 * Base for every message box; when it closes, it tells its subscribers through onCloseMessageBox
 * so the owning holder can release it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MessageBox : UIBase
{
    public Action<UI_MessageBox> onCloseMessageBox;
    public override void OnClosed()
    {
        base.OnClosed();
        // Raised after the base close handling, with the closing box passed in so a single handler
        // can serve many boxes.
        onCloseMessageBox?.Invoke(this);
    }
    
    /// <summary>
    /// Gives the holder a close path that subclasses can override for boxes with extra teardown.
    /// </summary>
    public virtual void ForceClose()
    {
        Close();
    }
}
