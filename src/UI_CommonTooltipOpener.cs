/*
 * Opens the shared UI_CommonTooltip when this element gains selection, passing a TooltipObject
 * built from the localized name and context. Showing is cleared on deselect or disable. The
 * tooltip data is built in Awake, so UpdateTooltipData must be called after replacing tooltipName
 * or tooltipContext, or after changing parseKeyword.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_CommonTooltipOpener : UIBase, IUITooltipOpener, ISelectHandler, IDeselectHandler
{
    public LocalizedString tooltipName = new("");
    public LocalizedString tooltipContext = new("");
    public Vector2 offset = Vector2.zero;
    private TooltipObject tooltip;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }
    public bool parseKeyword;

    protected override void Awake()
    {
        base.Awake();
        // Captures parseKeyword and the current LocalizedString references; later edits to these
        // fields are not seen until the object is rebuilt.
        tooltip = new(parseKeyword, tooltipName, tooltipContext);
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    public void UpdateTooltipData()
    {
        tooltip = new(parseKeyword, tooltipName, tooltipContext);
    }

    public void OnSelect(BaseEventData eventData)
    {
        // The tooltip is anchored to this element's RectTransform, shifted by offset.
        UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, rectTransform, offset, tooltip);
    }

    private class TooltipObject : ITooltip
    {
        LocalizedString name, context;
        bool parseKeyword;
        /// <summary>
        /// With parseKeyword, the text is converted each time it is read, and UI_CommonTooltip.Open
        /// runs Convert again on the result.
        /// </summary>
        public string Name => parseKeyword ? KeywordDatabase.Convert(name.ToString()) : name.ToString();
        public string Context => parseKeyword ? KeywordDatabase.Convert(context.ToString()) : context.ToString();

        public TooltipObject(bool parseKeyword, LocalizedString name, LocalizedString context)
        {
            this.name = name;
            this.context = context;
            this.parseKeyword = parseKeyword;
        }
    }
}
