/*
 * Counts breaks of a specific prop made with a specific weapon type and completes after goal of
 * them. Connect hooks the basic, dash and special attack events of the controller's
 * WeaponControllerSimple, and Disconnect removes them. Each handler counts a hit only when its
 * attack kind is enabled, the current weapon has the required type, and the victim is a
 * BreakableProp with a matching id that is broken after the hit. Progress is kept in memory and
 * shown through the PROP_NAME, COUNTER and GOAL keywords.
 */
using UnityEngine;

public class QuestCheckMethod_DestroyPropWithWeapon : QuestCheckMethod
{
    public string propID = "PROPID";
    public EWeaponType weaponType;
    /// <summary>
    /// These three flags enable counting for basic attacks, dash attacks and special attacks
    /// respectively; turning one off makes its handler return at once.
    /// </summary>
    public bool basicAttack = true;
    public bool dashAttack = true;
    public bool subAction = true;
    public int goal = 3;

    int progressCount = 0;

    WeaponControllerSimple weaponController;

    public override void Connect(QuestController controller, IQuest quest)
    {
        base.Connect(controller, quest);

        weaponController = controller.GetComponent<WeaponControllerSimple>();

        // Without a WeaponControllerSimple on the controller's object no events are hooked and the
        // objective never progresses.
        if (weaponController)
        {
            weaponController.OnBasicAttack += HandleBasicAttack;
            weaponController.OnDashAttack += HandleDashAttack;
            weaponController.OnSpecialAttack += HandleSpecialAttack;
        }
    }

    public override void Disconnect()
    {
        base.Disconnect();

        if (weaponController)
        {
            weaponController.OnBasicAttack -= HandleBasicAttack;
            weaponController.OnDashAttack -= HandleDashAttack;
            weaponController.OnSpecialAttack -= HandleSpecialAttack;
        }

        weaponController = null;
    }

    public override string GetObjectiveString()
    {
        string str = base.GetObjectiveString();
        var loc = new Loc.KeywordValue[3] {
            new Loc.KeywordValue("PROP_NAME", Loc.@_("Prop_" + propID + "_Name")),
            new Loc.KeywordValue("COUNTER", progressCount.ToString()),
            new Loc.KeywordValue("GOAL", goal.ToString())
        };
        return KeywordDatabase.Convert(Loc.Convert(str, loc), false, false, true);
    }

    /// <summary>
    /// 진행도 추가
    /// </summary>
    void AddProgress()
    {
        progressCount++;
        UpdateObjectiveProgress();

        if (progressCount >= goal)
        {
            Archive();
        }
    }

    #region Private Methods

    void HandleBasicAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (!basicAttack) return;
        // The weapon type is checked at the moment of the hit, so breaks made after swapping to
        // another weapon do not count.
        if (!weaponController || !weaponController.currentWeapon || weaponController.currentWeapon.weaponType != weaponType) return;

        if (victim is BreakableProp prop)
        {
            // The id must compare equal to propID and the prop must already be broken after this
            // hit; other props and damaging hits are ignored.
            if (prop.IsBroken && prop.id.CompareTo(propID) == 0)
            {
                Debug.Log($"일반공격으로 부숨");
                AddProgress();
            }
        }
    }

    void HandleDashAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (!dashAttack) return;
        // Same weapon-type gate as for basic attacks, applied to dash hits.
        if (!weaponController || !weaponController.currentWeapon || weaponController.currentWeapon.weaponType != weaponType) return;

        if (victim is BreakableProp prop)
        {
            if (prop.IsBroken && prop.id.CompareTo(propID) == 0)
            {
                Debug.Log($"대시공격으로 부숨");
                AddProgress();
            }
        }
    }

    void HandleSpecialAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        // Special attacks are gated by the subAction flag.
        if (!subAction) return;
        if (!weaponController || !weaponController.currentWeapon || weaponController.currentWeapon.weaponType != weaponType) return;

        if (victim is BreakableProp prop)
        {
            // Same prop id and broken-state check as the other two handlers.
            if (prop.IsBroken && prop.id.CompareTo(propID) == 0)
            {
                Debug.Log($"특수 공격으로 부숨");
                AddProgress();
            }
        }
    }

    #endregion
}
