/*
 * Lays out active children on a looping horizontal carousel. The selected index is eased into a
 * scroll fraction of one full loop, and each child is placed at its wrapped distance from that
 * point, dropped along a cosine curve and shrunk with distance. ExecuteAlways makes it run in the
 * editor too. OnEnable gives the children present at that moment a centre pivot and left-middle
 * anchors, so anchoredPosition.x is measured from the left edge.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
public class UI_CircularScrollRect : MonoBehaviour
{
    private RectTransform rectTransform;
    public int targetIdx;
    public int gridX = 26;
    public float radius = 0.6f;
    public float scaleFromDistance = 1f;
    private float scrollPosition;

    private void OnEnable()
    {
        // Get the RectTransform of the scroll view and set the pivot to the center
        rectTransform = this.transform as RectTransform;
        foreach (RectTransform child in transform)
        {
            child.pivot = new Vector2(0.5f, 0.5f);
            child.anchorMax = new Vector2(0f, 0.5f);
            child.anchorMin = new Vector2(0f, 0.5f);
        }
    }

    private void LateUpdate()
    {
        int childCount = 0;
        foreach (RectTransform child in transform)
        {
            childCount += child.gameObject.activeInHierarchy ? 1 : 0;
        }
        if (childCount == 0)
        {
            return;
        }

        //스크롤 위치 보간
        float experssion = (float)targetIdx / childCount;
        if (childCount == 1)
        {
            scrollPosition = 0;
        }
        else if (childCount == 2)
        {
            // With two children the move is linear and ignores wraparound.
            scrollPosition = Mathf.MoveTowards(scrollPosition, experssion, Time.deltaTime * 2.5f);
        }
        else
        {
            // Scaling to degrees lets MoveTowardsAngle take the short way round, so moving from
            // 0.9 to 0.1 passes through 1.0 instead of back across 0.5.
            scrollPosition = Mathf.MoveTowardsAngle(
                scrollPosition * 360,
                experssion * 360,
                Time.deltaTime * 360 * 2.5f) / 360f;
        }

        // Calculate the total length of the arc
        float arcLength = gridX * childCount;

        // Loop through each child element to position and scale them
        int activeIdx = 0;
        foreach (RectTransform child in transform)
        {
            if (child.gameObject.activeInHierarchy)
            {
                // Calculate the distance of this child element from the center
                float halfWidthOfContent = this.rectTransform.rect.size.x * 0.5f;
                float offset = arcLength * scrollPosition;
                // Example: gridX 26 with 4 children gives arcLength 104; child 0 at scrollPosition
                // 0.75 has offset 78 and dist -78, which is below -52, so it wraps to +26.
                float dist = (gridX * activeIdx - offset);
                if (dist > arcLength / 2)
                {
                    dist -= arcLength;
                }
                else if (dist < -arcLength / 2)
                {
                    dist += arcLength;
                }
                float distPercent = dist / halfWidthOfContent;


                // At dist 0 the y value is 0; it drops by radius × (1 − cos(distPercent)) as the
                // child moves away from the centre.
                child.anchoredPosition = new Vector2(halfWidthOfContent + dist, Mathf.Cos(distPercent) * radius - radius);
                // This works out to |dist| / arcLength × scaleFromDistance. A child half a loop
                // away with scaleFromDistance 1 is scaled to 0.5.
                float yRotationAngle = (Mathf.Abs(dist / arcLength * 0.5f) * 2) * scaleFromDistance;
                child.localScale = new Vector3(1 - yRotationAngle, 1 - yRotationAngle, 1);


                activeIdx++;
            }
        }
    }
}
