/*
 * Makes a weapon skill available to the owner while the charm is enabled, equipping it through the
 * avatar's WeaponSkillController on enable and unequipping it on disable. The controller is looked
 * up once on connect, so it must exist before the effect is enabled. Cost and cooldown come from
 * the skill entity plus adjustable extras. Callers spawn the skill's action object through
 * GetSkillSubActionObject.
 */
using Mirror;
using UnityEngine;

public class Charm_WeaponSkill : Charm_Basic
{
    public WeaponSkillEntity skill;
    
    [Header("Icons")]
    public Sprite bookSprite;

    public int AdditionalCost { get; set; }

    /// <summary>
    /// Seconds added straight onto the skill's base cooldown.
    /// </summary>
    public float AdditionalCoolTime { get; set; }
    public int CurrentCost
    {
        // AdditionalCost is divided as an integer before scaling, so 150 adds one whole base cost
        // (cost 10 gives 20), while 50 adds nothing.
        get => skill.cost + skill.cost * (AdditionalCost / 100);
    }
    public float CurrentCoolDownTime
    {
        get => skill.cooldownTime + AdditionalCoolTime;
    }

    public override WeaponSkillEntity ContainsWeaponSkill => skill;

    WeaponSkillController skillController;
    EquippedWeaponSkillInstance equipped;

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        skillController = NetworkAvatar.GetComponent<WeaponSkillController>();
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("LV", level.ToString(), GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("SKILLNAME", "<color=#" + ColorUtility.ToHtmlStringRGBA(Color.gray) + ">" + skill.Name + "</color>"),
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        equipped = skillController.EquipSkill(this, Item);
        Debug.Log(equipped);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        // The unequip step runs only if an equip result was stored.
        if (equipped != null)
            skillController.UnequipSkill(equipped);
    }

    public WeaponSkillSubAction GetSkillSubActionObject()
    {
        if (!IsEffectEnabled)
            return null;

        // Each call spawns a new instance under the owner's transform, set to the current level
        // index; a disabled charm returns null and spawns nothing.
        WeaponSkillSubAction subAction = Instantiate(skill.skillPrefab, NetworkAvatar.transform).GetComponent<WeaponSkillSubAction>();
        subAction.SetLevel(CurrentLevelToIdx());

        return subAction;
    }

    public EWeaponType GetWeaponType()
    {
        return skill.weaponType;
    }

    public override int GetSubIconCount()
    {
        // One sub icon, which shows the skill's own icon at zero offset.
        return 1;
    }

    public override Sprite GetSubIconImage(ItemPosition pos, bool isInstance, int index)
    {
        return ContainsWeaponSkill.icon;
    }

    public override Vector2 GetSubIconImageOffset(int index)
    {
        return new Vector2(0, 0);
    }
}
