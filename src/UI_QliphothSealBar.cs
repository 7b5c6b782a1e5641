/*
 * Splits gaugeRatio between two fills every frame: the Sephiroth bar shows the ratio and the
 * Qliphoth bar the rest, so 0.3 gives 0.3 and 0.7.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_QliphothSealBar : MonoBehaviour
{
    public float gaugeRatio = 0f;

    public Image QliphothBarImage;
    public Image SephirothBarImage;

    private void Update()
    {
        QliphothBarImage.fillAmount = 1f - gaugeRatio;
        SephirothBarImage.fillAmount = gaugeRatio;
    }
}
