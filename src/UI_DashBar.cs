/*
 * Draws the dash charges as a segmented bar of 11 units per charge, with countPerSplit charges per
 * row. Each row past the first uses another sprite from valueSprites. Connect stores the player,
 * and Update redraws from its current dash module every frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_DashBar : UIBase, IUIPlayerSettable
{
    private PlayerAvatar player;
    public Image image;
    public Image valueImage;
    public Image nextValueImage;
    public Sprite[] valueSprites;
    public int countPerSplit = 5;

    private void Update()
    {
        if (player && player.CurrentDashModule)
        {
            // currentDush is MaxDashCount minus currentDashCount, and barIndex is how many full
            // rows of countPerSplit it covers.
            int currentDush = player.CurrentDashModule.MaxDashCount - player.CurrentDashModule.currentDashCount;
            int barIndex = currentDush / countPerSplit;

            // The background covers at most one row: with MaxDashCount 8 and countPerSplit 5 it is
            // 55 wide.
            image.rectTransform.sizeDelta = new Vector2(11 * Mathf.Min(player.CurrentDashModule.MaxDashCount, countPerSplit), 9);
            // With currentDush 6 and countPerSplit 5, the value is 11 plus 2 plus 7 times the
            // cooldown ratio wide, drawn with sprite 1.
            valueImage.rectTransform.sizeDelta = new Vector2(11 * (currentDush % countPerSplit) + (2 + 7 * player.CurrentDashModule.cooldownTimer.Ratio), 9);
            valueImage.sprite = valueSprites.SafeRandomAccess(barIndex, ArrayExtensions.ERandomAccessType.Repeat);

            // From the second row on, the full previous row shows behind the partial one with the
            // previous sprite, at the fixed 55 width set in Connect.
            if (currentDush >= countPerSplit)
            {
                nextValueImage.enabled = true;
                nextValueImage.sprite = valueSprites.SafeRandomAccess(barIndex - 1, ArrayExtensions.ERandomAccessType.Repeat);
            }
            else
            {
                nextValueImage.enabled = false;
            }
        }
    }

    public void Connect(GameObject playerObject)
    {
        player = playerObject.GetComponent<PlayerAvatar>();

        // The width of a full row is set once here, since countPerSplit is not expected to change
        // after connecting.
        nextValueImage.rectTransform.sizeDelta = new Vector2(11 * countPerSplit, 9);
    }

    public void Disconnect()
    {
        player = null;
    }
}
