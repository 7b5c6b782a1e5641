/*
 * Binds a companion's HP bar and mini face chip; the face image is hidden when the companion has
 * no mini face sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_CompanionHUD : MonoBehaviour
{
    public Image faceChipImage;
    public UI_HPBar hpBar;
    public void Connect(UnitAvatar companion)
    {
        hpBar.SetTarget(companion);

        faceChipImage.gameObject.SetActive(companion.MiniFaceChipSprite);
        faceChipImage.sprite = companion.MiniFaceChipSprite;
    }
}
