/*
 * Moves four edge pieces around this object's position. While dark, each piece slides inward along
 * its own fixed angle to darknessAreaSafeRadius. Otherwise each slides out to
 * darknessAreaHideRadius, and all four are deactivated once every piece has arrived.
 * IsInsideDarknessArea tests a point against the edges of the four pieces.
 */
using UnityEngine;

public class QQQBossDarknessArea : MonoBehaviour
{
    public float darknessAreaShowMoveSpeed = 10;
    public float darknessAreaHideMoveSpeed = 10;

    public float darknessAreaSafeRadius = 5.25f;
    public float darknessAreaHideRadius = 30f;

    [Header("Show 이동 2구간 속도")]
    public float darknessAreaShowInitialMoveSpeed = 40f;

    /// <summary>
    /// The show speed switches from darknessAreaShowInitialMoveSpeed to darknessAreaShowMoveSpeed
    /// across the progress window from Range to Range plus Band, measured from the hide radius
    /// toward the safe radius.
    /// </summary>
    [Range(0f, 1f)]
    public float darknessAreaShowSpeedTransitionRange = 0.6f;

    [Range(0.01f, 1f)]
    public float darknessAreaShowSpeedTransitionBand = 0.12f;

    public Transform darknessArea_Part_TopRight;
    public Transform darknessArea_Part_TopLeft;
    public Transform darknessArea_Part_BottomLeft;
    public Transform darknessArea_Part_BottomRight;

    bool isDarkness;

    private void Update()
    {
        if (isDarkness)
        {
            MoveTowardsShow(darknessArea_Part_TopRight, -45f);
            MoveTowardsShow(darknessArea_Part_TopLeft, 45f);
            MoveTowardsShow(darknessArea_Part_BottomLeft, 135f);
            MoveTowardsShow(darknessArea_Part_BottomRight, -135f);
        }
        else
        {
            bool topLeft = MoveTowardsHide(darknessArea_Part_TopRight, -45f);
            bool topRight = MoveTowardsHide(darknessArea_Part_TopLeft, 45f);
            bool bottomLeft = MoveTowardsHide(darknessArea_Part_BottomLeft, 135f);
            bool bottomRight = MoveTowardsHide(darknessArea_Part_BottomRight, -135f);
            if (topLeft && topRight && bottomLeft && bottomRight)
            {
                TurnOffDarknessAreaParts();
            }
        }
    }

    void MoveTowardsShow(Transform part, float angle)
    {
        Vector2 center = transform.position;
        Vector2 targetPosition = center + (Vector2)BratavexUtility.GetVector3FromAngle(angle) * darknessAreaSafeRadius;
        float currentDistance = Vector2.Distance(part.position, center);
        // distanceRatio is 0 at the hide radius and 1 at the safe radius, clamped outside that
        // span. With the defaults (30, 5.25, 0.6, 0.12), a part moves at 40 until it is within
        // about 15.15 of the centre, then eases by SmoothStep down to 10 by about 12.18.
        float distanceRatio = Mathf.InverseLerp(darknessAreaHideRadius, darknessAreaSafeRadius, currentDistance);
        float speedTransition = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(darknessAreaShowSpeedTransitionRange, darknessAreaShowSpeedTransitionRange + darknessAreaShowSpeedTransitionBand, distanceRatio));
        float currentShowMoveSpeed = Mathf.Lerp(darknessAreaShowInitialMoveSpeed, darknessAreaShowMoveSpeed, speedTransition);
        part.position = Vector2.MoveTowards(part.position, targetPosition, Time.deltaTime * currentShowMoveSpeed);
    }

    bool MoveTowardsHide(Transform part, float angle)
    {
        Vector2 center = transform.position;
        Vector2 targetPosition = center + (Vector2)BratavexUtility.GetVector3FromAngle(angle) * darknessAreaHideRadius;
        part.position = Vector2.MoveTowards(part.position, targetPosition, Time.deltaTime * darknessAreaHideMoveSpeed);
        // MoveTowards lands exactly on the target once it is within one step, so this comparison
        // turns true on arrival.
        return (Vector2)part.position == targetPosition;
    }

    public bool IsInsideDarknessArea(Vector2 point)
    {
        return IsInsideDarknessEdge(point, darknessArea_Part_TopRight, -45f) &&
               IsInsideDarknessEdge(point, darknessArea_Part_TopLeft, 45f) &&
               IsInsideDarknessEdge(point, darknessArea_Part_BottomLeft, 135f) &&
               IsInsideDarknessEdge(point, darknessArea_Part_BottomRight, -135f);
    }

    /// <summary>
    /// A point passes an edge when it lies on the centre side of the line through the part,
    /// perpendicular to that part's angle; for example, the centre passes with a dot of -5.25
    /// against a part at the safe radius. A missing part lets every point pass.
    /// </summary>
    static bool IsInsideDarknessEdge(Vector2 point, Transform part, float angle)
    {
        if (!part)
        {
            return true;
        }

        Vector2 outwardDirection = BratavexUtility.GetVector3FromAngle(angle);
        return Vector2.Dot(point - (Vector2)part.position, outwardDirection) <= 0f;
    }

    public void SetDarkness(bool value)
    {
        isDarkness = value;
        // Turning darkness on activates the parts at once; turning it off leaves them visible
        // until Update has moved all four out.
        if (value)
        {
            TurnOnDarknessAreaParts();
        }
    }

    public void TurnOnDarknessAreaParts()
    {
        darknessArea_Part_TopRight.gameObject.SetActive(true);
        darknessArea_Part_TopLeft.gameObject.SetActive(true);
        darknessArea_Part_BottomLeft.gameObject.SetActive(true);
        darknessArea_Part_BottomRight.gameObject.SetActive(true);
    }

    public void TurnOffDarknessAreaParts()
    {
        darknessArea_Part_TopRight.gameObject.SetActive(false);
        darknessArea_Part_TopLeft.gameObject.SetActive(false);
        darknessArea_Part_BottomLeft.gameObject.SetActive(false);
        darknessArea_Part_BottomRight.gameObject.SetActive(false);
    }
}
