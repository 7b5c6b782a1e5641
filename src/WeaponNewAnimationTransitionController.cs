/*
 * Base component that hands a weapon animator its state transitions on Start, so subclasses only
 * override GetTransition. The bow adds none. The carrot pot toggles between two fire states each
 * time the weapon fires.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAnimationTransitionController : MonoBehaviour
{
    public Animator2D_Basic animator2D;
    public NewWeapon weapon;

    protected virtual void Start()
    {
        // Runs in Start, after Awake, so subscriptions made in a subclass's Awake are in place
        // first.
        animator2D.SetTransition(GetTransition(animator2D));
    }

    protected virtual List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        // Returns a new empty list that overrides can add to.
        return new List<FSMTransitionMetadata>();
    }
}

public class WeaponAnimationTransitionController_Bow : WeaponAnimationTransitionController
{
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> list = base.GetTransition(animator);
        return list;
    }
}

public class WeaponAnimationTransitionController_CarrotPot : WeaponAnimationTransitionController
{
    public GameObject fire1Fx;
    public GameObject fire2Fx;

    Trigger fireTrigger = new Trigger();

    private void Awake()
    {
        // animator2D and weapon must be set before Awake; each onFire sets the trigger the
        // transitions below read.
        weapon.onFire += OnFireBullet;
    }

    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> list = base.GetTransition(animator);
        // Each fire moves idle to FIRE1, then alternates FIRE1 and FIRE2 on each later shot.
        list.Add(new FSMTransitionMetadata("IDLE", "FIRE1", new FSMTransitionCriteria(fireTrigger.IsTriggered), false));
        list.Add(new FSMTransitionMetadata("FIRE1", "FIRE2", new FSMTransitionCriteria(fireTrigger.IsTriggered), false));
        list.Add(new FSMTransitionMetadata("FIRE2", "FIRE1", new FSMTransitionCriteria(fireTrigger.IsTriggered), false));
        return list;
    }

    public void CreateFireFx1()
    {
    }

    public void CreateFireFx2()
    {
    }

    private void OnFireBullet(int fireId)
    {
        fireTrigger.SetValue(true);
    }
}
