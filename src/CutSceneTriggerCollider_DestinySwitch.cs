/*
 * Works like the plain trigger collider, but tests the destiny switch instead of the regular
 * switch and has no floor, UI or credits checks. It starts the linked cut scene when the observer
 * stands inside this object's Collider2D.
 */
using UnityEngine;

public class CutSceneTriggerCollider_DestinySwitch : MonoBehaviour
{
    public string switchKey = "";
    public bool targetValue = true;

    public CutScenePlayer cutScenePlayer;
    private Collider2D currentCollider2D;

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

        if (!cutScenePlayer.IsPlayable)
            return;
        // An empty key means no switch condition; otherwise the destiny switch must equal
        // targetValue.
        if (switchKey.Length > 0 && SwitchManager.GetDestinySwitch(switchKey) != targetValue)
            return;

        Vector2 point = GameCamera.Instance.Observer.transform.position;
        if (currentCollider2D.OverlapPoint(point))
        {
            cutScenePlayer.PlayCutScene();
        }
    }
}
