/*
 * Animates a pooled circular warning that fills up as an angle moves toward a target at a set
 * speed. Once the target is reached, it fades out over its despawn timer and then despawns.
 * SetAngle, SetColor and SetClockwise configure it, and OnSpawn restarts the fill at zero.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_AOEWarning_AskardLaser : UI_ObjectPoolable
{
    public Image circleImage;
    public Timer despawnTimer = new Timer(0.5f);
    public CanvasGroup canvasGroup;

    private float curAngle;
    private float angleSpeed = 10f;
    private float targetAngle = 90f;
    private Color defaultColor;

    public override EUIObjectPoolingParent GetParent() => EUIObjectPoolingParent.GroundWorld;

    void Update()
    {
        if (IsSpawned == false) return;
        
        // MoveTowards never overshoots, so curAngle lands exactly on targetAngle and the check
        // below can pass.
        curAngle = Mathf.MoveTowards(curAngle, targetAngle, angleSpeed * Time.deltaTime);
        // The factor is 1/90, so the image is full at 90 degrees, the default target; 45 degrees
        // gives 0.5.
        circleImage.fillAmount = 0.011111111f * curAngle;

        if(targetAngle - curAngle <= Mathf.Epsilon)
        {
            if(despawnTimer.Update(Time.deltaTime))
            {
                Despawn();
            }
            else
            {
                // The alpha falls as the despawn timer advances, until Update reports it finished.
                canvasGroup.alpha = 1f - despawnTimer.Ratio;
            }
        }
    }

    public void SetAngle(float angle, float speed)
    {
        angleSpeed = speed;
        targetAngle = angle;
    }

    public void SetColor(Color color)
    {
        defaultColor = color;
        circleImage.color = color;
    }

    public override void OnSpawn()
    {
        circleImage.fillAmount = 0;
        canvasGroup.alpha = 1;

        curAngle = 0;
    }

    public void SetClockwise(bool clockwise)
    {
        circleImage.fillClockwise = clockwise;
    }

    public override void OnDespawn()
    {
    }
}
