/*
 * On selection, shows a tooltip with a preset passive icon's stat totals, where each base stat is
 * multiplied by the icon's point count. Nothing opens if no icon is assigned, if the icon is
 * locked, or if it has no points.
 */
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_PassiveIcon_ShowStat : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    public RectTransform rectTransform;
    public UI_PresetPassiveIcon passiveIcon;
    
    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public void OnSelect(BaseEventData eventData)
    {
        PassiveEntity passiveEntity = null;
        // Stays 0 when no icon is assigned; the null entity check below returns first in that
        // case.
        int point = 0;
        if (passiveIcon)
        {
            if (!passiveIcon.IsUnlocked)
            {
                return;
            }
            
            passiveEntity = passiveIcon.passiveEntity;
            point = passiveIcon.Point;
        }

        if (passiveEntity == null)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        // At zero or negative points no tooltip opens. The panel row, by contrast, lists zeroed
        // stats.
        if (point > 0)
        {
            foreach (var item in passiveEntity.addStats)
            {
                var status = StatusDatabase.CreateStatusEntity(item);
                status.SetValue(status.Value * point);

                sb.AppendLine(status.ToString(false, false, true));
            }
            
            UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, rectTransform, new Vector2(14, 0),
                new SimpleTooltipObject("", sb.ToString().Trim()));    
        }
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
