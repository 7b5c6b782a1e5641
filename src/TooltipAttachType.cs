/// <summary>
/// Where a tooltip is anchored: in UI anchored space or in world space.
/// </summary>
public enum TooltipAttachType
{
    UIAnchoredPosition = 0,
    WorldPosition = 1,
}
