/*
 * Each frame while a connected player has a dash module, keeps this bar just below the player and
 * sets its width from the number of dashes left.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UI_DashBar_World : UIBase, IUIPlayerSettable
{
    private PlayerAvatar player;

    // Update is called once per frame
    void Update()
    {
        if (player && player.CurrentDashModule)
        {
            var dashModule = player.CurrentDashModule;
            transform.position = (Vector2)player.transform.position + new Vector2(0, -0.25f);
            // This is the remaining dash count. For example, MaxDashCount 3 and currentDashCount 1
            // give 2, so the bar is 22 units wide.
            int currentDashCount = dashModule.MaxDashCount - dashModule.currentDashCount;
            rectTransform.sizeDelta = new Vector2(11 * currentDashCount, 9);
        }
    }

    public void Connect(GameObject playerObject)
    {
        player = playerObject.GetComponent<PlayerAvatar>();
    }

    public void Disconnect()
    {
        player = null;
    }
}
