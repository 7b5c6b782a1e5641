using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One fruit on the skewer: a fruit for a plus pick, an ice fruit for a minus pick. Clicking it
/// takes the pick back; an error mark shows a pick that no longer fits on the skewer.
/// </summary>
public class UI_FruitSkewerSelectedIcon : MonoBehaviour
{
    public Image fruitImage;
    public Button button;
    public GameObject errorMark;
    public GameObject sapphireBonusMark;

    public UI_FruitSkewerPanel.FruitData Data { get; private set; }
    public bool IsError { get; private set; }

    private UI_FruitSkewerPanel panel;

    private void Awake()
    {
        if (!button)
        {
            button = GetComponent<Button>();
        }

        if (button)
        {
            button.onClick.AddListener(Remove);
        }
    }

    public void Initialize(UI_FruitSkewerPanel panel, UI_FruitSkewerPanel.FruitData data, bool isError)
    {
        this.panel = panel;
        Data = data;

        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(data.category);
        if (fruitImage && entity != null)
        {
            Sprite sprite = data.value >= 0 ? entity.categoryFruitIcon : entity.categoryIceFruitIcon;
            fruitImage.sprite = sprite ? sprite : entity.categoryIcon;
        }

        if (sapphireBonusMark)
        {
            sapphireBonusMark.SetActive(false);
        }

        SetError(isError);
    }

    public void ActivateSapphireBonus()
    {
        if (sapphireBonusMark)
        {
            sapphireBonusMark.SetActive(true);
        }
    }

    public void SetError(bool isError)
    {
        IsError = isError;
        if (errorMark)
        {
            errorMark.SetActive(isError);
        }
    }

    public void Remove()
    {
        if (panel && Data != null)
        {
            panel.RemoveFruit(Data, true);
            panel.UpdateEffectInfo();
        }
    }
}
