using UnityEngine;

/// <summary>
/// Circle of the radius without its mouth: the wedge of mouthOpeningDeg degrees centred on
/// mouthDirectionDeg (0 to the right, counter-clockwise).
/// </summary>
public class Pacman : AoeWarningShape
{
    public float radius;
    public float mouthDirectionDeg;
    public float mouthOpeningDeg;

    public Pacman(float radius, float mouthDirectionDeg, float mouthOpeningDeg)
    {
        this.radius = radius;
        this.mouthDirectionDeg = mouthDirectionDeg;
        this.mouthOpeningDeg = mouthOpeningDeg;
    }

    public override Vector2 Size => new Vector2(radius * 2f, radius * 2f);
}
