/*
 * One combo notification. Initialize looks up the category, plays its enable sound and, if the
 * combo prefab has a ComboEffectBase, shows the effect text for the matching count. It then picks
 * a tier background and colour from how many effect thresholds the count reaches. Update counts
 * destroyTime down and destroys the object once it reaches zero.
 */
using FMODUnity;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_ComboEffectNotiElement : MonoBehaviour
{
    public TextMeshProUGUI categoryNameText;
    public TextMeshProUGUI effectText;
    public Image iconImage;
    public Image effectBGImage;
    public Sprite[] effectTierBG = new Sprite[0];
    public float destroyTime = 4;

    private void Update()
    {
        destroyTime -= Time.deltaTime;
        if(destroyTime <= 0)
        {
            Destroy(gameObject);
        }
    }

    public void Initialize(UnitAvatar avatar, string categoryName, int effectCount)
    {
        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(categoryName);
        // The category is dereferenced without a null check, so categoryName must match an
        // existing category.
        iconImage.sprite = entity.categoryIcon;

        if (!entity.enableSound.IsNull)
        {
            RuntimeManager.PlayOneShot(entity.enableSound);
        }

        if (entity.comboEffectPrefab.TryGetComponent(out ComboEffectBase baseObject))
        {
            // The effect data is keyed by threshold count. Effect text is set only on an exact key
            // match; otherwise it keeps the prefab's text.
            var effectData = baseObject.BuildEffectData(avatar);
            List<int> effectKeys = new();
            foreach (var effect in effectData)
            {
                if (effect.Key == effectCount)
                {
                    effectText.text = string.Join(", ", effect.Value).TrimEnd();
                }

                effectKeys.Add(effect.Key);
            }

            // The tier is the number of thresholds at or below effectCount. Example: keys 2, 4, 6
            // and count 5 give tier 2, which selects background index 1 and the colour for case 2.
            effectKeys.Sort();
            int effectSortIndex = 0;
            foreach (int effectKey in effectKeys)
            {
                if (effectCount < effectKey)
                {
                    break;
                }
                effectSortIndex++;
            }

            effectBGImage.sprite = effectTierBG.SafeRandomAccess(effectSortIndex - 1);

            // Tier 0 is grey and tiers 1–5 use the rarity-style colours. Above 5 no tag is added,
            // so the footer is dropped as well.
            string countColorTagHeader = effectSortIndex switch
            {
                0 => "<color=grey>",
                1 => $"<color={BratavexUtility.ToHex(ItemDatabase.CommonColor)}>",
                2 => "<color=#99FFBD>",
                3 => $"<color={BratavexUtility.ToHex(ItemDatabase.UncommonColor)}>",
                4 => $"<color={BratavexUtility.ToHex(ItemDatabase.RareColor)}>",
                5 => $"<color={BratavexUtility.ToHex(ItemDatabase.LegendColor)}>",
                _ => "",
            };
            string countColorTagFooter = string.IsNullOrEmpty(countColorTagHeader) ? "" : "</color>";
            categoryNameText.text = $"{countColorTagHeader}{entity.categoryName} ({effectCount}){countColorTagFooter}";
        }
        else
        {
            // Without a ComboEffectBase, the row shows only the plain name and count, and the
            // background and effect text are cleared.
            categoryNameText.text = entity.categoryName.ToString() + $" ({effectCount})";
            effectBGImage.sprite = null;
            effectText.text = "";
        }
    }
}
