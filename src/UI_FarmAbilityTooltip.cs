using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tooltip for a farm ability, filled only when the data is an AbilityTooltip. It shows tier stars,
/// icon, tier effect text, experience progress, and a demo notice.
/// </summary>
public class UI_FarmAbilityTooltip : UI_BaseTooltip
{
    public TextMeshProUGUI effectText;
    public Image iconImage;
    
    public TextMeshProUGUI expTargetText;
    public Image expBarImage;

    public Image[] tiers = new Image[0];

    public RectTransform demoMsgScreen;
    
    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);
        
        if (data is AbilityTooltip line)
        {
            FarmAbility prefab = FarmAbilityDatabase.FindAbilityPrefab(line.id);

            int tier = line.tier;
            
            // Every star first takes the ability's colour and is hidden. Indices 0 through tier
            // are then shown, so tier 2 shows three stars.
            foreach (Image tierImage in tiers)
            {
                tierImage.color = prefab.starColor;
                tierImage.gameObject.SetActive(false);
            }
            for (int i = 0; i < tiers.Length; i++)
            {
                if (i <= tier) tiers[i].gameObject.SetActive(true);
            }

            iconImage.sprite = prefab.icon;
            effectText.text = prefab.GetEffect(tier);

            int targetExp = line.currentExp;
            int targetMaxExp = line.maxExp;

            expTargetText.text = "(" + targetExp + " / " + targetMaxExp + ")";
            // Fill is current over max experience; 30 of 120 gives 0.25.
            expBarImage.fillAmount = ((float)targetExp) / ((float)targetMaxExp);
            
            // The demo notice shows when there is no ScreenFader or when it reports a demo build.
            demoMsgScreen.gameObject.SetActive(!ScreenFader.Instance || ScreenFader.Instance.DemoBuild);
        }
    }
}
