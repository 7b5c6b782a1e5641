using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Announces a level up of the local player: the new level and the stat points waiting, with a
/// button that opens the level-up reward. It closes by itself after a while (other panels can be
/// opened over it meanwhile).
/// </summary>
public class UI_LevelUpPanel : UIBase, IUIPlayerSettable
{
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI statPointText;
    public Button openRewardButton;
    public float displayTime = 3f;

    public int ShownLevel { get; private set; }

    private LevelController levelController;
    private float timer;

    public void Connect(GameObject playerObject)
    {
        levelController = playerObject.GetComponent<LevelController>();
        if (levelController)
        {
            levelController.OnLevelUpForClient += HandleLevelUp;
        }
    }

    public void Disconnect()
    {
        if (levelController)
        {
            levelController.OnLevelUpForClient -= HandleLevelUp;
        }

        levelController = null;
    }

    protected override void Awake()
    {
        base.Awake();
        if (openRewardButton)
        {
            openRewardButton.onClick.AddListener(OpenReward);
        }
    }

    private void HandleLevelUp(int level)
    {
        ShownLevel = level;
        timer = displayTime;
        if (!IsOpened)
        {
            Open();
        }

        UpdateTexts();
    }

    private void UpdateTexts()
    {
        if (levelText)
        {
            levelText.text = $"LV {ShownLevel}";
        }

        int points = levelController ? levelController.AvailableStatPoint : 0;
        if (statPointText)
        {
            statPointText.text = points.ToString();
        }

        if (openRewardButton)
        {
            openRewardButton.interactable = points > 0;
        }
    }

    private void Update()
    {
        timer -= Time.unscaledDeltaTime;
        if (timer <= 0f)
        {
            Close();
        }
    }

    /// <summary>
    /// Opens the waiting level-up reward (the sephirite of the level).
    /// </summary>
    public void OpenReward()
    {
        if (levelController && levelController.AvailableStatPoint > 0)
        {
            Close();
            levelController.Open();
        }
    }
}
