/*
 * Copies the parent's local position, with y set to clamp(-2·y, 0, 999): y of -0.5 gives 1.
 */
using UnityEngine;

public class InvertLocalYPos : MonoBehaviour
{
    public Transform parent;
    
    private void LateUpdate()
    {
        var pos = parent.transform.localPosition;

        pos.y = Mathf.Clamp(-pos.y * 2, 0, 999);

        transform.localPosition = pos;
    }
}
