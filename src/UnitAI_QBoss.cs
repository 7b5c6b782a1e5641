/*
 * Drives a boss's attack choice and its staged death on top of a basic boss AI. While an enemy is
 * found, it takes pattern indices from a shuffled queue, steers around a forbidden back-to-back
 * pair, and hands each pattern to the unit component or to a local laser coroutine; a separate
 * interval timer slips the geometry projectile into the queue. On death the server flies the unit
 * up, plays farewell lines while raising a synced effect level, and moves the unit's true-die
 * phase from 1 to 4, or to 5 when skipped. Client RPCs start and stop the flashes, camera shake,
 * spawned effects and light lines.
 */
using FMODUnity;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UnitAI_QBoss : UnitAI_BossBasic
{
    /// <summary>
    /// The pattern indices of patternList; the forbidden pair (1, 5) is TreeLaser → GeometryProjectile.
    /// </summary>
    public enum EPattern
    {
        PatternMelee = 0,
        TreeLaser = 1,
        Stomp = 2,
        MoveAndAttack = 3,
        RootExplosion = 4,
        GeometryProjectile = 5,
    }

    [Header("Hello Speech")]
    public LocalizedString[] helloSpeeech = new LocalizedString[]
    {
        new LocalizedString("BossSpeech_QBoss_Hello1"),
        new LocalizedString("BossSpeech_QBoss_Hello2"),
        new LocalizedString("BossSpeech_QBoss_Hello3"),
    };

    public bool isTrueBoss;
    private Unit_QBoss qBoss;

    [Header("True Die")]
    public StudioEventEmitter dramaticDieSound;
    /// <summary>
    /// Started on Environment rather than on this component, so it must be stopped through
    /// Environment too.
    /// </summary>
    private Coroutine dramaticDieCoroutine;
    private ShakeCamera dramaticDieCameraShake;
    private Coroutine dramaticDieFxCoroutine;
    private Coroutine dramaticDieLightLineCoroutine;

    /// <summary>
    /// Raised by the server after each farewell line. Clients read it in the effect coroutines to
    /// scale how many effects spawn, how far out they spawn and how fast they repeat.
    /// </summary>
    [SyncVar]
    public int dramaticDieFxState;
    public GameObject dramaticDieFxPrefab;
    public GameObject dramaticDieSmallFxPrefab;

    public float dramaticDieFlyTargetHeight = 3f;
    public float dramaticDieFlySpeedMultiplier = 0.25f;
    public float dramaticDieEndDelay = 3f;

    public GameObject lightLineOrigin;

    public LocalizedString[] bye1Speeech = new LocalizedString[]
    {
        new LocalizedString("BossSpeech_QBoss_Die1"),
        new LocalizedString("BossSpeech_QBoss_Die2"),
        new LocalizedString("BossSpeech_QBoss_Die3"),
    };

    /// <summary>
    /// Clones made by CreateLightLine; DestroyAllLightLine destroys them all together.
    /// </summary>
    List<GameObject> lightLineList = new List<GameObject>();

    [Header("Pattern")]
    public Timer patternTimer = new(2f);
    /// <summary>
    /// Queue of upcoming patterns, with index 0 next; it is refilled only once it is empty.
    /// </summary>
    public List<int> patternList = new();
    Coroutine currentPatternCoroutine;
    /// <summary>
    /// Starts at -1, which matches no pattern, so the first draw is never blocked or reshuffled.
    /// </summary>
    int previousPatternIndex = -1;

    public Timer geometryProjectileIntervalTimer = new(15f);

    private static readonly (int prev, int next)[] forbiddenSequences = new[]
    {
        (1, 5), // TreeLaser → GeometryProjectile 금지
    };

    public bool testNext;

    bool IsForbiddenSequence(int prev, int next)
    {
        foreach (var (badPrev, badNext) in forbiddenSequences)
        {
            if (prev == badPrev && next == badNext)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adds patterns 0 to 4 only; GeometryProjectile enters solely through the interval timer. It
    /// reshuffles up to 10 times so the new first entry differs from the last pattern run, and
    /// after 10 tries a repeat is kept.
    /// </summary>
    void RefillPatternList()
    {
        patternList.Add(0);
        patternList.Add(1);
        patternList.Add(2);
        patternList.Add(3);
        patternList.Add(4);

        int tryCount = 0;

        do
        {
            patternList.Shuffle();
            tryCount++;
        } while (previousPatternIndex == patternList[0] && tryCount < 10);
    }

    protected override void Awake()
    {
        base.Awake();

        qBoss = GetComponent<Unit_QBoss>();

        geometryProjectileIntervalTimer.Ratio = 1f;
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // Inserts only when none is queued, so the queue holds at most one GeometryProjectile.
        if (!patternList.Contains((int)EPattern.GeometryProjectile))
        {
            if (geometryProjectileIntervalTimer.Update(Time.deltaTime))
            {
                // Refilling first means the projectile lands among a fresh set of patterns rather
                // than alone.
                if (patternList.Count == 0)
                    RefillPatternList();

                // The integer Range excludes its upper bound, so any slot from front to end can be
                // picked; with 5 queued entries, slots 0 to 5.
                patternList.Insert(UnityEngine.Random.Range(0, patternList.Count + 1), (int)EPattern.GeometryProjectile);
            }
        }

        if (currentPatternCoroutine == null && qBoss.currentAction == Unit_QBoss.EAnimation.None)
        {
            if (patternTimer.Update(Time.deltaTime))
            {
                if (patternList.Count == 0)
                {
                    RefillPatternList();
                }

                int patternIndex = patternList[0];

                // If the front entry would follow the previous pattern as a forbidden pair, it
                // swaps with the first later entry that is allowed. If none is allowed, for
                // example a queue of just [5] right after TreeLaser, the front entry runs
                // unchanged.
                if (IsForbiddenSequence(previousPatternIndex, patternIndex))
                {
                    for (int i = 1; i < patternList.Count; i++)
                    {
                        if (!IsForbiddenSequence(previousPatternIndex, patternList[i]))
                        {
                            // patternList[0]과 swap
                            (patternList[0], patternList[i]) = (patternList[i], patternList[0]);
                            patternIndex = patternList[0];
                            break;
                        }
                    }
                }

                // Recorded before removal so the next draw and the next refill can test against
                // it.
                previousPatternIndex = patternIndex;

                patternList.RemoveAt(0);

                qBoss.SetFastMoveTarget(CurrentTarget);

                switch (patternIndex)
                {
                    case (int)EPattern.PatternMelee:
                        qBoss.MeleeAttack(true);
                        break;
                    case (int)EPattern.TreeLaser:
                        // TreeLaser is the only pattern tracked by a coroutine here; the others
                        // block new patterns through qBoss.currentAction instead.
                        currentPatternCoroutine = StartCoroutine(PatternTreeLaserCoroutine());
                        break;
                    case (int)EPattern.Stomp:
                        qBoss.StompAttack(CurrentTarget);
                        break;
                    case (int)EPattern.MoveAndAttack:
                        qBoss.CrackMeleeAttack(CurrentTarget);
                        break;
                    case (int)EPattern.RootExplosion:
                        qBoss.RootExplosion(CurrentTarget);
                        break;
                    case (int)EPattern.GeometryProjectile:
                        qBoss.GeometryProjectile(CurrentTarget);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Fires five lasers 72 degrees apart from a random start; a start of 30 gives 30, 102, 174,
    /// 246 and 318. It then holds for one second before clearing the reference so that pattern
    /// selection can resume.
    /// </summary>
    IEnumerator PatternTreeLaserCoroutine()
    {
        float randomAngle = UnityEngine.Random.Range(0f, 360f);

        for (int i = 0; i < 5; i++)
        {
            var laserDir = BratavexUtility.GetVector3FromAngle(randomAngle + i * 360f / 5f);

            CreateTreeLaser(laserDir);
        }

        yield return new WaitForSeconds(1f);

        currentPatternCoroutine = null;
    }

    void CreateTreeLaser(Vector3 direction)
    {
        // Each laser starts one unit out from the boss along its own direction.
        qBoss.CreateTreeLaser(transform.position + direction, direction);
    }

    /// <summary>
    /// Stops a running laser pattern and clears the reference, which lets OnAIUpdate_FoundEnemy
    /// pick patterns again.
    /// </summary>
    public override void CancelAction()
    {
        base.CancelAction();

        if (currentPatternCoroutine != null)
        {
            StopCoroutine(currentPatternCoroutine);
        }

        currentPatternCoroutine = null;
    }

    public override void ActivateDramaticDie(BossEnvironment environment, System.Action beginDramaticDie, System.Action endDramaticDie)
    {
        base.ActivateDramaticDie(environment, beginDramaticDie, endDramaticDie);

        // After base setup, passes the environment's zone corners to the unit's networked fields.
        qBoss.SetInitializedBossEnvironment(false);
        qBoss.NetworkbossZoneBottomLeft = Environment.BossZoneBottomLeft;
        qBoss.NetworkbossZoneTopRight = Environment.BossZoneTopRight;
    }

    protected override void OnDeadlyState(DamageInstance damage)
    {
        base.OnDeadlyState(damage);

        // Phase 1 marks the deadly state, before the dramatic death begins.
        qBoss.NetworktrueDiePhase = 1;
        qBoss.SetDeadlyState();
    }

    protected override void BeginDramaticDie()
    {
        base.BeginDramaticDie();

        dramaticDieCoroutine = Environment.StartCoroutine(DramaticDieCoroutine());
    }

    /// <summary>
    /// Stops the sequence, jumps to phase 5, removes the speech bubble, then completes, dies and
    /// tears down the client effects in that order.
    /// </summary>
    public override void SkipDramaticDie()
    {
        base.SkipDramaticDie();

        if (dramaticDieCoroutine != null)
        {
            Environment.StopCoroutine(dramaticDieCoroutine);
        }

        dramaticDieCoroutine = null;

        qBoss.NetworktrueDiePhase = 5;

        DestroyCurrentSpeechBubble();
        DramaticDieCompleted();

        DieTruly();

        RpcStopDramaticDieEffect();
    }

    protected override void CheckDeadlyDamage(DamageInstance damage)
    {
        base.CheckDeadlyDamage(damage);

        // Every deadly hit taken during the dramatic death flashes all clients.
        if (IsDramaticDying)
        {
            RpcCreateDieEffect();
        }
    }

    [ClientRpc]
    void RpcCreateDieEffect()
    {
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 1f, 1f, 0.2f), 2f, EFlashScreenTImeType.SCALED);
        UIManager.Instance.GetElement<UI_FlashScreen>().SetWaitTime(0.5f);
    }

    /// <summary>
    /// Shows each greeting line, waits 0.33 seconds, then waits frame by frame until the speech
    /// ends before the next line.
    /// </summary>
    public override IEnumerator EnterAction(UnitAvatar challenger, int bossType)
    {
        yield return new WaitForSeconds(0.5f);

        foreach (var speech in helloSpeeech)
        {
            CreateSpeechBubble(speech.key);
            yield return new WaitForSeconds(0.33f);

            while (IsSpeaking())
            {
                yield return null;
            }
        }

        yield return new WaitForSeconds(0.2f);
    }

    [ClientRpc]
    void RpcStartDramaticDieSound()
    {
        if (dramaticDieSound != null)
        {
            dramaticDieSound.Play();
        }
    }

    /// <summary>
    /// Server-side death sequence. With three farewell lines, the first two each play the death
    /// sound and the last sets phase 2 instead. After each line the effect level rises to 1, 2 and
    /// then 3.
    /// </summary>
    IEnumerator DramaticDieCoroutine()
    {
        yield return new WaitForSeconds(0.25f);

        RpcStartDramaticDieEffect();

        qBoss.TopdownRigidbody.SetFlyState(true);
        qBoss.TopdownRigidbody.flyTargetHeight = dramaticDieFlyTargetHeight;
        qBoss.TopdownRigidbody.flySpeedMultiplier = dramaticDieFlySpeedMultiplier;

        for (int i = 0; i < bye1Speeech.Length; i++)
        {
            if (i == bye1Speeech.Length - 1)
            {
                qBoss.NetworktrueDiePhase = 2;
            }
            else
            {
                RpcStartDramaticDieSound();
            }

            CreateSpeechBubble(bye1Speeech[i].key);
            yield return new WaitForSeconds(0.33f);

            while (IsSpeaking())
            {
                yield return null;
            }
            
            dramaticDieFxState++;
        }

        qBoss.NetworktrueDiePhase = 3;

        // Polls every frame until the unit reports ReadyToDie; there is no timeout.
        while (!qBoss.ReadyToDie)
        {
            yield return null;
        }

        yield return new WaitForSeconds(dramaticDieEndDelay);

        RpcStopDramaticDieEffect();

        qBoss.NetworktrueDiePhase = 4;
        qBoss.TopdownRigidbody.SetFlyState(false);

        DieTruly();

        // DieTruly runs five seconds before DramaticDieCompleted and the clearing of the
        // reference.
        yield return new WaitForSeconds(5f);

        DramaticDieCompleted();

        dramaticDieCoroutine = null;
    }

    /// <summary>
    /// Runs on each client until RpcStopDramaticDieEffect stops it, and does nothing without a body
    /// transform. At level 3 it spawns 1 to 3 small effects 2.25 to 2.9 units out, plus one large
    /// effect.
    /// </summary>
    IEnumerator DramaticDieFxCoroutine()
    {
        var actor = transform.GetComponent<TopdownActorRenderingMetadata>();

        if (actor == null || actor.body == null)
        {
            yield break;
        }

        List<WaitForSeconds> wfsList = new()
        {
            new WaitForSeconds(0.3f),
            new WaitForSeconds(0.2f),
            new WaitForSeconds(0.1f),
        };

        while (true)
        {
            // The light-line loop starts the first time the level reads 1, and only once, because
            // the reference is kept.
            if (dramaticDieLightLineCoroutine == null && dramaticDieFxState == 1)
            {
                dramaticDieLightLineCoroutine = StartCoroutine(DramaticDieLightLineCoroutine());
            }

            var count = UnityEngine.Random.Range(1, dramaticDieFxState + 1);

            for (int i = 0; i < count; i++)
            {
                var random = UnityEngine.Random.insideUnitSphere.normalized;

                SpriteFx.Pool.Spawn(dramaticDieSmallFxPrefab, actor.body.position + random * UnityEngine.Random.Range(2.25f, 2f + 0.3f * dramaticDieFxState), null);
            }

            // Large effects appear only from level 2 on.
            if (dramaticDieFxState > 1)
            {
                var random = UnityEngine.Random.insideUnitSphere.normalized;

                var fx = SpriteFx.Pool.Spawn(dramaticDieFxPrefab, actor.body.position + random * UnityEngine.Random.Range(1.25f, 2f), null);
                fx.Direction = BratavexUtility.GetRandomSign();
            }

            // The index is picked from 0 up to the level, so higher levels can reach the shorter
            // waits near the end of the list.
            yield return wfsList.SafeRandomAccess(UnityEngine.Random.Range(0, dramaticDieFxState + 1), ArrayExtensions.ERandomAccessType.Clamp);
        }
    }

    /// <summary>
    /// Adds a light line on every tick: every 0.1875 seconds at level 1 and every 0.09375 seconds
    /// at level 2.
    /// </summary>
    IEnumerator DramaticDieLightLineCoroutine()
    {
        List<WaitForSeconds> wfsList = new()
        {
            new WaitForSeconds(0.1875f),
            new WaitForSeconds(0.09375f),
        };

        while (true)
        {
            CreateLightLine();

            yield return wfsList.SafeRandomAccess(dramaticDieFxState - 1, ArrayExtensions.ERandomAccessType.Clamp);
        }
    }

    [ClientRpc]
    void RpcStartDramaticDieEffect()
    {
        dramaticDieFxCoroutine = StartCoroutine(DramaticDieFxCoroutine());

        // A continuous shake with a very long duration; it lasts until RpcStopDramaticDieEffect
        // deactivates it.
        dramaticDieCameraShake = GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.03125f, 0.03125f), 999999f, 1f);
    }

    /// <summary>
    /// Each part is null-checked and then cleared, so a second call, after a skip or after the
    /// normal end, stops nothing more.
    /// </summary>
    [ClientRpc]
    void RpcStopDramaticDieEffect()
    {
        if (dramaticDieFxCoroutine != null)
        {
            StopCoroutine(dramaticDieFxCoroutine);
            dramaticDieFxCoroutine = null;
        }

        if (dramaticDieLightLineCoroutine != null)
        {
            StopCoroutine(dramaticDieLightLineCoroutine);
            dramaticDieLightLineCoroutine = null;
        }

        if (dramaticDieCameraShake != null)
        {
            dramaticDieCameraShake.Deactivate();
            dramaticDieCameraShake = null;
        }

        DestroyAllLightLine();
    }

    public void CreateLightLine()
    {
        if (!lightLineOrigin)
        {
            return;
        }

        var parent = lightLineOrigin.transform.parent;

        // The clone is placed at the parent's position under the same parent and activated, so it
        // shows even if the origin object is inactive.
        var lightObject = Instantiate(lightLineOrigin, parent.transform.position, Quaternion.identity, parent);
        lightObject.SetActive(true);
        lightLineList.Add(lightObject);
    }

    public void DestroyAllLightLine()
    {
        // Destroys every clone made so far and empties the list for any later sequence.
        foreach (var lightObj in lightLineList)
        {
            Destroy(lightObj);
        }

        lightLineList.Clear();
    }
}
