/*
 * Turns on cutSceneObject once the loaded save has "DestinySwitch_DeepCaveEnd_3" set. The checks
 * are gated by delayTimer, retried each LateUpdate while the save or flag is missing, and latched
 * by activated so the activation happens once.
 */
using UnityEngine;

public class Chapter3EndCutSceneTrigger : MonoBehaviour
{
    public GameObject cutSceneObject;
    Timer delayTimer = new Timer(0.3f, false, false);
    bool activated = false;

    void LateUpdate()
    { 
        if (!delayTimer.Update(Time.deltaTime))
        {
            return;
        }

        if (SaveManager.Current == null)
        {
            return;
        }

        if (!SaveManager.Current.GetBool("DestinySwitch_DeepCaveEnd_3", false))
        {
            return;
        }

        if (activated)
        {
            return;
        }
        // Set only after every check passes, so an unmet condition is retried later.
        activated = true;

        cutSceneObject.SetActive(true);
        Debug.Log(cutSceneObject.activeSelf);
    }
}
