/*
 * Turns on cutSceneObject once the loaded save has "Chapter3BeginCutScene" set. Each LateUpdate
 * waits for delayTimer to report true, then checks for a current save and the flag, and the
 * activated latch lets it fire only once.
 */
using UnityEngine;

public class Chapter3BeginCutSceneTrigger : MonoBehaviour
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

        if (!SaveManager.Current.GetBool("Chapter3BeginCutScene", false))
        {
            return;
        }

        if (activated)
        {
            return;
        }
        // The latch is set only after the save exists and the flag is true. Until then the check
        // repeats on later frames.
        activated = true;

        cutSceneObject.SetActive(true);
        Debug.Log(cutSceneObject.activeSelf);
    }
}
