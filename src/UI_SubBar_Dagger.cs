/*
 * Shows the level as text, fills the value bar inversely to the ratio, and fills the count bar in
 * sevenths.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_SubBar_Dagger : MonoBehaviour
{
    public Image valueImage;
    public Image furryCountImage;

    public TextMeshProUGUI furryLevelText;

    public void UpdateValue(int level, int furryCount, float valueRatio)
    {
        furryLevelText.text = level.ToString();

        valueImage.fillAmount = 1 - valueRatio;
        furryCountImage.fillAmount = furryCount / 7.0f;
    }
}
