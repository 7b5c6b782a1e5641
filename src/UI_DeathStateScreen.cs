/*
 * A death overlay that fades in while open and drives an FMOD heartbeat whose health parameter
 * follows the connected unit's HP ratio. Close is deferred: it only raises a flag, and Update
 * fades the canvas out before calling the base Close. Connect must run before opening, because
 * OnOpened reads the unit's position.
 */
using UnityEngine;
using UnityEngine.UI;
using FMOD.Studio;
using FMODUnity;

public class UI_DeathStateScreen : UIBase, IUIPlayerSettable
{
    private UnitAvatar player;

    public float fadeSpeed = 0.75f;

    [Header("Heartbeat")]
    public EventReference heartbeatSound;

    private EventInstance heartbeatInstance;
    public string healthParameter = "health";
    public string endParameter = "end";
    bool requestClose;

    public void Connect(GameObject playerObject)
    {
        player = playerObject.GetComponent<UnitAvatar>();
    }

    public void Disconnect()
    {
        player = null;
    }

    void Update()
    {
        if (IsOpened)
        {
            if (requestClose)
            {
                // Closing fades out at 3 alpha per second. The fade-in runs at fadeSpeed, so the
                // default of 0.75 takes about 1.33 seconds to reach full opacity.
                CanvasGroup.alpha -= Time.deltaTime * 3.0f;

                if (CanvasGroup.alpha <= 0f)
                {
                    CanvasGroup.alpha = 0f;
                    base.Close();
                    requestClose = false;
                }
            }
            else
            {
                if(heartbeatInstance.isValid()){
					heartbeatInstance.setParameterByName(healthParameter, player.HpRatio);
				}
                if (CanvasGroup.alpha < 1f)
                {
                    CanvasGroup.alpha += Time.deltaTime * fadeSpeed;

                    if (CanvasGroup.alpha >= 1f)
                    {
                        CanvasGroup.alpha = 1f;
                    }
                }
            }
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();

        CanvasGroup.alpha = 0f;

        requestClose = false;

        // Stops any heartbeat left from an earlier opening before a new one is created at the
        // unit's position.
        if (heartbeatInstance.isValid())
        {
            heartbeatInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            heartbeatInstance.release();
        }

        heartbeatInstance = RuntimeManager.CreateInstance(heartbeatSound);
        heartbeatInstance.set3DAttributes(RuntimeUtils.To3DAttributes(player.transform.position));
        heartbeatInstance.start();

        heartbeatInstance.release();
    }

    public override void OnClosed()
    {
        base.OnClosed();

        if (heartbeatInstance.isValid())
        {
            // Signals the end through the event's end parameter rather than stopping the instance
            // here.
            heartbeatInstance.setParameterByName(endParameter, 1f);
            heartbeatInstance.release();
        }
    }

    public override void Close()
    {
        requestClose = true;
    }
}
