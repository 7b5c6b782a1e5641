/*
 * Displays one offered miracle and handles choosing it. SetMiracle stores the controller, metadata
 * and selector, then fills the icon, title, category tags, effect text and item icons from the
 * database prefab. HandleClick later reuses those stored references to check whether the granted
 * items fit the inventory. It then opens a confirmation through UI_MessageBoxHolder whose yes
 * callback adds the miracle, closes the panel, grants the items and notifies the selector.
 * SetMiracle must have stored its references before HandleClick is called.
 */
using Febucci.UI.Core;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MiracleElement : MonoBehaviour
{
    public Button button;
    public Image icon;
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI effectText;
    public TextMeshProUGUI categoryText;

    public LocalizedString miracleSelectText = new LocalizedString("UI_Miracle_Select");
    public LocalizedString miracleChangeText = new LocalizedString("UI_Miracle_Change");
    public LocalizedString itemFullText = new LocalizedString("UI_Miracle_ItemFull");

    public UI_ItemIcon[] itemIcons = new UI_ItemIcon[3];
    [Header("Item Icons")]
    public RectTransform itemLabel;
    public RectTransform itemIconsZone;

    [Header("Colors")]
    [SerializeField] Color effectTitleColor = new Color32(237, 177, 46, 255);

    [Header("Effect")]
    [SerializeField] LocalizedString effectTextBoxTitleString = new LocalizedString("UI_CharmTooltip_Effect");
    MiracleController actor;
    MiracleMetadata entity;
    MiracleSelector2 miracleSelector;

    public void SetMiracle(MiracleSelector2 miracleSelector, MiracleController actor, MiracleMetadata entity, int instanceID)
    {
        // A missing actor or selector leaves the element untouched and its stored fields
        // unchanged.
        if (!actor || !miracleSelector)
        {
            return;
        }

        this.actor = actor;
        this.entity = entity;
        this.miracleSelector = miracleSelector;

        var prefab = MiracleDatabase.FindMiracle(entity.id);
        // An unknown id returns after the fields are stored, leaving the visuals as they were.
        if (!prefab)
        {
            return;
        }

        icon.sprite = prefab.miracleImage;
        titleText.text = prefab.Name;

        // Builds space-separated tags: categories A and B become "#A #B", using each category's
        // categoryName when the database knows it and the raw value otherwise.
        StringBuilder catSb = new StringBuilder();
        foreach (var category in prefab.categories)
        {
            if (catSb.Length > 0)
            {
                catSb.Append(' ');
            }
            var categoryEntity = ItemDatabase.FindItemCategory(category);
            if (categoryEntity != null)
            {
                catSb.Append(string.Format("#{0}", categoryEntity.categoryName));
            }
            else
            {
                catSb.Append("#" + category);
            }
        }
        // With no categories the text object is hidden and its text set to a single space.
        if(catSb.Length > 0)
        {
            categoryText.gameObject.SetActive(true);
            categoryText.text = catSb.ToString();
        }
        else
        {
            categoryText.gameObject.SetActive(false);
            categoryText.text = " ";
        }

        var effectTextBoxTitle = effectTextBoxTitleString.ToString();
        effectText.color = Color.white;
        effectText.overrideColorTags = false;
        effectText.text = prefab.GetEffectString();

        // Every icon is hidden first, so slots left over from a previous miracle do not stay
        // visible.
        foreach (var item in itemIcons)
        {
            if (item)
            {
                item.gameObject.SetActive(false);
            }
        }

        var items  = prefab.GetItems(false, actor, instanceID);
        bool isShowingIcon = false;
        if (items != null)
        {
            // Fills slots in order up to whichever of items or itemIcons is shorter, skipping null
            // slots. The label and zone appear only if at least one icon was shown.
            for (int i = 0; i < items.Length && i < itemIcons.Length; i++)
            {
                if (!itemIcons[i])
                {
                    continue;
                }
                isShowingIcon = true;
                itemIcons[i].gameObject.SetActive(true);
                itemIcons[i].SetItem(items[i]);
            }
        }
        itemLabel.gameObject.SetActive(isShowingIcon);
        itemIconsZone.gameObject.SetActive(isShowingIcon);
    }

    /// <summary>
    /// Counts free capacity before confirming: rem starts as the empty Charm slots and poc as the
    /// empty potion storage, and each granted item takes from them.
    /// </summary>
    public void HandleClick()
    {
        var inven = actor.UnitAvatar.Inventory;
        int rem = inven.GetEmptySlotCount(EItemType.Charm);
        int poc = inven.GetEnptyPotionStorageCount();
        var prefab = MiracleDatabase.FindMiracle(entity.id);
        var items = prefab.GetItems(false, actor, entity.instanceID);
        if(items != null)
        {
            foreach (var item in items)
            {
                var itemEntity = ItemDatabase.FindItemById(item.entityID);
                // A potion uses potion storage while any remains, then falls back to a Charm slot.
                if (itemEntity.type == EItemType.Potion)
                {
                    if (poc > 0)
                    {
                        poc--;
                    }
                    else
                    {
                        rem--;
                    }
                }
                else if (itemEntity.type == EItemType.Charm)
                {
                    // A charm costs a slot only when the inventory check fails: HasItem when
                    // uniquePairCount is above zero, TryGetUniqueEffect otherwise.
                    if (inven.uniquePairCount > 0)
                    {
                        if (!inven.HasItem(itemEntity, out var sid, out var x, out var y))
                        {
                            rem--;
                        }
                    }
                    else
                    {
                        if (!inven.TryGetUniqueEffect(itemEntity, out var outValue))
                        {
                            rem--;
                        }
                    }
                }
                else
                {
                    // Any other item type always costs a Charm slot.
                    rem--;
                }
            }

        }

        // Example: rem 1, poc 0 and two potion items leave rem at -1, so the full-inventory prompt
        // appears first.
        if (rem >= 0 && poc >= 0)
        {
            // With no miracle yet the prompt offers to select; otherwise it offers to replace the
            // miracle at index 0.
            if (actor.miracles.Count == 0)
            {
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(this.miracleSelectText.ToString(), "MIRACLE", prefab.aName.ToString()), () =>
                {
                    // The confirm order adds the miracle, closes the panel, grants the items under
                    // entity.instanceID and only then notifies the selector. The items array was
                    // computed at click time and is captured by the lambda.
                    actor.AddMiracle(entity.id);
                    actor.CloseMiraclePanel();
                    if (items != null)
                    {
                        actor.UnitAvatar.Inventory.AddItemsWithGenerateInstanceID(entity.instanceID, items, true);
                    }
                    miracleSelector.HandleMiracleAcquired(actor);
                });
            }
            else
            {
                var name = actor.miracles[0].aName;
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(this.miracleChangeText.ToString(), "ALREADY", name.ToString()), () =>
                {
                    actor.RemoveMiracle(0);
                    actor.AddMiracle(entity.id);
                    actor.CloseMiraclePanel();
                    if (items != null)
                    {
                        actor.UnitAvatar.Inventory.AddItemsWithGenerateInstanceID(entity.instanceID, items, true);
                    }
                    miracleSelector.HandleMiracleAcquired(actor);
                });
            }
        }
        else
        {
            // When space is short, the player first sees itemFullText. Confirming it leads to the
            // same select or change prompt as above, and the miracle count is checked again at
            // that point.
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(itemFullText.ToString(), () =>
            {
                if (actor.miracles.Count == 0)
                {
                    UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(this.miracleSelectText.ToString(), "MIRACLE", prefab.aName.ToString()), () =>
                    {
                        actor.AddMiracle(entity.id);
                        actor.CloseMiraclePanel();
                        if (items != null)
                        {
                            actor.UnitAvatar.Inventory.AddItemsWithGenerateInstanceID(entity.instanceID, items, true);
                        }
                        miracleSelector.HandleMiracleAcquired(actor);
                    });
                }
                else
                {
                    var name = actor.miracles[0].aName;
                    UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(this.miracleChangeText.ToString(), "ALREADY", name.ToString()), () =>
                    {
                        actor.RemoveMiracle(0);
                        actor.AddMiracle(entity.id);
                        actor.CloseMiraclePanel();
                        if (items != null)
                        {
                            actor.UnitAvatar.Inventory.AddItemsWithGenerateInstanceID(entity.instanceID, items, true);
                        }
                        miracleSelector.HandleMiracleAcquired(actor);
                    });
                }
            });
        }
    }
}
