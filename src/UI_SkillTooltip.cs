/*
 * Fills the tooltip's icon and texts from the data given to Open, after the base class has done
 * its own opening. Active skill data gets the full layout, with every text run through
 * KeywordDatabase.Convert with both flags set. Any other tooltip data gets only its name and
 * context, converted with the default arguments, and the other fields are blanked so text from an
 * earlier opening does not remain. Every field may be unassigned, which the null checks and
 * SetText allow.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tooltip of a quick slot skill that is not a charm (ActiveSkillTooltipInstance): icon, name,
/// effect text, the effect's header and value columns and the cooldown.
/// </summary>
public class UI_SkillTooltip : UI_BaseTooltip
{
    public Image iconImage;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI effectText;
    public TextMeshProUGUI paramHeaderText;
    public TextMeshProUGUI paramValueText;
    public TextMeshProUGUI cooldownText;

    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);

        if (data is ActiveSkillTooltipInstance skill)
        {
            if (iconImage)
            {
                iconImage.sprite = skill.Icon;
                // The icon is sized to the Image's preferred size for the new sprite; with no
                // sprite it collapses to zero size.
                iconImage.rectTransform.sizeDelta = iconImage.sprite
                    ? new Vector2(iconImage.preferredWidth, iconImage.preferredHeight)
                    : Vector2.zero;
            }

            SetText(nameText, KeywordDatabase.Convert(skill.Name, true, true));
            SetText(effectText, KeywordDatabase.Convert(skill.Context, true, true));
            SetText(paramHeaderText, KeywordDatabase.Convert(skill.EffectHeader, true, true));
            SetText(paramValueText, KeywordDatabase.Convert(skill.EffectValue, true, true));

            // A skill without a cooldown shows no cooldown line.
            float cooldown = skill.CooldownTime;
            // The format keeps at most one decimal: 2.5 shows as "2.5" and 3 as "3"; zero or a
            // negative cooldown gives an empty string.
            SetText(cooldownText, cooldown > 0f ? $"{cooldown:0.#}" : "");
            if (cooldownText)
            {
                cooldownText.gameObject.SetActive(cooldown > 0f);
            }
        }
        else
        {
            // data can be null here, which blanks the name and the effect text.
            SetText(nameText, data != null ? KeywordDatabase.Convert(data.Name) : "");
            SetText(effectText, data != null ? KeywordDatabase.Convert(data.Context) : "");
            SetText(paramHeaderText, "");
            SetText(paramValueText, "");
            SetText(cooldownText, "");
        }
    }

    /// <summary>
    /// Unassigned text fields are skipped, so a prefab without some of them still opens.
    /// </summary>
    private static void SetText(TMP_Text target, string value)
    {
        if (target)
        {
            target.text = value;
        }
    }
}
