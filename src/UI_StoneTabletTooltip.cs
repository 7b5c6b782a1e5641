/*
 * Fills a tooltip that shows a stone tablet item: its name, its rarity and type line, a rotated
 * icon, a grid of effect cells, position criteria text and context guides. Open accepts three data
 * shapes: an owned instance, a bare item entity or item metadata. From each it resolves tablet
 * data and a rotation. It then parses the tablet's condition query before its effect query, so
 * that placed criteria can move the grid offset. Parsed effects become slot elements on a 13-unit
 * grid, and their bounds size the zone and its layout. SetCustomRotation takes effect on the next
 * Open, while OnClosed hides the optional guides and clears the custom rotation.
 */
using System;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class UI_StoneTabletTooltip : UI_BaseTooltip, IUIPlayerSettable
{
    /// <summary>
    /// Inspector-filled pairs that map a criteria key from the parsed query to its display text;
    /// Awake copies them into criteriaLocalizationDictionary, where a later entry with the same key
    /// replaces an earlier one.
    /// </summary>
    public ReadableCriteriaMatch[] criteriaLocalizations = Array.Empty<ReadableCriteriaMatch>();
    public LocalizedString criteriaHeaderString = new LocalizedString("UI_StoneTabletTooltip_Criteria");
    /// <summary>
    /// Inspector-filled pairs that map an area name from the parsed criteria to display text; area
    /// names with no entry are printed raw in the criteria text.
    /// </summary>
    public ReadableCriteriaMatch[] areaLocalizations = Array.Empty<ReadableCriteriaMatch>();
    
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI typeText;
    public Image iconImage;
    /// <summary>
    /// Shown when the tablet cannot be rotated and hidden when it can; Open sets it in each branch
    /// that resolves tablet data.
    /// </summary>
    public RectTransform rotateRestriction;
    
    [Header("Price")]
    [SerializeField]
    private RectTransform priceWrapper;
    [SerializeField]
    private TMP_Text priceText;
    
    [Header("Criteria Text")]
    public GameObject criteriaTextWrapper;
    public TextMeshProUGUI positionCriteriaText;
    /// <summary>
    /// Built once in Awake. Open indexes criteriaLocalizationDictionary directly, so every criteria
    /// key that can appear in a query needs an entry, or the indexer throws KeyNotFoundException.
    /// </summary>
    private Dictionary<string, LocalizedString> criteriaLocalizationDictionary;
    private Dictionary<string, LocalizedString> areaLocalizationDictionary;
    
    [Header("Effect Elements")]
    public LayoutElement elementsLayout;
    public RectTransform elementsZone;
    /// <summary>
    /// Recomputed on every Open as the union of all 13-unit cells plus the icon wrapper cell, in
    /// unshifted coordinates; its origin is later subtracted from each cell.
    /// </summary>
    public Rect elementsBounds;
    public UI_StoneTabletTooltipSlotElement elementPrefab;
    public Image iconImageInElements;
    public Image iconWrapperInElements;
    /// <summary>
    /// Slot elements owned by this tooltip; Open destroys and clears them before building the new
    /// grid, so cells never pile up across openings.
    /// </summary>
    private List<UI_StoneTabletTooltipSlotElement> createdElements = new List<UI_StoneTabletTooltipSlotElement>();
    private const byte GridSizeX = 7;
    private const byte GridPosX = 3;
    private const byte GridSizeY = 7;
    private const byte GridPosY = 3;
    
    [Header("Guides")]
    [SerializeField]
    private GuidePair[] guidePairs = Array.Empty<GuidePair>();
    
    [Header("Trade Guide")]
    [SerializeField]
    private RectTransform buyGuide;
    [SerializeField]
    private RectTransform sellGuide;
    
    [Header("Rotate Guide")]
    public RectTransform rotateGuide;
    /// <summary>
    /// Open only reads these two fields. SetCustomRotation must therefore run before Open to change
    /// the shown rotation, and OnClosed resets both.
    /// </summary>
    private bool showCustomRotation = false;
    private int customRotation = 0;
    
    [Header("Sephirite Select Guide")]
    [SerializeField]
    private RectTransform sephiriteSelectGuide;
    
    [Header("Engraving Guide")]
    [SerializeField]
    private RectTransform engravingGuide;
    
    [Header("Throw Guide")]
    [SerializeField]
    private RectTransform throwGuide;
    [Header("Favor Guide")]
    [SerializeField]
    private RectTransform favorGuide;

    /// <summary>
    /// Maps a guide type to its guide object and is built from guidePairs in Awake; Open shows only
    /// the entries whose type it collected from the effects.
    /// </summary>
    private Dictionary<EGuideType, GameObject> cachedGuides = new ();

    [Header("Colorblind mode for tablet")]
    public Material tabletMaterial;
    public Material tabletMaterial_Colorblind;

    /// <summary>
    /// Player avatar set by Connect. When present, its inventory width and height replace the
    /// default 7 by 7 grid in the owned-instance branch that has no live tablet.
    /// </summary>
    private UnitAvatar avatar;
    protected override void Awake()
    {
        base.Awake();

        criteriaLocalizationDictionary = new Dictionary<string, LocalizedString>();
        foreach (var match in criteriaLocalizations)
        {
            criteriaLocalizationDictionary[match.key] = match.localized;
        }
        
        areaLocalizationDictionary = new Dictionary<string, LocalizedString>();
        foreach (var match in areaLocalizations)
        {
            areaLocalizationDictionary[match.key] = match.localized;
        }
        
        // Dictionary.Add throws ArgumentException if two guide pairs share a type, so each
        // EGuideType may appear at most once in guidePairs.
        foreach (var pair in guidePairs)
        {
            cachedGuides.Add(pair.type, pair.target.gameObject);
        }
    }

    public void Connect(GameObject playerObject)
    {
        // GetComponent yields null when the object has no UnitAvatar, and Open then treats this as
        // having no avatar.
        avatar = playerObject.GetComponent<UnitAvatar>();
    }

    public void Disconnect()
    {
        avatar = null;
    }

    /// <summary>
    /// Rebuilds the whole tooltip for the given data. Every branch resolves a rotation, parses the
    /// condition query into criteria and posOffset, then parses the effect query into per-cell
    /// effect lists. The shared rendering that follows runs only when an item entity was found.
    /// </summary>
    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);

        // Old cells are removed before anything else, so they are gone even when the method
        // returns early below.
        foreach (var element in createdElements)
        {
            Destroy(element.gameObject);
        }
        createdElements.Clear();
        
        // Snapshot of the custom rotation. It is used only when showCustomRotation is set;
        // otherwise each branch falls back to the tablet's own rotation or to 0.
        var rotation = customRotation;
        
        sellGuide.gameObject.SetActive(false);
        buyGuide.gameObject.SetActive(false);
        
        string name = "";
        ItemEntity entity = null;
        var effectsLookup = new Dictionary<ItemPosition, List<StoneTablet.AdditionEffectData>>();
        var criteriaLookup = new Dictionary<ItemPosition, StoneTablet.AdditionCriteriaData>();
        List<StoneTablet.HumanReadableAddition> criteriaList = null;
        // Default parse grid and anchor: 7 by 7, with the tablet at cell (3, 3). PLACED criteria
        // may move this anchor.
        byte width = 7, height = 7;
        var posOffset = new ItemPosition(3, 3);
        
        // Owned instance: a live StoneTablet carries its own stored rotation. Without one, the
        // item's resource prefab supplies the tablet data.
        if (data is NewItemOwnInstance instanceData)
        {
            if (instanceData.StoneTablet != null)
            {
                var conditionCreateusMinmaxusGridus = instanceData.StoneTablet.includeConditionCriteriaToMinMaxGrid;
                if (DungeonManager.IsTabletRotatable(instanceData.StoneTablet))
                {
                    rotateRestriction.gameObject.SetActive(false);
                }
                else
                {
                    rotateRestriction.gameObject.SetActive(true);
                }
                // A custom rotation overrides the live tablet's stored one here, whether or not
                // the tablet is rotatable. The value counts quarter turns, so 3 turns the icon to
                // 270 degrees.
                var usingRotation = showCustomRotation ? rotation : instanceData.StoneTablet.rotation;
                
                iconImage.rectTransform.localEulerAngles = new Vector3(0, 0, usingRotation * 90);
                if (iconImageInElements)
                {
                    iconImageInElements.rectTransform.localEulerAngles = new Vector3(0, 0, usingRotation * 90);
                }

                var w = width;
                var h = height;
                var conditionData = instanceData.StoneTablet.GetConditionQuery(instanceData.InstanceID);
                // Condition criteria are parsed first. A PLACED criterion flagged as a world X or
                // Y position overwrites that coordinate of posOffset, and the effect parse below
                // then receives the updated offset. For example, a PLACED criterion at (5, 2) with
                // only the Y flag turns (3, 3) into (3, 2).
                foreach (var addition in StoneTablet.ParseQuery(conditionData, w, h, w * h, posOffset, usingRotation, out criteriaList))
                {
                    var criteria = addition;
                    // Dictionary.Add throws if two criteria resolve to the same cell, so the query
                    // must give each criterion a distinct position.
                    criteriaLookup.Add(criteria.position, new StoneTablet.AdditionCriteriaData(criteria));

                    if (criteria.value == "PLACED")
                    {
                        if (criteria.isYWorldPosition)
                        {
                            posOffset.y = criteria.position.y;
                        }

                        if (criteria.isXWorldPosition)
                        {
                            posOffset.x = criteria.position.x;
                        }
                    }
                }

                var query = instanceData.StoneTablet.GetQuery(instanceData.InstanceID);
                // Several effects may share a cell, so each position maps to a list that the
                // rendering loop merges into one slot.
                foreach (var addition in StoneTablet.ParseQuery(query, w, h, w * h, posOffset, usingRotation, out _))
                {
                    if (!effectsLookup.ContainsKey(addition.position))
                    {
                        effectsLookup.Add(addition.position, new List<StoneTablet.AdditionEffectData>());
                    }
                    
                    effectsLookup[addition.position].Add(new StoneTablet.AdditionEffectData(addition));
                }
            }
            else
            {
                var tabletPrefab = instanceData.Entity.resourcePrefab.GetComponent<StoneTablet>();
                // Without a live tablet, the rotation is honoured only when DungeonManager reports
                // this instance as rotatable, given the prefab's flag. Otherwise the icon stays at
                // 0.
                bool rotatable = DungeonManager.IsTabletRotatable(instanceData.InstanceID, tabletPrefab.isRotatable);
                int rotationValue = showCustomRotation ? rotation : 0;
                if (!rotatable) rotationValue = 0;
                iconImage.rectTransform.localEulerAngles = new Vector3(0, 0, rotationValue * 90);
                if (iconImageInElements)
                {
                    iconImageInElements.rectTransform.localEulerAngles = new Vector3(0, 0, rotationValue * 90);
                }

                var conditionCreaterusMinmaxus = tabletPrefab.includeConditionCriteriaToMinMaxGrid;
                if (rotatable)
                {
                    rotateRestriction.gameObject.SetActive(false);
                }
                else
                {
                    rotateRestriction.gameObject.SetActive(true);
                }

                int w = width;
                int h = height;
                // Only this branch sizes the parse grid from the connected avatar's inventory; the
                // other branches keep 7 by 7.
                if (avatar)
                {
                    w = avatar.Inventory.Width;
                    h = avatar.Inventory.Height;
                }
                var conditionData = tabletPrefab.GetConditionQuery(instanceData.InstanceID);
                foreach (var addition in StoneTablet.ParseQuery(conditionData, w, h, w * h, posOffset, rotationValue, out criteriaList))
                {
                    var criteria = addition;
                    criteriaLookup.Add(criteria.position, new StoneTablet.AdditionCriteriaData(criteria));

                    if (criteria.value == "PLACED")
                    {
                        if (criteria.isYWorldPosition)
                        {
                            posOffset.y = criteria.position.y;
                        }

                        if (criteria.isXWorldPosition)
                        {
                            posOffset.x = criteria.position.x;
                        }
                    }
                }

                var query = tabletPrefab.GetQuery(instanceData.InstanceID);
                foreach (var addition in StoneTablet.ParseQuery(query, w, h, w * h, posOffset, rotationValue, out _))
                {
                    if (!effectsLookup.ContainsKey(addition.position))
                    {
                        effectsLookup.Add(addition.position, new List<StoneTablet.AdditionEffectData>());
                    }
                    
                    effectsLookup[addition.position].Add(new StoneTablet.AdditionEffectData(addition));
                }
            }
            entity = instanceData.Entity;
            // The name is looked up per instance, falling back to the entity's own name, or to a
            // fixed placeholder when there is no entity.
            name = DungeonManager.GetItemName(instanceData.InstanceID, entity ? entity.Name : "ERROR TABLET");
        }
        else if (data is ItemEntity entityData)
        {
            // A bare entity has no instance, so the name comes straight from the entity and both
            // queries are requested with instance id -1.
            name = entityData.Name;
            
            var rotationValue = showCustomRotation ? rotation : 0;

            var tabletPrefab = entityData.resourcePrefab.GetComponent<StoneTablet>();
            if (!tabletPrefab.isRotatable)
            {
                rotationValue = 0;
            }
            iconImage.rectTransform.localEulerAngles = new Vector3(0, 0, rotationValue * 90);
            if (iconImageInElements)
            {
                iconImageInElements.rectTransform.localEulerAngles = new Vector3(0, 0, rotationValue * 90);
            }

            var conditionCreaterusMinmaxus = tabletPrefab.includeConditionCriteriaToMinMaxGrid;
            if (tabletPrefab.isRotatable)
            {
                rotateRestriction.gameObject.SetActive(false);
            }
            else
            {
                rotateRestriction.gameObject.SetActive(true);
            }

            int w = width;
            int h = height;
            {
                var conditionData = tabletPrefab.GetConditionQuery(-1);
                foreach (var addition in StoneTablet.ParseQuery(conditionData, w, h, w * h, posOffset, rotationValue, out criteriaList))
                {
                    var criteria = addition;
                    criteriaLookup.Add(criteria.position, new StoneTablet.AdditionCriteriaData(criteria));

                    if (criteria.value == "PLACED")
                    {
                        if (criteria.isYWorldPosition)
                        {
                            posOffset.y = criteria.position.y;
                        }

                        if (criteria.isXWorldPosition)
                        {
                            posOffset.x = criteria.position.x;
                        }
                    }
                }
                
                var query = tabletPrefab.GetQuery(-1);
                foreach (var addition in StoneTablet.ParseQuery(query, w, h, w * h, posOffset, rotationValue, out _))
                {
                    if (!effectsLookup.ContainsKey(addition.position))
                    {
                        effectsLookup.Add(addition.position, new List<StoneTablet.AdditionEffectData>());
                    }
                    
                    effectsLookup[addition.position].Add(new StoneTablet.AdditionEffectData(addition));
                }
            }
            entity = entityData;
        }
        else if (data is ItemMetadata metaTabletData)
        {
            // Metadata holds only ids, so the entity is looked up by id. The queries are parsed
            // only for a stone tablet with a resource prefab; otherwise the tooltip shows the
            // entity with an empty grid.
            entity = ItemDatabase.FindItemById(metaTabletData.entityID);
            name = DungeonManager.GetItemName(metaTabletData.instanceID, entity ? entity.Name : "ERROR TABLET");
            if (entity && entity.type == EItemType.StoneTablet && entity.resourcePrefab)
            {
                var tabletPrefab = entity.resourcePrefab.GetComponent<StoneTablet>();
                bool rotatable = DungeonManager.IsTabletRotatable(metaTabletData.instanceID, tabletPrefab.isRotatable);
                int rotationValue = showCustomRotation ? rotation : 0;
                if (!rotatable) rotationValue = 0;
                iconImage.rectTransform.localEulerAngles = new Vector3(0, 0, rotationValue * 90);
                if (iconImageInElements)
                {
                    iconImageInElements.rectTransform.localEulerAngles = new Vector3(0, 0, rotationValue * 90);
                }

                var conditionCreaterusMinmaxus = tabletPrefab.includeConditionCriteriaToMinMaxGrid;
                if (rotatable)
                {
                    rotateRestriction.gameObject.SetActive(false);
                }
                else
                {
                    rotateRestriction.gameObject.SetActive(true);
                }
                
                int w = width;
                int h = height;
                var conditionData = tabletPrefab.GetConditionQuery(metaTabletData.instanceID);
                foreach (var addition in StoneTablet.ParseQuery(conditionData, w, h, w * h, posOffset, rotationValue, out criteriaList))
                {
                    var metaData = addition;
                    criteriaLookup.Add(metaData.position, new StoneTablet.AdditionCriteriaData(metaData));

                    if (metaData.value == "PLACED")
                    {
                        if (metaData.isYWorldPosition)
                        {
                            posOffset.y = metaData.position.y;
                        }

                        if (metaData.isXWorldPosition)
                        {
                            posOffset.x = metaData.position.x;
                        }
                    }
                }
                
                var query = tabletPrefab.GetQuery(metaTabletData.instanceID);
                foreach (var addition in StoneTablet.ParseQuery(query, w, h, w * h, posOffset, rotationValue, out _))
                {
                    if (!effectsLookup.ContainsKey(addition.position))
                    {
                        effectsLookup.Add(addition.position, new List<StoneTablet.AdditionEffectData>());
                    }
                    
                    effectsLookup[addition.position].Add(new StoneTablet.AdditionEffectData(addition));
                }
            }
        }

        // Returns after clearing the old cells when no entity was resolved, including for data of
        // any other type. The rest of the tooltip keeps its previous content.
        if (!entity) return;

        // Bracketed rarity name followed by the type name.
        typeText.text = $"[{ItemDatabase.GetItemRarityName(entity.rarity)} {ItemDatabase.GetItemTypeName(entity.type)}]";

        nameText.color = ItemDatabase.GetColorViaItemRarity(entity.rarity);
        nameText.text = name;

        iconImage.sprite = entity.Icon;
        // Resized after the sprite is assigned, so the rect takes the new icon's preferred size.
        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);

        // Any colorblind setting other than Normal selects the colorblind material. The option is
        // read again below for the grid's copy of the icon.
        if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", (int)ColorblindMode.Normal) == (int)ColorblindMode.Normal)
        {
            iconImage.material = tabletMaterial;
        }
        else
        {
            iconImage.material = tabletMaterial_Colorblind;
        }

        var tabletRotation = 0;
        // Used as a set: the value 1 only marks that an effect of that guide type appeared.
        var guideLookup = new Dictionary<EGuideType, int>();
        iconImageInElements.sprite = entity.Icon;
        iconImageInElements.rectTransform.sizeDelta = new Vector2(iconImageInElements.preferredWidth, iconImageInElements.preferredHeight);
        if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", (int)ColorblindMode.Normal) == (int)ColorblindMode.Normal)
        {
            iconImageInElements.material = tabletMaterial;
        }
        else
        {
            iconImageInElements.material = tabletMaterial_Colorblind;
        }

        if (tabletRotation == 0)
        {
            iconWrapperInElements.gameObject.SetActive(true);
        }
        else
        {
            iconWrapperInElements.gameObject.SetActive(false);
        }

        // Each grid position that has effects gets one slot placed at 13 units per cell, so cell
        // (2, 4) starts at (26, 52) before the later shift and flip.
        foreach (var pair in effectsLookup)
        {
            var createdItem = Instantiate(elementPrefab, elementsZone.transform);
            createdItem.Initialize();
            createdItem.rectTransform.anchoredPosition = new Vector2(pair.Key.x * 13, pair.Key.y * 13);
            createdElements.Add(createdItem);

            int level = 0, multiplyLevel = 0;
            // Borders are OR-ed over all effects of the cell, so a single effect that asks for an
            // edge is enough to draw it.
            bool borderTop = false, borderRight = false, borderBottom = false, borderLeft = false;
            foreach (var effect in pair.Value)
            {
                borderTop |= effect.borderTop;
                borderRight |= effect.borderRight;
                borderBottom |= effect.borderBottom;
                borderLeft |= effect.borderLeft;
                
                switch (effect.effectType)
                {
                    case StoneTablet.EffectType.IncreaseConstLevel:
                        // A zero or negative level parameter counts toward the level-down guide.
                        // Levels add up per cell: +2 and -1 give level 1 and mark both the up and
                        // the down guide.
                        if (effect.levelParam > 0)
                        {
                            guideLookup[EGuideType.Effect_LvUp] = 1;
                        }
                        else
                        {
                            guideLookup[EGuideType.Effect_LvDown] = 1;
                        }

                        level += effect.levelParam;
                        break;
                    case StoneTablet.EffectType.Disable:
                        guideLookup[EGuideType.Effect_Disable] = 1;
                        createdItem.DisableEffects();
                        break;
                    case StoneTablet.EffectType.IgnoreCriteria:
                        guideLookup[EGuideType.Effect_IgnoreCriteria] = 1;
                        createdItem.IgnoreCriteria();
                        break;
                    case StoneTablet.EffectType.MultiplyConstLevel:
                        guideLookup[EGuideType.Effect_MultiplyConstLevel] = 1;
                        // Multiplier parameters are summed rather than multiplied, so 2 and 3 on
                        // one cell give 5.
                        multiplyLevel += effect.levelParam;
                        break;
                }
            }

            // SetLevel and SetMultiplyLevel are called only for nonzero totals, so effects that
            // cancel out pass no level to the slot.
            if (level != 0)
            {
                createdItem.SetLevel(level);
            }
            if (multiplyLevel != 0)
            {
                createdItem.SetMultiplyLevel(multiplyLevel);
            }
            createdItem.SetBorder(borderTop, borderRight, borderBottom, borderLeft);
        }

        if (iconWrapperInElements)
        {
            // The tablet icon sits at the final posOffset cell, after any PLACED shift. It is
            // moved last among its siblings so that it draws above the slots.
            iconWrapperInElements.rectTransform.anchoredPosition = new Vector2(posOffset.x * 13, posOffset.y * 13);
            iconWrapperInElements.rectTransform.SetAsLastSibling();
        }

        // Inverted sentinels make the first compared cell set each edge. With no slots, the bounds
        // come only from the icon wrapper below.
        elementsBounds.xMin = 1000;
        elementsBounds.xMax = -1000;
        elementsBounds.yMin = 1000;
        elementsBounds.yMax = -1000;
        foreach (var slot in createdElements)
        {
            elementsBounds.xMin = Mathf.Min(elementsBounds.xMin, slot.rectTransform.anchoredPosition.x);
            elementsBounds.xMax = Mathf.Max(elementsBounds.xMax, slot.rectTransform.anchoredPosition.x + 13);
            elementsBounds.yMin = Mathf.Min(elementsBounds.yMin, slot.rectTransform.anchoredPosition.y);
            elementsBounds.yMax = Mathf.Max(elementsBounds.yMax, slot.rectTransform.anchoredPosition.y + 13);
        }
        
        // The icon cell always counts toward the bounds. Example: slots at (0, 0) and (13, 26)
        // with the icon at (39, 39) give x from 0 to 52 and y from 0 to 52.
        elementsBounds.xMin = Mathf.Min(elementsBounds.xMin, iconWrapperInElements.rectTransform.anchoredPosition.x);
        elementsBounds.xMax = Mathf.Max(elementsBounds.xMax, iconWrapperInElements.rectTransform.anchoredPosition.x + 13);
        elementsBounds.yMin = Mathf.Min(elementsBounds.yMin, iconWrapperInElements.rectTransform.anchoredPosition.y);
        elementsBounds.yMax = Mathf.Max(elementsBounds.yMax, iconWrapperInElements.rectTransform.anchoredPosition.y + 13);

        elementsZone.anchoredPosition = new Vector2(0, 0);
        // The zone is one unit smaller than the bounds in each direction, and the layout adds 48
        // units to the zone height. A 52-unit bound therefore gives a 51-unit zone and a preferred
        // height of 99.
        elementsZone.sizeDelta = new Vector2(elementsBounds.width - 1, elementsBounds.height - 1);
        elementsLayout.preferredHeight = 48 + elementsZone.sizeDelta.y;

        // Invert Y
        foreach (var slot in createdElements)
        {
            // First shifts by the bounds origin so the lowest cell starts at 0, then negates y so
            // that higher grid rows land lower in the zone. For example, (13, 26) with origin (0,
            // 13) becomes (13, 13) and then (13, -13).
            slot.rectTransform.anchoredPosition = new Vector2(slot.rectTransform.anchoredPosition.x - elementsBounds.position.x, slot.rectTransform.anchoredPosition.y - elementsBounds.position.y);
            slot.rectTransform.anchoredPosition = new Vector2(slot.rectTransform.anchoredPosition.x, -slot.rectTransform.anchoredPosition.y);
        }

        if (iconWrapperInElements)
        {
            // Applies the same shift and flip to the icon, so it stays aligned with the cells it
            // was measured against.
            iconWrapperInElements.rectTransform.anchoredPosition = new Vector2(iconWrapperInElements.rectTransform.anchoredPosition.x - elementsBounds.position.x, iconWrapperInElements.rectTransform.anchoredPosition.y - elementsBounds.position.y);
            iconWrapperInElements.rectTransform.anchoredPosition = new Vector2(iconWrapperInElements.rectTransform.anchoredPosition.x, -iconWrapperInElements.rectTransform.anchoredPosition.y);
        }

        // Every guide is hidden first. Guides for the collected effect types are then shown only
        // when the tooltip is not attached to a world target, and types without a configured pair
        // are skipped.
        foreach (var pair in guidePairs)
        {
            pair.target.gameObject.SetActive(false);
        }
        if (!attachedWorldTarget)
        {
            foreach (var pair in guideLookup)
            {
                if (cachedGuides.TryGetValue(pair.Key, out var result))
                {
                    result.SetActive(true);
                }
            }
        }

        if (criteriaList != null && criteriaList.Count > 0)
        {
            criteriaTextWrapper.gameObject.SetActive(true);

            // Groups area names under their criteria key, so each criteria key gets one block that
            // lists its areas.
            var criteriaLookupForDescription = new Dictionary<string, List<string>>();
            foreach (var pair in criteriaList)
            {
                if (!criteriaLookupForDescription.ContainsKey(pair.criteria))
                {
                    criteriaLookupForDescription[pair.criteria] = new List<string>();
                }
                
                criteriaLookupForDescription[pair.criteria].Add(pair.areaName);
            }

            positionCriteriaText.text = "";
            positionCriteriaText.text +=
                $"<sprite=\"Keyword\" name=\"LockItem\"><indent=10>{criteriaHeaderString}";

            foreach (var pair in criteriaLookupForDescription)
            {
                // The header is already written, so each group starts on a new line.
                if (!string.IsNullOrEmpty(positionCriteriaText.text))
                {
                    positionCriteriaText.text += "\n";
                }
                int criteriaCount = 0;
                foreach (var info in pair.Value)
                {
                    // Second and later areas of a group each start a new line and repeat the
                    // criteria label. Two areas under one key therefore give two lines that both
                    // begin with that label.
                    if (criteriaCount++ > 0)
                    {
                        positionCriteriaText.text += "\n";
                    }
                    positionCriteriaText.text += $"<indent=10>{criteriaLocalizationDictionary[pair.Key]} ";
                    // Areas with no localization entry are printed as their raw name.
                    if (areaLocalizationDictionary.ContainsKey(info))
                    {
                        positionCriteriaText.text += $"{areaLocalizationDictionary[info]}";
                    }
                    else
                    {
                        positionCriteriaText.text += info;
                    }
                }

                positionCriteriaText.text += $"</indent>";
            }
        }
        else
        {
            // Hidden when the condition parse produced no criteria list or an empty one.
            criteriaTextWrapper.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the guides and the price that callers switch on after Open, and clears the custom
    /// rotation so the next Open falls back to the tablet's rotation. Buy and sell guides are
    /// instead hidden at the start of Open.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();
        rotateGuide.gameObject.SetActive(false);
        sephiriteSelectGuide.gameObject.SetActive(false);
        priceWrapper.gameObject.SetActive(false);
        engravingGuide.gameObject.SetActive(false);
        throwGuide.gameObject.SetActive(false);
        favorGuide.gameObject.SetActive(false);
        showCustomRotation = false;
        customRotation = 0;
    }

    public void ActivateSephiriteSelectGuide()
    {
        sephiriteSelectGuide.gameObject.SetActive(true);
    }

    public void ActivateEngravingGuide()
    {
        engravingGuide.gameObject.SetActive(true);
    }

    public void ActivateBuyGuide()
    {
    }

    public void ActivateSellGuide()
    {
    }

    /// <summary>
    /// Takes effect on the next Open only. Branches without a live tablet ignore it for tablets
    /// that are not rotatable, while the live tablet branch applies it regardless.
    /// </summary>
    public void SetCustomRotation(int rotation)
    {
        showCustomRotation = true;
        customRotation = rotation;
    }

    public void ActivateRotateGuide()
    {
        rotateGuide.gameObject.SetActive(true);
    }

    public void ActivateThrowGuide()
    {
        throwGuide.gameObject.SetActive(true);
    }

    public void ActivateFavorGuide()
    {
        favorGuide.gameObject.SetActive(true);
    }

    /// <summary>
    /// Shows the price wrapper with the given text; it stays visible until OnClosed hides it.
    /// </summary>
    public void ShowPrice(string price)
    {
        priceWrapper.gameObject.SetActive(true);
        priceText.text = price;
    }

    /// <summary>
    /// Guide kinds that guidePairs maps to objects; Open itself only marks the Effect_ kinds.
    /// </summary>
    public enum EGuideType
    {
        Criteria_Charm,
        Criteria_AnyItem,
        Criteria_Placed,
        Effect_LvUp,
        Effect_LvDown,
        Effect_Disable,
        Effect_IgnoreCriteria,
        Effect_MultiplyConstLevel,
    }
    
    /// <summary>
    /// Inspector entry that maps a key string to its localized text; Awake reads the entries into
    /// lookup dictionaries.
    /// </summary>
    [Serializable]
    public class ReadableCriteriaMatch
    {
        public string key = "";
        public LocalizedString localized = new LocalizedString();
    }
    
    /// <summary>
    /// Inspector entry that ties a guide kind to the object that shows it; Awake caches these by
    /// type.
    /// </summary>
    [Serializable]
    public class GuidePair
    {
        public EGuideType type;
        public RectTransform target;
    }
}
