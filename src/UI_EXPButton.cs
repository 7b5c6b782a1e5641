using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The experience bar of the stats panel: level, progress to the next level and the stat points
/// waiting to be taken. Selecting it shows the experience tooltip; clicking it opens the next
/// level-up reward when one is waiting.
/// </summary>
public class UI_EXPButton : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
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

    public Image expFillImage;
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI expText;
    public GameObject statPointNotice;
    public Button button;

    /// <summary>
    /// Set by the stats panel while a player is connected.
    /// </summary>
    [HideInInspector]
    public LevelController levelController;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    private void Awake()
    {
        if (!button)
        {
            button = GetComponent<Button>();
        }

        if (button)
        {
            button.onClick.AddListener(OpenLevelUp);
        }
    }

    private void Update()
    {
        if (!levelController)
        {
            return;
        }

        if (expFillImage)
        {
            expFillImage.fillAmount = levelController.Ratio;
        }

        if (levelText)
        {
            levelText.text = levelController.currentLevel.ToString();
        }

        if (expText)
        {
            int level = levelController.currentLevel;
            expText.text = level >= LevelController.ExpTableByLevel.Length
                ? "MAX LV"
                : $"{levelController.currentExp} / {LevelController.ExpTableByLevel[level]}";
        }

        if (statPointNotice)
        {
            statPointNotice.SetActive(levelController.AvailableStatPoint > 0);
        }
    }

    public void OpenLevelUp()
    {
        if (levelController && levelController.AvailableStatPoint > 0)
        {
            levelController.Open();
        }
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (levelController && UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, rectTransform, rectTransform.sizeDelta * 0.5f, levelController);
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }
}
