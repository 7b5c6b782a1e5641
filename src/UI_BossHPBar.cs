using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Boss HP bar at the top of the HUD. The boss spawner makes one per fight, hands it the boss AI
/// and hides it when the fight ends; hiding fades the bar out and destroys it.
/// </summary>
public class UI_BossHPBar : UIBase
{
    public TextMeshProUGUI nameText;
    public Image valueImage;
    public Image shieldImage;
    public Image delayedValueImage;
    public float delayedFollowSpeed = 0.5f;
    public CanvasGroup canvasGroup;
    public float fadeSpeed = 2f;

    protected UnitAvatar boss;
    protected UnitAI_BossBasic bossAI;
    bool hiding;

    public UnitAvatar Boss => boss;

    public override void OnOpened()
    {
        base.OnOpened();
        hiding = false;
        if (canvasGroup)
        {
            canvasGroup.alpha = 0f;
        }
    }

    protected virtual void Update()
    {
        if (canvasGroup)
        {
            if (hiding)
            {
                canvasGroup.alpha -= Time.deltaTime * fadeSpeed;
                if (canvasGroup.alpha <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            else if (canvasGroup.alpha < 1f)
            {
                canvasGroup.alpha = Mathf.Min(1f, canvasGroup.alpha + Time.deltaTime * fadeSpeed);
            }
        }

        if (!boss)
        {
            return;
        }

        float shield = Mathf.Max(0f, boss.Shield);
        float maxHp = boss.MaxHp + shield;
        float ratio = maxHp > 0f ? Mathf.Max(0f, boss.hp) / maxHp : 0f;

        if (valueImage) valueImage.fillAmount = ratio;
        if (shieldImage) shieldImage.fillAmount = maxHp > 0f ? shield / maxHp : 0f;
        if (delayedValueImage)
        {
            float delayed = delayedValueImage.fillAmount;
            delayedValueImage.fillAmount = delayed > ratio ? Mathf.MoveTowards(delayed, ratio, Time.deltaTime * delayedFollowSpeed) : ratio;
        }
    }

    public void SetBossAI(UnitAI_BossBasic ai)
    {
        bossAI = ai;
        if (ai)
        {
            SetBoss(ai.Avatar);
        }
    }

    public virtual void SetBoss(UnitAvatar boss)
    {
        this.boss = boss;

        if (boss)
        {
            if (nameText)
            {
                nameText.text = boss.Name;
            }
            if (delayedValueImage)
            {
                delayedValueImage.fillAmount = 1f;
            }
        }
    }

    /// <summary>
    /// Fades the bar out, then destroys it. Without a canvas group it goes at once.
    /// </summary>
    public void Hide()
    {
        if (!canvasGroup || !gameObject.activeInHierarchy)
        {
            Destroy(gameObject);
            return;
        }
        hiding = true;
    }
}
