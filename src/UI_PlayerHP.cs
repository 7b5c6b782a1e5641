/*
 * Binds the HP bar to the connected player's PlayerAvatar and shows that player's round-trip ping,
 * colored by thresholds.
 */
using Mirror;
using UnityEngine;
using TMPro;

public class UI_PlayerHP : MonoBehaviour , IUIPlayerSettable
{
    public UI_HPBar hpBar;

    [Header("Ping")]
    public TextMeshProUGUI pingText;
    public Timer pingUpdateTimer = new Timer(2f);
    public Color lowPingColor = Color.green;
    public Color midPingColor = Color.yellow;
    public Color highPingColor = Color.red;


    PlayerSpawner playerSpawner;

    private void Update()
    {
        // The timer advances only while a spawner is set, and the ping is refreshed once per timer
        // period only for an owned, non-server player.
        if (playerSpawner && pingUpdateTimer.Update(Time.deltaTime) && playerSpawner.isOwned && !playerSpawner.isServer)
        {
            // NetworkTime.rtt is in seconds, so 0.15 becomes 150 ms, which falls in the yellow
            // band (101 to 200); above 200 is red and 100 or less is green.
            int ping = (int)(NetworkTime.rtt * 1000);
            if (ping > 200)
            {
                pingText.color = highPingColor;
            }
            else if (ping > 100)
            {
                pingText.color = midPingColor;
            }
            else
            {
                pingText.color = lowPingColor;
            }
            pingText.text = ping.ToString();
        }
    }

    public void Connect(GameObject playerObject)
    {
        playerSpawner = playerObject.GetComponent<PlayerSpawner>();

        var playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        hpBar.SetTarget(playerAvatar);
    }
    public void Disconnect()
    {
        playerSpawner = null;
        hpBar.SetTarget(null);
    }

}
