/*
 * Places a weapon shoulder: SetPosition stores a base position with x scaled by fatScale and y by
 * tallScale, and only Aim writes it to the local position, shifted 0.0625 forward or back along
 * the chosen axis.
 */
using UnityEngine;

public class WeaponShoulder : MonoBehaviour
{
    public Transform swingPoint;
    public Vector3 aimedPosition;
    public float fatScale = 1f;
    public float tallScale = 1f;
    public EAxisType axis;
    public bool IsFront { get; private set; }

    public Vector3 Position { get; private set; }

    public void SetPosition(Vector3 position)
    {
        position.y *= tallScale;
        position.x *= fatScale;

        Position = position;
    }

    public void Aim(bool isFront)
    {
        IsFront = isFront;

        switch (axis)
        {
            case EAxisType.YAxis:
                // Example: Position (0.5, 1, 0) with isFront false gives (0.5, 0.9375, 0); z is
                // kept since the offset's z is zero.
                transform.localPosition = Position + new Vector3(0f, isFront ? 0.0625f : -0.0625f);
                break;

            case EAxisType.XAxis:
                transform.localPosition = Position + new Vector3(isFront ? 0.0625f : -0.0625f, 0f);
                break;

            default:
                transform.localPosition = Position;
                break;
        }
    }

    public enum EAxisType
    {
        YAxis,
        XAxis,
        None
    }
}
