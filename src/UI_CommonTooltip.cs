/*
 * A generic tooltip that shows a title and flavor text, each passed through
 * KeywordDatabase.Convert. Each text object is hidden when its converted text is empty.
 */
using TMPro;
using UnityEngine;

public class UI_CommonTooltip : UI_BaseTooltip
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI flavorText;

    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);
        titleText.text = KeywordDatabase.Convert(data.Name);
        titleText.gameObject.SetActive(titleText.text != "");
        flavorText.text = KeywordDatabase.Convert(data.Context);
        flavorText.gameObject.SetActive(flavorText.text != "");
    }
}
