/*
 * Every LateUpdate, a shown bar recomputes its fills from the target. The maximum is MaxHp plus
 * any positive shield; the HP fill is hp over that maximum and the shield fill is shield over it.
 * The delayed fill slides down toward the HP fill at delayedFollowSpeed but jumps up at once.
 * Hide(false) sets a flag that later LateUpdates turn into a canvas group fade, and the object is
 * deactivated when alpha reaches zero; Show clears that flag. Show places the bar only if
 * SetTarget has already given it a target, and a missing or destroyed target hides the bar at
 * once.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HP bar over a unit (monsters and minibosses). It follows its target while shown, and fades out
/// on Hide. The unit shows it from its synced showHPBar counter.
/// </summary>
public class UI_UnitHPBar : MonoBehaviour
{
    public Image valueImage;
    public Image shieldImage;
    public Image delayedValueImage;
    public float delayedFollowSpeed = 1f;
    public CanvasGroup canvasGroup;
    [Tooltip("유닛 머리 위로 띄우는 높이")]
    public Vector3 offset = new Vector3(0f, -0.25f, 0f);
    [Tooltip("월드를 따라가지 않는 바 (미니보스 바)")]
    public bool followTarget = true;
    public float fadeOutSpeed = 4f;

    UnitAvatar target;
    bool hiding;

    void LateUpdate()
    {
        if (!target)
        {
            Hide(true);
            return;
        }

        if (followTarget)
        {
            transform.position = target.transform.position + offset;
        }

        // A negative shield counts as zero.
        float shield = Mathf.Max(0f, target.Shield);
        float maxHp = target.MaxHp + shield;
        // Example: MaxHp 100, shield 25 and hp 50 give a maximum of 125, an HP fill of 0.4 and a
        // shield fill of 0.2.
        float ratio = maxHp > 0f ? Mathf.Max(0f, target.hp) / maxHp : 0f;

        if (valueImage) valueImage.fillAmount = ratio;
        if (shieldImage) shieldImage.fillAmount = maxHp > 0f ? shield / maxHp : 0f;
        if (delayedValueImage)
        {
            float delayed = delayedValueImage.fillAmount;
            // Losses are followed slowly and gains at once: going from 0.8 to 0.4 at speed 1 takes
            // 0.4 s.
            delayedValueImage.fillAmount = delayed > ratio ? Mathf.MoveTowards(delayed, ratio, Time.deltaTime * delayedFollowSpeed) : ratio;
        }

        if (canvasGroup)
        {
            if (hiding)
            {
                // With fadeOutSpeed 4, a fully visible bar fades out in 0.25 s.
                canvasGroup.alpha -= Time.deltaTime * fadeOutSpeed;
                if (canvasGroup.alpha <= 0f)
                {
                    canvasGroup.alpha = 0f;
                    hiding = false;
                    gameObject.SetActive(false);
                }
            }
            else
            {
                // While not hiding, alpha is held at 1 every frame.
                canvasGroup.alpha = 1f;
            }
        }
        else if (hiding)
        {
            // With no canvas group there is nothing to fade, so a pending hide finishes at once.
            hiding = false;
            gameObject.SetActive(false);
        }
    }

    public void SetTarget(UnitAvatar unit)
    {
        target = unit;
        if (unit && delayedValueImage)
        {
            float maxHp = unit.MaxHp + Mathf.Max(0f, unit.Shield);
            // Starts the delayed fill at the new unit's ratio, so it does not slide down from the
            // previous unit's value.
            delayedValueImage.fillAmount = maxHp > 0f ? unit.hp / maxHp : 0f;
        }
    }

    public void Show()
    {
        hiding = false;
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }
        if (canvasGroup)
        {
            canvasGroup.alpha = 1f;
        }
        if (target && followTarget)
        {
            transform.position = target.transform.position + offset;
        }
    }

    /// <summary>
    /// Immediate hides at once; otherwise the bar fades out first.
    /// </summary>
    public void Hide(bool immediate)
    {
        // An inactive bar gets no LateUpdate, so any pending fade is simply cleared.
        if (!gameObject.activeSelf)
        {
            hiding = false;
            return;
        }

        if (immediate || !canvasGroup)
        {
            hiding = false;
            gameObject.SetActive(false);
        }
        else
        {
            // LateUpdate carries out the fade and the deactivation.
            hiding = true;
        }
    }
}
