/*
 * Holds a combo effect's stat bonuses for each combo count, turns them into localized display
 * text, and applies them to an attached avatar. RequestComboData builds elements from
 * addStatByCombo and then lets subclasses append their own through OnRequestComboData.
 * BuildEffectData groups those elements by combo count, and BuildEffectText renders one line per
 * count. The lifecycle runs SetAvatar, then Enable and Disable (possibly repeated), then
 * ClearAvatar, which disables first if still enabled. Enable fills statusInstances with the
 * statuses it applies, and Disable removes and empties them; subclasses extend each step through
 * the protected virtual On… hooks.
 */
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using Mirror;
using XNode;
using System.Runtime.InteropServices;


public class ComboEffectBase : NetworkBehaviour
{
    /// <summary>
    /// Synced from the server; written by SetAvatar.
    /// </summary>
    [SyncVar]
    public string categoryName = "";
    /// <summary>
    /// Localized text returned by GetDefaultEffectString, optionally with keywords from
    /// BuildDefaultEffectKeyword substituted in.
    /// </summary>
    public LocalizedString defaultEffect = new LocalizedString("ComboEffect_Xxx");



    [System.Serializable]
    public class ComboStat
    {
        /// <summary>
        /// When true, RequestComboData emits one element built from replaceEffectTextString, using
        /// each status's ID and value as keywords, instead of one element per status.
        /// </summary>
        public bool replaceEffectText = false;
        /// <summary>
        /// Enable applies this tier when its comboCount is less than or equal to the count passed
        /// in.
        /// </summary>
        public int comboCount = 2;
        /// <summary>
        /// Each entry is handed to StatusDatabase.CreateStatusEntity, both for display text and
        /// when applying.
        /// </summary>
        public string[] status = new string[] { "DEFENSE/10" };
        public LocalizedString replaceEffectTextString = new LocalizedString();
    }

    //---------------------------------------------------------------------
    // 조합마다 적용시킬 스탯입니다.
    //---------------------------------------------------------------------
    public ComboStat[] addStatByCombo = new ComboStat[0];

    /// <summary>
    /// Statuses applied by Enable and kept so that Disable can remove them and clear their target.
    /// </summary>
    List<StatusInstance> statusInstances = new List<StatusInstance>();

    /// <summary>
    /// The base returns null; subclasses override it to expose castable skills.
    /// </summary>
    public virtual IActiveCasting[] RequestActiveCastingSkills() { return null; }


    //---------------------------------------------------------------------
    // 기본 효과 문자열, 단어 특성으로 표시
    //---------------------------------------------------------------------
    public string GetDefaultEffectString()
    {
        var keyword = BuildDefaultEffectKeyword();
        // With keywords, they are substituted by Loc.Convert before keyword conversion; either way
        // the conversion runs without color or sprite.
        if (keyword != null)
        {
            return KeywordDatabase.Convert(Loc.Convert(defaultEffect.ToString(), keyword), false, false);
        }
        return KeywordDatabase.Convert(defaultEffect.ToString(), false, false);
    }

    public virtual Loc.KeywordValue[] BuildDefaultEffectKeyword()
    {
        return null;
    }

    /// <summary>
    /// SortedDictionary keeps combo counts ascending. For example, elements at counts 4, 2, 2 give
    /// {2: [a, b], 4: [c]}.
    /// </summary>
    public SortedDictionary<int /* 조합수 */, List<string> /* 효과 문자열 */> BuildEffectData(UnitAvatar avatar, bool useColor = false, bool useSprite = false)
    {
        var comboData = RequestComboData(avatar);
        // 사전 구축
        var effects = new SortedDictionary<int /* 조합수 */, List<string> /* 효과 문자열 */>();
        foreach (var e in comboData)
        {
            if(effects.ContainsKey(e.comboCount) == false)
            {
                effects.Add(e.comboCount, new List<string>());
            }
            effects[e.comboCount].Add(KeywordDatabase.Convert(e.effectName, useColor, useSprite)); 
        }
        return effects;
    }

    public string BuildEffectText(UnitAvatar avatar, int comboCount, bool useIndent)
    {
        StringBuilder sb = new StringBuilder();

        // Uses the default useColor and useSprite of false, so the lines carry no color or sprite
        // markup from keyword conversion.
        var effects = BuildEffectData(avatar);

        string indentEnd = useIndent ? "</indent>" : "" ; 
        var e = effects.GetEnumerator();
        while( e.MoveNext())
        {
            string indentEM = (e.Current.Key >= 10 ? "2.5em" : "2em");   // 숫자 부분 표시에 편차가 있으므로 10 넘어가면 좀 보정해준다.
            string indentBegin = useIndent ? $"<indent={indentEM}>" : "";

            // For example, comboCount 3 with keys 2 and 4 prints "(2)…" normally and "(4)…"
            // wrapped in grey.
            bool satisfied = comboCount >= e.Current.Key;
            // (N) Status
            if (satisfied)
                sb.AppendLine($"({e.Current.Key}){indentBegin}{string.Join(", ", e.Current.Value).TrimEnd()}{indentEnd}");
            else
                sb.AppendLine($"<color=grey>({e.Current.Key}){indentBegin}{string.Join(", ", e.Current.Value).TrimEnd()}{indentEnd}</color>");
        }

        // TrimEnd strips the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Statuses are created here only to produce text; they are not given a target or applied.
    /// </summary>
    public List<ComboEffectElement> RequestComboData(UnitAvatar avatar)
    {
        var elements = new List<ComboEffectElement>();

        foreach (var e in addStatByCombo)
        {
            if (e.replaceEffectText)
            {
                List<Loc.KeywordValue> keywords = new List<Loc.KeywordValue>();
                foreach (var status in e.status)
                {
                    var statusInstance = StatusDatabase.CreateStatusEntity(status);
                    keywords.Add(new Loc.KeywordValue(statusInstance.ID, statusInstance.ValueToString(false)));
                }
                var replacedText = KeywordDatabase.Convert(Loc.Convert(e.replaceEffectTextString.ToString(), keywords, true), false, false);

                elements.Add(new ComboEffectElement()
                {
                    comboCount = e.comboCount,
                    effectName = replacedText
                });
            }
            else
            {
                foreach (var status in e.status)
                {
                    var statusInstance = StatusDatabase.CreateStatusEntity(status);
                    elements.Add(new ComboEffectElement()
                    {
                        comboCount = e.comboCount,
                        effectName = statusInstance.ToString(false, false, false)
                    });
                }
            }
        }

        // The subclass hook runs after the stat elements, so its entries follow them in the list.
        OnRequestComboData(avatar, elements);

        return elements;
    }

    protected virtual void OnRequestComboData(UnitAvatar avatar, List<ComboEffectElement> elements)
    {

    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        Debug.Log("ComboEffectBase : OnStartServer");
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        Debug.Log("ComboEffectBase : OnStopServer");
    }

    [SyncVar] 
    public bool isPlayerCombo = false;
    [SyncVar]
    public UnitAvatar avatar = null;

    public UnitAvatar Networkavatar
    {
        get => avatar;
        // The setter goes through Mirror's SyncVar setter, so assignments made through the
        // property are marked for synchronization.
        [param: In]
        set => GeneratedSyncVarSetter(value, ref avatar, 4uL, null);
    }

    [SyncVar]
    public int comboCount = 0;      // 설정되는 조합갯수 표시용, 실제적인 효과는 변경된 오라의 효과가 lastAppliedComboEffectCount를 넘으면 효과가 활성됨
    [SyncVar]
    public int lastAppliedComboEffectCount = 0;       // 해당 조합 효과 적용시 실제로 적용된 효과 갯수, 조합 갯수를 변경해도 다음에 적용될 오라의 효과가 해당 갯수를 넘지 않으면 효과는 적용되지 않는다.

    /// <summary>
    /// Only the first call takes effect. A second call before ClearAvatar logs an error and changes
    /// nothing, and OnSetAvatar runs after the fields are set so subclasses can use the avatar.
    /// </summary>
    public void SetAvatar(string categoryName, UnitAvatar avatar)
    {
        if (this.avatar != null)
        {
            Debug.LogError("Avatar is already set");
            return;
        }
        isPlayerCombo = avatar is PlayerAvatar;
        this.categoryName = categoryName;
        this.avatar = avatar;
        this.comboCount = 0;

        OnSetAvatar(avatar);
    }

    protected virtual void OnSetAvatar(UnitAvatar avatar)
    {

    }

    public void ClearAvatar()
    {
        if (this.avatar == null)
        {
            Debug.LogError("Avatar is already cleared");
            return;
        }
        // Disabling happens while the avatar is still set, so statuses are removed before
        // subclasses detach and the avatar is nulled.
        if (isEnabled == true)
        {
            Debug.Log("ComboEffectBase : ClearAvatar, Disable");
            Disable();
        }
        OnClearAvatar();
        // Nulled after OnClearAvatar so that subclass cleanup can still reach the avatar.
        this.avatar = null;
        this.comboCount = 0;
    }

    protected virtual void OnClearAvatar()
    {

    }

    [SyncVar]
    public bool isEnabled = false;

    /// <summary>
    /// Takes the subclass tier from OnEnableEffect, then applies every addStatByCombo tier at or
    /// below comboCount. For example, with tiers 2 and 4, lastAppliedComboEffectCount 2, comboCount
    /// 4 and OnEnableEffect returning 0: both tiers apply, only tier 4 counts as new, the out value
    /// is 4, and the result is Changed_NewEffectEnabled. Disable does not reset
    /// lastAppliedComboEffectCount, so a later Enable with 4 returns None.
    /// </summary>
    public virtual EComboEnableResult Enable(int comboCount, out int appliedComboEffectCount)
    {
        // When already enabled, nothing is reapplied and the out value reports the previous
        // applied count.
        if (isEnabled == true)
        {
            Debug.LogError("Combo Effect is already enabled");
            appliedComboEffectCount = this.lastAppliedComboEffectCount;
            return EComboEnableResult.None;
        }

        int appliedCount = 0;
        this.comboCount = comboCount;
        var oldComboCount = this.comboCount;
        // 실제 Player에게 적용되는 효과는 라이트 중히 메서드, 색상과 단어 특성 적용은 RequestComboData() 메서드에서
        var newEffectComboCount = OnEnableEffect(comboCount, oldComboCount);
        if (newEffectComboCount > lastAppliedComboEffectCount)
        {
            appliedCount++;
        }
        appliedComboEffectCount = newEffectComboCount;

        this.isEnabled = true;

        foreach (var e in addStatByCombo)
        {
            if (e.comboCount <= comboCount)
            {
                if (e.comboCount > lastAppliedComboEffectCount)
                {
                    appliedCount++;
                }
                // Ends as the largest of the subclass tier and every satisfied stat tier.
                appliedComboEffectCount = Mathf.Max(appliedComboEffectCount, e.comboCount);
                foreach (var status in e.status)
                {
                    var s = StatusDatabase.CreateStatusEntity(status);
                    // Each status targets the avatar and is recorded so that Disable can undo it.
                    s.SetTarget(avatar);
                    s.ApplyStatus();
                    statusInstances.Add(s);
                }
            }
        }
        // Later Enable calls report only tiers above this stored value as new.
        this.lastAppliedComboEffectCount = appliedComboEffectCount;

        if (appliedCount > 0)
        {
            return EComboEnableResult.Changed_NewEffectEnabled;
        }
        return EComboEnableResult.None;
    }

    /// <summary>
    /// OnEnableEffect()
    /// </summary>
    /// <param name="oldComboCount">기존 조합 갯수</param>
    protected virtual int OnEnableEffect(int comboCount, int oldComboCount)
    {
        return 0;
    }

    /// <summary>
    /// Calling this when not enabled only logs an error. Otherwise the subclass hook runs first,
    /// then every recorded status is removed and untargeted, and the list is emptied.
    /// </summary>
    public void Disable()
    {
        if (isEnabled == false)
        {
            Debug.LogError("Combo Effect is not enabled");
            return;
        }
        this.isEnabled = false;

        OnDisableEffect();

        foreach (var e in statusInstances)
        {
            e.RemoveStatus();
            e.ClearTarget();
        }
        statusInstances.Clear();
    }


    protected virtual void OnDisableEffect()
    {

    }

    /// <summary>
    /// Forwards to the subclass hook; the base does nothing.
    /// </summary>
    public void SetHighlightUI(bool isHighlight)
    {
        OnSetHighlightUI(isHighlight);
    }
    protected virtual void OnSetHighlightUI(bool isHighlight)
    {

    }
}
