/*
 * Shows the connected player's character sheet: name, level, stat values, stat categories, weapon
 * icon, miracle buttons and a few conditional buttons. Connect must run before the panel opens,
 * because it caches the player's components and OnOpened dereferences them. Connect also
 * subscribes Refresh to stat, move-speed, weapon and rename events, and Disconnect removes the
 * same handlers. OnOpened builds the whole view and ends on tab 0. Refresh repeats only the stat
 * and category pass, and only while the panel is open.
 */
using FMODUnity;
using Mirror;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_StatsPanel : UIBase, IUIPlayerSettable {
    public GameObject eaButton;
    
    [Header("Character Status")]
    public TextMeshProUGUI characterNameText;
    public TextMeshProUGUI levelText;
    public UI_StatusTooltipOpener[] statElements = new UI_StatusTooltipOpener[0];
    public UI_StatsCategory[] categories = new UI_StatsCategory[0];
    public UI_StatsCategory[] conditionalCategories = new UI_StatsCategory[0];
    public UI_StatsWeaponCategory[] weaponCategories = new UI_StatsWeaponCategory[0];
    public UI_Tab tab;

    [Header("Miracle")]
    public UI_MiracleButton miracleButtonPrefab;
    public Transform miracleContentsZone;
    /// <summary>
    /// Buttons this panel instantiated and owns. They are destroyed and rebuilt on every open and
    /// destroyed on close.
    /// </summary>
    private List<UI_MiracleButton> generatedMiracleButtons = new List<UI_MiracleButton>();

    [Header("FruitSkewer")]
    public GameObject fruitSkewerButton;
    public Sprite emptySlotSprite;
    public Sprite disableSlotSprite;
    public Image[] equipSlotImages = new Image[4];

    [Header("Weapon")]
    public UI_WeaponIcon weaponIcon;

    [Header("EXP")]
    public UI_EXPButton expBar;

    private UnitAvatar playerAvatar;
    private PlayerSpawner playerSpawner;
    private LevelController levelController;
    private MiracleController miracleController;
    private WeaponControllerSimple weaponController;
    private SkillController skillController;
    private AvatarStatsHooker hooker;

    [Header("Rename")]
    public UI_RenameButton renameButton;

    [Header("Deal Stats")]
    public GameObject dealStatsButton;

    /// <summary>
    /// Hides the deal-stats button while the character status panel is open in an inventory mode
    /// other than 0, and shows it otherwise. SetActive is called only when the state actually
    /// changes. The button is left alone when there is no UIManager or no status panel.
    /// </summary>
    private void Update() {
        if (dealStatsButton && UIManager.Instance) {
            var characterStatusPanel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
            if (characterStatusPanel) {
                bool showButton = true;
                if (characterStatusPanel.IsOpened && characterStatusPanel.InventoryMode != 0) {
                    showButton = false;
                }
                if (dealStatsButton.activeSelf != showButton) {
                    dealStatsButton.SetActive(showButton);
                }
            }
        }
    }

    /// <summary>
    /// The player object must carry a UnitAvatar, because its events are subscribed without a null
    /// check. Weapon hooks are attached only when a WeaponControllerSimple is present.
    /// </summary>
    public void Connect(GameObject playerObject) {
        playerSpawner = playerObject.GetComponent<PlayerSpawner>();

        playerAvatar = playerObject.GetComponent<UnitAvatar>();
        playerAvatar.customStats.OnChange += Refresh;
        playerAvatar.calculatedBonusStats.OnChange += Refresh;
        playerAvatar.OnMoveSpeedValueChangedClientside += Refresh_MoveSpeed;

        levelController = playerObject.GetComponent<LevelController>();
        expBar.levelController = levelController;

        miracleController = playerObject.GetComponent<MiracleController>();

        weaponController = playerObject.GetComponent<WeaponControllerSimple>();
        if (weaponController) {
            weaponController.OnWeaponEquippeedClientside += OnWeaponUpdated;

            // The icon shows the currently equipped weapon right away; later changes arrive
            // through OnWeaponUpdated.
            weaponIcon.SetWeapon(weaponController.currentWeapon);
        
            weaponIcon.OnSelected += OpenWeaponTooltip;
            weaponIcon.OnDeselected += CloseWeaponTooltip;
        }

        skillController = playerObject.GetComponent<SkillController>();

        hooker = playerObject.GetComponent<AvatarStatsHooker>();
        // SetAvatar also refreshes each element, so values are filled in as soon as the player
        // connects.
        foreach (var statElement in statElements) {
            statElement.SetAvatar(hooker);
        }

        renameButton.renameCallback += Refresh_Rename;
    }

    private void Refresh_Rename(string name) {
        characterNameText.text = name;
    }

    /// <summary>
    /// Must follow Connect, because playerAvatar is dereferenced directly. Removing the weapon-icon
    /// handlers when none were added is harmless, since removing an unsubscribed delegate does
    /// nothing in C#.
    /// </summary>
    public void Disconnect() {
        playerSpawner = null;
        
        playerAvatar.OnMoveSpeedValueChangedClientside -= Refresh_MoveSpeed;
        playerAvatar.customStats.OnChange -= Refresh;
        playerAvatar.calculatedBonusStats.OnChange -= Refresh;

        playerAvatar = null;

        levelController = null;
        expBar.levelController = null;

        skillController = null;

        miracleController = null;

        if (weaponController) {
            weaponController.OnWeaponEquippeedClientside -= OnWeaponUpdated;
            weaponController = null;
        }

        weaponIcon.OnSelected -= OpenWeaponTooltip;
        weaponIcon.OnDeselected -= CloseWeaponTooltip;

        renameButton.renameCallback -= Refresh_Rename;
    }
    public override void OnOpened()
    {
        base.OnOpened();

        foreach (var statElement in statElements) {
            statElement.UpdateStats();
        }

        // A level of 5 shows as "LV 5".
        levelText.text = $"LV {levelController.currentLevel}";
        characterNameText.text = playerAvatar.Name;

        // Fixed categories are shown only when the hooker reports that category name.
        foreach (var category in categories) {
            if (hooker.HasCategory(category.categoryName)) {
                category.gameObject.SetActive(true);
                category.UpdateStats(hooker);
            }
            else {
                category.gameObject.SetActive(false);
            }
        }

        foreach (var category in weaponCategories) {
            // A weapon category is shown only when the equipped weapon's type equals its
            // relatedWeapon. With no controller or no weapon, every weapon category is hidden.
            if (weaponController && weaponController.currentWeapon && weaponController.currentWeapon.weaponType == category.relatedWeapon) {
                category.gameObject.SetActive(true);
                category.UpdateStats(hooker, weaponController);
            }
            else {
                category.gameObject.SetActive(false);
            }
        }

        // Children are updated first, and the category stays visible only if at least one child
        // HasStat. A category with no children is always hidden.
        foreach (var category in conditionalCategories) {
            category.UpdateStats(hooker);
            bool categoryUpdated = false;

            foreach (var child in category.childs) {
                if (child.HasStat()) {
                    categoryUpdated = true;
                    break;
                }
            }

            category.gameObject.SetActive(categoryUpdated);
        }

        // Old buttons are destroyed before the rebuild, so reopening the panel never duplicates
        // them.
        foreach (var miracleButton in generatedMiracleButtons) {
            Destroy(miracleButton.gameObject);
        }
        generatedMiracleButtons.Clear();

        // Empty miracle slots are skipped.
        foreach (var miracle in miracleController.miracles) {
            if (miracle) {
                var generatedButton = Instantiate(miracleButtonPrefab, miracleContentsZone);
                generatedButton.Initialize(miracle);
                generatedMiracleButtons.Add(generatedButton);
            }
        }

        if (fruitSkewerButton) {
            // The tutorial condition holds when a save exists and its "FruitSkewerTutorial" flag
            // reads false. The button shows if that holds or if the avatar has at least one
            // fruit-skewer bonus.
            bool fruitTutorial = SaveManager.Current != null && !SaveManager.Current.GetBool("FruitSkewerTutorial", true);

            bool getFruits = false;
            if (playerAvatar is PlayerAvatar playerAvatar_p) {
                getFruits = playerAvatar_p.localDataStorage != null && playerAvatar_p.localDataStorage.fruitSkewerBonus.Count > 0;
            }
            fruitSkewerButton.SetActive(fruitTutorial | getFruits);
        }

        if (eaButton) {
            // Shown only when a PlayerSpawner was found and flags the player as an EA player.
            eaButton.SetActive(playerSpawner && playerSpawner.isEAPlayer);
        }

        // Resets to the first tab and takes that tab's default selectable for navigation.
        SelectTab(0);
    }

    public override void OnClosed()
    {
        base.OnClosed();

        foreach (var miracleButton in generatedMiracleButtons) {
            Destroy(miracleButton.gameObject);
        }
        generatedMiracleButtons.Clear();
    }

    public void SelectTab(int idx) {
        tab.SelectTab(idx, out var defaultSelectable_out);
        defaultSelectable = defaultSelectable_out;
    }

    /// <summary>
    /// Adapters for the dictionary-change and move-speed event signatures; their arguments are
    /// ignored and every event triggers a full Refresh.
    /// </summary>
    private void Refresh(SyncIDictionary<string, int>.Operation op, string key, int item) {
        Refresh();
    }

    private void Refresh_MoveSpeed(float moveSpeed) {
        Refresh();
    }

    /// <summary>
    /// Does nothing while closed, since OnOpened rebuilds everything on the next open. Level, name
    /// and miracle buttons are not refreshed here.
    /// </summary>
    private void Refresh() {
        if (!IsOpened) return;

        foreach (var statElement in statElements) {
            statElement.UpdateStats();
        }
        
        foreach (var category in categories) {
            if (hooker.HasCategory(category.categoryName)) {
                category.gameObject.SetActive(true);
                category.UpdateStats(hooker);
            }
            else {
                category.gameObject.SetActive(false);
            }
        }

        foreach (var category in weaponCategories) {
            if (weaponController && weaponController.currentWeapon && weaponController.currentWeapon.weaponType == category.relatedWeapon) {
                category.gameObject.SetActive(true);
                category.UpdateStats(hooker, weaponController);
            }
            else {
                category.gameObject.SetActive(false);
            }
        }

        foreach (var category in conditionalCategories) {
            category.UpdateStats(hooker);
            bool categoryUpdated = false;

            foreach (var child in category.childs) {
                if (child.HasStat()) {
                    categoryUpdated = true;
                    break;
                }
            }

            category.gameObject.SetActive(categoryUpdated);
        }
    }

    private void OnWeaponUpdated(WeaponSimple weapon) {
        weaponIcon.SetWeapon(weapon);
    }

    private void OpenWeaponTooltip(UI_WeaponIcon target) {
        if (target.Weapon && target.Weapon) {
            // The tooltip is anchored to the icon's rect with an offset of half its size.
            UIManager.Instance.GetElement<UI_WeaponTooltip>().Open(target, weaponIcon.rectTransform, weaponIcon.rectTransform.sizeDelta * 0.5f, target.Weapon);
        }
    }

    private void CloseWeaponTooltip(UI_WeaponIcon target) {
        // Closing only clears the icon's Showing flag.
        target.Showing = false;
    }
}
