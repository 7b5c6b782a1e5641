/*
 * Talent panel that lists passive rows, shows the unspent points and saves allocations. Connect
 * hooks the avatar's passiveStats change callback and perk-activation event, and Disconnect
 * removes them; CreateUI reads playerAvatar, so Connect must come before the panel opens. OnOpened
 * may queue the one-time tutorial and rebuilds every row through CreateUI. OnClosed saves the
 * avatar's passive stats unless the dungeon flag is set, and resetting points is blocked inside a
 * dungeon except in test mode.
 */
using TMPro;
using Mirror;
using UnityEngine;
using System.Linq;
using System.Collections;
using UnityEngine.Rendering;
using FMODUnity;
using System.Collections.Generic;

public partial class UI_PassivePanel : UIBase, IUIPlayerSettable
{
    public RectTransform contentsZone;
    public UI_PassiveElement prefab;
    public TextMeshProUGUI pointText;

    private PlayerAvatar playerAvatar;

    /// <summary>
    /// Keyed by passive id; it holds only the rows made by the latest CreateUI.
    /// </summary>
    public Dictionary<ulong, UI_PassiveElement> icons = new Dictionary<ulong, UI_PassiveElement>();

    [Header("Tutorial")]
    public LocalizedString tutorialTitle = new LocalizedString("UI_PassivePanel_TalentTutorialTitle");
    public RectTransform tutorialImagePrefab;
    public RectTransform tutorialTextPrefab;

    [Header("Dimension Pocket Tutorial")]
    public LocalizedString dimensionPocketTutorialTitle = new LocalizedString("UI_PassivePanel_DimensionPocketTutorialTitle");
    public RectTransform[] dimensionPocketTutorialImagePrefab = new RectTransform[0];
    public RectTransform[] dimensionPocketTutorialTextPrefab = new RectTransform[0];
    
    [Header("System Message")]
    public LocalizedString dimensionPocketDisableWarningString = new LocalizedString("UI_PassivePanel_DimensionPocketDisableWarning");
    public LocalizedString cannotAddPointString = new LocalizedString("UI_PassivePanel_CannotAddPoint");
    
    public FMODUnity.StudioEventEmitter perkUnlockSound;
    
    [HideInInspector]
    public bool ignoreSave = false;

    /// <summary>
    /// Inside a dungeon (flag nonzero) this panel does not mark the player as preparing; a missing
    /// flag counts as being outside.
    /// </summary>
    public override bool MarksPlayerAsPreparing 
    { 
        get
        {
            if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out var value)
                && value != 0)
            {
                return false;
            }

            return true;
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        
        // The default of true shows the tutorial on first open, and OpenTutorial sets the key to
        // false.
        if (SaveManager.Current.GetBool("TalentTutorial2", true))
        {
            StartCoroutine(OpenTutorial());
        }

        CreateUI();
    }
    
    public override void OnClosed()
    {
        base.OnClosed();
        
        // Inside a dungeon nothing is saved, and ignoreSave keeps its value for the next close.
        if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out var value)
            && value != 0)
        {
            return;
        }

        if (playerAvatar)
        {
            playerAvatar.SavePassiveStat(ignoreSave);
        }
            
        ignoreSave = false;
    }
    
    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        // These subscriptions last until Disconnect, which dereferences playerAvatar and therefore
        // needs an earlier Connect.
        playerAvatar.passiveStats.OnChange += HandleCallback;
        playerAvatar.OnPassivePerkActivatedClientside += PlayPassiveUnlockSound;
    }

    public void Disconnect()
    {
        playerAvatar.passiveStats.OnChange -= HandleCallback;
        playerAvatar.OnPassivePerkActivatedClientside -= PlayPassiveUnlockSound;
        playerAvatar = null;
    }
    
    public void ResetPoints()
    {
        // Same gate as UI_PassiveElement.AddPoint, except that test mode is checked first.
        if (!ScreenFader.Instance.IsTestMode && DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out var value)
            && value != 0)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotAddPointString.ToString(), 3f);
            return;
        }

        playerAvatar.CmdResetPassiveStat();
    }
    
    private void CreateUI()
    {
        ClearUI();

        foreach (var entity in PassiveDatabase.GetAll())
        {
            // A passive is listed if it is a default one, if test mode is on, or if its unlock
            // switch is set.
            bool showPassive = entity.isDefault;
            showPassive = showPassive || ScreenFader.Instance.IsTestMode;
            showPassive = showPassive || SwitchManager.GetDestinySwitch($"Passive_{entity.id}_Unlocked", false);
            if (!showPassive)
            {
                continue;
            }

            UI_PassiveElement instance = Instantiate(prefab, contentsZone);
            instance.Initialize(playerAvatar, entity);

            // ClearUI has already emptied icons, so this fires only when the database yields the
            // same id twice; the earlier row is destroyed so that one row per id remains.
            if (icons.ContainsKey(entity.id) && icons[entity.id])
            {
                Destroy(icons[entity.id].gameObject);
            }
            
            icons[entity.id] = instance;
        }

        if (icons.Count > 0)
        {
            // Gamepad focus starts on the row returned first by the dictionary's enumeration.
            var first = icons.First().Value;
            defaultSelectable = first.defaultSelectable;
        }
       
        int usedPoint = 0;
        foreach (var passiveStat in playerAvatar.passiveStats)
        {
            usedPoint += passiveStat.Value;
        }
        
        // Remaining points are maxPassivePoint minus the sum of all allocations; with a maximum of
        // 30 and 4 and 6 spent, it shows 20.
        int leftPoint = playerAvatar.maxPassivePoint - usedPoint;
        pointText.text = leftPoint.ToString();
    }

    private void ClearUI()
    {
        foreach (var iconEntry in icons)
        {
            Destroy(iconEntry.Value.gameObject);
        }
        icons.Clear();
    }
    
    // 지금 사용 안 함
    private void ClearAllPoints()
    {
        foreach (var iconEntry in icons)
        {
            // Shows every row at zero and the whole pool as remaining, without sending anything to
            // the server.
            iconEntry.Value.UpdatePointUI(0);
        }
        
        Debug.Log($"ClearAllPoints: {this.playerAvatar.maxPassivePoint}");
        
        int leftPoint = this.playerAvatar.maxPassivePoint;
        this.pointText.text = leftPoint.ToString();
    }

    private IEnumerator OpenTutorial()
    {
        yield return new WaitForSeconds(0.3f);
        
        // The 0.3 second wait delays the box after opening, and the flag is cleared right after
        // the box is requested.
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(tutorialTitle.ToString(), tutorialImagePrefab, tutorialTextPrefab, null);
        SaveManager.Current.SetBool("TalentTutorial2", false);

        if (!ignoreSave)
        {
            SaveManager.Save(true, false);
        }
    }

    private void PlayPassiveUnlockSound()
    {
        // Exceptions from playback are swallowed so they do not escape into the avatar's perk
        // event invocation.
        try
        {
            if (perkUnlockSound)
            {
                perkUnlockSound.Play();
            }
        }
        catch
        {
        }
    }
}
