/*
 * Copies the target's size delta onto this object's RectTransform every frame while a target is
 * set, so both stay the same size.
 */
using UnityEngine;

public class UI_SyncSizeDelta : MonoBehaviour
{
    public RectTransform syncTarget;

    private RectTransform rectTransform;
    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    private void Update()
    {
        if (syncTarget)
        {
            rectTransform.sizeDelta = syncTarget.sizeDelta;
        }
    }
}
