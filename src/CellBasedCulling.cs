/*
 * Each frame, calls CulledUpdate on every live SimpleAnimator2D that is near the game camera's
 * view or flagged to ignore culling, and skips the rest.
 */
using System.Collections.Generic;
using UnityEngine;

public class CellBasedCulling : MonoBehaviour
{
    private readonly List<SimpleAnimator2D> updateBuffer = new List<SimpleAnimator2D>();

    private void Update()
    {
        if (GameCamera.Instance == null)
        {
            return;
        }

        var cam = GameCamera.Instance.Camera;
        
        // orthographicSize is half the view height, and the half-width is that times aspect. For
        // example, size 5 at 16:9 gives 8.89, so an animator is skipped beyond 13.89 units
        // sideways or 9 units vertically.
        float camHeight = cam.orthographicSize;
        float camWidth = camHeight * cam.aspect;
        Vector2 camPos = cam.transform.position;

        updateBuffer.Clear();
        // Iterates a copy, so changes to activeInstances during this pass don't disturb the loop.
        updateBuffer.AddRange(SimpleAnimator2D.activeInstances);

        foreach (var anim in updateBuffer)
        {
            if (anim == null)
            {
                continue;
            }

            Vector3 worldPos = anim.transform.position;
            
            if (anim.ignoreCulling)
            {
                anim.CulledUpdate(); // 강제 업데이트
                continue;
            }

            // 화면 밖 체크
            if (Mathf.Abs(worldPos.x - camPos.x) > camWidth + 5f ||
                Mathf.Abs(worldPos.y - camPos.y) > camHeight + 4f)
            {
                continue;
            }

            anim.CulledUpdate();
        }
    }
}
