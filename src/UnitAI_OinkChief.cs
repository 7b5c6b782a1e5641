/*
 * Drives a melee unit that picks between a basic attack and a spin attack once it has found an
 * enemy. Each AI update first waits for the unit's action state to be Idle. It then feeds both
 * timers frame time scaled by attack speed and turns a fired timer into a pending behaviour. That
 * behaviour is carried out on the next update, and the chosen movement is applied last.
 * CancelAction clears the movement choice, so the unit stops on its next idle update.
 */
using UnityEngine;

public class UnitAI_OinkChief : UnitAI_NewBasic
{
    private enum ECurrentBehaviour
    {
        None,
        BasicAttack,
        SpinAttack,
    }

    public Timer basicAttackTimer = new Timer(1.5f);
    public Timer spinAttackTimer = new Timer(2.5f);

    private ECurrentBehaviour behaviour = ECurrentBehaviour.None;
    private EApproachMovementType currentMovementType = EApproachMovementType.None;
    private Unit_OinkChief chief = null;

    protected override void Awake()
    {
        base.Awake();
        chief = GetComponent<Unit_OinkChief>();
    }

    public override void CancelAction()
    {
        base.CancelAction();
        currentMovementType = EApproachMovementType.None;
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();
        
        // While the unit is mid-action nothing below runs, so the timers pause and no Stop or Move
        // is issued.
        if (chief.actionState != Unit_OinkChief.EActionState.Idle)
            return;
        
        // Example: a +20 bonus gives 1.2, so the timers are fed 20% more than real frame time.
        float attackSpeedRatio = (100f + Avatar.GetBonusAttackSpeed()) / 100f;
        Vector2 delta = CurrentTarget.transform.position - transform.position;

        if (behaviour == ECurrentBehaviour.None)
        {
            // The spin timer is only fed on frames where the basic timer's Update returns false.
            if (basicAttackTimer.Update(Time.deltaTime * attackSpeedRatio))
            {
                behaviour = ECurrentBehaviour.BasicAttack;
            }
            else if (spinAttackTimer.Update(Time.deltaTime * attackSpeedRatio))
            {
                behaviour = ECurrentBehaviour.SpinAttack;
            }
        }
        else if (behaviour == ECurrentBehaviour.BasicAttack)
        {
            // Outside 3.5 units the attack is dropped rather than retried, and the unit keeps
            // closing in until the basic timer fires again.
            if (delta.magnitude < 3.5f)
            {
                chief.BasicAttack();
                currentMovementType = EApproachMovementType.None;
            }
            else
            {
                currentMovementType = EApproachMovementType.Closer;
            }
            behaviour = ECurrentBehaviour.None;
        }
        else if (behaviour == ECurrentBehaviour.SpinAttack)
        {
            chief.SpinAttack();
            behaviour = ECurrentBehaviour.None;
        }

        switch (currentMovementType)
        {
            case EApproachMovementType.None:
                Avatar.Stop();
                break;

            case EApproachMovementType.Farther:
                Avatar.Move(-delta);
                break;

            case EApproachMovementType.Closer:
                if (IsPathAvailable)
                {
                    Vector2 nodeDelta = (Vector2)CurrentPathNode - (Vector2)transform.position;
                    // Reaching a node within 0.5 advances the path and skips movement for this
                    // frame.
                    if (nodeDelta.magnitude < 0.5f)
                    {
                        MoveNextPathNode();
                        break;
                    }

                    Avatar.Move(nodeDelta);
                }
                else
                {
                    Avatar.Move(delta);
                }
                
                break;
        }
    }
}
