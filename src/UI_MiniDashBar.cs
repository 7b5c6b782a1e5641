/*
 * Sizes a small dash bar from the connected player's dash module each frame: a background as wide
 * as MaxDashCount, a value strip for MaxDashCount minus currentDashCount, and a fill driven by the
 * cooldown timer's ratio. Connect only caches the PlayerAvatar, and Disconnect leaves it in place.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_MiniDashBar : MonoBehaviour, IUIPlayerSettable
{
    public Image dashBarValueImage;
    public RectTransform dashBarBackgroundImage;
    public Image lastDashImage;
    PlayerAvatar playerAvatar;

    // Update is called once per frame
    void Update()
    {
        if (playerAvatar)
        {
            // An inactive avatar collapses both bars to zero width and empties the cooldown fill.
            if (!playerAvatar.gameObject.activeSelf)
            {
                dashBarBackgroundImage.sizeDelta = new Vector2(0, 2.5f);
                dashBarValueImage.rectTransform.sizeDelta = new Vector2(0, 1.5f);
                lastDashImage.fillAmount = 0;
                return;
            }

            var CharacterDash = playerAvatar.CurrentDashModule;
            if (CharacterDash)
            {
                var curCount = CharacterDash.MaxDashCount - CharacterDash.currentDashCount;
                // When currentDashCount is zero the bar collapses the same way. Otherwise, with
                // MaxDashCount 3 and currentDashCount 1, curCount is 2, so the background is 7
                // wide and the value strip 4.
                if (curCount == CharacterDash.MaxDashCount)
                {
                    dashBarBackgroundImage.sizeDelta = new Vector2(0, 2.5f);
                    dashBarValueImage.rectTransform.sizeDelta = new Vector2(0, 1.5f);
                    lastDashImage.fillAmount = 0;
                }
                else
                {
                    dashBarBackgroundImage.sizeDelta = new Vector2(CharacterDash.MaxDashCount * 2 + 1, 2.5f);
                    dashBarValueImage.rectTransform.sizeDelta = new Vector2(curCount * 2, 1.5f);
                    lastDashImage.fillAmount = CharacterDash.cooldownTimer.Ratio;
                }
            }
        }
    }

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
    }

    public void Disconnect()
    {
    }
}
