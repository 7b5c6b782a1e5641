using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One effect icon of the player's effect HUD: a value text, a fill and a flash, each driven by
/// the avatar's effect HUD events.
/// </summary>
public class UI_EffectHUD_Basic : MonoBehaviour
{
    public enum EType
    {
        Boon,
        Condition,
    }

    public EType effectType = EType.Boon;
    [Tooltip("켜지면 영역의 맨 앞에 놓인다.")]
    public bool firstSibling;

    public Image iconImage;
    public Image fillImage;
    public TextMeshProUGUI valueText;

    [Header("Flash")]
    public CanvasGroup canvasGroup;
    [Tooltip("깜빡인 뒤 돌아가는 투명도")]
    public float idleAlpha = 1f;
    public float alphaRecoverSpeed = 2f;
    public Image flashImage;

    public string Value { get; private set; } = "";
    public float FillAmount { get; private set; } = 1f;

    void Update()
    {
        if (flashImage && flashImage.color.a > 0f)
        {
            Color color = flashImage.color;
            color.a = Mathf.MoveTowards(color.a, 0f, Time.deltaTime * alphaRecoverSpeed);
            flashImage.color = color;
        }

        if (canvasGroup && !Mathf.Approximately(canvasGroup.alpha, idleAlpha))
        {
            canvasGroup.alpha = Mathf.MoveTowards(canvasGroup.alpha, idleAlpha, Time.deltaTime * alphaRecoverSpeed);
        }
    }

    public void SetValue(string value)
    {
        Value = value ?? "";
        if (valueText)
        {
            valueText.text = Value;
        }
    }

    public void SetFillAmount(float ratio)
    {
        FillAmount = Mathf.Clamp01(ratio);
        if (fillImage)
        {
            fillImage.fillAmount = FillAmount;
        }
    }

    /// <summary>
    /// Flashes the icon: full alpha at once, then back to the idle alpha.
    /// </summary>
    public void ResetAlpha()
    {
        if (canvasGroup)
        {
            canvasGroup.alpha = 1f;
        }
        if (flashImage)
        {
            Color color = flashImage.color;
            color.a = 1f;
            flashImage.color = color;
        }
    }
}
