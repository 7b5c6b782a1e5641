/*
 * Runs the mole elite boss fight: a melee swing, two ranged calls (missile and robot bomb), an
 * entrance speech and a death sequence. Each tick with a target, it first returns if an attack is
 * playing, then advances the three cooldowns by attack speed. Next, a hysteresis state machine
 * updates currentMovementType, using one threshold set while melee is cooling down and another
 * once it is ready. Any ready attack in range then fires and resets the movement to None. Only
 * after all that does the chosen movement apply. On death it shows a speech bubble, dies at once
 * and, on the server, can spawn a networked key.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;

public class UnitAI_MoleElite : UnitAI_BossBasic
{
    [Header("Enter Speech")]

    public LocalizedString[] enterSpeech = new LocalizedString[]
    {
        new LocalizedString("BossSpeech_MoleElite_Enter_0"),
        new LocalizedString("BossSpeech_MoleElite_Enter_1")
    };

    public LocalizedString dieSpeech = new LocalizedString("BossSpeech_MoleElite_Die");

    [Header("Boss Event : Create Key")]

    public bool createKeyEventActivated = false;
    public GameObject keyPrefab;

    /// <summary>
    /// All three cooldowns advance together, scaled by attack speed. They pause while either ranged
    /// cooldown is ready.
    /// </summary>
    public Timer tryAttackTimer = new Timer(3f);
    public Timer tryMissileAttackTimer = new Timer(5f);
    public Timer tryRobotBombAttackTimer = new Timer(4f);

    public List<int> patternList = new List<int>();

    Unit_MoleElite moleElite;
    EApproachMovementType currentMovementType;

    [Header("Distance")]

    public float tryRangeAttackRange = 5f;

    /// <summary>
    /// Each pair forms a hysteresis band: the None-to-X distance starts a movement and the
    /// X-to-None distance ends it. The Idle set applies while the melee timer is still filling, and
    /// the Attack set applies once it is ready.
    /// </summary>
    public float distanceNoneToFartherForIdle = 0.66f;
    public float distanceFartherToNoneForIdle = 2.2f;

    public float distanceNoneToCloserForIdle = 6f;
    public float distanceCloserToNoneForIdle = 4f;

    public float distanceNoneToFartherForAttack = 0.1f;
    public float distanceFartherToNoneForAttack = 1.5f;

    public float distanceNoneToCloserForAttack = 2f;
    public float distanceCloserToNoneForAttack = 2f;

    public bool gizmosDrawForAttack = false;

    protected override void Awake()
    {
        base.Awake();

        moleElite = GetComponent<Unit_MoleElite>();
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // Returning here also skips the timer advance and all movement updates, so the cooldowns
        // are frozen during an attack.
        if (moleElite.IsAttacking == true)
        {
            return;
        }

        // Bonus attack speed is a percentage. A bonus of 50 gives 1.5, so the timers fill 1.5
        // times as fast, while a bonus of 0 gives 1.
        float attackSpeed = (100 + Avatar.GetBonusAttackSpeed()) / 100f;

        // Once the missile or robot bomb timer is ready, none of the three timers advance, the
        // melee one included. They stay paused until that ranged attack fires, which requires the
        // target to be within tryRangeAttackRange.
        if (tryMissileAttackTimer.Check() == false &&
            tryRobotBombAttackTimer.Check() == false)
        {
            tryAttackTimer.AddTimer(Time.deltaTime * attackSpeed);
            tryMissileAttackTimer.AddTimer(Time.deltaTime * attackSpeed);
            tryRobotBombAttackTimer.AddTimer(Time.deltaTime * attackSpeed);
        }

        Vector2 dirToTarget = (CurrentTarget.transform.position - transform.position);
        float distance = dirToTarget.magnitude;

        // Idle Movement
        if (currentMovementType == EApproachMovementType.None)
        {
            // Idle band: with the defaults the unit backs off under 0.66, approaches beyond 6, and
            // stands still anywhere in between.
            if (tryAttackTimer.Check() == false)
            {
                if (distance < distanceNoneToFartherForIdle)
                {
                    currentMovementType = EApproachMovementType.Farther;
                }
                else if (distance > distanceNoneToCloserForIdle)
                {
                    currentMovementType = EApproachMovementType.Closer;
                }
            }
            else
            {
                // With melee ready the unit always moves: it backs off under 0.1 and otherwise
                // closes in. For example, at distance 3 it approaches until it is within 2.
                if (distance < distanceNoneToFartherForAttack)
                {
                    currentMovementType = EApproachMovementType.Farther;
                }
                else
                {
                    currentMovementType = EApproachMovementType.Closer;
                }
            }
        }
        else if (currentMovementType == EApproachMovementType.Closer)
        {
            // Stops approaching at 4 while idle, or at 2 when melee is ready, so a ready timer
            // lets it come nearer.
            if (tryAttackTimer.Check() == false)
            {
                if (distance <= distanceCloserToNoneForIdle)
                {
                    currentMovementType = EApproachMovementType.None;
                }
            }
            else
            {
                if (distance <= distanceCloserToNoneForAttack)
                {
                    currentMovementType = EApproachMovementType.None;
                }
            }
        }
        else if (currentMovementType == EApproachMovementType.Farther)
        {
            // Stops retreating at 2.2 while idle, or at 1.5 when melee is ready.
            if (tryAttackTimer.Check() == false)
            {
                if (distance >= distanceFartherToNoneForIdle)
                {
                    currentMovementType = EApproachMovementType.None;
                }
            }
            else
            {
                if (distance >= distanceFartherToNoneForAttack)
                {
                    currentMovementType = EApproachMovementType.None;
                }
            }
        }

        // Try Range Attack
        if (tryMissileAttackTimer.Check() == true &&
            distance < tryRangeAttackRange)
        {
            // Both ranged attacks share tryRangeAttackRange and are checked independently of each
            // other and of the melee check below, so a single tick can start more than one of
            // them.
            moleElite.CallMissile();

            // Setting Ratio to 0 restarts this cooldown. The None movement makes the unit stand
            // still until the state machine picks a direction on the next tick.
            tryMissileAttackTimer.Ratio = 0f;
            currentMovementType = EApproachMovementType.None;
        }
        if (tryRobotBombAttackTimer.Check() == true &&
            distance < tryRangeAttackRange)
        {
            moleElite.CallRobotBomb();

            tryRobotBombAttackTimer.Ratio = 0f;
            currentMovementType = EApproachMovementType.None;
        }

        // Try Melee Attack
        if (tryAttackTimer.Check() == true &&
            distance < distanceCloserToNoneForAttack)
        {
            // Melee range reuses distanceCloserToNoneForAttack, so an approach made with a ready
            // timer ends about where the swing becomes possible.
            moleElite.SwingAttack();

            tryAttackTimer.Ratio = 0f;
            currentMovementType = EApproachMovementType.None;
        }

        // Movement
        switch (currentMovementType)
        {
            case EApproachMovementType.None:
                Avatar.Stop();
                break;

            case EApproachMovementType.Farther:
                Avatar.Move(-dirToTarget);
                break;

            case EApproachMovementType.Closer:
                // Steps along the path nodes the same way as the other approach AIs, falling back
                // to a straight line when no path exists.
                if (IsPathAvailable == true)
                {
                    Vector2 dir = CurrentPathNode - transform.position;
                    if (dir.magnitude < 0.5f)
                    {
                        MoveNextPathNode();
                        return;
                    }
                    Avatar.Move(dir);
                }
                else
                {
                    Avatar.Move(dirToTarget);
                }
                break;
        }
    }

    public override IEnumerator EnterAction(UnitAvatar challenger, int bossType)
    {
        // Waits 1 s, then shows each entrance line for 2.5 s. After 0.33 s it waits until
        // IsSpeaking is false, so the next bubble starts only after the current one ends. A final
        // 0.2 s pause closes the entrance.
        yield return new WaitForSeconds(1f);

        foreach (LocalizedString speech in enterSpeech)
        {
            CreateSpeechBubble(speech.key, false, 2.5f);
            yield return new WaitForSeconds(0.33f);

            while (IsSpeaking() == true)
            {
                yield return null;
            }
        }

        yield return new WaitForSeconds(0.2f);
    }

    protected override void BeginDramaticDie()
    {
        base.BeginDramaticDie();

        // Reports the dramatic death as complete right after the base call, with no wait in
        // between.
        DramaticDieCompleted();
    }

    protected override void OnDeadlyState(DamageInstance damage)
    {
        base.OnDeadlyState(damage);

        CreateSpeechBubble(dieSpeech.key, false, 2.5f);
        DieTruly();

        // Only the server creates the key; Mirror's NetworkServer.Spawn then replicates it to
        // clients, so clients running this code do not create their own copies.
        if (createKeyEventActivated == true && isServer == true)
        {
            StartCoroutine(CreateKeyEventCoroutine());
        }
    }

    IEnumerator CreateKeyEventCoroutine()
    {
        // Creates the key 1.2 s after death at the boss's position at that moment. keyPrefab has
        // to be assigned whenever createKeyEventActivated is true.
        yield return new WaitForSeconds(1.2f);

        GameObject key = GameObject.Instantiate(keyPrefab, transform.position, Quaternion.identity);
        NetworkServer.Spawn(key);
    }

    public override bool Weaved()
    {
        return true;
    }
}
