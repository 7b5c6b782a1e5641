/*
 * On each tick of the check timer, runs a Miniscript and, if it sets the global "disabled" to
 * true, deactivates the characters spawned by the listed spawners.
 */
using UnityEngine;

public class Scenario_Chapter6_HeroDisableInTown : MonoBehaviour
{
    [MiniscriptString]
    [Tooltip("Set 'disabled' to 'true' to disable the hero")]
    public string disableMiniscript = "";
    public Timer disableCheckTimer = new Timer(0.25f);
    public SocialAvatarSpawer[] spawners = new SocialAvatarSpawer[0];

    void Update()
    {
        // While a UI control stack exists, the timer is not advanced, so checks pause entirely.
        if (UIManager.Instance.CurrentControlStack != null)
            return;

        if (disableCheckTimer.Update(Time.deltaTime))
        {
            if (!string.IsNullOrEmpty(disableMiniscript))
            {
                var script = MiniscriptUtility.RunScript(disableMiniscript);

                var checkResult = script.GetGlobalValue("disabled");
                // A missing or false "disabled" leaves the characters as they are; nothing here
                // reactivates them.
                if (checkResult != null && checkResult.BoolValue())
                {
                    foreach (var spawner in spawners)
                    {
                        if (spawner && spawner.SpawnedCharacter)
                        {
                            spawner.SpawnedCharacter.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }
    }
}
