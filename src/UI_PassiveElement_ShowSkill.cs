/*
 * Opens a tooltip with the perk effect text for one tier (targetLv) of a passive, taken from
 * either a panel row or a preset icon. Deselecting or disabling clears Showing, the flag the
 * IUITooltipOpener interface exposes.
 */
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_PassiveElement_ShowSkill : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    public RectTransform rectTransform;

    /// <summary>
    /// Only 5, 10 and 20 add text; any other value opens the tooltip with an empty body.
    /// </summary>
    public int targetLv = 5;
    
    public UI_PassiveElement passive;
    public UI_PresetPassiveIcon passiveIcon;
    
    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public void OnSelect(BaseEventData eventData)
    {
        // 둘 중 하나만 셋업
        PassiveEntity passiveEntity = null;
        // When both references are set, the panel row wins and the icon's unlock state is never
        // checked.
        if (passive)
        {
            passiveEntity = passive.passiveEntity;
        }
        else if (passiveIcon)
        {
            // A locked preset icon shows no tooltip at all.
            if (!passiveIcon.IsUnlocked)
            {
                return;
            }
            
            passiveEntity = passiveIcon.passiveEntity;
        }

        if (passiveEntity == null)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        
        switch (targetLv)
        {
            case 5:
                var cmp5 = passiveEntity.lv5PerkPrefab.GetComponent<PassiveObjectMetadata>();
                if (cmp5)
                {
                    sb.AppendLine(cmp5.GetEffectString());
                }
                break;
            case 10:
                var cmp10 = passiveEntity.lv10PerkPrefab.GetComponent<PassiveObjectMetadata>();
                if (cmp10)
                {
                    sb.AppendLine(cmp10.GetEffectString());
                }
                break;
            case 20:
                var cmp20 = passiveEntity.lv20PerkPrefab.GetComponent<PassiveObjectMetadata>();
                if (cmp20)
                {
                    sb.AppendLine(cmp20.GetEffectString());
                }
                break;
        }
        
        // Opened with an x offset of 14 and an empty title; the body is not trimmed, so it keeps
        // AppendLine's trailing newline.
        UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, rectTransform, new Vector2(14, 0),
            new SimpleTooltipObject("", sb.ToString()));
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    private void OnDisable()
    {
        Showing = false;
    }
}
