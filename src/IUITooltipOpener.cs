/// <summary>
/// Tooltip opener that tracks whether it is showing and its last tooltip.
/// </summary>
public interface IUITooltipOpener
{
    bool Showing { get; set; }
    UI_BaseTooltip LastTooltip { get; set; }
}
