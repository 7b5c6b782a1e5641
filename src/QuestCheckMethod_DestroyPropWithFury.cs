/*
 * Counts props left broken by hits from a Fury weapon sub-action and completes after goal of them.
 * Connect finds the controller's WeaponController and listens for sub-actions starting and ending.
 * When a Fury sub-action starts, its attack event is hooked until that sub-action ends. Progress
 * is kept in memory and shown through the PROP_NAME, COUNTER and GOAL keywords.
 */
using UnityEngine;

public class QuestCheckMethod_DestroyPropWithFury : QuestCheckMethod
{
    public string propID = "PROPID";
    public int goal = 3;

    int progressCount = 0;

    WeaponController weaponController;

    /// <summary>
    /// The most recent Fury sub-action that was hooked, kept so Disconnect can unhook it if it is
    /// still running.
    /// </summary>
    WeaponSkillSubAction furySubAction;

    public override void Connect(QuestController controller, IQuest quest)
    {
        base.Connect(controller, quest);

        // 퓨리 히트 확인을 위한 컴포넌트 가져오기
        weaponController = controller.GetComponent<WeaponController>();

        // Without a WeaponController on the controller's object nothing is subscribed, and the
        // objective never progresses.
        if (weaponController)
        {
            weaponController.OnBeginSubAction += HandleBeginSubAction;
            weaponController.OnEndSubAction += HandleEndSubAction;
        }
    }

    public override void Disconnect()
    {
        base.Disconnect();

        if (weaponController)
        {
            weaponController.OnBeginSubAction -= HandleBeginSubAction;
            weaponController.OnEndSubAction -= HandleEndSubAction;
        }

        // Drops the attack hook from the last Fury sub-action in case Disconnect happens while it
        // is still running.
        if (furySubAction != null)
        {
            furySubAction.onAttack -= HandleSubActionAttack;
            furySubAction = null;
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
        return Loc.Convert(str, loc);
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

    void HandleBeginSubAction(WeaponSkillSubAction subAction)
    {
        // Only Fury sub-actions are hooked; other sub-actions start and end without effect.
        if (subAction is WeaponSkillSubAction_Fury)
        {
            subAction.onAttack += HandleSubActionAttack;
            furySubAction = subAction;
        }
    }

    void HandleEndSubAction(WeaponSkillSubAction subAction)
    {
        // Unsubscribing is harmless for sub-actions that were never hooked, so this runs for every
        // sub-action that ends.
        subAction.onAttack -= HandleSubActionAttack;
    }

    void HandleSubActionAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        // The prop must already be broken after this hit, so a hit that only damages it adds
        // nothing.
        if (victim is BreakableProp prop)
        {
            if (prop.IsBroken)
            {
                Debug.Log($"서브 액션으로 부숨");
                AddProgress();
            }
        }
    }
}
