using UnityEngine;

/// <summary>
/// A piece of lore: what a dialog prop says or shows, and its journal entry. The player's progress
/// is kept in the profile: "DialogProp_&lt;key&gt;_Viewed" once seen (listed in the journal) and
/// "DialogProp_&lt;key&gt;_Read" once opened in the journal.
/// </summary>
[CreateAssetMenu(fileName = "LoreEntity", menuName = "Lore/Lore")]
public class LoreEntity : ScriptableObject
{
    public string key = "";
    public ELoreType type = ELoreType.Monologue;
    public ELoreDisplayType displayType = ELoreDisplayType.Text;
    // Key of a LoreCategoryEntity; empty files it under "Etc".
    public string category = "";
    // Dialog props of one group show only one of their lore at a time.
    public string dialogPropGroupName = "";
    // Shown by props only once this destiny switch is on; empty means always.
    public string requiredDestinySwitch = "";

    [Header("Dialog Prop")]
    public LocalizedString dialogPropDescription = new LocalizedString();
    public GameObject imagePrefab;

    [Header("Journal")]
    public bool showJournalPanel = true;
    public LocalizedString journalTitle = new LocalizedString();
    // Empty uses the dialog prop text.
    public LocalizedString journalDescription = new LocalizedString();
    public GameObject journalImagePrefab;

    private string ViewedKey => $"DialogProp_{key}_Viewed";
    private string ReadKey => $"DialogProp_{key}_Read";

    public bool CanBeViewed()
    {
        return string.IsNullOrWhiteSpace(requiredDestinySwitch) || SwitchManager.GetDestinySwitch(requiredDestinySwitch, false);
    }

    public string GetDialogPropDescription()
    {
        return dialogPropDescription.ToString();
    }

    public string GetJournalDescription()
    {
        if (journalDescription == null || string.IsNullOrEmpty(journalDescription.key))
        {
            return GetDialogPropDescription();
        }
        return journalDescription.ToString();
    }

    public bool IsViewed()
    {
        return SaveManager.Current != null && SaveManager.Current.GetBool(ViewedKey, false);
    }

    /// <summary>
    /// Records the lore as seen; true when it was not seen before.
    /// </summary>
    public bool MarkAsViewed()
    {
        if (SaveManager.Current == null || IsViewed())
        {
            return false;
        }
        SaveManager.Current.SetBool(ViewedKey, true);
        return true;
    }

    public bool IsRead()
    {
        return SaveManager.Current != null && SaveManager.Current.GetBool(ReadKey, false);
    }

    public void MarkAsRead()
    {
        if (SaveManager.Current != null)
        {
            SaveManager.Current.SetBool(ReadKey, true);
        }
    }
}
