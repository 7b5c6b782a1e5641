/*
 * Turns a charm into an active, castable skill: it fills the tooltip with its cooldown and sends
 * cast requests to the server. AppendElementalString fills the activeText template with keywords
 * from BuildActiveKeywords, which reads the overridable GetCooldownTime. FireCasting first checks
 * that the avatar is alive and the effect is enabled. It then runs FireCastingServer directly on
 * the server, or goes through a Mirror command when called on a client. The name and icon come
 * from the owning item's entity, unless activeIcon is set.
 */
using System;
using System.Text;
using Mirror;
using UnityEngine;

public class Charm_Active : Charm_StatusInstance, IActiveCasting
{
    public LocalizedString activeText = new LocalizedString("CharmActive_Effect");
    public Sprite activeIcon;
    public EActiveType ActiveType => EActiveType.Charm;

    protected override void AppendElementalString(StringBuilder builder, string bullet, string endl, int level, int virtualLevelOffset, bool showAllLevel)
    {
        var keywords = BuildActiveKeywords(level, virtualLevelOffset);
        builder.Append(bullet);
        // The "0.#" format trims an empty decimal, so a cooldown of 12.5 shows "12.5" and 10 shows
        // "10".
        builder.Append(Loc.Convert(activeText.ToString(), keywords));
        builder.AppendLine(endl);
    }

    protected virtual Loc.KeywordValue[] BuildActiveKeywords(int level, int virtualLevelOffset)
    {
        float cooldownTime = GetCooldownTime(out var isBuffed, level, virtualLevelOffset);
        // When GetCooldownTime reports that the level changed the cooldown, the time is tinted
        // with the positive color for the virtual level offset; otherwise it is plain.
        if (isBuffed)
        {
            return new Loc.KeywordValue[]
            {
                new(Loc.Key.TIME, cooldownTime.ToString("0.#"), GetPositiveColor(virtualLevelOffset)),
            };
        }
        
        return new Loc.KeywordValue[]
        {
            new(Loc.Key.TIME, cooldownTime.ToString("0.#")),
        };
    }

    /// <summary>
    /// The base has no cooldown: it returns 0 and reports no level change, so subclasses with a
    /// real cooldown must override this.
    /// </summary>
    public virtual float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset)
    {
        changeByLevel = false;
        return 0f;
    }

    public virtual float GetCooldownRatio()
    {
        return 0f;
    }

    public virtual void CooldownDecrease(float ratio)
    {
        Debug.LogError($"CooldownDecrease is not implemented : {GetType().Name}");
    }

    public virtual void FireCasting(Vector3 aimedPosition, UnitAvatar aimedTarget)
    {
        // A missing or dead avatar makes the call return silently, while a disabled effect shows a
        // failed-use system message for 2.5 seconds; only after both checks is the cast sent.
        if (!NetworkAvatar || NetworkAvatar.IsDead)
            return;
        
        if (!IsEffectEnabled)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc._(string.Format("SystemMessage_UseSkill{0}", ECanUseSkillResult.Failed_Common)), 2.5f);
            return;
        }
        
        // The host calls the server logic directly, while a client forwards the request through
        // the Mirror Command below.
        if (!isServer)
            CmdFireCasting(aimedPosition, aimedTarget);
        else
            FireCastingServer(aimedPosition, aimedTarget);
    }

    /// <summary>
    /// A Mirror Command executes on the server, so FireCastingServer always runs there whichever
    /// side started the cast.
    /// </summary>
    [Command]
    private void CmdFireCasting(Vector3 aimedPosition, UnitAvatar aimedTarget)
    {
        FireCastingServer(aimedPosition, aimedTarget);
    }

    protected virtual void FireCastingServer(Vector3 aimedPosition, UnitAvatar aimedTarget)
    {
        
    }

    public string GetNameString()
    {
        if (Item != null && Item.Entity != null)
            return Item.Entity.Name;

        return "";
    }

    public string GetEffectString()
    {
        return "";
    }

    public string GetEffectHeaderString()
    {
        return "";
    }

    public string GetEffectValueString()
    {
        return "";
    }

    public Sprite GetIcon()
    {
        // A set activeIcon takes priority over the item's icon; the method returns null when
        // neither exists.
        if (activeIcon != null)
            return activeIcon;
        
        if (Item != null && Item.Entity != null)
            return Item.Entity.icon;

        return null;
    }
    
    public bool autoBindQuickSlotClientside { get; set; } = true;
}
