/*
 * Draws one row of the hard mode reward list. SetRewardEntity fills in the stage number and reward
 * text, and SetRewardState then picks one of three looks by comparing the stored reward's stage
 * with the given stage. SetRewardEntity must run first, because SetRewardState reads the stored
 * entity.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_HardModeRewardListIcon : MonoBehaviour
{
    public TextMeshProUGUI stepText;
    public TextMeshProUGUI rewardText;

    public Color rewardColor = Color.gray;
    public Color clearRewardColor = Color.blue;
    public Color limitRewardColor = Color.white;

    public GameObject clearStateBackground;
    public GameObject clearStateOverlay;
    public GameObject clearIcon;
    public GameObject limitStateBackground;
    public GameObject preRewardNotice;
    public LocalizedString passivePointText = new LocalizedString("UI_HardModeListIcon_PassivePoint");

    HardModeRewardEntity rewardEntity;
    public HardModeRewardEntity RewardEntity => rewardEntity;

    /// <summary>
    /// Status rewards are stored as "name/value"; when the value is not an integer, rewardText
    /// keeps its earlier text.
    /// </summary>
    public void SetRewardEntity(HardModeRewardEntity entity)
    {
        rewardEntity = entity;

        stepText.text = entity.stage.ToString();
        switch (entity.rewardType)
        {
            case EHardModeRewardType.PassivePoint:
                rewardText.text = KeywordDatabase.Convert(Loc.Convert(passivePointText.ToString(), "POINT", entity.rewardPassivePoint.ToString()), false, false, true);
                break;
            case EHardModeRewardType.StatueInstance:
                var parseResult = entity.status.Split('/');
                if (!int.TryParse(parseResult[1], out int decodeFailSafe))
                {
                    return;
                }

                var statusInstance = StatusDatabase.CreateStatusEntity(parseResult[0], decodeFailSafe);
                rewardText.text = statusInstance.ToString(true, false, false);
                break;
        }
    }
    
    /// <summary>
    /// State 2 is cleared, 1 is the reward at currentStage, and 0 is any other uncleared reward.
    /// Every overlay is reset first so that only the chosen state's objects show.
    /// </summary>
    public void SetRewardState(bool isCleared, int currentStage)
    {
        preRewardNotice.SetActive(false);
        limitStateBackground.SetActive(false);
        clearStateBackground.SetActive(false);
        clearStateOverlay.SetActive(false);
        clearIcon.SetActive(false);

        var state = 0;
        var targetColor = rewardColor;
        if (isCleared)
        {
            state = 2;
            targetColor = clearRewardColor;
        }
        else if (currentStage == rewardEntity.stage)
        {
            state = 1;
            targetColor = limitRewardColor;
        }


        switch (state)
        {
            case 0:
                preRewardNotice.SetActive(true);
                break;
            case 1:
                limitStateBackground.SetActive(true);
                break;
            case 2:
                clearStateBackground.SetActive(true);
                clearStateOverlay.SetActive(true);
                clearIcon.SetActive(true);
                break;
        }

        stepText.color = targetColor;
        rewardText.color = targetColor;
        // Uncleared rows off the current stage hide their reward text and show preRewardNotice
        // instead.
        rewardText.gameObject.SetActive(state != 0);
    }
}
