/*
 * Draws a pulsing cursor over the assigned target unit while visible, following it every frame,
 * and hides it by zeroing alpha when there is no target or it is hidden. SetTarget and SetVisible
 * only store state for Update to read, so their call order does not matter.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_TargetingCursor : UIBase
{
    private UnitAvatar target;

    /// <summary>
    /// Counts up and resets once past 1 second; it drives the pulse, shrinking the padding from 6
    /// toward 4 and then jumping back.
    /// </summary>
    private float timer;

    public Image cursorImage;

    private bool visible;
    private bool autoAiming;

    public bool Visible => visible;
    public bool AutoAiming => autoAiming;

    void Update()
    {
        Color color = cursorImage.color;
        if (target && visible)
        {
            timer += Time.deltaTime;
            // Adds alpha each shown frame, so the cursor appears almost at once instead of fading
            // in.
            color.a += 0.4f;
            if (timer > 1)
            {
                timer = 0;
            }

            if (target.TopdownActor)
            {
                transform.position = target.transform.position + new Vector3(0, target.TopdownActor.CenterYPos);
                // Size is the actor's size scaled by ParentRoot.PPU plus the pulse padding; e.g.
                // at timer 0.5 the padding is 6 - 1 = 5 on each axis.
                cursorImage.rectTransform.sizeDelta = target.TopdownActor.size * ParentRoot.PPU + new Vector2(6 - timer * 2, 6 - timer * 2);
            }
            else
            {
                // Without a TopdownActor, a fixed 0.25 offset and a half-unit square stand in for
                // the actor's centre and size.
                transform.position = target.transform.position + new Vector3(0, 0.25f);
                cursorImage.rectTransform.sizeDelta = new Vector2(0.5f, 0.5f) * ParentRoot.PPU + new Vector2(6 - timer * 2, 6 - timer * 2);
            }
        }
        else
        {
            color.a = 0;
        }
        cursorImage.color = color;
    }

    /// <summary>
    /// 타겟을 할당합니다.
    /// </summary>
    public void SetTarget(UnitAvatar target)
    {
        this.target = target;
    }

    /// <summary>
    ///  보여줄지 여부를 설정하고, 오토에임인지 체크합니다.
    /// </summary>
    public void SetVisible(bool visible, bool autoAiming = true)
    {
        this.visible = visible;
        this.autoAiming = autoAiming;
    }
}
