using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// One main attribute of the local player (a custom stat) with its value, kept up to date while
/// shown: the value is written again whenever the player's custom stats change.
/// </summary>
public class UI_MainAttributeElement : MonoBehaviour
{
    public ECustomStat stat = ECustomStat.AP;
    public TextMeshProUGUI valueText;

    protected UnitAvatar avatar;

    protected virtual void OnEnable()
    {
        avatar = GameCamera.Instance ? GameCamera.Instance.Observer : null;
        if (avatar)
        {
            avatar.customStats.OnChange += HandleCustomStatChanged;
        }

        OnStatUpdated();
    }

    protected virtual void OnDisable()
    {
        if (avatar)
        {
            avatar.customStats.OnChange -= HandleCustomStatChanged;
        }

        avatar = null;
    }

    private void HandleCustomStatChanged(SyncIDictionary<string, int>.Operation op, string key, int value)
    {
        OnStatUpdated();
    }

    public virtual void OnStatUpdated()
    {
        if (valueText)
        {
            valueText.text = avatar ? avatar.GetCustomStat(stat).ToString() : "";
        }
    }
}
