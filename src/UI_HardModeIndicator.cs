/*
 * Shows the hard-mode point count in a small indicator that fades with dungeon state. Each floor
 * entry schedules CheckHUDMapVisible after hudmapVisibleCheckDelay. That method places the
 * indicator under the bottom or top anchor, depending on whether the HUD map is visible, and shows
 * the current point total only when it is above zero. Update fades the canvas in at 2.5 per second
 * while the indicator is visible and allowed, and out at 5 per second otherwise.
 */
using TMPro;
using UnityEngine;

public class UI_HardModeIndicator : UIBase, IUIPlayerSettable
{
    public float hudmapVisibleCheckDelay = 0.25f;
    public CanvasGroup canvasGroup;
    public RectTransform indicator;
    public RectTransform position_top;
    public RectTransform position_bottom;
    public TextMeshProUGUI stageText;

    PlayerAvatar player;

    /// <summary>
    /// Set externally through Hide. It forces a fade-out without changing the indicator's own
    /// active state.
    /// </summary>
    bool hide = false;

    float visibleAlpha = 0f;

    public void Connect(GameObject playerObject)
    {
        player = playerObject.GetComponent<PlayerAvatar>();
        player.OnEnteredFloorClientside += HandleFloorEntered;
    }

    public void Disconnect()
    {
        player.OnEnteredFloorClientside -= HandleFloorEntered;
        player = null;

        hide = false;
    }

    void HandleFloorEntered(string floor)
    {
        Invoke(nameof(CheckHUDMapVisible), hudmapVisibleCheckDelay);
    }

    public void Hide(bool value)
    {
        this.hide = value;
    }

    private void Update()
    {
        // Without a connected player the indicator becomes transparent immediately.
        if(player == null)
        {
            canvasGroup.alpha = 0f;
            return;
        }

        if (!hide && indicator.gameObject.activeSelf && player.isInDungeon != 0)
        {
            visibleAlpha += Time.deltaTime * 2.5f;

            if (visibleAlpha > 1f)
            {
                visibleAlpha = 1f;
            }
        }
        else
        {
            visibleAlpha -= Time.deltaTime * 5f;

            if (visibleAlpha < 0f)
            {
                visibleAlpha = 0f;
            }
        }

        canvasGroup.alpha = this.visibleAlpha;
    }

    void CheckHUDMapVisible()
    {
        if (UIManager.Instance.GetElement<UI_HUDMapViewer>().IsVisible)
        {
            // Zeroing anchoredPosition after reparenting snaps the indicator onto the chosen
            // anchor.
            indicator.SetParent(position_bottom);
            indicator.anchoredPosition = Vector2.zero;
        }
        else
        {
            indicator.SetParent(position_top);
            indicator.anchoredPosition = Vector2.zero;
        }

        int point = DungeonManager.Instance.CalculateCurrentHardModePoints();

        if (point > 0)
        {
            indicator.gameObject.SetActive(true);

            stageText.text = point.ToString();
        }
        else
        {
            indicator.gameObject.SetActive(false);

            stageText.text = "";
        }
    }
}
