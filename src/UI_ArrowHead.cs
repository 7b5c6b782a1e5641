using UnityEngine;

/// <summary>
/// Arrow head of a drag command, pointing along the angle (degrees, 0 to the right).
/// </summary>
public class UI_ArrowHead : MonoBehaviour
{
    public float Angle { get; private set; }

    public void SetAngle(float angle)
    {
        Angle = angle;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }
}
