/*
 * Drives one slot in a stone tablet tooltip grid. Initialize blanks the slot, and callers then
 * switch on markers (level text, ignore, disable, criteria icons) and choose which border pieces
 * to show. Level colors follow the ColorblindMode option, which SetLevel reads on each call. Awake
 * caches the frame's starting sprite so that Initialize can restore it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_StoneTabletTooltipSlotElement : UIBase
{
    [Header("Lv Up and Down")]
    public TextMeshProUGUI levelText;
    public Image frameImage;
    private Sprite normalSprite;

    [Header("Ignore Criteria")]
    public RectTransform ignoreCriteriaObject;
    /// <summary>
    /// These are indices into borderImages: the top row left to right, then middle left and right,
    /// then the bottom row left to right.
    /// </summary>
    const int BorderTL = 0;
    const int BorderTC = 1;
    const int BorderTR = 2;
    const int BorderML = 3;
    const int BorderMR = 4;
    const int BorderBL = 5;
    const int BorderBC = 6;
    const int BorderBR = 7;
    [Header("Disable")]
    public RectTransform disableObject;

    [Header("Border Images")]
    public Image[] borderImages = new Image[8];

    [Header("Colorblind mode for tablet")]
    public Color positiveColor = Color.green;
    public Color positiveColor_Colorblind = new Color(15.0f / 255.0f, 147.0f / 255.0f, 255.0f / 255.0f);

    public Color negativeColor = Color.red;
    public Color negativeColor_Colorblind = new Color(248.0f / 255.0f, 244.0f / 255.0f, 17.0f / 255.0f);

    [Header("Criteria")]
    public Image criteriaPlacedObject;
    public RectTransform criteriaCharmObject;
    public RectTransform criteriaAnyItemObject;
    protected override void Awake()
    {
        base.Awake();
        // Initialize restores this sprite, so Awake must run before the first Initialize.
        normalSprite = frameImage.sprite;
    }

    public void Initialize()
    {
        levelText.text = "";
        frameImage.sprite = normalSprite;

        ignoreCriteriaObject.gameObject.SetActive(false);
        disableObject.gameObject.SetActive(false);

        criteriaCharmObject.gameObject.SetActive(false);
        criteriaAnyItemObject.gameObject.SetActive(false);
        criteriaPlacedObject.gameObject.SetActive(false);
        // With every side false, every border piece is hidden.
        SetBorder(false, false, false, false);
    }

    public void SetLevel(int level)
    {
        // Positive values and zero use the first format section and negatives the second, so 3
        // gives +3, 0 gives +0 and -2 gives -2.
        levelText.text = level.ToString("+0.#;-#.#");

        if (level == 0)
        {
            levelText.color = Color.white;
        }
        else if (level > 0)
        {
            // An option value of 0 means normal colors; any other value picks the colorblind
            // color.
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode",0) == 0)
                levelText.color = positiveColor;
            else
                levelText.color = positiveColor_Colorblind;
        }
        else
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
                levelText.color = negativeColor;
            else
                levelText.color = negativeColor_Colorblind;
        }
    }

    public void SetMultiplyLevel(int level)
    {
        levelText.color = Color.white;
        // Shows a multiplier such as *2 in white, unlike the signed, colored text from SetLevel.
        levelText.text = string.Format("*{0}", level);
    }
    
    public void IgnoreCriteria()
    {
        ignoreCriteriaObject.gameObject.SetActive(true);
    }

    public void DisableEffects()
    {
        disableObject.gameObject.SetActive(true);
    }
    
    public void Criteria_Charm()
    {
        criteriaCharmObject.gameObject.SetActive(true);
    }

    public void Criteria_AnyItem()
    {
        criteriaAnyItemObject.gameObject.SetActive(true);
    }
    
    public void Criteria_Placed(Sprite icon)
    {
        criteriaPlacedObject.gameObject.SetActive(true);
        criteriaPlacedObject.sprite = icon;
        // Sizes the image to the sprite's pixel rect, so a 32 by 32 sprite gives a 32 by 32 image;
        // a null sprite keeps the previous size.
        if(criteriaPlacedObject.sprite != null) 
            criteriaPlacedObject.rectTransform.sizeDelta = new Vector2(criteriaPlacedObject.sprite.rect.width, criteriaPlacedObject.sprite.rect.height);// resolution
    }

    /// <summary>
    /// With all four sides set, every piece is shown, matching the per-side path below; corners
    /// otherwise need both adjacent sides.
    /// </summary>
    public void SetBorder(bool top, bool right, bool bottom, bool left)
    {
        // With an empty array, nothing is shown or hidden.
        if (borderImages.Length == 0)
            return;

        if (!top && !right && !bottom && !left)
        {
            foreach (Image borderImage in borderImages)
            {
                borderImage.gameObject.SetActive(false);
            }
            return;
        }

        if(top && right && bottom && left)
        {
            foreach (Image borderImage in borderImages)
            {
                if (borderImage != null)
                    borderImage.gameObject.SetActive(true);
            }
            return;
        }

        // For example, top and left alone show TL, TC and ML and hide TR, MR, BL, BC and BR.
        if(borderImages[BorderTL] != null)
            borderImages[BorderTL].gameObject.SetActive(top && left);
        if(borderImages[BorderTC] != null)
            borderImages[BorderTC].gameObject.SetActive(top);
        if(borderImages[BorderTR] != null)
            borderImages[BorderTR].gameObject.SetActive(top && right);
        if(borderImages[BorderML] != null)
            borderImages[BorderML].gameObject.SetActive(left);
        if(borderImages[BorderMR] != null)
            borderImages[BorderMR].gameObject.SetActive(right);
        if(borderImages[BorderBL] != null)
            borderImages[BorderBL].gameObject.SetActive(bottom && left);
        if(borderImages[BorderBC] != null)
            borderImages[BorderBC].gameObject.SetActive(bottom);
        if(borderImages[BorderBR] != null)
            borderImages[BorderBR].gameObject.SetActive(bottom && right);
    }
}
