using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One category of the fruit skewer panel: its fruit, a plus button (a fruit, more drops of the
/// category) and a minus button (an ice fruit, fewer), the picks made so far and a note when the
/// category (or the skewer) is full. The panel locks the buttons that may not add more.
/// Selecting it shows the category's synergy tooltip.
/// </summary>
public class UI_FruitSkewerCategoryIcon : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    public RectTransform rectTransform
    {
        get
        {
            if (!_rectTransform)
            {
                _rectTransform = transform as RectTransform;
            }
            return _rectTransform;
        }
    }

    public Image fruitImage;
    public TextMeshProUGUI nameText;
    public Button plusButton;
    public Button minusButton;
    public TextMeshProUGUI plusCountText;
    public TextMeshProUGUI minusCountText;
    public GameObject limitMessageBox;
    public GameObject sapphireBonusMark;

    public string Category { get; private set; } = "";
    public int PlusCount { get; private set; }
    public int MinusCount { get; private set; }

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    private UI_FruitSkewerPanel panel;

    public void Initialize(UI_FruitSkewerPanel panel, ItemCategoryEntity entity)
    {
        this.panel = panel;
        Category = entity.id;

        if (fruitImage)
        {
            fruitImage.sprite = entity.categoryFruitIcon ? entity.categoryFruitIcon : entity.categoryIcon;
        }

        if (nameText)
        {
            nameText.text = entity.categoryFruitName.ToString();
        }

        if (plusButton)
        {
            plusButton.onClick.RemoveAllListeners();
            plusButton.onClick.AddListener(AddPlus);
        }

        if (minusButton)
        {
            minusButton.onClick.RemoveAllListeners();
            minusButton.onClick.AddListener(AddMinus);
        }

        if (sapphireBonusMark)
        {
            sapphireBonusMark.SetActive(false);
        }

        SetSelectedCount(0, 0);
        SetLimitMessageBox(false);
        UnlockButton();
    }

    public void AddPlus()
    {
        if (panel)
        {
            panel.AddFruit(Category, 1);
            panel.UpdateEffectInfo();
        }
    }

    public void AddMinus()
    {
        if (panel)
        {
            panel.AddFruit(Category, -1);
            panel.UpdateEffectInfo();
        }
    }

    public void ActivateSapphireBonus()
    {
        if (sapphireBonusMark)
        {
            sapphireBonusMark.SetActive(true);
        }
    }

    public void SetSelectedCount(int plus, int minus)
    {
        PlusCount = plus;
        MinusCount = minus;
        if (plusCountText)
        {
            plusCountText.text = plus > 0 ? plus.ToString() : "";
        }

        if (minusCountText)
        {
            minusCountText.text = minus > 0 ? minus.ToString() : "";
        }
    }

    public void SetLimitMessageBox(bool active)
    {
        if (limitMessageBox)
        {
            limitMessageBox.SetActive(active);
        }
    }

    /// <summary>
    /// 0 locks both buttons; 1 locks only the plus button and -1 only the minus button (the other
    /// one can still take a pick back).
    /// </summary>
    public void LockButton(int sign = 0)
    {
        if (plusButton)
        {
            plusButton.interactable = sign < 0;
        }

        if (minusButton)
        {
            minusButton.interactable = sign > 0;
        }
    }

    public void UnlockButton()
    {
        if (plusButton)
        {
            plusButton.interactable = true;
        }

        if (minusButton)
        {
            minusButton.interactable = true;
        }
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(Category);
        if (entity == null || !UIManager.Instance)
        {
            return;
        }

        var data = new SynergyTooltipData()
        {
            itemCategory = entity,
            comboCount = 0,
        };
        var tooltip = UIManager.Instance.GetElement<UI_SynergyTooltip>();
        tooltip.Open(this, rectTransform, rectTransform.sizeDelta * 0.5f, data);
        if (panel && panel.tooltipPosition)
        {
            tooltip.AttachToUITarget(panel.tooltipPosition);
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }
}
