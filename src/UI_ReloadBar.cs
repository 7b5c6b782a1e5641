using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Crossbow bar under the player: the ammo left in the magazine, the spare magazines, and the
/// reload progress while reloading. The weapon writes reloadRatio every frame it follows the owner.
/// </summary>
public class UI_ReloadBar : MonoBehaviour
{
    public float reloadRatio;

    [Header("Ammo")]
    public Image ammoImage;
    public TextMeshProUGUI ammoText;
    public TextMeshProUGUI magazineText;

    [Header("Reload")]
    public GameObject reloadRoot;
    public Image reloadImage;

    public int MagazineCapacity { get; private set; }
    public int MagazineCount { get; private set; }
    public int AmmoInCurrentMagazine { get; private set; }
    public bool IsReloading { get; private set; }

    void Update()
    {
        if (reloadRoot)
        {
            reloadRoot.SetActive(IsReloading);
        }

        if (IsReloading && reloadImage)
        {
            reloadImage.fillAmount = Mathf.Clamp01(reloadRatio);
        }
    }

    public void SetMagazineCapacity(int capacity)
    {
        MagazineCapacity = capacity;
        Refresh();
    }

    public void SetMagazineCount(int count)
    {
        MagazineCount = count;
        Refresh();
    }

    public void SetAmmoInCurrentMagazine(int ammo)
    {
        AmmoInCurrentMagazine = ammo;
        Refresh();
    }

    /// <summary>
    /// The ratio is where the reload already is when the state arrives.
    /// </summary>
    public void SetReloading(bool reloading, float ratio)
    {
        IsReloading = reloading;
        reloadRatio = reloading ? ratio : 0f;

        if (reloadRoot)
        {
            reloadRoot.SetActive(reloading);
        }
        if (reloadImage)
        {
            reloadImage.fillAmount = Mathf.Clamp01(reloadRatio);
        }
    }

    void Refresh()
    {
        if (ammoImage)
        {
            ammoImage.fillAmount = MagazineCapacity > 0 ? AmmoInCurrentMagazine / (float)MagazineCapacity : 0f;
        }
        if (ammoText)
        {
            ammoText.text = AmmoInCurrentMagazine.ToString();
        }
        if (magazineText)
        {
            magazineText.text = MagazineCount.ToString();
        }
    }
}
