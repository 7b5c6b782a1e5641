using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Katana gauge under the player; the weapon writes gaugeRatio (0..1) every frame.
/// </summary>
public class UI_KatanaBar : MonoBehaviour
{
    public float gaugeRatio;
    public Image gaugeImage;
    [Tooltip("게이지가 가득 찼을 때 켜지는 오브젝트")]
    public GameObject fullGaugeObject;

    void Update()
    {
        float ratio = Mathf.Clamp01(gaugeRatio);

        if (gaugeImage)
        {
            gaugeImage.fillAmount = ratio;
        }

        if (fullGaugeObject)
        {
            fullGaugeObject.SetActive(ratio >= 1f);
        }
    }
}
