/*
 * Controls a ranged caster that casts a skill on a timer and otherwise closes in on its target
 * only when it is far away. The skill controller's cast-begin and cast-end events set
 * steeringSpeed to zero and back to one, and OnDestroy removes those subscriptions. Each AI update
 * returns early while channeling or mid-attack. Otherwise it feeds the cast timer time scaled by
 * attack speed, starts a short cast coroutine when the timer fires, and then sets and applies a
 * movement choice.
 */
using System.Collections;
using UnityEngine;

public class UnitAI_OinkShaman : UnitAI_NewBasic
{
    [Header("Magic")]
    public Timer skillCastTimer = new Timer(3f);
    public Timer channelingCompleteWaitTimer = new Timer(0.5f);

    private SkillController_NPC skillController = null;

    private bool isChanneling = false;
    private bool isMagicCasting = false;

    private EApproachMovementType currentMovementType = EApproachMovementType.None;

    private Unit_OinkShaman avatar = null;

    protected override void Awake()
    {
        base.Awake();

        avatar = GetComponent<Unit_OinkShaman>();
        // A random starting Ratio staggers the first cast among shamans spawned together.
        skillCastTimer.Ratio = Random.Range(0, 0.7f);

        skillController = GetComponent<SkillController_NPC>();
        skillController.CastBeginEvent += HandleBeginCasting;
        skillController.CastEndEvent += HandleEndCasting;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        skillController.CastBeginEvent -= HandleBeginCasting;
        skillController.CastEndEvent -= HandleEndCasting;
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        float attackSpeedRatio = (100f + Avatar.GetBonusAttackSpeed()) / 100f;

        // Returning here also skips movement, so no Stop or Move is issued this frame.
        if (isChanneling == true)
        {
            return;
        }

        if (Avatar.attackPhase != EMonsterAttackPhase.None)
            return;

        if (isMagicCasting == false)
        {
            if (skillCastTimer.Update(Time.deltaTime * attackSpeedRatio) == true)
            {
                isMagicCasting = true;
                // After each cast the timer restarts 0–30% filled, which spreads out later casts.
                skillCastTimer.Ratio = Random.Range(0f, 0.3f);
                StartCoroutine(MagicCoroutine());
            }
        }

        Vector2 delta = CurrentTarget.transform.position - transform.position;
        float deltaMag = delta.magnitude;

        // Net effect: Closer only when more than 10 units away and None otherwise; for example, at
        // 9.5 units the shaman stops whether or not it was approaching.
        if (currentMovementType == EApproachMovementType.Closer && deltaMag < 9.0f)
        {
            currentMovementType = EApproachMovementType.None;
        }
        else if (deltaMag > 10.0f)
        {
            currentMovementType = EApproachMovementType.Closer;
        }
        else
        {
            currentMovementType = EApproachMovementType.None;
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
                    // Uses a tighter 0.25 node radius than the melee units; reaching a node
                    // advances the path and skips this frame's move.
                    if (nodeDelta.magnitude < 0.25f)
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

    public override void CancelAction()
    {
        base.CancelAction();

        isChanneling = false;
        // Restores steering in case a cast was cut off before its end event.
        Avatar.steeringSpeed = 1;
    }

    private void HandleBeginCasting()
    {
        Avatar.steeringSpeed = 0;
    }

    private void HandleEndCasting()
    {
        Avatar.steeringSpeed = 1;
    }

    private IEnumerator MagicCoroutine()
    {
        // isMagicCasting stays true for the 0.5 s cast, which blocks new casts.
        Debug.Log("Magic Coroutine");      
        skillController.CastStart(skillController.magicCharmsOnEachClient[0], Avatar.CurrentLookingPosition, null);
        yield return new WaitForSeconds(0.5f);
        skillController.CastStop();
        isMagicCasting = false;
    }
}
