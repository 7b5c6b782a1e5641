/*
 * Runs a boss encounter made of a scripted entrance, a main timer that starts one
 * movement-plus-attack pattern at a time, and a periodic gravity explosion in hard mode. Each
 * pattern runs as a coroutine guarded by isPatternDoing, which the coroutine clears as its last
 * step. New patterns are chosen only while that flag is false and the boss reports Wait. The
 * movement phase of patterns 0 and 1 is capped by limit timers that the update loop ticks while
 * the matching check flag is set, and CancelAction stops the coroutine and resets those timers and
 * flags. Death either finishes at once or is left to the dramatic-death flow, depending on the
 * WolfEvent switch.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UnitAI_OinkKing : UnitAI_BossBasic
{
    [Header("Say")]
    public LocalizedString[] enterSays = new LocalizedString[] { new LocalizedString("") };
    public LocalizedString dieSay = new LocalizedString("");

    [Header("Main Pattern")]
    public Timer mainPatternTimer = new Timer(2.0f);
    public Timer pattern0LimitTimer = new Timer(1.12f);
    public Timer pattern1LimitTimer = new Timer(1.12f);
    /// <summary>
    /// Forces the very first chosen pattern to be 0.
    /// </summary>
    bool firstPattern = true;

    [Header("Gravity Explosion")]
    public Timer gravityExplosionTimer = new Timer(6f);

    /// <summary>
    /// Index of the last started pattern; selection rerolls until it differs, so after pattern 0 or
    /// 1 the other one is always picked.
    /// </summary>
    private int lastPatternIdx = -1;
    private bool checkPattern0 = false;
    private bool checkPattern1 = false;
    /// <summary>
    /// True while the summon cast runs; it locks the aim direction and pauses the gravity explosion
    /// timer.
    /// </summary>
    private bool summonCasting = false;

    private Unit_OinkKing oinkKing = null;
    private SkillController_NPC skillController = null;

    private bool isPatternDoing = false;
    private Coroutine currentPatternCoroutine = null;

    protected override void Awake()
    {
        base.Awake();

        oinkKing = GetComponent<Unit_OinkKing>();
        skillController = GetComponent<SkillController_NPC>();
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // While summoning, the aim is forced 3 units horizontally along the rigidbody's Direction
        // each frame; for example, a Direction of -1 aims 3 units to the left.
        if (summonCasting)
        {
            float x = Avatar.TopdownRigidbody.Direction;
            Avatar.ForceAimToPosition(transform.position + new Vector3(x * 3, 0));
        }

        if (IsDramaticDying == true)
            return;

        // The limit timers are ticked here while their pattern's movement loop runs, and the
        // coroutines stop moving once Check reports them done.
        if (checkPattern0 == true)
        {
            pattern0LimitTimer.AddTimer(Time.deltaTime);
        }

        if (checkPattern1 == true)
        {
            pattern1LimitTimer.AddTimer(Time.deltaTime);
        }

        // The explosion timer only advances while a target exists and no summon is being cast. A
        // firing triggers the explosion only in hard mode below 90% health; otherwise nothing
        // happens for that firing.
        if (CurrentTarget != null && (summonCasting == false))
        {
            if (gravityExplosionTimer.Update(Time.deltaTime) == true)
            {
                if (hardPatternActivated == true)
                {
                    if (Avatar.hp / Avatar.MaxHp < 0.9f)
                    {
                        oinkKing.GravityBallExplosion(1, CurrentTarget);
                    }
                }
            }
        }

        // Pattern choice waits until the boss is in its Wait action and the previous pattern
        // coroutine has finished.
        if (oinkKing.CurrentAction != EBossUnitAction.Wait)
            return;

        if (isPatternDoing == true)
            return;

        float attackSpeedRatio = 1.0f;

        // Hard mode feeds 1.24x frame time, so if the timer fires after 2 s of fed time, a pattern
        // starts about every 1.61 s instead of every 2 s.
        if (this.hardPatternActivated == true)
            attackSpeedRatio = 1.24f;

        if (mainPatternTimer.Update(Time.deltaTime * attackSpeedRatio) == true)
        {
            int idx = 0;

            // The first pass forces 0. Afterwards Random.Range(0, 2) yields 0 or 1, and the loop
            // rerolls while the pick equals lastPatternIdx. Example: after pattern 1 only 0 can be
            // picked, but after a summon (3) either is allowed.
            do 
            {
                if (firstPattern == true)
                {
                    firstPattern = false;
                    idx = 0;
                }
                else
                {
                    idx = Random.Range(0, 2);
                }

                if (idx > 1)
                    idx = 1;
            }
            while (lastPatternIdx == idx);

            if (idx == 0)
            {
                // Pattern 0 becomes the summon (3) with about a 78% chance, but only when the boss
                // has no followers and is below 90% health.
                if ((Random.Range(0f, 1f) < 0.7777f) && (Avatar.FollowersCount == 0))
                {
                    if (Avatar.hp / Avatar.MaxHp < 0.9f)
                    {
                        idx = 3;
                    }
                }
            }

            // Set before the coroutine starts; each pattern coroutine clears it at its end.
            isPatternDoing = true;

            switch (idx)
            {
                case 1:
                    currentPatternCoroutine = StartCoroutine(Pattern1Coroutine());
                    break;

                case 2:
                    currentPatternCoroutine = StartCoroutine(Pattern1Coroutine());
                    break;

                case 3:
                    currentPatternCoroutine = StartCoroutine(PatternCoroutine_SummonMagic());
                    // Presetting the main timer's Ratio to 0.5 after a summon shortens the wait
                    // before the next pattern.
                    mainPatternTimer.Ratio = 0.5f;
                    break;

                default:
                    currentPatternCoroutine = StartCoroutine(Pattern0Coroutine());
                    break;
            }

            lastPatternIdx = idx;
        }
    }

    public override void CancelAction()
    {
        base.CancelAction();

        if (isPatternDoing == true)
        {
            // Stopping the coroutine skips its cleanup, so the limit timers and check flags are
            // reset here.
            StopCoroutine(currentPatternCoroutine);
            currentPatternCoroutine = null;
            isPatternDoing = false;
            pattern0LimitTimer.SetTimer(0f);
            pattern1LimitTimer.SetTimer(0f);
            checkPattern0 = false;
            checkPattern1 = false;
        }

        // Cleared unconditionally because a stopped summon coroutine never reaches its own reset,
        // which would leave the aim locked.
        summonCasting = false;
    }

    public override void ActivateDramaticDie(BossEnvironment environment, System.Action beginDramaticDie, System.Action endDramaticDie)
    {
        base.ActivateDramaticDie(environment, beginDramaticDie, endDramaticDie);

        // Collects the environment's direct children whose names contain TotemPoint, in sibling
        // order; if none match, an empty array is passed.
        List<Transform> totemList = new List<Transform>();
        foreach (Transform item in environment.transform)
        {
            if (item.name.Contains("TotemPoint"))
            {
                totemList.Add(item);
            }
        }

        oinkKing.InitializeTotemPoints(totemList.ToArray());
    }

    protected override void OnDeadlyState(DamageInstance damage)
    {
        base.OnDeadlyState(damage);

        // With the WolfEvent switch off, the boss says its death line and dies at once; with it
        // on, death is left to the base class.
        if (SwitchManager.GetSwitch("WolfEvent", false) == false)
        {
            CreateSpeechBubble(dieSay.key, false, 2.5f, false, null);
            DieTruly();
        }
    }

    protected override void BeginDramaticDie()
    {
        base.BeginDramaticDie();

        // Without the WolfEvent switch, the dramatic death is completed immediately instead of
        // being played out.
        if (SwitchManager.GetSwitch("WolfEvent", false) == false)
        {
            DramaticDieCompleted();
        }
    }

    public override IEnumerator EnterAction(UnitAvatar challenger, int bossType)
    {
        yield return new WaitForSeconds(1.5f);

        // Tile collision is turned off so the boss can walk in from outside the arena, and it is
        // restored after arrival.
        Avatar.TopdownRigidbody.canMoveThroughTileLayer = true;

        Transform targetPosition = Environment.transform.Find("BossEnterTargetPoint");

        if (targetPosition)
        {
            Vector3 delta;

            // Steps toward BossEnterTargetPoint once per frame until within 1 unit; if that point
            // is missing, the walk is skipped.
            do
            {
                delta = targetPosition.position - transform.position;
                oinkKing.Move(delta);
                yield return null;
            }
            while (Vector3.Distance(targetPosition.position, transform.position) >= 1f);

            oinkKing.Stop();
        }

        yield return new WaitForSeconds(1.25f);

        Avatar.TopdownRigidbody.canMoveThroughTileLayer = false;

        // Each entrance line stays up for at least 0.33 s and then until the speech ends; an empty
        // array skips straight to the final 0.2 s pause.
        foreach (var item in enterSays)
        {
            CreateSpeechBubble(item.key, false, 2.5f, false, null);

            yield return new WaitForSeconds(0.33f);

            while (IsSpeaking() == true)
            {
                yield return null;
            }
        }

        yield return new WaitForSeconds(0.2f);
    }

    public override void SkipEnterAction(UnitAvatar challenger)
    {
        base.SkipEnterAction(challenger);

        Transform targetPosition = Environment.transform.Find("BossEnterTargetPoint");

        if (targetPosition)
        {
            // Skipping teleports the boss to the entrance point and restores the tile collision
            // that EnterAction would otherwise reset.
            oinkKing.ReqSetPosition(targetPosition.transform.position, true);
        }

        Avatar.TopdownRigidbody.canMoveThroughTileLayer = false;
    }

    private IEnumerator Pattern0Coroutine()
    {
        // The destination is 1 unit above the arena center.
        Vector3 centerPos = Environment.BossZoneCenter + new Vector3(0f, 1f);

        checkPattern0 = true;

        while (pattern0LimitTimer.Check() == false)
        {
            // delta is measured before moving, and the range test runs after the yield, so it uses
            // the previous frame's distance.
            Vector2 delta = centerPos - transform.position;

            Avatar.Move(delta);

            yield return null;

            if (delta.magnitude < 1.5f)
                break;
        }

        Avatar.Stop();

        // Without a target, no bullet hell is fired and the 3 s hold is skipped.
        if (CurrentTarget != null)
        {
            oinkKing.BulletHell(CurrentTarget.TopdownActor);

            yield return new WaitForSeconds(3f);
        }

        // Reset here so the next run gets the full movement time.
        pattern0LimitTimer.SetTimer(0f);

        checkPattern0 = false;
        isPatternDoing = false;
    }

    private IEnumerator Pattern1Coroutine()
    {
        // Health is sampled once at the start, so whether a third rock fall happens depends on
        // health when the pattern began.
        float hpRatio = Avatar.hp / Avatar.MaxHp;
        Vector3 delta;

        checkPattern1 = true;

        // Backs away from the target until more than 3 units apart or until the limit timer runs
        // out. With no target, it stands still and measures toward its look position instead.
        while (pattern1LimitTimer.Check() == false)
        {
            if (CurrentTarget != null)
            {
                delta = (Vector2)(CurrentTarget.transform.position - transform.position);
                Avatar.Move(-delta);
            }
            else
            {
                delta = Avatar.CurrentLookingPosition - (Vector2)transform.position;
                Avatar.Stop();
            }

            yield return null;

            if (delta.magnitude > 3f)
                break;
        }

        Avatar.Stop();

        // Each rock fall aims along the current look direction; the second direction is sampled
        // 0.2 s before it fires.
        delta = Avatar.CurrentLookingPosition - (Vector2)transform.position;
        oinkKing.RockFall(delta.normalized, Environment.BossZone);

        yield return new WaitForSeconds(1f);

        delta = Avatar.CurrentLookingPosition - (Vector2)transform.position;
        yield return new WaitForSeconds(0.2f);

        oinkKing.RockFall(delta.normalized, Environment.BossZone);

        // Below 33% health a third rock fall follows, adding 1.2 s before the final 0.8 s rest.
        if (hpRatio < 0.33f)
        {
            yield return new WaitForSeconds(1f);

            delta = Avatar.CurrentLookingPosition - (Vector2)transform.position;
            yield return new WaitForSeconds(0.2f);

            oinkKing.RockFall(delta.normalized, Environment.BossZone);
        }

        yield return new WaitForSeconds(0.8f);

        pattern1LimitTimer.SetTimer(0f);

        checkPattern1 = false;
        isPatternDoing = false;
    }

    private IEnumerator Pattern2Coroutine()
    {
        // Starting below 33% health gives ten balls instead of eight.
        int ballCount = 8;
        float hpRatio = Avatar.hp / Avatar.MaxHp;
        Vector3 centerPos;
        Vector2 delta;

        if (hpRatio < 0.33f)
            ballCount += 2;

        oinkKing.CreateGravityBall(ballCount, 300f);

        yield return null;

        centerPos = Environment.BossZoneCenter;
        delta = centerPos - transform.position;
        // Only the first distance check scales the vertical gap by 1/0.66, so a gap of 1 counts as
        // about 1.52. The loop then uses the raw gap until within 1.5.
        delta.y /= 0.66f;

        while (delta.magnitude >= 1.5f)
        {
            delta = centerPos - transform.position;
            Avatar.Move(delta);

            yield return null;
        }

        Avatar.Stop();

        yield return new WaitForSeconds(4f);

        // With a target, the gathered balls are fired at it after a 4 s hold; without one, they
        // are cleared.
        if (CurrentTarget != null)
        {
            oinkKing.GravityBallGun(CurrentTarget.transform);
        }
        else
        {
            oinkKing.ClearGravityBall();
        }

        yield return new WaitForSeconds(1.5f);

        // The pattern ends only once the gun reports inactive, at least 1.5 s after firing.
        while (oinkKing.GravityBallGunActivated == true)
            yield return null;

        isPatternDoing = false;
    }

    private IEnumerator Pattern3Coroutine()
    {
        float hpRatio = Avatar.hp / Avatar.MaxHp;

        // Two stone attacks 1.3125 s apart, plus a third 1.125 s later when health was below 50%
        // at the start.
        oinkKing.StoneAttack();

        yield return new WaitForSeconds(1.3125f);

        oinkKing.StoneAttack();

        if (hpRatio < 0.5f)
        {
            yield return new WaitForSeconds(1.125f);

            oinkKing.StoneAttack();
        }

        isPatternDoing = false;
    }

    private IEnumerator PatternCoroutine_SummonMagic()
    {
        summonCasting = true;

        // Casts the first charm toward the current look position for 0.5 s, then rests 0.5 s
        // before the next pattern is allowed.
        skillController.CastStart(skillController.magicCharmsOnEachClient[0], Avatar.CurrentLookingPosition, null);
        yield return new WaitForSeconds(0.5f);
        skillController.CastStop();
        summonCasting = false;

        yield return new WaitForSeconds(0.5f);

        isPatternDoing = false;
    }
}
