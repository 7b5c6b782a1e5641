using UnityEngine;

/// <summary>
/// Marker over a unit that fights on the player's side. It hides while the unit is dead and goes
/// away with it.
/// </summary>
public class AllyMark : MonoBehaviour
{
    public UnitAvatar target;
    public GameObject markObject;

    private void LateUpdate()
    {
        if (!target)
        {
            Destroy(gameObject);
            return;
        }

        if (markObject && markObject.activeSelf == target.IsDead)
        {
            markObject.SetActive(!target.IsDead);
        }
    }
}
