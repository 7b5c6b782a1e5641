/*
 * Implements a networked grid tablet that reads two small text scripts, a condition script and an
 * effect script, and turns each line into target cells relative to its own slot and rotation.
 * ParseQuery is the shared step: it maps each keyword, the tablet's origin and its quarter-turn
 * rotation onto a list of cell positions carrying a raw value word, plus a parallel list of
 * display labels. On the server, ApplyEffect parses the condition script and checks each target
 * cell against the connected inventory. Only if that gate passes does it parse the effect script,
 * record every effect in EffectRange and add it into the inventory's level, disable,
 * ignore-criteria and multiply dictionaries. RemoveEffect walks EffectRange and subtracts the same
 * amounts, so it undoes what was applied even if slot, rotation or script changed since. Slot,
 * rotation, inventory link and applied state are SyncVars and the history and effect lists are
 * SyncLists, so clients observe the server's results.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using Mirror.RemoteCalls;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// Apply and remove are paired through IsApplied: ApplyEffect returns at once while it is true and
/// RemoveEffect returns at once while it is false, so the per-cell counters on the inventory are
/// changed at most once per apply/remove cycle.
/// </summary>
public class StoneTablet : NetworkBehaviour
{
   
    /// <summary>
    /// Passed together with instanceID to DungeonManager.IsTabletRotatable in Rotate; the result of
    /// that call decides, so setting this flag alone does not by itself guarantee that Rotate turns
    /// the tablet.
    /// </summary>
    public bool isRotatable = true;
    /// <summary>
    /// When true, both scripts come from DungeonManager keyed by the instance ID, and the
    /// conditionQuery and query text fields below are not read at all.
    /// </summary>
    public bool isCustomTablet = false;

    /// <summary>
    /// Quarter-turn count read by ParseQuery through ApplyEffect; Rotate steps it and wraps back to
    /// 0 after 3. A value outside 0..3 matches no rotation case in ParseQuery, so every
    /// rotation-dependent command would then produce no cells.
    /// </summary>
    [SyncVar] public int rotation; // 0 1 2 3

    /// <summary>
    /// Assigning through this property calls GeneratedSyncVarSetter with dirty bit 1, which flags
    /// the change for Mirror to send; writing the rotation field directly would change only the
    /// local copy. Each SyncVar here has its own power-of-two bit: 1, 2, 4, 8, 16, 32 and 64, so
    /// their dirty states never overlap in the mask.
    /// </summary>
    public int Networkrotation
    {
        get => rotation;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rotation, 1uL, null);
    }

    /// <summary>
    /// Condition script, one command per line in the form "KEYWORD VALUE" ("IDX INDEX VALUE" and
    /// "RIDX INDEX VALUE" take an extra number); the value words ITEM, CHARM and PLACED become
    /// criteria. Read only when isCustomTablet is false.
    /// </summary>
    [TextArea] public string conditionQuery = "";
    /// <summary>
    /// Effect script in the same line format as the conditions; the value word is a signed integer,
    /// X, IGNORECRITERIA or MUL/n. Read only when isCustomTablet is false.
    /// </summary>
    [TextArea] public string query = "";
    public bool includeConditionCriteriaToMinMaxGrid;
    
    /// <summary>
    /// One display label per parsed command: areaName holds the keyword after rotation, or
    /// "IDX/x,y" for index commands, and criteria holds the raw value word. The constructor's
    /// second parameter is what ends up in criteria.
    /// </summary>
    [Serializable]
    public struct HumanReadableAddition
    {
        public string areaName;
        public string criteria;

        public HumanReadableAddition(string areaName, string addition)
        {
            this.areaName = areaName;
            this.criteria = addition;
        }
    }
    
    /// <summary>
    /// One target cell produced by ParseQuery together with its unparsed value word;
    /// AdditionCriteriaData and AdditionEffectData each build their typed form from it, copying
    /// position and flags unchanged.
    /// </summary>
    [Serializable]
    public struct AdditionMetadata
    {
        /// <summary>
        /// Grid coordinates; single-cell direction commands do not clip them, so this can lie
        /// outside the grid, for example x -1 for LEFT from column 0.
        /// </summary>
        public ItemPosition position;
        public string value;

        /// <summary>
        /// The two world-position flags are set only by the TOP, BOTTOM, LEFTEND and RIGHTEND
        /// shapes: X for the column shapes and Y for the row shapes.
        /// </summary>
        public bool isXWorldPosition;
        public bool isYWorldPosition;
        /// <summary>
        /// Edge flags are set by the line, diagonal and edge shapes when a produced cell sits on
        /// that outer side of the grid; single-cell commands such as LEFT never set them, even when
        /// the target is on an edge.
        /// </summary>
        public bool borderTop;
        public bool borderRight;
        public bool borderBottom;
        public bool borderLeft;
        
        /// <summary>
        /// A struct constructor in C# has to assign every field, so all six flags start false here;
        /// ParseQuery then sets the relevant ones on its local copy before adding the struct to the
        /// list.
        /// </summary>
        public AdditionMetadata(ItemPosition position, string value)
        {
            this.position = position;
            this.value = value;

            isXWorldPosition = false;
            isYWorldPosition = false;
            borderTop = false;
            borderRight = false;
            borderBottom = false;
            borderLeft = false;
        }
    }

    /// <summary>
    /// Kinds of test ApplyEffect runs on a condition cell.
    /// </summary>
    public enum CriteriaType
    {
        /// <summary>
        /// Also the result for any unrecognised value word; ApplyEffect counts such a criterion as
        /// both hit and placed.
        /// </summary>
        None,
        AnyItem,
        OnlyCharm,
        Placed
    }
    
    [Serializable]
    public struct AdditionCriteriaData
    {
        public ItemPosition position;
        public CriteriaType effectType;
        
        public bool isXWorldPosition;
        public bool isYWorldPosition;
        public bool borderTop;
        public bool borderRight;
        public bool borderBottom;
        public bool borderLeft;

        /// <summary>
        /// Value words are compared case-sensitively, so "ITEM" gives AnyItem but "item" falls
        /// through to None. Every other field is copied from the metadata as is.
        /// </summary>
        public AdditionCriteriaData(AdditionMetadata metadata)
        {
            position = metadata.position;

            if (metadata.value == "ITEM")
            {
                effectType = CriteriaType.AnyItem;
            }
            else if (metadata.value == "CHARM")
            {
                effectType = CriteriaType.OnlyCharm;
            }
            else if (metadata.value == "PLACED")
            {
                effectType = CriteriaType.Placed;
            }
            else
            {
                effectType = CriteriaType.None;
            }

            isXWorldPosition = metadata.isXWorldPosition;
            isYWorldPosition = metadata.isYWorldPosition;
            borderTop = metadata.borderTop;
            borderRight = metadata.borderRight;
            borderBottom = metadata.borderBottom;
            borderLeft = metadata.borderLeft;
        }
    }

    /// <summary>
    /// How an effect line changes the inventory's per-cell dictionaries.
    /// </summary>
    public enum EffectType
    {
        /// <summary>
        /// Fallback when the value word matches no accepted format; ApplyEffect and RemoveEffect
        /// have no case for it, so such an effect is stored in EffectRange but changes nothing.
        /// </summary>
        None,
        IncreaseConstLevel,
        Disable,
        IgnoreCriteria,
        MultiplyConstLevel
    }

    [Serializable]
    public struct AdditionEffectData
    {
        public ItemPosition position;
        public EffectType effectType;
        
        /// <summary>
        /// Amount added on apply and subtracted on remove for IncreaseConstLevel and
        /// MultiplyConstLevel; it stays 0 for Disable, IgnoreCriteria and None.
        /// </summary>
        public int levelParam;
        public bool isXWorldPosition;
        public bool isYWorldPosition;
        public bool borderTop;
        public bool borderRight;
        public bool borderBottom;
        public bool borderLeft;

        /// <summary>
        /// The formats are tried in a fixed order, integer first, then the two keywords, then the
        /// MUL/n form; the first match wins.
        /// </summary>
        public AdditionEffectData(AdditionMetadata metadata)
        {
            position = metadata.position;
            levelParam = 0;

            // Because the integer test runs first, "3" and "-2" both become IncreaseConstLevel
            // with levelParam 3 and -2, and a negative number lowers the level. int.TryParse also
            // accepts a leading sign and surrounding whitespace.
            if (int.TryParse(metadata.value, out int param))
            {
                effectType = EffectType.IncreaseConstLevel;
                levelParam = param;
            }
            else if (metadata.value == "X")
            {
                effectType = EffectType.Disable;
            }
            else if (metadata.value == "IGNORECRITERIA")
            {
                effectType = EffectType.IgnoreCriteria;
            }
            else
            {
                effectType = EffectType.None;
                // Only "MUL/n" is accepted here: "MUL/3" splits into "MUL" and "3" and gives
                // MultiplyConstLevel with levelParam 3. "MUL/3/4" has three parts and "DIV/2"
                // fails the prefix test; both log an error and stay None.
                string[] multipleParam = metadata.value.Split('/');
                if (multipleParam.Length == 2)
                {
                    if (multipleParam[0] == "MUL" && int.TryParse(multipleParam[1], out int multipleParamValue))
                    {
                        effectType = EffectType.MultiplyConstLevel;
                        levelParam = multipleParamValue;
                    }
                    else
                    {
                        // Reached when there are two parts but the prefix is not MUL or the number
                        // does not parse, for example "MUL/x".
                        Debug.LogError("AdditionEffectData Multiple Parameter Error: " + metadata.value);
                    }
                }
                else
                {
                    Debug.LogError("AdditionEffectData Multiple Parameter Error: " + metadata.value);
                }
            }
            
            // Edge and world-position flags pass through unchanged from the metadata.
            isXWorldPosition = metadata.isXWorldPosition;
            isYWorldPosition = metadata.isYWorldPosition;
            borderTop = metadata.borderTop;
            borderRight = metadata.borderRight;
            borderBottom = metadata.borderBottom;
            borderLeft = metadata.borderLeft;
        }
    }
    
    public readonly SyncList<AdditionCriteriaData> CriteriaRange = new SyncList<AdditionCriteriaData>();
    /// <summary>
    /// Every effect applied by the last successful ApplyEffect, in parse order and including None
    /// entries. RemoveEffect replays exactly this list to subtract the amounts, so its contents
    /// must stay as they are while IsApplied is true.
    /// </summary>
    public readonly SyncList<AdditionEffectData> EffectRange = new SyncList<AdditionEffectData>();

    /// <summary>
    /// Outcome of one condition cell from the last ApplyEffect attempt, stored in Criterias.
    /// </summary>
    [Serializable]
    public class CriteriaHistory
    {
        /// <summary>
        /// hit is the criterion's own test result; hitPlaced records whether it counted towards the
        /// placement requirement.
        /// </summary>
        public bool hit;
        public bool hitPlaced;
        public AdditionCriteriaData criteria;
    }
    
    [Serializable]
    public class CharmIncreaseHistory
    {
        public Charm_Basic charm;
        public AdditionEffectData effect;
    }

    /// <summary>
    /// Cleared at the start of every ApplyEffect that gets past its guards, then filled with one
    /// entry per condition cell in parse order. It is kept when the gate fails, so the failed
    /// checks remain visible until the next ApplyEffect.
    /// </summary>
    public readonly SyncList<CriteriaHistory> Criterias = new SyncList<CriteriaHistory>();
    public readonly SyncList<CharmIncreaseHistory> Increased = new SyncList<CharmIncreaseHistory>();

    /// <summary>
    /// The argument matters only for custom tablets; for others the inspector text is returned and
    /// the argument is ignored. ApplyEffect passes this tablet's own instanceID.
    /// </summary>
    public string GetConditionQuery(int instanceID)
    {
        if (isCustomTablet)
        {
            return DungeonManager.Instance.GetCustomTabletConditionQuery(instanceID);
        }

        return conditionQuery;
    }

    /// <summary>
    /// Same selection as GetConditionQuery, for the effect script.
    /// </summary>
    public string GetQuery(int instanceID)
    {
        if (isCustomTablet)
        {
            return DungeonManager.Instance.GetCustomTabletQuery(instanceID);
        }

        return query;
    }
    
    /// <summary>
    /// The tablet's own cell: ApplyEffect builds the parse origin from xIdx and yIdx and compares
    /// them with PLACED cells. As sbyte, each holds -128 to 127.
    /// </summary>
    [Header("Inventory")]
    [SyncVar] public sbyte xIdx;

    /// <summary>
    /// Writes through here mark dirty bit 2. ApplyEffect reads the field at call time, so a moved
    /// tablet targets its new cells only on the next ApplyEffect after a RemoveEffect.
    /// </summary>
    public sbyte NetworkxIdx
    {
        get => xIdx;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref xIdx, 2uL, null);
    }

    /// <summary>
    /// Row of the tablet's cell, dirty bit 4; paired with xIdx in every origin built by
    /// ApplyEffect.
    /// </summary>
    [SyncVar] public sbyte yIdx;

    public sbyte NetworkyIdx
    {
        get => yIdx;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref yIdx, 4uL, null);
    }

    [SyncVar] public int entityID;

    public int NetworkentityID
    {
        get => entityID;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref entityID, 8uL, null);
    }

    /// <summary>
    /// Key used for custom scripts in GetConditionQuery and GetQuery and for the rotatable check in
    /// Rotate.
    /// </summary>
    [SyncVar] public int instanceID;

    public int NetworkinstanceID
    {
        get => instanceID;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref instanceID, 16uL, null);
    }

    /// <summary>
    /// The grid whose dictionaries ApplyEffect and RemoveEffect change, and whose Width, Height and
    /// CurrentInventoryStorage bound the parsed shapes. Both methods dereference it, so it must be
    /// set through Connect before they run.
    /// </summary>
    [SyncVar] public GridInventory Inventory;

    public GridInventory NetworkInventory
    {
        get => Inventory;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref Inventory, 32uL, null);
    }

    /// <summary>
    /// True exactly while the amounts added by the last successful ApplyEffect are in the
    /// inventory; set and cleared only through NetworkIsApplied so clients follow.
    /// </summary>
    [SyncVar] public bool IsApplied;

    public bool NetworkIsApplied
    {
        get => IsApplied;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref IsApplied, 64uL, null);
    }

    /// <summary>
    /// Reads through the connected inventory, so it needs Inventory to be set.
    /// </summary>
    public UnitAvatar Avatar => NetworkInventory.UnitAvatar;

    /// <summary>
    /// Only stores the link through the SyncVar property; it applies nothing, so ApplyEffect must
    /// be called afterwards for the tablet to change the new grid.
    /// </summary>
    public void Connect(GridInventory inventory)
    {
        NetworkInventory = inventory;
    }

    /// <summary>
    /// Undoes the effects while Inventory still points at the grid they were added to, and leaves
    /// Inventory set. RemoveEffect logs and returns when the server is not active, so on a client
    /// this changes nothing.
    /// </summary>
    public void Disconnect()
    {
        if (IsApplied)
        {
            RemoveEffect();
        }
    }

    /// <summary>
    /// Server-side evaluation: tests the condition cells, and when the gate passes adds each effect
    /// into the inventory's dictionaries and marks the tablet applied.
    /// </summary>
    [Server]
    public void ApplyEffect()
    {
        // Without an active server the call logs a warning and does nothing, so clients never
        // change the counters themselves.
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void StoneTablet::ApplyEffect()' called when server was not active");
            return;
        }

        // Applying twice would add every effect twice; this guard, together with RemoveEffect
        // resetting IsApplied, keeps each apply matched by one removal. A tablet that moved or
        // rotated must be removed and applied again for its new cells to count.
        if (IsApplied)
        {
            return;
        }

        // Only the criteria history is reset here; EffectRange is not touched until the gate
        // passes.
        Criterias.Clear();
        // hitAllCriteria starts true and is ANDed per criterion, so one miss fails the gate;
        // placed starts false and is ORed, so one placement match is enough. needPlaced records
        // whether any PLACED criterion exists at all.
        bool hitAllCriteria = true;
        bool needPlaced = false;
        bool placed = false;
        
        // The condition script is parsed with this tablet's slot as origin and its current
        // rotation; the label list is discarded because only positions and value words are needed.
        List<AdditionMetadata> conditionMetadata = ParseQuery(GetConditionQuery(instanceID), NetworkInventory.Width, NetworkInventory.Height, NetworkInventory.CurrentInventoryStorage, new ItemPosition(xIdx, yIdx), rotation, out _);
        foreach (AdditionMetadata meta in conditionMetadata)
        {
            AdditionCriteriaData criteriaData = new AdditionCriteriaData(meta);
            bool criteriaResult = false;
            bool criteriaResultPlaced = false;
            switch (criteriaData.effectType)
            {
                // Hits when FindItem returns anything at that cell, whatever its type.
                case CriteriaType.AnyItem:
                    {
                        criteriaResult = (NetworkInventory.FindItem(meta.position.x, meta.position.y) != null);
                    }
                    break;
                // The item must exist and its entity type must be Charm; an empty cell or any
                // other type misses.
                case CriteriaType.OnlyCharm:
                    {
                        NewItemOwnInstance instance = NetworkInventory.FindItem(meta.position.x, meta.position.y);
                        criteriaResult = (instance != null) && (instance.Entity.type == EItemType.Charm);
                    }
                    break;
                // PLACED never fails the hit test; it only sets needPlaced and compares the cell
                // with the tablet's own slot. With "IDX 0 PLACED" the tablet must sit at the
                // position of index 0; with "O PLACED" the cell is the origin, which always equals
                // (xIdx, yIdx).
                case CriteriaType.Placed:
                    {
                        criteriaResult = true;
                        needPlaced = true;
                        criteriaResultPlaced = (this.xIdx == meta.position.x) && (this.yIdx == meta.position.y);
                    }
                    break;
                // Unrecognised value words count as hit and as placed, so such a line both passes
                // and satisfies any PLACED requirement.
                default:
                    criteriaResult = true;
                    criteriaResultPlaced = true;
                    break;
            }

            // Accumulated across all condition cells before the gate is evaluated, so criterion
            // order does not change the outcome.
            hitAllCriteria &= criteriaResult;
            placed |= criteriaResultPlaced;

            // Recorded whatever the outcome, so the history shows every tested cell, not only
            // failures.
            Criterias.Add(new CriteriaHistory() { criteria = criteriaData, hit = criteriaResult, hitPlaced = criteriaResultPlaced });
        }

        // An empty condition script always passes; otherwise every criterion must hit and, if any
        // PLACED line exists, at least one criterion must count as placed. "LEFT ITEM" plus "IDX 5
        // PLACED" passes only when the cell left of the tablet holds an item and the tablet sits
        // at index 5. On failure nothing below runs and IsApplied stays false.
        if (conditionMetadata.Count == 0 || (hitAllCriteria && (placed || !needPlaced)))
        {
            // The effect script is parsed with the same origin and rotation as the conditions, so
            // both scripts share one frame of reference.
            List<AdditionMetadata> metadata = ParseQuery(GetQuery(instanceID), NetworkInventory.Width, NetworkInventory.Height, NetworkInventory.CurrentInventoryStorage, new ItemPosition(xIdx, yIdx), rotation, out _);
            foreach (AdditionMetadata meta in metadata)
            {
                AdditionEffectData effectData = new AdditionEffectData(meta);
                // Stored before the switch, including None effects, so RemoveEffect later walks
                // the same list in the same order.
                EffectRange.Add(effectData);

                switch (effectData.effectType)
                {
                    // A missing key reads as 0. With a cell at level 2 and value "3" the new level
                    // is 5, and RemoveEffect later subtracts 3 to give 2 again. Cells outside the
                    // grid are still used as keys, since ParseQuery does not clip offsets.
                    case EffectType.IncreaseConstLevel:
                        int level = 0;
                        if (NetworkInventory.levelMatrix.TryGetValue(effectData.position, out int currentLevels))
                        {
                            level = currentLevels;
                        }

                        level += effectData.levelParam;
                        NetworkInventory.levelMatrix[effectData.position] = level;
                        break;
                    // Disable is a count, not a flag: two tablets disabling the same cell give 2,
                    // and the cell stays at 1 after only one of them removes its effect.
                    case EffectType.Disable:
                        int disableCount = 0;
                        if (NetworkInventory.disableMatrix.TryGetValue(effectData.position, out int currentCount))
                        {
                            disableCount = currentCount;
                        }

                        ++disableCount;
                        NetworkInventory.disableMatrix[effectData.position] = disableCount;
                        break;
                    // Counted the same way as Disable, so overlapping tablets stack and unstack
                    // independently.
                    case EffectType.IgnoreCriteria:
                        int ignoreCount = 0;
                        if (NetworkInventory.ignoreCriteriaMatrix.TryGetValue(effectData.position, out int currentIgnoreCount))
                        {
                            ignoreCount = currentIgnoreCount;
                        }

                        ++ignoreCount;
                        NetworkInventory.ignoreCriteriaMatrix[effectData.position] = ignoreCount;
                        break;
                    // MUL amounts are summed, not multiplied: "MUL/2" applied twice to one cell
                    // stores 4 in the dictionary.
                    case EffectType.MultiplyConstLevel:
                        int multiLevel = 0;
                        if (NetworkInventory.multiplyLevelMatrix.TryGetValue(effectData.position, out int currentMultiLevels))
                        {
                            multiLevel = currentMultiLevels;
                        }
                        multiLevel += effectData.levelParam;
                        NetworkInventory.multiplyLevelMatrix[effectData.position] = multiLevel;
                        break;
                }
            }

            // Set only after all effects are added, and through the property so clients receive
            // the new state.
            NetworkIsApplied = true;
        }
    }

    /// <summary>
    /// Reverses the stored EffectRange instead of re-parsing the scripts, so it stays matched to
    /// ApplyEffect even if rotation, slot or a custom script changed in between.
    /// </summary>
    [Server]
    public void RemoveEffect()
    {
        // Same server check as ApplyEffect: clients never subtract from the counters themselves.
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void StoneTablet::RemoveEffect()' called when server was not active");
            return;
        }

        // Without this guard a second call would subtract every effect again and push the counters
        // below their values from before the apply.
        if (!IsApplied)
        {
            return;
        }

        // Each case mirrors the matching case in ApplyEffect with the opposite sign; None entries
        // fall through untouched.
        foreach (AdditionEffectData effectData in EffectRange)
        {
            switch (effectData.effectType)
            {
                case EffectType.IncreaseConstLevel:
                    int level = 0;
                    if (NetworkInventory.levelMatrix.TryGetValue(effectData.position, out int currentLevels))
                    {
                        level = currentLevels;
                    }

                    // A missing key reads as 0 before subtracting. Keys stay in the dictionary
                    // even when the result is 0.
                    level -= effectData.levelParam;
                    NetworkInventory.levelMatrix[effectData.position] = level;
                    break;
                case EffectType.Disable:
                    int disableCount = 0;
                    if (NetworkInventory.disableMatrix.TryGetValue(effectData.position, out int currentCount))
                    {
                        disableCount = currentCount;
                    }

                    // With two tablets disabling the same cell, the count goes from 2 to 1 here.
                    --disableCount;
                    NetworkInventory.disableMatrix[effectData.position] = disableCount;
                    break;
                case EffectType.IgnoreCriteria:
                    int ignoreCount = 0;
                    if (NetworkInventory.ignoreCriteriaMatrix.TryGetValue(effectData.position, out int currentIgnoreCount))
                    {
                        ignoreCount = currentIgnoreCount;
                    }

                    // Decrements the ignore-criteria count the same way as the disable count.
                    --ignoreCount;
                    NetworkInventory.ignoreCriteriaMatrix[effectData.position] = ignoreCount;
                    break;
                case EffectType.MultiplyConstLevel:
                    int multiLevel = 0;
                    if (NetworkInventory.multiplyLevelMatrix.TryGetValue(effectData.position, out int currentMultiLevels))
                    {
                        multiLevel = currentMultiLevels;
                    }
                    // Subtracts the summed MUL amount; "MUL/2" removed from a cell holding 4
                    // leaves 2.
                    multiLevel -= effectData.levelParam;
                    NetworkInventory.multiplyLevelMatrix[effectData.position] = multiLevel;
                    break;
            }
        }

        // The lists are cleared only after the loop because the loop iterates EffectRange;
        // emptying the histories as well means the next ApplyEffect starts from empty lists.
        Criterias.Clear();
        EffectRange.Clear();
        Increased.Clear();
        // Cleared last, through the property, so the synced state reports applied until every
        // counter has been restored.
        NetworkIsApplied = false;
    }
    
    /// <summary>
    /// Static and reads no instance state, so display code can call it with any grid size, storage
    /// count, origin and rotation. The keyword picks a shape, rotation turns it by quarter turns,
    /// and every resulting cell gets the line's value word. Unknown keywords are skipped; a missing
    /// value word throws IndexOutOfRangeException, and a non-numeric IDX or RIDX index throws
    /// FormatException from int.Parse.
    /// </summary>
    public static List<AdditionMetadata> ParseQuery(string query, int width, int height, int storage, ItemPosition originPos, int rotation, out List<HumanReadableAddition> humanReadable)
    {
        // One label is added per command line, except for CHECKERBOARD and CHECKERBOARD2, which
        // add one per selected cell.
        humanReadable = new List<HumanReadableAddition>();
        List<AdditionMetadata> metaData = new List<AdditionMetadata>();
        // Splitting on both CR and LF with RemoveEmptyEntries drops blank lines and handles either
        // line ending, so CRLF text leaves no stray CR on the value word.
        foreach (string line in query.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Words are split on single spaces: a leading space makes the keyword empty so the
            // line matches nothing, and a double space makes the value word empty, which
            // AdditionCriteriaData treats as None and AdditionEffectData logs as an error.
            string[] words = line.Split(' ');

            string command = words[0];
            // Shared loop counters for every multi-cell shape below.
            int i;
            int j;
            switch (command)
            {
                // Targets the tablet's own cell whatever the rotation.
                case "O":
                    metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y), words[1]));
                    humanReadable.Add(new HumanReadableAddition("O", words[1]));
                    break;
                // Absolute: the slot index is converted with the grid width and ignores both
                // origin and rotation. The label shows the resulting x and y.
                case "IDX":
                    ItemPosition itemPos = GridInventory.IdxToPos(int.Parse(words[1]), width);
                    metaData.Add(new AdditionMetadata(new ItemPosition(itemPos.x, itemPos.y), words[2]));
                    humanReadable.Add(new HumanReadableAddition($"IDX/{itemPos.x},{itemPos.y}", words[2]));
                    break;


                // Counts backwards from the last storage slot: with storage 10, "RIDX 0" uses
                // index 9 and "RIDX 2" uses index 7. Its label uses the same "IDX/x,y" form as
                // IDX.
                case "RIDX":
                    ItemPosition itemPosReverse = GridInventory.IdxToPos(storage - 1 - int.Parse(words[1]), width );
                    metaData.Add(new AdditionMetadata(new ItemPosition(itemPosReverse.x, itemPosReverse.y), words[2]));
                    humanReadable.Add(new HumanReadableAddition($"IDX/{itemPosReverse.x},{itemPosReverse.y}", words[2]));
                    break;
                // Single-cell direction commands offset the origin by one to four cells. Each
                // rotation step turns the direction one quarter: LEFT becomes DOWN, RIGHT and UP
                // for rotations 1, 2 and 3, counterclockwise on screen since row 0 is the top. The
                // label names the direction actually used.
                case "LEFT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWN", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UP", words[1]));
                            break;
                    }
                    break;
                // Same rotation table as LEFT at distance 2: origin (3,3) with rotation 1 gives
                // (3,5), labelled DOWNDOWN.
                case "LEFTLEFT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWN", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUP", words[1]));
                            break;
                    }
                    break;
                // Distance 3: origin (3,3) with rotation 2 gives (6,3), labelled RIGHTRIGHTRIGHT.
                case "LEFTLEFTLEFT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWNDOWN", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHTRIGHT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUPUP", words[1]));
                            break;
                    }
                    break;
                // Distance 4: origin (5,5) with rotation 3 gives (5,1), labelled UPUPUPUP.
                case "LEFTLEFTLEFTLEFT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWNDOWNDOWN", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHTRIGHTRIGHT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUPUPUP", words[1]));
                            break;
                    }
                    break;
                // The opposite of LEFT in every rotation: rotation 1 gives UP (y-1), rotation 2
                // LEFT, rotation 3 DOWN. The doubled to quadrupled forms below follow the same
                // table.
                case "RIGHT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UP", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWN", words[1]));
                            break;
                    }
                    break;
                // Distance 2 to the right: origin (3,3) with rotation 1 gives (3,1), labelled
                // UPUP.
                case "RIGHTRIGHT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUP", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWN", words[1]));
                            break;
                    }
                    break;
                case "RIGHTRIGHTRIGHT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUPUP", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFTLEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWNDOWN", words[1]));
                            break;
                    }
                    break;
                case "RIGHTRIGHTRIGHTRIGHT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUPUPUP", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFTLEFTLEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWNDOWNDOWN", words[1]));
                            break;
                    }
                    break;
                // Rotation 1 turns UP into LEFT (x-1), 2 into DOWN, 3 into RIGHT; the repeated
                // forms below scale the offset by 2 to 4.
                case "UP":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWN", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHT", words[1]));
                            break;
                    }
                    break;
                // Distance 2 upward: origin (3,3) with rotation 3 gives (5,3), labelled
                // RIGHTRIGHT.
                case "UPUP":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWN", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHT", words[1]));
                            break;
                    }
                    break;
                case "UPUPUP":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFTLEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWNDOWN", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHTRIGHT", words[1]));
                            break;
                    }
                    break;
                case "UPUPUPUP":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFTLEFTLEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DOWNDOWNDOWNDOWN", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHTRIGHTRIGHT", words[1]));
                            break;
                    }
                    break;
                // Rotation 1 turns DOWN into RIGHT (x+1), 2 into UP, 3 into LEFT; the repeated
                // forms below scale the offset by 2 to 4.
                case "DOWN":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UP", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFT", words[1]));
                            break;
                    }
                    break;
                // Distance 2 downward: origin (3,3) with rotation 2 gives (3,1), labelled UPUP.
                case "DOWNDOWN":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUP", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFT", words[1]));
                            break;
                    }
                    break;
                case "DOWNDOWNDOWN":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHTRIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 3), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUPUP", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 3, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFTLEFT", words[1]));
                            break;
                    }
                    break;
                case "DOWNDOWNDOWNDOWN":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y + 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("RIGHTRIGHTRIGHTRIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x, originPos.y - 4), words[1]));
                            humanReadable.Add(new HumanReadableAddition("UPUPUPUP", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 4, originPos.y), words[1]));
                            humanReadable.Add(new HumanReadableAddition("LEFTLEFTLEFTLEFT", words[1]));
                            break;
                    }
                    break;
                // Every cell in the origin's row except the origin; rotations 1 and 3 use the
                // origin's column and are labelled VERTICAL. With width 5 and origin x 2 the cells
                // are x 0, 1, 3 and 4, with borderLeft on x 0 and borderRight on x 4. Cells are
                // not filtered by storage.
                case "HORIZONTAL":
                    switch (rotation)
                    {
                        case 0:
                        case 2:
                            for (i = 0; i < width; ++i)
                            {
                                if (!(originPos.x == i))
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                    if (i == 0)
                                    {
                                        addedMeta.borderLeft = true;
                                    }

                                    if (i == width - 1)
                                    {
                                        addedMeta.borderRight = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                        case 3:
                            for (i = 0; i < height; ++i)
                            {
                                if (!(originPos.y == i))
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                    if (i == 0)
                                    {
                                        addedMeta.borderTop = true;
                                    }
                                    if (i == height - 1)
                                    {
                                        addedMeta.borderBottom = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition("VERTICAL", words[1]));
                            break;
                    }
                    break;
                // The column counterpart of HORIZONTAL. With height 3 and origin y 0 the cells are
                // y 1 and 2, with borderBottom on y 2; no cell gets borderTop because row 0 is the
                // origin itself.
                case "VERTICAL":
                    switch (rotation)
                    {
                        case 0:
                        case 2:
                            for (i = 0; i < height; ++i)
                            {
                                if (!(originPos.y == i))
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]); 
                                    if (i == 0)
                                    {
                                        addedMeta.borderTop = true;
                                    }
                                    if (i == height - 1)
                                    {
                                        addedMeta.borderBottom = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                        case 3:
                            for (i = 0; i < width; ++i)
                            {
                                if (!(originPos.x == i))
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                    if (i == 0)
                                    {
                                        addedMeta.borderLeft = true;
                                    }
                                    if (i == width - 1)
                                    {
                                        addedMeta.borderRight = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition("HORIZONTAL", words[1]));
                            break;
                    }
                    break;
                // Rotation 0 is a ray to the right of the origin ending at the last column: with
                // width 6 and origin x 3 the cells are x 4 and 5, with borderRight on 5. An origin
                // in the last column gives no cells. Rotation 1 turns it upward, covering rows 0
                // to origin y minus 1.
                case "X_PLUS":
                    switch (rotation)
                    {
                        case 0:
                            for (i = originPos.x + 1; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = 0; i < originPos.y; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("Y_MINUS",  words[1]));
                            break;
                        case 2:
                            for (i = 0; i < originPos.x; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("X_MINUS", words[1]));
                            break;
                        case 3:
                            for (i = originPos.y; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("Y_PLUS", words[1]));
                            break;
                    }
                    break;
                // Rotation 0 covers columns 0 to origin x minus 1 in the origin's row, with
                // borderLeft on column 0; an origin in column 0 yields no cells. Rotation 2
                // produces the X_PLUS cells and label.
                case "X_MINUS":
                    switch (rotation)
                    {
                        case 0:
                            for (i = 0; i < originPos.x; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = originPos.y; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("Y_PLUS", words[1]));
                            break;
                        case 2:
                            for (i = originPos.x + 1; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("X_PLUS", words[1]));
                            break;
                        case 3:
                            for (i = 0; i < originPos.y; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("Y_MINUS", words[1]));
                            break;
                    }
                    break;
                // A ray along the origin's column ending at the last row, which gets borderBottom;
                // rotation 1 turns it into the X_PLUS cells to the right of the origin.
                case "Y_PLUS":
                    switch (rotation)
                    {
                        case 0:
                            for (i = originPos.y; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = originPos.x + 1; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("X_PLUS", words[1]));
                            break;
                        case 2:
                            for (i = 0; i < originPos.y; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("Y_MINUS", words[1]));
                            break;
                        case 3:
                            for (i = 0; i < originPos.x; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("X_MINUS", words[1]));
                            break;
                    }
                    break;
                    // Rotation 0 covers rows 0 to origin y minus 1 in the origin's column, with
                    // borderTop on row 0; an origin in row 0 yields no cells. Rotation 2 turns it
                    // into the Y_PLUS shape.
                    case "Y_MINUS":
                    switch (rotation)
                    {
                        case 0:
                            for (i = 0; i < originPos.y; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = 0; i < originPos.x; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("X_MINUS", words[1]));
                            break;
                        case 2:
                            for (i = originPos.y; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(originPos.x, i), words[1]);
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("Y_PLUS", words[1]));
                            break;
                        case 3:
                            for (i = originPos.x + 1; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, originPos.y), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("X_PLUS", words[1]));
                            break;
                    }
                    break;
                // The whole of row 0 with isYWorldPosition and borderTop, independent of origin.
                // Rotation 1 gives the left column (labelled LEFTEND), 2 the bottom slot shape
                // (BOTTOM) and 3 the right column (RIGHTEND), so the four edge keywords share four
                // shapes.
                case "TOP":
                    switch (rotation)
                    {
                        case 0:
                            for (i = 0; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, 0), words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderTop = true;
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = 0; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(0, i), words[1]);
                                addedMeta.isXWorldPosition = true;
                                addedMeta.borderLeft = true;
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFTEND", words[1]));
                            break;
                        // Picks the last width slots by index, storage-1 down to storage-width, so
                        // the shape follows the filled slots rather than a fixed row; with width 4
                        // and storage 10 it uses indices 9, 8, 7 and 6. Left and right edge flags
                        // come from each converted x.
                        case 2:
                            for (i = 0; i < width; ++i)
                            {
                                ItemPosition idxPos = GridInventory.IdxToPos(storage - i - 1, width); 
                                AdditionMetadata addedMeta = new AdditionMetadata(idxPos, words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderBottom = true;
                                if (idxPos.x == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (idxPos.x == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("BOTTOM", words[1]));
                            break;
                        // Walks the last column and keeps only rows whose last-column slot exists,
                        // meaning its index is at most storage-1. borderBottom goes on the cell in
                        // the last row or on the one whose next-row slot lies beyond storage,
                        // marking the lowest kept cell.
                        case 3:
                            for (i = 0; i < height; ++i)
                            {
                                if (GridInventory.PosToIdx(width - 1, i, width) <= storage - 1)
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(width - 1, i), words[1]);
                                    addedMeta.isXWorldPosition = true;
                                    addedMeta.borderRight = true;
                                    if (i == 0)
                                    {
                                        addedMeta.borderTop = true;
                                    }
                                    int downPosItemIdx = GridInventory.PosToIdx(width - 1, i + 1, width);
                                    if ((i == height - 1) || (downPosItemIdx > storage - 1))
                                    {
                                        addedMeta.borderBottom = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHTEND", words[1]));
                            break;
                    }
                    break;
                // Uses the same four edge shapes as TOP in a different order: rotation 0 is the
                // bottom slot shape, 1 the right column, 2 row 0 and 3 the left column.
                case "BOTTOM":
                    switch (rotation)
                    {
                        case 0:
                            for (i = 0; i < width; ++i)
                            {
                                ItemPosition idxPos = GridInventory.IdxToPos(storage - i - 1, width); 
                                AdditionMetadata addedMeta = new AdditionMetadata(idxPos, words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderBottom = true;
                                if (idxPos.x == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (idxPos.x == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = 0; i < height; ++i)
                            {
                                if (GridInventory.PosToIdx(width - 1, i, width) <= storage - 1)
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(width - 1, i), words[1]);
                                    addedMeta.isXWorldPosition = true;
                                    addedMeta.borderRight = true;
                                    if (i == 0)
                                    {
                                        addedMeta.borderTop = true;
                                    }
                                    int downPosItemIdx = GridInventory.PosToIdx(width - 1, i + 1, width);
                                    if ((i == height - 1) || (downPosItemIdx > storage - 1))
                                    {
                                        addedMeta.borderBottom = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHTEND", words[1]));
                            break;
                        case 2:
                            for (i = 0; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, 0), words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderTop = true;
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("TOP", words[1]));
                            break;
                        case 3:
                            for (i = 0; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(0, i), words[1]);
                                addedMeta.isXWorldPosition = true;
                                addedMeta.borderLeft = true;
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFTEND", words[1]));
                            break;
                    }
                    break;
                // Column 0 over every row, with isXWorldPosition and borderLeft; unlike the right
                // column it is not filtered by storage. Rotations 1 to 3 give the bottom slot
                // shape, the right column and row 0.
                case "LEFTEND":
                    switch (rotation)
                    {
                        case 0:
                            for (i = 0; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(0, i), words[1]);
                                addedMeta.isXWorldPosition = true;
                                addedMeta.borderLeft = true;
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = 0; i < width; ++i)
                            {
                                ItemPosition idxPos = GridInventory.IdxToPos(storage - i - 1, width); 
                                AdditionMetadata addedMeta = new AdditionMetadata(idxPos, words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderBottom = true;
                                if (idxPos.x == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (idxPos.x == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("BOTTOM", words[1]));
                            break;
                        case 2:
                            for (i = 0; i < height; ++i)
                            {
                                if (GridInventory.PosToIdx(width - 1, i, width) <= storage - 1)
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(width - 1, i), words[1]);
                                    addedMeta.isXWorldPosition = true;
                                    addedMeta.borderRight = true;
                                    if (i == 0)
                                    {
                                        addedMeta.borderTop = true;
                                    }
                                    int downPosItemIdx = GridInventory.PosToIdx(width - 1, i + 1, width);
                                    if ((i == height - 1) || (downPosItemIdx > storage - 1))
                                    {
                                        addedMeta.borderBottom = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHTEND", words[1]));
                            break;
                        case 3:
                            for (i = 0; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, 0), words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderTop = true;
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("TOP", words[1]));
                            break;
                    }
                    break;
                // Rotation 0 is the storage-filtered right column; rotations 1 to 3 give row 0,
                // column 0 and the bottom slot shape.
                case "RIGHTEND":
                    switch (rotation)
                    {
                        case 0:
                            for (i = 0; i < height; ++i)
                            {
                                if (GridInventory.PosToIdx(width - 1, i, width) <= storage - 1)
                                {
                                    AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(width - 1, i), words[1]);
                                    addedMeta.isXWorldPosition = true;
                                    addedMeta.borderRight = true;
                                    if (i == 0)
                                    {
                                        addedMeta.borderTop = true;
                                    }
                                    int downPosItemIdx = GridInventory.PosToIdx(width - 1, i + 1, width);
                                    if ((i == height - 1) || (downPosItemIdx > storage - 1))
                                    {
                                        addedMeta.borderBottom = true;
                                    }
                                    
                                    metaData.Add(addedMeta);
                                }
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = 0; i < width; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, 0), words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderTop = true;
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("TOP", words[1]));
                            break;
                        case 2:
                            for (i = 0; i < height; ++i)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(0, i), words[1]);
                                addedMeta.isXWorldPosition = true;
                                addedMeta.borderLeft = true;
                                if (i == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                if (i == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFTEND", words[1]));
                            break;
                        case 3:
                            for (i = 0; i < width; ++i)
                            {
                                ItemPosition idxPos = GridInventory.IdxToPos(storage - i - 1, width); 
                                AdditionMetadata addedMeta = new AdditionMetadata(idxPos, words[1]);
                                addedMeta.isYWorldPosition = true;
                                addedMeta.borderBottom = true;
                                if (idxPos.x == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (idxPos.x == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("BOTTOM", words[1]));
                            break;
                    }
                    break;
                // A diagonal ray from the cell beside the origin, stepping x+1 and y-1 until
                // either leaves the grid; the origin itself is excluded. With width 5 and origin
                // (1,3) the cells are (2,2), (3,1) and (4,0), the last with borderRight and
                // borderTop. Rotations turn it up-left, down-left and down-right.
                case "RIGHT_RISING":
                    switch (rotation)
                    {
                        case 0:
                            for (i = originPos.x + 1, j = originPos.y - 1; i < width && j >= 0; ++i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = originPos.x - 1, j = originPos.y - 1; i >= 0 && j >= 0; --i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFT_RISING", words[1]));
                            break;
                        case 2:
                            for (i = originPos.x - 1, j = originPos.y + 1; i >= 0 && j < height; --i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFT_FALLING", words[1]));
                            break;
                        case 3:
                            for (i = originPos.x + 1, j = originPos.y + 1; i < width && j < height; ++i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHT_FALLING", words[1]));
                            break;
                    }
                    break;
                // Steps x+1 and y+1: in a 3x3 grid with origin (0,0) the cells are (1,1) and
                // (2,2), the last with borderRight and borderBottom. Rotation 1 turns it into the
                // rising ray to the right.
                case "RIGHT_FALLING":
                    switch (rotation)
                    {
                        case 0:
                            for (i = originPos.x + 1, j = originPos.y + 1; i < width && j < height; ++i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = originPos.x + 1, j = originPos.y - 1; i < width && j >= 0; ++i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHT_RISING", words[1]));
                            break;
                        case 2:
                            for (i = originPos.x - 1, j = originPos.y - 1; i >= 0 && j >= 0; --i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFT_RISING", words[1]));
                            break;
                        case 3:
                            for (i = originPos.x - 1, j = originPos.y + 1; i >= 0 && j < height; --i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFT_FALLING", words[1]));
                            break;
                    }
                    break;
                // Steps x-1 and y-1 from the origin: origin (2,2) gives (1,1) and (0,0), the last
                // with borderLeft and borderTop.
                case "LEFT_RISING":
                    switch (rotation)
                    {
                        case 0:
                            for (i = originPos.x - 1, j = originPos.y - 1; i >= 0 && j >= 0; --i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = originPos.x - 1, j = originPos.y + 1; i >= 0 && j < height; --i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFT_FALLING", words[1]));
                            break;
                        case 2:
                            for (i = originPos.x + 1, j = originPos.y + 1; i < width && j < height; ++i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHT_FALLING", words[1]));
                            break;
                        case 3:
                            for (i = originPos.x + 1, j = originPos.y - 1; i < width && j >= 0; ++i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHT_RISING", words[1]));
                            break;
                    }
                    break;
                // Steps x-1 and y+1: in a 3x3 grid origin (2,0) gives (1,1) and (0,2), the last
                // with borderLeft and borderBottom.
                case "LEFT_FALLING":
                    switch (rotation)
                    {
                        case 0:
                            for (i = originPos.x - 1, j = originPos.y + 1; i >= 0 && j < height; --i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            for (i = originPos.x + 1, j = originPos.y + 1; i < width && j < height; ++i, ++j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == height - 1)
                                {
                                    addedMeta.borderBottom = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHT_FALLING", words[1]));
                            break;
                        case 2:
                            for (i = originPos.x + 1, j = originPos.y - 1; i < width && j >= 0; ++i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == width - 1)
                                {
                                    addedMeta.borderRight = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("RIGHT_RISING", words[1]));
                            break;
                        case 3:
                            for (i = originPos.x - 1, j = originPos.y - 1; i >= 0 && j >= 0; --i, --j)
                            {
                                AdditionMetadata addedMeta = new AdditionMetadata(new ItemPosition(i, j), words[1]);
                                if (i == 0)
                                {
                                    addedMeta.borderLeft = true;
                                }
                                if (j == 0)
                                {
                                    addedMeta.borderTop = true;
                                }
                                
                                metaData.Add(addedMeta);
                            }
                            humanReadable.Add(new HumanReadableAddition("LEFT_RISING", words[1]));
                            break;
                    }
                    break;
                // Chess-knight offset, KNIGHTUPLEFT being (-1,-2). Each rotation step maps (dx,dy)
                // to (dy,-dx): rotation 1 gives (-2,+1), labelled KNIGHTDOWNLEFT. Origin (3,3)
                // with rotation 2 gives (4,5).
                case "KNIGHTUPLEFT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNLEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNRIGHT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPRIGHT", words[1]));
                            break;
                    }
                    break;
                case "KNIGHTUPRIGHT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPLEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNLEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNRIGHT", words[1]));
                            break;
                    }
                    break;
                case "KNIGHTDOWNLEFT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNRIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPRIGHT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPLEFT", words[1]));
                            break;
                    }
                    break;
                case "KNIGHTDOWNRIGHT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPRIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPLEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNLEFT", words[1]));
                            break;
                    }
                    break;
                // The other knight move in the same quadrant, with dx and dy swapped:
                // KNIGHTUPLEFT_INVERT is (-2,-1), and rotation 1 gives (-1,+2). The rotation rule
                // is the same as for the plain knight moves.
                case "KNIGHTUPLEFT_INVERT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNLEFT_INVERT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNRIGHT_INVERT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPRIGHT_INVERT", words[1]));
                            break;
                    }
                    break;
                case "KNIGHTDOWNLEFT_INVERT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNRIGHT_INVERT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPRIGHT_INVERT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPLEFT_INVERT", words[1]));
                            break;
                    }
                    break;
                case "KNIGHTDOWNRIGHT_INVERT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPRIGHT_INVERT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPLEFT_INVERT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNLEFT_INVERT", words[1]));
                            break;
                    }
                    break;
                case "KNIGHTUPRIGHT_INVERT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 2, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTUPLEFT_INVERT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 2), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNLEFT_INVERT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 2, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("KNIGHTDOWNRIGHT_INVERT", words[1]));
                            break;
                    }
                    break;
                // One diagonal neighbour, DIAUPLEFT being (-1,-1); rotation 1 gives (-1,+1)
                // labelled DIADOWNLEFT, rotation 2 (+1,+1), rotation 3 (+1,-1).
                case "DIAUPLEFT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIADOWNLEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIADOWNRIGHT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIAUPRIGHT", words[1]));
                            break;
                    }
                    break;
                // The cases are listed in a different order, but each rotation still turns the
                // offset one quarter step: rotation 0 is (-1,+1), 1 is (+1,+1), 2 is (+1,-1), 3 is
                // (-1,-1).
                case "DIADOWNLEFT":
                    switch (rotation)
                    {
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIAUPLEFT", words[1]));
                            break;
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIADOWNLEFT", words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIADOWNRIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIAUPRIGHT", words[1]));
                            break;
                    }
                    break;
                // Rotation 0 is (+1,-1); rotation 1 turns it to (-1,-1), 2 to (-1,+1) and 3 to
                // (+1,+1).
                case "DIAUPRIGHT":
                    switch (rotation)
                    {
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIAUPLEFT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIADOWNLEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIADOWNRIGHT", words[1]));
                            break;
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIAUPRIGHT", words[1]));
                            break;
                    }
                    break;
                // Rotation 0 is (+1,+1); rotation 1 gives (+1,-1), 2 gives (-1,-1) and 3 gives
                // (-1,+1).
                case "DIADOWNRIGHT":
                    switch (rotation)
                    {
                        case 0:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            break;
                        case 1:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x + 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIAUPRIGHT", words[1]));
                            break;
                        case 2:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y - 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIAUPLEFT", words[1]));
                            break;
                        case 3:
                            metaData.Add(new AdditionMetadata(new ItemPosition(originPos.x - 1, originPos.y + 1), words[1]));
                            humanReadable.Add(new HumanReadableAddition("DIADOWNLEFT", words[1]));
                            break;
                    }
                    break;
                // Ignores rotation and scans the whole grid column by column, keeping cells of the
                // origin's colour on a chessboard. The origin and cells beyond the storage are
                // skipped.
                case "CHECKERBOARD":
                    for (i = 0; i < width; ++i)
                    {
                        for (j = 0; j < height; ++j)
                        {
                            if (originPos.x == i && originPos.y == j)
                            {
                                // 시작점 
                                continue;
                            }

                            // Cells past the last storage slot are dropped, so a partly filled
                            // last row contributes only its existing slots.
                            if (GridInventory.PosToIdx(i, j, width) > storage - 1)
                            {
                                continue;
                            }

                            // Same colour means i+j has the parity of origin x+y. With origin
                            // (1,0), cell (0,1) gives 0+1+1+0 = 2 and is kept, while (1,1) gives 3
                            // and is skipped.
                            if ((i + j + originPos.x + originPos.y) % 2 == 0)
                            {
                                metaData.Add(new AdditionMetadata(new ItemPosition(i, j), words[1]));
                                // Unlike the other shapes, a label is added for every kept cell,
                                // so a full 4x4 grid yields 7 labels for one line: 8 same-colour
                                // cells minus the origin.
                                humanReadable.Add(new HumanReadableAddition(command, words[1]));
                            }
                            
                        }
                    }
                    break;
                // The opposite colour, so all four orthogonal neighbours of the origin are
                // included; the labels still read "CHECKERBOARD".
                case "CHECKERBOARD2":
                    for (i = 0; i < width; ++i)
                    {
                        for (j = 0; j < height; ++j)
                        {
                            if (originPos.x == i && originPos.y == j)
                            {
                                // 시작점 
                                continue;
                            }
                            
                            if (GridInventory.PosToIdx(i, j, width) > storage - 1)
                            {
                                continue;
                            }
                            // Odd parity: with origin (1,0), cell (1,1) gives 3 and is kept, while
                            // (0,1) gives 2 and is skipped.
                            if ((i + j + originPos.x + originPos.y) % 2 == 1)
                            {
                                metaData.Add(new AdditionMetadata(new ItemPosition(i, j), words[1]));
                                humanReadable.Add(new HumanReadableAddition("CHECKERBOARD", words[1]));
                            }
                            
                        }
                    }
                    break;
            }
        }

        // Cells come out in command order and, within a shape, in loop order; ApplyEffect keeps
        // that order in Criterias and EffectRange.
        return metaData;
    }

    /// <summary>
    /// Rewrites a script so each keyword names the direction the given rotation would produce,
    /// leaving everything after the keyword untouched. "LEFT ITEM\nUP 2" with rotation 1 becomes
    /// "DOWN ITEM\nLEFT 2", matching the labels ParseQuery would emit.
    /// </summary>
    public string GetRotatedQuery(string query, int rotation)
    {
        StringBuilder builder = new StringBuilder();
        string[] lines = query.Split('\n');
        
        foreach (string line in lines)
        {
            // Lines are split on LF only, so with CRLF text the CR stays on each line's last word;
            // a one-word line then carries it on the keyword, which matches no mapping and is kept
            // as is. Blank and whitespace-only lines are dropped.
            if (!string.IsNullOrWhiteSpace(line))
            {
                string[] words = line.Split(' ');
                
                if (words.Length > 0)
                {
                    string keyword = words[0];
                    string rotatedKeyword = GetRotatedKeyword(keyword, rotation);
                    
                    builder.Append(rotatedKeyword);
                    
                    // 나머지 부분(조건식 등)을 그대로 추가
                    for (int i = 1; i < words.Length; i++)
                    {
                        builder.Append(' ');
                        builder.Append(words[i]);
                    }
                    
                    // Every kept line ends with LF, and the TrimEnd below removes the final one
                    // along with any trailing whitespace.
                    builder.Append('\n');
                }
            }
        }
        
        // An empty or all-blank script gives an empty string.
        return builder.ToString().TrimEnd();
    }
    
    /// <summary>
    /// Table lookup mirroring ParseQuery's labels: for each keyword, entry r of its array is the
    /// label ParseQuery emits under rotation r. Unknown keywords are returned unchanged.
    /// </summary>
    private string GetRotatedKeyword(string keyword, int rotation)
    {
        // Returns before normalisation; 4 and -4 still go through the lookup and land on entry 0,
        // which is the keyword itself.
        if (rotation == 0)
        {
            return keyword;
        }
        
        // rotation을 0-3 범위로 정규화
        rotation = rotation % 4;
        // C#'s % keeps the sign of the dividend, so -1 % 4 is -1; adding 4 gives 3, meaning three
        // quarter turns. Rotation 5 becomes 1.
        if (rotation < 0)
        {
            rotation += 4;
        }
        
        // IDX와 RIDX는 회전 없이 그대로 반환 (인덱스 기반이므로)
        if (keyword == "IDX" || keyword == "RIDX")
        {
            return keyword;
        }
        
        // CHECKERBOARD와 CHECKERBOARD2는 대칭적이므로 회전 없이 반환
        if (keyword == "CHECKERBOARD" || keyword == "CHECKERBOARD2")
        {
            return keyword;
        }
        
        // 회전 매핑 (원래 방향: 0, 1(90도), 2(180도), 3(270도))
        string[] directionOrder = { "LEFT", "DOWN", "RIGHT", "UP" };
        // Shared tables for the LEFT-based keywords, indexed by rotation: LEFT, then DOWN, RIGHT
        // and UP at each distance.
        string[] doubleOrder = { "LEFTLEFT", "DOWNDOWN", "RIGHTRIGHT", "UPUP" };
        string[] tripleOrder = { "LEFTLEFTLEFT", "DOWNDOWNDOWN", "RIGHTRIGHTRIGHT", "UPUPUP" };
        string[] quadOrder = { "LEFTLEFTLEFTLEFT", "DOWNDOWNDOWNDOWN", "RIGHTRIGHTRIGHTRIGHT", "UPUPUPUP" };
        
        switch (keyword)
        {
            // The own cell has no direction to turn.
            case "O":
                return "O";
                
            case "LEFT":
                return directionOrder[rotation];
                
            case "RIGHT":
                // RIGHT는 LEFT의 정반대
                string[] rightOrder = { "RIGHT", "UP", "LEFT", "DOWN" };
                return rightOrder[rotation];
                
            case "UP":
                string[] upOrder = { "UP", "LEFT", "DOWN", "RIGHT" };
                return upOrder[rotation];
                
            case "DOWN":
                string[] downOrder = { "DOWN", "RIGHT", "UP", "LEFT" };
                return downOrder[rotation];
                
            case "UPUP":
                string[] upDoubleOrder = { "UPUP", "LEFTLEFT", "DOWNDOWN", "RIGHTRIGHT" };
                return upDoubleOrder[rotation];
                
            case "DOWNDOWN":
                string[] downDoubleOrder = { "DOWNDOWN", "RIGHTRIGHT", "UPUP", "LEFTLEFT" };
                return downDoubleOrder[rotation];
                
            case "LEFTLEFT":
                return doubleOrder[rotation];
                
            case "RIGHTRIGHT":
                string[] rightDoubleOrder = { "RIGHTRIGHT", "UPUP", "LEFTLEFT", "DOWNDOWN" };
                return rightDoubleOrder[rotation];
                
            case "UPUPUP":
                string[] upTripleOrder = { "UPUPUP", "LEFTLEFTLEFT", "DOWNDOWNDOWN", "RIGHTRIGHTRIGHT" };
                return upTripleOrder[rotation];
                
            case "DOWNDOWNDOWN":
                string[] downTripleOrder = { "DOWNDOWNDOWN", "RIGHTRIGHTRIGHT", "UPUPUP", "LEFTLEFTLEFT" };
                return downTripleOrder[rotation];
                
            case "LEFTLEFTLEFT":
                return tripleOrder[rotation];
                
            case "RIGHTRIGHTRIGHT":
                string[] rightTripleOrder = { "RIGHTRIGHTRIGHT", "UPUPUP", "LEFTLEFTLEFT", "DOWNDOWNDOWN" };
                return rightTripleOrder[rotation];
                
            case "UPUPUPUP":
                string[] upQuadOrder = { "UPUPUPUP", "LEFTLEFTLEFTLEFT", "DOWNDOWNDOWNDOWN", "RIGHTRIGHTRIGHTRIGHT" };
                return upQuadOrder[rotation];
                
            case "DOWNDOWNDOWNDOWN":
                string[] downQuadOrder = { "DOWNDOWNDOWNDOWN", "RIGHTRIGHTRIGHTRIGHT", "UPUPUPUP", "LEFTLEFTLEFTLEFT" };
                return downQuadOrder[rotation];
                
            case "LEFTLEFTLEFTLEFT":
                return quadOrder[rotation];
                
            case "RIGHTRIGHTRIGHTRIGHT":
                string[] rightQuadOrder = { "RIGHTRIGHTRIGHTRIGHT", "UPUPUPUP", "LEFTLEFTLEFTLEFT", "DOWNDOWNDOWNDOWN" };
                return rightQuadOrder[rotation];
                
            // Odd rotations swap row and column, even ones keep them, matching ParseQuery's case
            // pairs 0/2 and 1/3.
            case "HORIZONTAL":
                return (rotation % 2 == 0) ? "HORIZONTAL" : "VERTICAL";
                
            case "VERTICAL":
                return (rotation % 2 == 0) ? "VERTICAL" : "HORIZONTAL";
                
            case "X_PLUS":
                string[] xPlusOrder = { "X_PLUS", "Y_MINUS", "X_MINUS", "Y_PLUS" };
                return xPlusOrder[rotation];
                
            case "X_MINUS":
                string[] xMinusOrder = { "X_MINUS", "Y_PLUS", "X_PLUS", "Y_MINUS" };
                return xMinusOrder[rotation];
                
            case "Y_PLUS":
                string[] yPlusOrder = { "Y_PLUS", "X_PLUS", "Y_MINUS", "X_MINUS" };
                return yPlusOrder[rotation];
                
            case "Y_MINUS":
                string[] yMinusOrder = { "Y_MINUS", "X_MINUS", "Y_PLUS", "X_PLUS" };
                return yMinusOrder[rotation];
                
            // The four edge keywords cycle among themselves: TOP under rotation 1 is LEFTEND, the
            // same label ParseQuery emits.
            case "TOP":
                string[] topOrder = { "TOP", "LEFTEND", "BOTTOM", "RIGHTEND" };
                return topOrder[rotation];
                
            case "BOTTOM":
                string[] bottomOrder = { "BOTTOM", "RIGHTEND", "TOP", "LEFTEND" };
                return bottomOrder[rotation];
                
            case "LEFTEND":
                string[] leftEndOrder = { "LEFTEND", "BOTTOM", "RIGHTEND", "TOP" };
                return leftEndOrder[rotation];
                
            case "RIGHTEND":
                string[] rightEndOrder = { "RIGHTEND", "TOP", "LEFTEND", "BOTTOM" };
                return rightEndOrder[rotation];
                
            // Diagonal rays follow the same quarter-turn cycle as ParseQuery: RIGHT_RISING becomes
            // LEFT_RISING, LEFT_FALLING, then RIGHT_FALLING.
            case "RIGHT_RISING":
                string[] rightRisingOrder = { "RIGHT_RISING", "LEFT_RISING", "LEFT_FALLING", "RIGHT_FALLING" };
                return rightRisingOrder[rotation];
                
            case "RIGHT_FALLING":
                string[] rightFallingOrder = { "RIGHT_FALLING", "RIGHT_RISING", "LEFT_RISING", "LEFT_FALLING" };
                return rightFallingOrder[rotation];
                
            case "LEFT_RISING":
                string[] leftRisingOrder = { "LEFT_RISING", "LEFT_FALLING", "RIGHT_FALLING", "RIGHT_RISING" };
                return leftRisingOrder[rotation];
                
            case "LEFT_FALLING":
                string[] leftFallingOrder = { "LEFT_FALLING", "RIGHT_FALLING", "RIGHT_RISING", "LEFT_RISING" };
                return leftFallingOrder[rotation];
                
            // Knight tables follow the (dx,dy) to (dy,-dx) rule: KNIGHTUPLEFT (-1,-2) becomes
            // KNIGHTDOWNLEFT (-2,+1) at rotation 1.
            case "KNIGHTUPLEFT":
                string[] knightUpLeftOrder = { "KNIGHTUPLEFT", "KNIGHTDOWNLEFT", "KNIGHTDOWNRIGHT", "KNIGHTUPRIGHT" };
                return knightUpLeftOrder[rotation];
                
            case "KNIGHTUPRIGHT":
                string[] knightUpRightOrder = { "KNIGHTUPRIGHT", "KNIGHTUPLEFT", "KNIGHTDOWNLEFT", "KNIGHTDOWNRIGHT" };
                return knightUpRightOrder[rotation];
                
            case "KNIGHTDOWNLEFT":
                string[] knightDownLeftOrder = { "KNIGHTDOWNLEFT", "KNIGHTDOWNRIGHT", "KNIGHTUPRIGHT", "KNIGHTUPLEFT" };
                return knightDownLeftOrder[rotation];
                
            case "KNIGHTDOWNRIGHT":
                string[] knightDownRightOrder = { "KNIGHTDOWNRIGHT", "KNIGHTUPRIGHT", "KNIGHTUPLEFT", "KNIGHTDOWNLEFT" };
                return knightDownRightOrder[rotation];
                
            // Swapped knight moves cycle among their own four names, never into the plain knight
            // names.
            case "KNIGHTUPLEFT_INVERT":
                string[] knightUpLeftInvertOrder = { "KNIGHTUPLEFT_INVERT", "KNIGHTDOWNLEFT_INVERT", "KNIGHTDOWNRIGHT_INVERT", "KNIGHTUPRIGHT_INVERT" };
                return knightUpLeftInvertOrder[rotation];
                
            case "KNIGHTUPRIGHT_INVERT":
                string[] knightUpRightInvertOrder = { "KNIGHTUPRIGHT_INVERT", "KNIGHTUPLEFT_INVERT", "KNIGHTDOWNLEFT_INVERT", "KNIGHTDOWNRIGHT_INVERT" };
                return knightUpRightInvertOrder[rotation];
                
            case "KNIGHTDOWNLEFT_INVERT":
                string[] knightDownLeftInvertOrder = { "KNIGHTDOWNLEFT_INVERT", "KNIGHTDOWNRIGHT_INVERT", "KNIGHTUPRIGHT_INVERT", "KNIGHTUPLEFT_INVERT" };
                return knightDownLeftInvertOrder[rotation];
                
            case "KNIGHTDOWNRIGHT_INVERT":
                string[] knightDownRightInvertOrder = { "KNIGHTDOWNRIGHT_INVERT", "KNIGHTUPRIGHT_INVERT", "KNIGHTUPLEFT_INVERT", "KNIGHTDOWNLEFT_INVERT" };
                return knightDownRightInvertOrder[rotation];
                
            case "DIAUPLEFT":
                string[] diaUpLeftOrder = { "DIAUPLEFT", "DIADOWNLEFT", "DIADOWNRIGHT", "DIAUPRIGHT" };
                return diaUpLeftOrder[rotation];
                
            case "DIADOWNLEFT":
                string[] diaDownLeftOrder = { "DIADOWNLEFT", "DIADOWNRIGHT", "DIAUPRIGHT", "DIAUPLEFT" };
                return diaDownLeftOrder[rotation];
                
            case "DIAUPRIGHT":
                string[] diaUpRightOrder = { "DIAUPRIGHT", "DIAUPLEFT", "DIADOWNLEFT", "DIADOWNRIGHT" };
                return diaUpRightOrder[rotation];
                
            case "DIADOWNRIGHT":
                string[] diaDownRightOrder = { "DIADOWNRIGHT", "DIAUPRIGHT", "DIAUPLEFT", "DIADOWNLEFT" };
                return diaDownRightOrder[rotation];
                
            // Covers any keyword not listed, including one with a trailing CR from
            // GetRotatedQuery.
            default:
                return keyword;
        }
    }
    
    /// <summary>
    /// Steps the quarter-turn count through the SyncVar property and notifies the inventory. It
    /// does not remove or reapply effects, so cells changed by an applied tablet stay as they are
    /// until RemoveEffect and ApplyEffect run again.
    /// </summary>
    public void Rotate()
    {
        // DungeonManager decides from the instance ID and isRotatable; when it refuses, nothing
        // changes and the inventory is not notified.
        if (!DungeonManager.IsTabletRotatable(instanceID, isRotatable))
        {
            return;
        }
        
        // Rotation 3 becomes 4 here and is reset to 0 just below; 0, 1 and 2 simply step up by
        // one. Both writes go through the property, so each marks dirty bit 1.
        Networkrotation = rotation + 1;
        if (rotation > 3)
        {
            Networkrotation = 0;
        }
        
        // A Unity object converts to false when missing or destroyed, so the notification is
        // skipped for a tablet with no inventory; otherwise the inventory gets this tablet and its
        // new rotation.
        if ((bool)NetworkInventory)
        {
            NetworkInventory.SendMessageTabletRotated(this, rotation);
        }
    }
}
