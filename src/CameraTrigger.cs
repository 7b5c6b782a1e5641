/*
 * Watches the observer each frame and, while the observer's position lies inside this object's
 * collider, pins the shared camera tracker to a fixed point, clamps it to a padded rectangle in
 * boundary slot 2, or both. Update feeds SetTrigger, which acts only when the observer enters or
 * leaves, not on every frame. Two static owner fields make sure only the trigger that last applied
 * the lock or the boundary removes it. Export and Import save and restore the zone settings and
 * the BoxCollider2D shape as XML.
 */
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Fixes the camera on a point in space
/// </summary>
public class CameraTrigger : MonoBehaviour, IXml
{
    /// <summary>
    /// Zone edges are offsets from the transform, not world positions; they are used only when
    /// limitBoundary is set, and each is pushed outward by 3 units before use.
    /// </summary>
    public float zoneLeftSide = -4;
    public float zoneRightSide = 4f;
    public float zoneUpSide = 4f;
    public float zoneDownSide = -4f;

    [Header("Limit Boundary")]
    public bool limitBoundary;

    [Header("Move Camera")]
    public bool lockPosition;
    public Vector3 lockOffset = new Vector3(6f, 1.375f);
    /// <summary>
    /// True between an enter and the matching exit, so repeated frames inside or outside the zone
    /// make no further tracker calls.
    /// </summary>
    private bool triggered;

    /// <summary>
    /// The trigger that last set the lock and the slot 2 boundary, so that only it releases them.
    /// </summary>
    private static CameraTrigger lockOwner;
    private static CameraTrigger boundaryOwner;

    private Collider2D currentCollider2D;

    private void Awake()
    {
        currentCollider2D = GetComponent<Collider2D>();
    }

    private void Update()
    {
        if(GameCamera.Instance == null || GameCamera.Instance.Observer == null)
        {
            return;
        }

        // Only the observer's transform position is tested, so the zone flips the moment that
        // single point crosses the collider edge.
        if (currentCollider2D.OverlapPoint(GameCamera.Instance.Observer.transform.position))
        {
            SetTrigger(true);
        }
        else
        {
            SetTrigger(false);
        }
    }

    private void OnDrawGizmos()
    {
        if (lockPosition)
        {
            Gizmos.DrawWireSphere(transform.position + lockOffset, 0.2f);
        }

        if (limitBoundary)
        {
            // Draws the same padded rectangle that SetTrigger sends to the tracker: with the
            // default sides of -4 and 4, the corners sit at -7 and 7 on both axes around the
            // transform.
            Vector3 left_down = transform.position + new Vector3(zoneLeftSide - 3, zoneDownSide - 3);
            Vector3 right_up = transform.position + new Vector3(zoneRightSide + 3f, zoneUpSide + 3f);
            Gizmos.DrawLine(new Vector3(left_down.x, left_down.y), new Vector3(left_down.x, right_up.y));
            Gizmos.DrawLine(new Vector3(left_down.x, left_down.y), new Vector3(right_up.x, left_down.y));
            Gizmos.DrawLine(new Vector3(right_up.x, right_up.y), new Vector3(left_down.x, right_up.y));
            Gizmos.DrawLine(new Vector3(right_up.x, right_up.y), new Vector3(right_up.x, left_down.y));
        }
    }

    private void OnDisable()
    {
        // Releases the lock and boundary when the component or object is disabled, since Update no
        // longer runs to notice the exit.
        SetTrigger(false);
    }

    private void SetTrigger(bool value)
    {
        if (GameCamera.Instance == null || GameCamera.Instance.targetTracker == null)
        {
            return;
        }

        if (value && !triggered)
        {
            triggered = true;

            if (lockPosition)
            {
                GameCamera.Instance.targetTracker.LockPosition(transform.position + lockOffset);
                // Taking ownership here means that a trigger which set the lock earlier will not
                // undo this lock when the observer leaves it.
                lockOwner = this;
            }

            if (limitBoundary)
            {
                GameCamera.Instance.targetTracker.SetBoundaryRestriction(2, transform.position + new Vector3(zoneLeftSide - 3, zoneDownSide - 3), transform.position + new Vector3(zoneRightSide + 3f, zoneUpSide + 3f));
                boundaryOwner = this;
            }
        }
        else if(!value && triggered)
        {
            triggered = false;
            // If another trigger took ownership after this one, leaving this zone keeps that
            // trigger's lock and boundary in place.
            if (lockPosition && lockOwner == this)
            {
                GameCamera.Instance.targetTracker.UnlockPosition();
                lockOwner = null;
            }

            if (limitBoundary && boundaryOwner == this)
            {
                GameCamera.Instance.targetTracker.ResetBoundaryRestriction(2);
                boundaryOwner = null;
            }
        }
    }

    public XElement Export()
    {
        // Sides are stored as pairs: lr holds (left, right) and ud holds (down, up); Import reads
        // them back in the same order.
        XElement cameraTrigger = new XElement("cameraTrigger");
        cameraTrigger.Add(new XElement("limitBoundary", string.Format("{0}", limitBoundary)));
        cameraTrigger.Add(new XElement("lr", BratavexUtility.Vector2ToString(new Vector2(zoneLeftSide, zoneRightSide))));
        cameraTrigger.Add(new XElement("ud", BratavexUtility.Vector2ToString(new Vector2(zoneDownSide, zoneUpSide ))));
        cameraTrigger.Add(new XElement("lockPosition", string.Format("{0}", lockPosition)));
        cameraTrigger.Add(new XElement("targetOffset", BratavexUtility.Vector2ToString(lockOffset)));

        // Only a BoxCollider2D's size and offset are saved, even though Update accepts any
        // Collider2D.
        BoxCollider2D boxCollider2D = GetComponent<BoxCollider2D>();
        XElement collider = new XElement("collider");
        collider.Add(new XElement("size", BratavexUtility.Vector2ToString(boxCollider2D.size)));
        collider.Add(new XElement("offset", BratavexUtility.Vector2ToString(boxCollider2D.offset)));
        cameraTrigger.Add(collider);
        return cameraTrigger;
    }

    public void Import(XElement element)
    {
        // Expects the cameraTrigger node as a child of the given element, so the element Export
        // returns must be wrapped in a parent before it is passed here.
        XElement cameraTrigger = element.Element("cameraTrigger");
        limitBoundary = bool.Parse(cameraTrigger.Element("limitBoundary").Value);
        Vector2 lr = BratavexUtility.ParseToVector2(cameraTrigger.Element("lr").Value);
        Vector2 ud = BratavexUtility.ParseToVector2(cameraTrigger.Element("ud").Value);
        zoneLeftSide = lr.x;
        zoneRightSide = lr.y;
        zoneDownSide = ud.x;
        zoneUpSide = ud.y;
        lockPosition = bool.Parse(cameraTrigger.Element("lockPosition").Value);
        // Parsed as a Vector2, so any z component of lockOffset becomes 0.
        lockOffset = BratavexUtility.ParseToVector2(cameraTrigger.Element("targetOffset").Value);

        BoxCollider2D boxCollider2D = GetComponent<BoxCollider2D>();
        XContainer collider = cameraTrigger.Element("collider");
        Vector2 size = BratavexUtility.ParseToVector2(collider.Element("size").Value);
        Vector2 offset = BratavexUtility.ParseToVector2(collider.Element("offset").Value);
        boxCollider2D.size = size;
        boxCollider2D.offset = offset;
    }
}
