using UnityEngine;

/// <summary>
/// A tab's content: the panel it belongs to and what takes the focus when the tab opens.
/// </summary>
public class UI_TabContent : MonoBehaviour
{
    public UIBase parent;
    public GameObject selectionOnOpened;
}
