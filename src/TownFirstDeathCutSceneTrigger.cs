/*
 * Plays the town cutscene that follows the first death, at most once per save. After a short delay
 * it checks the save flag, clears the flag, and then activates the cutscene object.
 */
using UnityEngine;

public class TownFirstDeathCutSceneTrigger : MonoBehaviour
{
	public GameObject cutSceneObject;

	Timer delayTimer = new Timer(0.3f, false);
	private void LateUpdate()
	{
		// Waits 0.3 seconds so the save has a chance to load before the flag is read.
		if (delayTimer.Update(Time.deltaTime) == false) return;

		if (SaveManager.Current == null)
			return;

		if (SaveManager.Current.GetBool("FirstDeathCutScene") == false) return;

		// The flag is cleared before activation, so the cutscene does not replay on later visits.
		SaveManager.Current.SetBool("FirstDeathCutScene", false);

		cutSceneObject.SetActive(true);
		Debug.Log(cutSceneObject.activeSelf);
	}
}
