/*
 * Lists the miracles offered to the player as UI_MiracleElement instances and manages the reroll
 * button. Connect caches the PlayerAvatar and subscribes to its reroll dice changes, which keep
 * the button's label and interactability current. OnOpened refreshes them once, so Connect must
 * come before opening. SetController rebuilds the list on each call, and RequestReroll forwards to
 * the stored selector.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MiraclePanel : UIBase, IUIPlayerSettable
{
    [Header("UI Element")] 
    public UI_MiracleElement prefab;
    public RectTransform iconZone;

    [Header("Miracle Obj")] 
    private MiracleController miracleController;
    private MiracleSelector2 miracleSelector;
    List<UI_MiracleElement> icons = new List<UI_MiracleElement>();

    [Header("Miracle Tutorial")]
    public RectTransform miracleTutorialImagePrefab;
    public RectTransform miracleTutorialTextPrefab;
    public LocalizedString miracleTutorialTitle = new LocalizedString();
    [Header("Miracle Reroll")]
    public GameObject rerollButton;
    UI_BratavexButton button;
    public TextMeshProUGUI rerollButtonText;
    public LocalizedString rerollString = new LocalizedString("UI_SephiritePanel_RerollGuide");
    private PlayerAvatar playerAvatar;

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerAvatar.OnRerollDiceValueChangedClientside += UpdateRerollText;

        button = rerollButton.GetComponent<UI_BratavexButton>();
    }

    public void Disconnect()
    {
        // Unsubscribes before dropping the reference, so the avatar no longer calls into this
        // panel.
        playerAvatar.OnRerollDiceValueChangedClientside -= UpdateRerollText;
        playerAvatar = null;
    }

    public override void OnOpened()
    {
        base.OnOpened();
        UpdateRerollText(playerAvatar.rerollDice);
    }

    public void SetController(MiracleController miracleController, MiracleMetadata[] miracles, MiracleSelector2 miracleSelector)
    {
        // Elements from the previous offer are destroyed before the new ones are created.
        foreach (var icon in icons)
        {
            UnityEngine.Object.Destroy(icon.gameObject);
        }
        icons.Clear();

        this.miracleController = miracleController;
        this.miracleSelector = miracleSelector;
        if (miracles != null)
        {
            foreach (var miracle in miracles)
            {
                // An exception for one entry is swallowed so the remaining entries are still
                // built; that entry is not added to icons.
                try
                {
                    var miracleIcon = UnityEngine.Object.Instantiate(prefab, iconZone);

                    miracleIcon.SetMiracle(miracleSelector, miracleController, miracle, miracle.instanceID);
                    icons.Add(miracleIcon);
                }
                catch
                {

                }
            }
        }

        // The first element's button becomes the default selection and is selected right away.
        if (icons.Count > 0)
        {
            defaultSelectable = icons[0].button.gameObject;
            DoControlSelection(defaultSelectable);
        }

        var player = (miracleController.UnitAvatar as PlayerAvatar);
        rerollButton.SetActive(player.maxRerollDice > 0 || player.rerollDice > 0);
    }

    /// <summary>
    /// The button is interactable only with at least one die, and the label receives diceCount for
    /// its REROLL key.
    /// </summary>
    private void UpdateRerollText(int diceCount)
    {
        if(diceCount > 0)
        {
            button.interactable = true;
        }
        else
        {
            button.interactable = false;
        }
        rerollButtonText.text = Loc.Convert(rerollString.ToString(), "REROLL", diceCount.ToString()); ;
    }

    public void RequestReroll()
    {
        miracleSelector.RequestReroll(miracleController);
    }
}
