using UnityEngine;

/// <summary>
/// Turns the golem companion's gun toward the aim. The gun sprite is flipped upside down when it
/// points to the left, so it never hangs upside down; its muzzle is the fire position.
/// </summary>
public class GolemGunRotator : MonoBehaviour
{
    /// <summary>
    /// The part that turns; this transform when empty.
    /// </summary>
    public Transform gun;
    public Transform firePoint;
    public bool flipWhenFacingLeft = true;

    public Vector3 CurrentRotation { get; private set; }

    /// <summary>
    /// Euler angles in degrees; z is the aim angle.
    /// </summary>
    public void SetRotation(Vector3 eulerAngles)
    {
        CurrentRotation = eulerAngles;

        Transform target = gun ? gun : transform;
        target.localEulerAngles = eulerAngles;

        if (flipWhenFacingLeft)
        {
            // Angles from 90 to 270 degrees point left.
            float z = Mathf.Repeat(eulerAngles.z, 360f);
            Vector3 scale = target.localScale;
            scale.y = Mathf.Abs(scale.y) * (z > 90f && z < 270f ? -1f : 1f);
            target.localScale = scale;
        }
    }

    /// <summary>
    /// The muzzle; the gun itself when no fire point is set.
    /// </summary>
    public Transform GetFirePosition()
    {
        if (firePoint)
        {
            return firePoint;
        }

        return gun ? gun : transform;
    }
}
