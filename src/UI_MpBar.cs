/*
 * Draws an MP bar with a reserved-MP overlay and an MP shield icon for the target set through
 * SetTarget; with no target it does nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MpBar : MonoBehaviour
{
    public Image valueImage;
    public TextMeshProUGUI valueText;
    public Image reservedValueImage;
    public Image mpShieldImage;
    UnitAvatar target;
    int lastMp;
    int lastMaxMp;

    void LateUpdate()
    {
        if (!target)
        {
            return;
        }

        valueImage.fillAmount = target.mp / (float)target.MaxMp;
        reservedValueImage.fillAmount = target.reservedMp / (float)target.MaxMp;

        var mp = target.mp;
        // The text is rebuilt only when mp or MaxMp minus reservedMp changes. With MaxMp 100,
        // reservedMp 20 and mp 50 it reads 50/80, with the 80 coloured.
        var maxMp = target.MaxMp - target.reservedMp;
        
        if(mp != lastMp || maxMp != lastMaxMp){
            if (target.reservedMp > 0)
            {
                valueText.text = $"{mp}/<color=#ff00ffff>{maxMp}</color>";
            }
            else
            {
                valueText.text = $"{mp}/{maxMp}";
            }
        }

        lastMp = mp;
        lastMaxMp = maxMp;

        bool mpShielded = target.GetCustomStatUnsafe("MPSHIELD") > 0;
        mpShieldImage.gameObject.SetActive(mpShielded);
    }

    public void SetTarget(UnitAvatar unit){
        target = unit;
    }
}
