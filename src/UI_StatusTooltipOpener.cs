/*
 * Shows one stat value read from the stats hooker by statHookID, coloured by its sign. It opens a
 * keyword tooltip when the element is selected. SetAvatar stores the hooker and refreshes; until
 * then the text reads "-". The tooltip fills the keyword's description with values from
 * GetKeywords, which subclasses override together with GetStatValue. Showing is cleared on
 * deselect and on disable.
 */
using static Loc;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_StatusTooltipOpener : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener {
    private RectTransform _rectTransform;
    /// <summary>
    /// Looked up once on first access, then cached.
    /// </summary>
    public RectTransform rectTransform {
        get {
            if (!_rectTransform) {
                _rectTransform = GetComponent<RectTransform>();
            }
            return _rectTransform;
        }
    }
    /// <summary>
    /// When set, the tooltip anchors to this transform instead of the element's own.
    /// </summary>
    public RectTransform overrideTooltipTransform;

    public bool applySignColor = true;
    public string statHookID = "";
    public string statKeyword = "";
    /// <summary>
    /// Appended after the value, so "12" with symbol "%" shows "12%".
    /// </summary>
    public string defaultStatSymbol = "";
    public TextMeshProUGUI statusValueText;
    protected AvatarStatsHooker hooker;
    private KeywordEntity keyword;
    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public void SetAvatar(AvatarStatsHooker hooker) {
        this.hooker = hooker;
        UpdateStats();
    }

    /// <summary>
    /// Resolves the keyword only if none was assigned. Without a keyword, OnSelect opens nothing.
    /// </summary>
    private void Start() {
        if (keyword) {
            return;
        }
        keyword = KeywordDatabase.GetEntity(statKeyword);
    }

    /// <summary>
    /// Overridable so subclasses can combine the raw hooked value with other data.
    /// </summary>
    protected virtual string GetStatValue(out AvatarStatsHooker.EStatValueSign sign, out bool hasStat) {
        return hooker.HookStat(statHookID, out sign, out hasStat);
    }

    /// <summary>
    /// Requires SetAvatar to have run first, because hooker is dereferenced.
    /// </summary>
    public bool HasStat() {
        return hooker.HasStat(statHookID);
    }

    public void UpdateStats() {
        // Colorblind mode is on only when the options exist and ColorblindMode equals ON;
        // otherwise it counts as off.
        bool colorblindMode = OptionsBinding.Instance && OptionsBinding.Instance.Options != null && OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == (int)ColorblindMode.ON;

        if (hooker) {
            string value = GetStatValue(out var sign, out var hasStat);

            if (applySignColor) {
                var statusValueColor = Color.white;

                // Positive values get green and negative values get red, with alternative colours
                // in colorblind mode. Any other sign stays white. With applySignColor off, the
                // existing colour is kept.
                switch (sign) {
                    case AvatarStatsHooker.EStatValueSign.Positive:
                        statusValueColor = colorblindMode ? new Color(15f / 255f, 147f / 255f, 1f, 1) : Color.green;
                        break;
                    case AvatarStatsHooker.EStatValueSign.Negative:
                        statusValueColor = colorblindMode ? new Color(248f / 255f, 244f / 255f, 17f / 255f, 1) : Color.red;
                        break;
                }

                statusValueText.color = statusValueColor;
            }
            statusValueText.text = $"{value}{defaultStatSymbol}";
        }
        else {
            statusValueText.text = "-";
        }
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData) {
        if (!keyword) {
            return;
        }

        var keywords = GetKeywords();
        // The title comes from the keyword's name, and the description is built with this stat's
        // keyword values.
        var simpleData = new SimpleTooltipObject(KeywordDatabase.Convert(keyword.Name, false), KeywordDatabase.Convert(keyword.GetDescription(true, keywords), false));

        if (overrideTooltipTransform) {
            // The anchor offset is half the target's size.
            UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, overrideTooltipTransform, overrideTooltipTransform.sizeDelta * 0.5f, simpleData);
        }
        else {
            UIManager.Instance.GetElement<UI_CommonTooltip>().Open(this, rectTransform, rectTransform.sizeDelta * 0.5f, simpleData);
        }
    }

    /// <summary>
    /// Maps statHookID to the named values the tooltip text needs. Sign and hasStat from these
    /// lookups are discarded.
    /// </summary>
    protected virtual KeywordValue[] GetKeywords() {
        AvatarStatsHooker.EStatValueSign sign;
        bool hasStat;

        if (statHookID == "HP") {
            return new[] {
                new KeywordValue("MAX_HP", hooker.HookStat("MAX_HP", out sign, out hasStat)),
                new KeywordValue("FINAL_HP", hooker.HookStat("FINAL_HP", out sign, out hasStat))
            };
        }
        else if (statHookID == "MP") {
            return new[] {
                new KeywordValue("MAX_MP", hooker.HookStat("MAX_MP", out sign, out hasStat)),
                new KeywordValue("RESERVED_MP", hooker.HookStat("RESERVED_MP", out sign, out hasStat)),
                new KeywordValue("FINAL_MP", hooker.HookStat("FINAL_MP", out sign, out hasStat))
            };
        }
        else if (statHookID == "DEFENSE") {
            // When DEFENSETOATTACK is above 0, POSTFIX gets a newline plus the DefenseToAttack
            // description. Otherwise it is set to an empty string, so the placeholder is still
            // filled.
            if (hooker.GetCustomStatUnsafe("DEFENSETOATTACK") > 0) {
                var defenseToAttackKeyword = KeywordDatabase.GetEntity("DefenseToAttack");
                string postfix = "";
                if (defenseToAttackKeyword) {
                    postfix = "\n" + defenseToAttackKeyword.GetDescription(false, null);
                }

                return new[] {
                new KeywordValue("DAMAGE_REDUCTION", hooker.HookStat("DAMAGE_REDUCTION", out sign, out hasStat)),
                new KeywordValue("POSTFIX", postfix)
                };
            }
            else {
                return new[] {
                new KeywordValue("DAMAGE_REDUCTION", hooker.HookStat("DAMAGE_REDUCTION", out sign, out hasStat)),
                new KeywordValue("POSTFIX", "")
            };
            }
        }
        else if (statHookID == "LUCK") {
            var magicChance = hooker.HookStat("MAGICCHANCE", out sign, out hasStat);
            // A "+" is prefixed unless the sign is negative, so "5" becomes "+5".
            var op = sign == AvatarStatsHooker.EStatValueSign.Negative ? "" : "+";

            return new[] {
                new KeywordValue("MAGICCHANCE", $"{op}{magicChance}")
            };
        }
        else if (statHookID == "EVASION") {
            return new[] {
                new KeywordValue("EVASION_PERCENT", hooker.HookStat("EVASION_PERCENT", out sign, out hasStat))
            };
        }
        else if (statHookID == "PHYSICAL_DAMAGE") {
            // Each damage type supplies a BASE and an AMP value from its _BASE and _AMP hook IDs.
            return new[] {
                new KeywordValue("BASE", hooker.HookStat("PHYSICAL_DAMAGE_BASE", out sign, out hasStat)),
                new KeywordValue("AMP", hooker.HookStat("PHYSICAL_DAMAGE_AMP", out sign, out hasStat))
            };
        }
        else if (statHookID == "FIRE_DAMAGE") {
            return new[] {
                new KeywordValue("BASE", hooker.HookStat("FIRE_DAMAGE_BASE", out sign, out hasStat)),
                new KeywordValue("AMP", hooker.HookStat("FIRE_DAMAGE_AMP", out sign, out hasStat))
            };
        }
        else if (statHookID == "ICE_DAMAGE") {
            return new[] {
                new KeywordValue("BASE", hooker.HookStat("ICE_DAMAGE_BASE", out sign, out hasStat)),
                new KeywordValue("AMP", hooker.HookStat("ICE_DAMAGE_AMP", out sign, out hasStat))
            };
        }
        else if (statHookID == "LIGHTNING_DAMAGE") {
            return new[] {
                new KeywordValue("BASE", hooker.HookStat("LIGHTNING_DAMAGE_BASE", out sign, out hasStat)),
                new KeywordValue("AMP", hooker.HookStat("LIGHTNING_DAMAGE_AMP", out sign, out hasStat))
            };
        }

        // Any other ID has no tooltip values.
        return null;
    }

    

    public void OnDeselect(BaseEventData eventData) {
        Showing = false;
    }
}
