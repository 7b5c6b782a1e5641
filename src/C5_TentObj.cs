/*
 * Only when the actor passed to Rest is the camera's current observer does it fade the screen out
 * with restDuration, setting the destiny switch restSwitchName from the fade callback.
 */
using UnityEngine;

public class C5_TentObj : MonoBehaviour
{
    public string restSwitchName = "Chapter5_CampRest";
    public float restDuration = 3.5f;

    public void Rest(GameObject actor)
    {
        // Any other actor, or no observer, leaves the call with no effect; the switch is set
        // inside the callback, not immediately.
        if(GameCamera.Instance.Observer)
        {
            if(GameCamera.Instance.Observer.gameObject == actor)
            {
                ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () =>
                {
                    SwitchManager.SetDestinySwitch(restSwitchName, true);
                }, true, restDuration, 1f, 0f);
            }
        }
    }
}
