using Mirror;

public partial class UI_HUDQuestViewer
{
    /// <summary>
    /// The "HideQuestViewer" savable parameter hides the main quest box; any change to the
    /// parameters re-reads it and refreshes the box.
    /// </summary>
    private void HandleSavableParametersChanged(SyncList<string>.Operation op, int itemIndex, string oldItem, string newItem)
    {
        if (!playerAvatar) return;

        hideQuestViewer = playerAvatar.savableParameters.Contains("HideQuestViewer");

        RefreshMainQuestElementActive();
        UpdateQuest();
    }
}
