/*
 * Non-networked switch-driven prop. Each instance reads the destiny or ordinary switch from
 * SwitchManager itself, applies it in Start, then polls on each switchCheckDelayTimer tick.
 */
using UnityEngine;

public class SwitchRelatedProp_Local : MonoBehaviour
{
    public string relatedSwitch = "";
    public GameObject targetObject;
    public GameObject oppositeObject;

    public System.Collections.Generic.List<GameObject> targetObjects = new System.Collections.Generic.List<GameObject>();
    public System.Collections.Generic.List<GameObject> oppositeObjects = new System.Collections.Generic.List<GameObject>();

    private bool currentValue;

    public Timer switchCheckDelayTimer = new Timer(0.5f);
    public bool isDestinySwitch = true;

    void Start()
    {
        bool switchValue;
        if (isDestinySwitch)
            switchValue = SwitchManager.GetDestinySwitch(relatedSwitch, false);
        else
            switchValue = SwitchManager.GetSwitch(relatedSwitch, false);

        currentValue = switchValue;
        // Applying here makes the objects correct before the first timer tick comes round.
        SetActive(currentValue);
    }

    void Update()
    {
        if (switchCheckDelayTimer.Update(Time.deltaTime))
        {
            bool switchValue;
            if (isDestinySwitch)
                switchValue = SwitchManager.GetDestinySwitch(relatedSwitch, false);
            else
                switchValue = SwitchManager.GetSwitch(relatedSwitch, false);

            // Objects are toggled only when the value read differs from the last one applied, so
            // other code that changes them is not overridden every tick.
            if (currentValue != switchValue)
            {
                currentValue = switchValue;
                SetActive(currentValue);
            }
        }
    }

    /// <summary>
    /// Example: with newValue true, targetObject and every targetObjects entry are activated while
    /// oppositeObject and every oppositeObjects entry are deactivated.
    /// </summary>
    void SetActive(bool newValue)
    {
        if (targetObject)
            targetObject.SetActive(newValue);
        if (oppositeObject)
            oppositeObject.SetActive(!newValue);

        if (targetObjects != null && targetObjects.Count > 0)
        {
            foreach (GameObject go in targetObjects)
                go.SetActive(newValue);
        }

        if (oppositeObjects != null && oppositeObjects.Count > 0)
        {
            foreach (GameObject go in oppositeObjects)
                go.SetActive(!newValue);
        }
    }
}
