/*
 * Shows one item on a world stand, floats its icon and gives it to the current player on
 * interaction. A stand whose once-per-run switch is already set starts empty. Picking up the item
 * adds it to the player's inventory with a seeded instance ID, plays the effects, clears the stand
 * and sets that switch. Highlighting opens an item tooltip anchored above the stand. Export/Import
 * save and restore only the displayed item's id.
 */
using System.Xml.Linq;
using FMODUnity;
using UnityEngine;

public class ItemDisplayStand : Interactable, IXml, IRandomID, IUITooltipOpener
{
    public bool useItemIcon = true;
    public bool iconFloating = true;
    public SpriteRenderer displayedItemRenderer;
    /// <summary>
    /// Phase of the floating sine wave, advanced at 2 radians per second.
    /// </summary>
    private float radiusForFloating = 0f;

    public ItemEntity item;
    public GameObject acquireFxPrefab;
    public StudioEventEmitter acquireSoundEvent;

    /// <summary>
    /// Stays -1 if SetRandomID is never called, and that value then seeds the pickup's instance ID.
    /// </summary>
    public int RandomID { get; private set; } = -1;
    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    // 유물이 루팅되었을 때 저장해둘 스위치
    // 이미 유물을 획득했다면 유물은 더 이상 등장하지 않음
    // 모드를 구현하는 다른 개발자도 활용할 수 있도록 public 으로 접근 가능하도록 한다.
    public string oncePerRunSwitchName = "";

    void Start()
    {
        // 아이템 기본 설정
        if (!string.IsNullOrEmpty(oncePerRunSwitchName) && SwitchManager.GetSwitch(oncePerRunSwitchName))
        {
            // 이미 획득했다면 등장시키지 않음.
            SetItem(null);
        }
        else
        {
            SetItem(item);
        }
    }

    private void OnDisable()
    {
        Showing = false;
    }

    void Update()
    {
        if (iconFloating)
        {
            var pos = displayedItemRenderer.transform.localPosition;
            radiusForFloating += Time.deltaTime * 2f;
            // Eases y toward a target that swings between 0.625 and 0.875. For example, y 0.5 with
            // target 0.75 and a 0.1 s frame moves by 0.05, to 0.55. This also runs while no item
            // is shown.
            var delta = ((0.75f + Mathf.Sin(radiusForFloating) * 0.125f) - pos.y) * 2f * Time.deltaTime;
            pos.y += delta;
            displayedItemRenderer.transform.localPosition = pos;
        }
    }

    public override bool IsInteractable(GameObject actor)
    {
        // A stand with no item cannot be interacted with.
        return base.IsInteractable(actor) && item;
    }

    public override void Interactive(GameObject actor)
    {
        base.Interactive(actor);

        if (item == null)
        {
            return;
        }

        // Only the current player's own actor can take the item, so interaction from other actors
        // does nothing past the base call.
        if (actor.gameObject == CombatManager.Instance.CurrentPlayer.gameObject)
        {
            var player = actor.GetComponent<UnitAvatar>();

            // With no free slot for this item's type, nothing happens and the item stays on the
            // stand.
            if (player.Inventory.GetEmptySlotCount(item.type) <= 0)
            {
                return;
            }

            var rand = new System.Random(RandomID);

            player.Inventory.AddItem(new ItemMetadata(rand.Next(), item.id, 1), 0);

            if (acquireFxPrefab)
            {
                // The effect is raised to the icon's current floating height, which is why it is
                // spawned before SetItem clears the renderer.
                SpriteFx.Pool.Spawn(acquireFxPrefab, this.transform.position, null).SetBodyYPos(displayedItemRenderer.transform.localPosition.y);
            }

            if (acquireSoundEvent)
            {
                acquireSoundEvent.Play();
            }
            SetItem(null);

            if (!string.IsNullOrEmpty(oncePerRunSwitchName))
            {
                SwitchManager.SetSwitch(oncePerRunSwitchName, true);
            }
        }
    }

    public override void InteractionHighlighted()
    {
        base.InteractionHighlighted();
        UIManager.Instance.GetElement<UI_ItemTooltip>().Open(this, null, Vector2.zero, item);
        UIManager.Instance.GetElement<UI_ItemTooltip>().ActivateInteractionGuide();
        // Anchors the tooltip one unit above the stand's Height, bottom-centre aligned.
        UIManager.Instance.GetElement<UI_ItemTooltip>().AttachToWorldTarget(this.transform, new Vector2(0.5F, 0F), new Vector3(0f, this.Height + 1f));
    }

    public override void InteractionDisabled()
    {
        base.InteractionDisabled();
        this.Showing = false;
    }

    public XElement Export()
    {
        var displayItemElement = new XElement("itemDisplayStand");

        // An empty stand exports no itemID child, and Import then clears the stand.
        if (item)
        {
            var itemIDElement = new XElement("itemID");
            itemIDElement.Value = item.id.ToString();
            displayItemElement.Add(itemIDElement);
        }

        return displayItemElement;
    }

    public void Import(XElement element)
    {
        var itemIDElement = element.Element("itemDisplayStand").Element("itemID");

        if (itemIDElement != null)
        {
            // An id not found in the database yields null and also empties the stand. A
            // non-numeric value makes int.Parse throw.
            SetItem(ItemDatabase.FindItemById(int.Parse(itemIDElement.Value)));
        }
        else
        {
            SetItem(null);
        }
    }

    public void SetItem(ItemEntity item)
    {
        this.item = item;
        // The renderer is shown only while an item is set. With useItemIcon off, it keeps whatever
        // sprite it already had.
        displayedItemRenderer.gameObject.SetActive(item);

        if (item && useItemIcon)
        {
            displayedItemRenderer.sprite = item.Icon;
        }
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }
}
