/*
 * Each frame checks a series of conditions and, once all pass, starts the linked cut scene when
 * the observer's position lies inside this object's Collider2D. The first failing check returns,
 * so the overlap test only runs when the cut scene could actually start.
 */
using UnityEngine;

public class CutSceneTriggerCollider : MonoBehaviour
{
    public string switchKey = "";
    public bool targetValue = true;

    public CutScenePlayer cutScenePlayer;
    private Collider2D currentCollider2D;

    [Header("Floor Generator")]
    public FloorGenerator floorGenerator;
    public bool uiCheck;

    /// <summary>
    /// A Collider2D is required on this same object; Update uses it without a null check.
    /// </summary>
    private void Awake()
    {
        currentCollider2D = GetComponent<Collider2D>();
    }

    void Update()
    {
        if (GameCamera.Instance == null || GameCamera.Instance.Observer == null)
        {
            return;
        }

        // With a floor generator assigned, the trigger is active only while the camera is showing
        // that floor and the floor is finalized.
        if (floorGenerator)
        {
            if (floorGenerator != GameCamera.Instance.CurrentSeeingFloor)
                return;

            if (!floorGenerator.IsFloorFinalized)
                return;
        }

        if (uiCheck)
        {
            // With uiCheck on, any open UI control stack blocks the trigger.
            if (UIManager.Instance && UIManager.Instance.CurrentControlStack != null)
                return;
        }

        if (!cutScenePlayer.IsPlayable)
            return;
        // An empty switchKey skips the switch requirement entirely.
        if (switchKey.Length > 0 && SwitchManager.GetSwitch(switchKey) != targetValue)
            return;
        if (Scenario_Credit.Current != null)
            return;

        Vector2 point = GameCamera.Instance.Observer.transform.position;
        if (currentCollider2D.OverlapPoint(point))
        {
            cutScenePlayer.PlayCutScene();
        }
    }
}
