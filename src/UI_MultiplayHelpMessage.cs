/*
 * Pulses a help message while the connected player is dead, PlayerSpawner.MultiplayerList holds
 * more than one entry and no control stack is open. Otherwise it fades out at five alpha units per
 * second.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_MultiplayHelpMessage : UIBase, IUIPlayerSettable
{
    public CanvasGroup canvasGroup;
    public Timer alphaWaveTimer = new Timer(2f);

    PlayerAvatar connectedAvatar;

    float visibleAlpha;
    int waveDir = 1;

    int isVisible = 1;

    public void Connect(GameObject playerObject)
    {
        connectedAvatar = playerObject.GetComponent<PlayerAvatar>();
    }

    public void Disconnect()
    {
        connectedAvatar = null;
    }

    void Update()
    {
        if (isVisible > 0 && PlayerSpawner.MultiplayerList.Count > 1 && connectedAvatar && connectedAvatar.IsDead && UIManager.Instance.CurrentControlStack == null)
        {
            // Alpha rises at 1.5 per second, so a climb from 0 to 1 takes about 0.67 seconds. It
            // then holds at 1 until alphaWaveTimer reports done, falls back to 0 and climbs again.
            visibleAlpha += Time.deltaTime * 1.5f * waveDir;
            if (waveDir > 0)
            {
                if(visibleAlpha > 1)
                {
                    visibleAlpha = 1;
                    if (alphaWaveTimer.Update(Time.deltaTime))
                    {
                        waveDir = -1;
                    }
                }
            }
            else
            {
                if(visibleAlpha < 0)
                {
                    visibleAlpha = 0;
                    waveDir = 1;
                }
            }
        }
        else
        {
            visibleAlpha -= Time.deltaTime * 5f;
            if(visibleAlpha < 0)
            {
                visibleAlpha = 0;
            }
        }

        canvasGroup.alpha = visibleAlpha;
    }
}
