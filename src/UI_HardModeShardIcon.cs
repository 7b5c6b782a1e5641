/*
 * Shows one hard-mode shard as a button. Set must be called once after the icon is created: it
 * binds the shard, the click callback and the owning panel, picks sprites by shard type, spawns
 * one level pip per possible level and draws the current level. Hovering, selecting and clicking
 * the button all report the shard through the callback. Releasing the left or right pointer button
 * asks the panel to change the level by +1 or -1, and UpdateDisplayLevel redraws from the saved
 * level.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_HardModeShardIcon : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerUpHandler, IDragHandler, ISelectHandler
{
    public UI_BratavexButton shardButton;
    public TMPGlitchEffect shardNameGlitchEffect;
    public TextMeshProUGUI shardNameText;
    public AutoScrollRect autoScrollRect;
    public TextMeshProUGUI displayLevelText;
    public LocalizedString displayLevelString = new LocalizedString("");

    public Image backgroundImage;

    /// <summary>
    /// Index 0 is the normal background. Index 1 is used for both the pressed and selected sprite
    /// states.
    /// </summary>
    public Sprite[] demonSprites = new Sprite[2];
    public Sprite[] worldSprites = new Sprite[2];
    public Sprite[] planSprites = new Sprite[2];
    public Sprite[] templeSprites = new Sprite[2];

    /// <summary>
    /// Indexed by the shard type cast to int. Child 0 of each clone is the mark that is switched on
    /// for reached levels.
    /// </summary>
    public GameObject[] levelIconOrigins;
    public Transform levelIconParent;
    private List<GameObject> levelIcons = new List<GameObject>();

    private HardModeShardEntity shard;
    private System.Action<HardModeShardEntity> onClick;

    private UI_HardModePanel hardModePanel;


    public void OnSelect(BaseEventData eventData)
    {
        onClick?.Invoke(shard);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        onClick?.Invoke(shard);
        // Starts scrolling the name while the pointer is over the icon. OnPointerExit stops it.
        autoScrollRect.StartAutoScroll(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        autoScrollRect.StopAutoScroll(true);
    }

    public void OnPointerUp(PointerEventData eventData)
    {


        // The call passes only the direction of change, +1 for left and -1 for right. Other
        // pointer buttons do nothing.
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            hardModePanel.ChangeShardLevel(1);
            // Left button click logic
        }
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            hardModePanel.ChangeShardLevel(-1);
            // Right button click logic
        }
    }


    /// <summary>
    /// Because this component handles drag, Unity's event system sends drags that begin here to
    /// this empty handler instead of to a drag handler further up, such as an enclosing ScrollRect.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {

    }

    public void Set(HardModeShardEntity shard, System.Action<HardModeShardEntity> onClick, UI_HardModePanel hardModePanel)
    {
        this.hardModePanel = hardModePanel;
        this.shard = shard;
        this.onClick = onClick;
        if (shard.isGlitchedText)
        {
            shardNameGlitchEffect.enabled = true;
        }
        else
        {
            shardNameGlitchEffect.enabled = false;
        }
        SpriteState spriteState = new SpriteState();

        // An unlisted type leaves the background sprite unchanged and applies an empty
        // SpriteState.
        switch (shard.shardType)
        {
            case EHardModeShardType.Demon:
                backgroundImage.sprite = demonSprites[0];
                spriteState.pressedSprite = demonSprites[1];
                spriteState.selectedSprite = demonSprites[1];
                break;
            case EHardModeShardType.World:
                backgroundImage.sprite = worldSprites[0];
                spriteState.pressedSprite = worldSprites[1];
                spriteState.selectedSprite = worldSprites[1];

                break;
            case EHardModeShardType.Plan:
                backgroundImage.sprite = planSprites[0];
                spriteState.pressedSprite = planSprites[1];
                spriteState.selectedSprite = planSprites[1];

                break;
            case EHardModeShardType.Temple:
                backgroundImage.sprite = templeSprites[0];
                spriteState.pressedSprite = templeSprites[1];
                spriteState.selectedSprite = templeSprites[1];

                break;
            default:
                break;
        }
        // These sprites show only if the button's transition mode is SpriteSwap.
        shardButton.spriteState = spriteState;

        // Creates one pip per level up to shardMaxLevel. UpdateDisplayLevel indexes these clones
        // by level, so each level needs a pip.
        for (int i = 0; i < shard.shardMaxLevel; i++)
        {
            GameObject levelIcon = Instantiate(levelIconOrigins[(int)shard.shardType], levelIconParent);
            levelIcon.SetActive(true);
            levelIcons.Add(levelIcon);
        }

        UpdateDisplayLevel();

        shardButton.onClick.AddListener(() =>
        {
            onClick?.Invoke(shard);
        });
    }

    public void UpdateDisplayLevel()
    {
        shardNameText.text = KeywordDatabase.Convert(shard.aName.ToString());
        shardNameText.color = shard.labelColor;

        int currentLevel = SaveManager.Current.GetInt($"HardModeShard_{shard.shardKey}_Level");
        // The saved level is clamped into 0..shardMaxLevel. For example, a stored 7 with a maximum
        // of 5 is treated as 5.
        currentLevel = Mathf.Clamp(currentLevel, 0, shard.shardMaxLevel);

        int stepIncreaseForThisShard = 0;

        // Fills pips below the current level and sums their per-level increases. For example,
        // level 2 with increases [1,2,3] fills pips 0 and 1 and shows 3 in red. At level 0 the
        // first level's value is shown in gray, so stepIncreasePerLevel needs at least one entry.
        for (int i = 0; i < shard.shardMaxLevel; i++)
        {
            if (i <= currentLevel - 1)
            {
                
                levelIcons[i].transform.GetChild(0).gameObject.SetActive(true);
                stepIncreaseForThisShard += shard.stepIncreasePerLevel[i];
            }
            else
            {
                levelIcons[i].transform.GetChild(0).gameObject.SetActive(false);
            }
        }

        if (stepIncreaseForThisShard > 0)
        {
            displayLevelText.text = stepIncreaseForThisShard.ToString();
            displayLevelText.color = Color.red;
        }
        else
        {
            displayLevelText.text = shard.stepIncreasePerLevel[0].ToString();
            displayLevelText.color = Color.gray;
        }
    }
}
