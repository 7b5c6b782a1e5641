using UnityEngine;

/// <summary>
/// One reward of a quest in the quest panels: an item reward shows as an item icon with its
/// tooltip.
/// </summary>
public class UI_QuestRewardIcon : MonoBehaviour
{
    public UI_ItemIcon itemIcon;

    public QuestReward Reward { get; private set; }

    public void Initialize(QuestReward reward)
    {
        Reward = reward;
        if (!itemIcon)
        {
            itemIcon = GetComponentInChildren<UI_ItemIcon>(true);
        }

        bool hasItem = reward != null && reward.type == QuestRewardType.Item && reward.itemValue;
        if (itemIcon)
        {
            itemIcon.gameObject.SetActive(hasItem);
            if (hasItem)
            {
                itemIcon.showCategory = true;
                itemIcon.SetItem(new ItemMetadata(-1, reward.itemValue.id, 1));
            }
        }
    }
}
