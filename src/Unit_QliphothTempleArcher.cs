/*
 * Drives an archer enemy's fan-shaped volley: the server runs a two-phase bow attack, and every
 * instance animates the bow from the synced phase. StartAttack sets phase 1, slows aiming and
 * shows an arc warning. When the pull timer finishes, Update builds and shuffles the spread angles
 * and moves to phase 2. Phase 2 spawns one bullet per fire interval until bulletRound have left,
 * then StopAttack returns to phase 0. Update also aims the shoulder weapon and keeps the warning
 * arc on the current aim each frame, and CancelCurrentAction tears down the warning and resets all
 * attack state.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class Unit_QliphothTempleArcher : UnitAvatar
{
    [Header("TempleArcher")]
    [SyncVar]
    public int bowAttackPhase;

    /// <summary>
    /// Seconds left before aim tracking freezes during the draw; when it counts down past zero in
    /// phase 1, steeringSpeed drops to 0 so the volley keeps the last aimed direction. Zero means
    /// no countdown is running.
    /// </summary>
    public float targetTrackingStopTime;

    public WeaponShoulder weaponShoulder;

    // ARCH 경고 도형 인스턴스를 가리켜 정지 상태의 경고도형을 관리하는 인스턴스
    private UI_AOEWarning_Arc warningInstance;

    // 원거리 공격 애니메이션
    private Timer bowPullingTimer = new();

    [Header("Bow Animation")]
    // 활의 스프라이트와 추적용 스프라이트 마스크
    public SpriteRenderer bowSpriteRenderer;
    public SpriteRenderer bowStencilSpriteRenderer;

    /// <summary>
    /// Frame sets for drawing (played once), holding (looped) and releasing (looped) the bow; each
    /// frame is drawn to both the bow renderer and its stencil renderer.
    /// </summary>
    public Sprite[] pullTriggerSprite = new Sprite[0];
    public Sprite[] pullLoopSprite = new Sprite[0];
    public Sprite[] pullReleaseSprite = new Sprite[0];
    /// <summary>
    /// Per-frame durations for the three bow animations; the defaults advance a frame every 0.05 s.
    /// </summary>
    public Timer pullTriggerAnimationTimer = new(0.05f);
    public Timer pullLoopAnimationTimer = new(0.05f);
    public Timer pullReleaseAnimationTimer = new(0.05f);

    private int pullTriggerSpriteIndex;
    private int pullLoopSpriteIndex;
    private int pullReleaseSpriteIndex;

    [Header("Bullet")]
    public Transform bulletCreatePoint;
    public GameObject bulletPrefab;
    /// <summary>
    /// Total width in degrees of the fan; bullets are spaced evenly across it, centered on the aim
    /// direction.
    /// </summary>
    public float bulletSpreadAngle = 30f;
    public int bulletRound = 7;
    public Timer bulletFireInterval = new(0.1f);
    public EventReference bulletFireSoundEvent;

    /// <summary>
    /// Firing angles for the current volley, filled when the draw ends and consumed by index
    /// currentBulletCount in phase 2.
    /// </summary>
    private List<float> angles = new List<float>();

    /// <summary>
    /// Guards the fire sound so it plays once per pair of release frames rather than on every
    /// Update.
    /// </summary>
    private bool bulletFireSoundPlayed;

    /// <summary>
    /// Bullets already fired in this volley; StopAttack resets it to 0.
    /// </summary>
    private int currentBulletCount;

    public bool IsAttacking => bowAttackPhase > 0;

    public override void OnStartClient()
    {
        base.OnStartClient();

        weaponShoulder.SetPosition(new Vector3(0.25f, 0.2625f));
    }

    protected override void Update()
    {
        base.Update();

        // Vector from the muzzle to the aim point, shared this frame by the shoulder aim, the
        // volley angles and the warning arc.
        var lvOffset = (Vector3)CurrentLookingPosition - bulletCreatePoint.position;

        if (!IsDead)
        {
            // True when the aim point is higher than the unit; the value is passed to Aim.
            var lbIsOverLookingPosition = CurrentLookingPosition.y > transform.position.y;

            weaponShoulder.aimedPosition = CurrentLookingPosition;
            weaponShoulder.transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(lvOffset));
            weaponShoulder.Aim(lbIsOverLookingPosition);
        }

        // 서버 관련 코드
        if (isServer && bowAttackPhase > 0)
        {
            // Only the server advances the attack; clients follow bowAttackPhase through the
            // SyncVar.
            switch (bowAttackPhase)
            {
                case 1:
                    // 발사대기중
                    if (bowPullingTimer.Update(Time.deltaTime))
                    {
                        // Spreads bulletRound angles evenly from one edge of the fan to the other.
                        // Example: aim 90°, spread 30 and round 7 give a step of 30/6 = 5, so the
                        // angles are 75, 80, ... 105.
                        var lvFirstBulletAngle = BratavexUtility.GetAngle(lvOffset) - (bulletSpreadAngle * 0.5f);

                        angles.Clear();
                        for (var lnI = 0; lnI < bulletRound; lnI++)
                        {
                            angles.Add(lvFirstBulletAngle);

                            lvFirstBulletAngle += (bulletSpreadAngle / (bulletRound - 1));
                        }

                        // Shuffling makes the volley fire its fixed fan in random order rather
                        // than sweeping from edge to edge.
                        angles.Shuffle();

                        bowAttackPhase = 2;
                    }

                    // 추적중단 시간이 0을 넘어가면 (추적중일때)
                    if (targetTrackingStopTime > Mathf.Epsilon)
                    {
                        // Example: a 1.0 s draw sets this to 0.75, so the aim follows the target
                        // at steeringSpeed 0.15 for 0.75 s and stays fixed for the last 0.25 s.
                        targetTrackingStopTime -= Time.deltaTime;

                        // 일정 시간이 넘어가면 추적 중단
                        if (targetTrackingStopTime <= Mathf.Epsilon)
                        {
                            steeringSpeed = 0;
                            targetTrackingStopTime = 0;
                        }
                    }
                    break;
                case 2:
                    // 발사 애니메이션 프레임을 진행
                    if (bulletFireInterval.Update(Time.deltaTime))
                    {
                        // currentBulletCount stays below bulletRound here because StopAttack
                        // resets the phase as soon as the count reaches it.
                        var lvAngle = angles[currentBulletCount];
                        var lvDirection = BratavexUtility.GetVector2FromAngle(lvAngle);
                        var lvbCreatePoint = bulletCreatePoint.position;

                        // The bullet travels from the muzzle toward a point 5 units along this
                        // angle.
                        Bullet.Pool.Spawn(bulletPrefab, lvbCreatePoint, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 10, 1, this, GetHostileFactionLayers(), 0, lvbCreatePoint, lvbCreatePoint + (Vector3)lvDirection * 5);

                        currentBulletCount++;

                        if (currentBulletCount >= bulletRound)
                        {
                            StopAttack();
                        }
                    }
                    break;
            }
        }

        // Runs on server and clients alike to pick bow sprites from the synced phase.
        switch (bowAttackPhase)
        {
            case 0:
                // Idle shows the first draw frame and rewinds all three animations, so the next
                // draw starts from the beginning.
                bowSpriteRenderer.sprite = pullTriggerSprite[0];
                bowStencilSpriteRenderer.sprite = pullTriggerSprite[0];
                pullTriggerSpriteIndex = 0;
                pullLoopSpriteIndex = 0;
                pullReleaseSpriteIndex = 0;
                break;
            case 1:
                // 시위 재기 애니메이션을 진행시킴
                if (pullTriggerSpriteIndex < pullTriggerSprite.Length - 1)
                {
                    if (pullTriggerAnimationTimer.Update(Time.deltaTime))
                    {
                        pullTriggerSpriteIndex++;
                    }
                    bowSpriteRenderer.sprite = pullTriggerSprite[pullTriggerSpriteIndex];
                    bowStencilSpriteRenderer.sprite = pullTriggerSprite[pullTriggerSpriteIndex];
                }
                // 시위 루프를 진행
                else
                {
                    if (pullLoopAnimationTimer.Update(Time.deltaTime))
                    {
                        pullLoopSpriteIndex++;
                        // Wrapping makes the hold animation loop until the phase changes.
                        pullLoopSpriteIndex %= pullLoopSprite.Length;
                    }
                    bowSpriteRenderer.sprite = pullLoopSprite[pullLoopSpriteIndex];
                    bowStencilSpriteRenderer.sprite = pullLoopSprite[pullLoopSpriteIndex];
                }
                break;
            case 2:
                // Plays the fire sound at most once until the flag is cleared below.
                if (!bulletFireSoundPlayed)
                {
                    bulletFireSoundPlayed = true;

                    if (!bulletFireSoundEvent.IsNull)
                    {
                        RuntimeManager.PlayOneShot(bulletFireSoundEvent, transform.position);
                    }
                }

                // 시위 발사 애니메이션을 진행시킴
                if (pullReleaseAnimationTimer.Update(Time.deltaTime))
                {
                    pullReleaseSpriteIndex++;
                    // Clearing the flag on every even frame replays the sound; with the default
                    // 0.05 s frames that happens every 0.1 s, the same as the default fire
                    // interval.
                    if (pullReleaseSpriteIndex % 2 == 0)
                    {
                        bulletFireSoundPlayed = false;
                    }
                    pullReleaseSpriteIndex %= pullReleaseSprite.Length;
                }
                bowSpriteRenderer.sprite = pullReleaseSprite[pullReleaseSpriteIndex];
                bowStencilSpriteRenderer.sprite = pullReleaseSprite[pullReleaseSpriteIndex];
                break;
        }

        // 경고 도형 인스턴스가 존재하는데
        if (warningInstance)
        {
            // 경고 도형 인스턴스가 소멸되지 않았다면 경고도형 인스턴스가 공격 방향을 추적하게 만듦
            if (warningInstance.IsSpawned)
            {
                warningInstance.transform.position = bulletCreatePoint.position;
                warningInstance.transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(lvOffset));
            }
            else
            {
                // The arc was despawned elsewhere; dropping the reference stops further updates to
                // it.
                warningInstance = null;
            }
        }
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var lvDefault = base.SetAnimationTransition();

        // Switches between the IDLE and MOVE animation states as IsAvailableMoveByInput changes.
        lvDefault.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        lvDefault.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        return lvDefault;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // 경고 도형이 생성되어있었다면 경고 도형을 소멸시킴
        if (warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null;
        }

        // Restores full steering speed in case the draw had slowed or frozen it.
        steeringSpeed = 1;
        targetTrackingStopTime = 0;

        StopAttack();
    }

    public void StartAttack(float expectedReleaseTriggerTime)
    {
        // Enters the draw phase; Update on the server ends it when bowPullingTimer completes.
        bowAttackPhase = 1;
        attackPhase = EMonsterAttackPhase.Ready;

        steeringSpeed = 0.15f;  // 시위 재는 동안은 조준 천천히 이동

        // The release time becomes the pull timer's length, and SetTimer(0f) is called before
        // phase 1 begins updating the timer.
        bowPullingTimer.time = expectedReleaseTriggerTime;
        bowPullingTimer.SetTimer(0f);

        // 시위를 쏘기 직전까지만 타겟을 추적하도록 초기화
        targetTrackingStopTime = expectedReleaseTriggerTime - 0.25f;

        RpcCreateAttackWarning(expectedReleaseTriggerTime);
    }

    public void RpcCreateAttackWarning(float expectedReleaseTriggerTime)
    {
        // 경고 도형이 생성되어있었다면 경고 도형을 소멸시킴
        if (warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null;
        }

        // The arc is shown when no CombatManager exists or when it reports warnings as visible for
        // this unit.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            var lvDistance = (Vector3)CurrentLookingPosition - bulletCreatePoint.position;
            // The arc starts at the muzzle, points 5 units along the aim (the same distance used
            // for bullet targets), is as wide as the volley spread and receives the release time.
            warningInstance = AOEWarningFactory.CreateAoe_Arc(bulletCreatePoint.position, bulletCreatePoint.position + lvDistance.normalized * 5, bulletSpreadAngle, AOEWarningFactory.HostileWarningColor, expectedReleaseTriggerTime);
        }
    }

    /// <summary>
    /// Returns every attack field to its idle value so the next StartAttack begins a fresh volley;
    /// the warning arc and the fire-sound flag are left as they are.
    /// </summary>
    public void StopAttack()
    {
        bowAttackPhase = 0;
        attackPhase = EMonsterAttackPhase.None;
        steeringSpeed = 1;
        currentBulletCount = 0;
        angles.Clear();
        targetTrackingStopTime = 0;
        pullTriggerSpriteIndex = 0;
        pullLoopSpriteIndex = 0;
        pullReleaseSpriteIndex = 0;
    }
}
