/*
 * Names a group of stat-tooltip openers and hands each child the same stats hooker through
 * SetAvatar, which also refreshes that child's text.
 */
using UnityEngine;

public class UI_StatsCategory : MonoBehaviour {
    public string categoryName = "";
    public UI_StatusTooltipOpener[] childs = new UI_StatusTooltipOpener[0];

    public void UpdateStats(AvatarStatsHooker hooker) {
        foreach (UI_StatusTooltipOpener child in childs) {
            child.SetAvatar(hooker);
        }
    }
}
