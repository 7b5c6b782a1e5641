/*
 * Builds a negotiation tooltip on selection from the shop's and buyer's Negotiation stats. It
 * shows their difference and the buy and sell ratios that ItemDatabase derives from the two stats.
 * Initialize must supply both units first; until then, selecting shows nothing. Deselecting or
 * disabling only clears Showing.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_NegotiationTooltipOpener : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    public RectTransform rectTransform
    {
        get
        {
            // Looks up the RectTransform on first access and reuses it afterwards.
            if (!_rectTransform)
            {
                _rectTransform = GetComponent<RectTransform>();
            }
            return _rectTransform;
        }
    }

    public bool Showing { get; set; } = false;
    public UI_BaseTooltip LastTooltip { get; set; }

    public LocalizedString negotiationTooltipText = new LocalizedString();
    public Vector2 offset = Vector2.zero;

    UnitAvatar shop;
    UnitAvatar buyer;

    public void Initialize(UnitAvatar shop, UnitAvatar buyer)
    {
        this.shop = shop;
        this.buyer = buyer;
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (shop == null || buyer == null)
        {
            return;
        }

        int shopScore = shop.GetCustomStat(ECustomStat.Negotiation);
        // Example: a shop score of 3 and a buyer score of 5 give a DELTA of 2 in green, and a
        // buyer score of 1 gives -2 in red. Unity's Mathf.Sign returns 1 for zero, so equal scores
        // show 0 in green.
        int buyerScore = buyer.GetCustomStat(ECustomStat.Negotiation) - shopScore;

        float negoRatio = ItemDatabase.GetNegoRatio(shop.GetCustomStat(ECustomStat.Negotiation), buyer.GetCustomStat(ECustomStat.Negotiation));
        float negoSellRatio = ItemDatabase.GetNegoSellRatio(shop.GetCustomStat(ECustomStat.Negotiation), buyer.GetCustomStat(ECustomStat.Negotiation));

        // The ratios are shown as whole percentages, so 0.85 becomes "85%".
        string str = Loc.Convert(negotiationTooltipText.ToString(),
            new Loc.KeywordValue("DELTA", buyerScore.ToString(), Mathf.Sign(buyerScore) > 0 ? Color.green : Color.red),
            new Loc.KeywordValue("BUY", (negoRatio * 100f).ToString("F0") + "%", Color.yellow),
            new Loc.KeywordValue("SELL", (negoSellRatio * 100).ToString("F0") + "%", Color.yellow)
            );
        SimpleTooltipObject tooltipObject = new SimpleTooltipObject("", str);

        UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, rectTransform, offset, tooltipObject);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }
}
