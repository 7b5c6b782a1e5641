using System;
using UnityEngine;

/// <summary>
/// Picks the title screen's background from the player's progress: of the backgrounds whose
/// destiny switch is on (an empty switch always is), the last one in the list is shown and the
/// others are hidden.
/// </summary>
public class TitleBackgroundChanger : MonoBehaviour
{
    [Serializable]
    public class Background
    {
        public string destinySwitchName = "";
        public GameObject target;
    }

    [Tooltip("진행 순서대로. 스위치가 켜진 것 중 마지막 배경이 보인다.")]
    public Background[] backgrounds = new Background[0];

    /// <summary>
    /// The index shown by the last Refresh; -1 when none.
    /// </summary>
    public int CurrentIndex { get; private set; } = -1;

    public void Refresh()
    {
        CurrentIndex = -1;
        for (int i = 0; i < backgrounds.Length; i++)
        {
            Background background = backgrounds[i];
            if (background == null)
            {
                continue;
            }

            if (string.IsNullOrEmpty(background.destinySwitchName) || SwitchManager.GetDestinySwitch(background.destinySwitchName, false))
            {
                CurrentIndex = i;
            }
        }

        for (int i = 0; i < backgrounds.Length; i++)
        {
            if (backgrounds[i] != null && backgrounds[i].target)
            {
                backgrounds[i].target.SetActive(i == CurrentIndex);
            }
        }
    }
}
