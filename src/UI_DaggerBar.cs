/*
 * Drives a fill bar from immersionRatio every frame and shows a fury count.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_DaggerBar : MonoBehaviour
{
    public float immersionRatio;
    public float fill100Percent = 0.375f;
    public float fill0Percent = 0.125f;
    public TMPro.TextMeshProUGUI furyText;

    public Image maxAmmoBar;
    void Update()
    {
        // Mathf.Lerp clamps the ratio to 0..1, so the fill stays between 0.125 and 0.375. A ratio
        // of 0.5 gives 0.25.
        maxAmmoBar.fillAmount = Mathf.Lerp(fill0Percent, fill100Percent, immersionRatio);
    }

    public void SetFury(int f)
    {
        // Values of 1 or lower show empty text, so the number appears only from 2 up.
        if (f > 1)
        {
            furyText.text = f.ToString();
        }
        else
        {
            furyText.text = "";
        }
    }
}
