/*
 * Shows a point count as text and keeps its own scale the inverse of its parent's world scale, so
 * it does not stretch with the parent. Destroy spawns a break effect from a pool, when both exist,
 * before removing the object.
 */
using TMPro;
using UnityEngine;

public class ProtectionPoint : MonoBehaviour
{
    public Transform textCanvas;
    public TextMeshProUGUI text;
    public GameObject breakFxPrefab;

    private void LateUpdate()
    {
        Transform parent = transform.parent;
        if (parent == null) return;
        Vector3 ps = parent.lossyScale;
        // Example: a parent lossy scale of (2, 0.5) gives a local scale of (0.5, 2). A near-zero
        // axis falls back to 1, which avoids dividing by zero.
        transform.localScale = new Vector3(
            Mathf.Approximately(ps.x, 0) ? 1f : 1f / ps.x,
            Mathf.Approximately(ps.y, 0) ? 1f : 1f / ps.y,
            1f
        );
    }

    public void SetPoint(int point) {
        text.text = point.ToString();
    }
    public void SetParentSize(float size) {
        textCanvas.transform.localPosition = new Vector3(0, size/2);
    }

    public void Destroy() {
        if (breakFxPrefab != null && SpriteFx.Pool != null)
        SpriteFx.Pool.Spawn(breakFxPrefab, this.transform.position);
        Destroy(gameObject);
    }
}
