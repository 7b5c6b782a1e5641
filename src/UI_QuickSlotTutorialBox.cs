using UnityEngine;

/// <summary>
/// Tutorial hint next to the quick slot. Each page is one hint; Open shows the given page only.
/// </summary>
public class UI_QuickSlotTutorialBox : UIBase
{
    public GameObject[] pages = new GameObject[0];

    public int CurrentPage { get; private set; } = -1;

    public void Open(int page)
    {
        CurrentPage = page;
        for (int i = 0; i < pages.Length; i++)
        {
            if (pages[i]) pages[i].SetActive(i == page);
        }
        Open();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        CurrentPage = -1;
    }
}
