using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Box warning of a melee swing or a dash: width by length, starting at its position and running
/// along the angle. It grows to full length over the scale time (unless scaling is turned off).
/// The area image's pivot is the middle of its base.
/// </summary>
public class UI_AOEWarning_MeleeAttackLine : UI_AOEWarning
{
    public RectTransform scaleRoot;

    private float scaleTime;
    private float scaleElapsed;
    private bool scaleEnabled = true;

    public Vector2 Size { get; private set; }
    public float Angle { get; private set; }

    /// <summary>
    /// Where the box is anchored: 0 at its base (default), 0.5 at its centre.
    /// </summary>
    protected virtual float PivotAlongLength => 0f;

    public override void SetColor(Color color)
    {
        if (areaImage)
        {
            areaImage.color = color;
        }
    }

    public void Initialize(Vector2 size, float angle, float time, float scaleTime, Color color)
    {
        this.scaleTime = Mathf.Max(0f, scaleTime);
        scaleElapsed = 0f;
        scaleEnabled = this.scaleTime > 0f;

        SetColor(color);
        SetFadeTime(time);
        SetMatrix(size, angle);
        ApplyScale();
    }

    /// <summary>
    /// Size is (width, length); the length runs along the angle (degrees, 0 to the right).
    /// </summary>
    public void SetMatrix(Vector2 size, float angle)
    {
        Size = size;
        SetAngle(angle);

        RectTransform rect = areaImage ? areaImage.rectTransform : null;
        if (rect)
        {
            rect.pivot = new Vector2(0.5f, PivotAlongLength);
            rect.sizeDelta = size * AOEWarningFactory.PixelsPerUnit;
        }
    }

    public void SetAngle(float angle)
    {
        Angle = angle;
        // The length is the image's up axis, so 0° (right) is a -90° turn.
        transform.rotation = Quaternion.Euler(0f, 0f, angle - 90f);
    }

    /// <summary>
    /// Shows the box at full length at once from now on.
    /// </summary>
    public void TurnOffScale()
    {
        scaleEnabled = false;
        ApplyScale();
    }

    protected override void Update()
    {
        if (scaleEnabled)
        {
            scaleElapsed += Time.deltaTime;
            ApplyScale();
        }
        base.Update();
    }

    private void ApplyScale()
    {
        Transform target = scaleRoot ? scaleRoot : (areaImage ? areaImage.transform : null);
        if (!target) return;

        float ratio = scaleEnabled && scaleTime > 0f ? Mathf.Clamp01(scaleElapsed / scaleTime) : 1f;
        target.localScale = new Vector3(1f, ratio, 1f);
    }

    public override void OnSpawn()
    {
        base.OnSpawn();
        scaleElapsed = 0f;
        scaleEnabled = true;
    }
}
