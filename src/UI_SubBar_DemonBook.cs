/*
 * Fills a bar image with the ratio of the current value to the maximum.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_SubBar_DemonBook : MonoBehaviour
{
    public Image valueImage;

    public void UpdateValue(float currentValue, float maxValue)
    {
        valueImage.fillAmount = currentValue / maxValue;
    }
}
