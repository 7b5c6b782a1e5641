using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HP bar of the player (or of a companion): HP and shield share one denominator so the two
/// fills stack, and the text shows hp/max. The carrot heart is the carrot charm's marker.
/// </summary>
public class UI_HPBar : MonoBehaviour
{
    public Image valueImage;
    public Image shieldImage;
    [Tooltip("피해를 받으면 천천히 따라 내려가는 바")]
    public Image delayedValueImage;
    public float delayedFollowSpeed = 1f;
    public TextMeshProUGUI valueText;

    [Header("Carrot")]
    public GameObject carrotHeartObject;

    UnitAvatar target;
    int lastHp = int.MinValue;
    int lastMaxHp = int.MinValue;
    int lastShield = int.MinValue;

    public bool IsCarrotHeartShown { get; private set; }

    void LateUpdate()
    {
        if (!target)
        {
            return;
        }

        float hp = Mathf.Max(0f, target.hp);
        float shield = Mathf.Max(0f, target.Shield);
        float maxHp = target.MaxHp + shield;
        float ratio = maxHp > 0f ? hp / maxHp : 0f;

        if (valueImage) valueImage.fillAmount = ratio;
        if (shieldImage) shieldImage.fillAmount = maxHp > 0f ? shield / maxHp : 0f;

        if (delayedValueImage)
        {
            // Drops toward the real value after a hit, jumps up on a heal.
            float delayed = delayedValueImage.fillAmount;
            delayedValueImage.fillAmount = delayed > ratio ? Mathf.MoveTowards(delayed, ratio, Time.deltaTime * delayedFollowSpeed) : ratio;
        }

        // The text is rebuilt only when a shown number changes.
        int shownHp = Mathf.CeilToInt(hp);
        int shownMaxHp = Mathf.CeilToInt(target.MaxHp);
        int shownShield = Mathf.CeilToInt(shield);
        if (valueText && (shownHp != lastHp || shownMaxHp != lastMaxHp || shownShield != lastShield))
        {
            valueText.text = shownShield > 0 ? $"{shownHp}<color=#c0c0c0ff>+{shownShield}</color>/{shownMaxHp}" : $"{shownHp}/{shownMaxHp}";
        }
        lastHp = shownHp;
        lastMaxHp = shownMaxHp;
        lastShield = shownShield;
    }

    public void SetTarget(UnitAvatar unit)
    {
        target = unit;
        lastHp = lastMaxHp = lastShield = int.MinValue;

        if (delayedValueImage && unit)
        {
            float maxHp = unit.MaxHp + Mathf.Max(0f, unit.Shield);
            delayedValueImage.fillAmount = maxHp > 0f ? unit.hp / maxHp : 0f;
        }
        if (!unit && valueText)
        {
            valueText.text = "";
        }
    }

    public void SetCarrotHeart(bool value)
    {
        IsCarrotHeartShown = value;
        if (carrotHeartObject)
        {
            carrotHeartObject.SetActive(value);
        }
    }
}
