/*
 * Fills a bar with the current value over the maximum, shows the current value as rounded grouped
 * text, and lets callers recolor the bar.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_SubBar_GreatSword : MonoBehaviour
{
    public Image valueImage;

    public TextMeshProUGUI valueText;

    public void UpdateValue(float currentValue, float maxValue)
    {
        valueImage.fillAmount = currentValue / maxValue;
        valueText.text = currentValue.ToString("N0");
    }

    public void SetBarColor(Color color)
    {
        valueImage.color = color;
    }
}
