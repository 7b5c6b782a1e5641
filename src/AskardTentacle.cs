/*
 * Runs a boss-owned tentacle prop that, once activated on the server, either fires bullet volleys
 * on a timer or strikes an enemy that comes within melee range. The server's Update only sets the
 * synced flags meleeState and bulletState. The animator's FSM transitions read those flags to pick
 * the MELEE, BULLET or BULLET_DESTROY state. The public Create and RootDestroy methods spawn the
 * effects, the melee collision and the bullets. Entering melee clears isActivate, so Activate has
 * to be called again before the tentacle acts. ApplyDamage always fails, so damage sent through it
 * does nothing.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class AskardTentacle : BreakableProp
{
    const string HitFxId = "CommonHitFx";

    public UnitAI_BossBasic ownerAI;
    public UnitOverlaySprite unitOverlaySprite;
    /// <summary>
    /// Gates all behaviour in Update. Activate sets it on the server, and entering melee clears it.
    /// </summary>
    private bool isActivate = false;

    #region First Attack
    [Header("First Attack")]
    public MeleeCollision firstAttackCollisionPrefab;
    #endregion

    #region Melee
    [Header("Melee")]
    public MeleeCollision meleeCollisionPrefab;
    
    [SyncVar]
    public bool meleeState = false;

    /// <summary>
    /// The setter marks dirty bit 16; the bullet flag below uses 32.
    /// </summary>
    public bool NetworkmeleeState
    {
        get => meleeState;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref meleeState, 16uL, null);
    }

    #endregion

    #region Bullet
    [Header("Bullet")]
    public GameObject bulletPrefab;
    [SyncVar]
    public bool bulletState = false;

    public bool NetworkbulletState
    {
        get => bulletState;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref bulletState, 32uL, null);
    }

    /// <summary>
    /// Counts how many times bullet state has been entered and is compared with bulletStateLimit in
    /// the transitions.
    /// </summary>
    int bulletStateCounter = 0;
    public int bulletCount = 4;
    public Timer bulletStateTimer = new Timer(3f);
    public int bulletStateLimit = 3;
    #endregion

    #region Animators
    [Header("Animators")]
    public Animator2D_Basic groundAnimator;
    #endregion

    #region Fx Prefabs
    [Header("Fx Prefabs")]
    public GameObject rootOutFxPrefab;
    public GameObject openEyeFxPrefab;
    public GameObject meleeFxPrefab;
    public GameObject explosionFxPrefab;
    #endregion

    Transform target;

    /// <summary>
    /// With bulletStateLimit 3, the first two bullet entries go HOLD→BULLET→HOLD. On the third, the
    /// counter equals 3 and HOLD→BULLET_DESTROY is taken instead. IDLE→HOLD and BULLET→HOLD only
    /// fire at the end of the current animation.
    /// </summary>
    protected override List<FSMTransitionMetadata> GetTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "HOLD", new FSMTransitionCriteria(()=> {
                return true;
            }), activateOnEnd: true),
            new FSMTransitionMetadata("IDLE", "BROKEN", new FSMTransitionCriteria(()=> {
                return IsBroken;
            }), activateOnEnd: false),
            new FSMTransitionMetadata("HOLD", "BROKEN", new FSMTransitionCriteria(()=> {
                return IsBroken;
            }), activateOnEnd: false),
            new FSMTransitionMetadata("HOLD", "MELEE", new FSMTransitionCriteria(()=> {
                return meleeState;
            })),
            new FSMTransitionMetadata("HOLD", "BULLET_DESTROY", new FSMTransitionCriteria(()=> {
                return bulletState && bulletStateCounter == bulletStateLimit;
            })),
            new FSMTransitionMetadata("HOLD", "BULLET", new FSMTransitionCriteria(()=> {
                return bulletState && bulletStateCounter != bulletStateLimit;
            })),
            new FSMTransitionMetadata("BULLET", "HOLD", new FSMTransitionCriteria(()=> {
                return true;
            }), activateOnEnd: true)
        };
    }

    float meleeDamage;
    float rangeDamage;
    public void SetDamage(float melee, float range)
    {
        this.meleeDamage = melee;
        this.rangeDamage = range;
    }

    protected override void Start()
    {
        base.Start();
        groundAnimator.SetTransition(GetTransition());
    }

    protected override void Update()
    {
        if (!isServer)
            return;

        externalForce = Vector3.zero;
        base.Update();
        if (!isActivate)
            return;

        // Nothing below runs until AtdelayTimer.Update returns true.
        if (!AtdelayTimer.Update(Time.deltaTime))
            return;

        // While the owner AI reports decreased life, the bullet flag is kept off and no targeting
        // or melee happens.
        if (ownerAI.IsLifeDecreased)
        {
            NetworkbulletState = false;
            return;
        }

        // While bulletState is set, the bullet timer is not advanced and targeting is skipped. The
        // counter increments only on the frame the state is entered.
        if (bulletState || bulletStateTimer.Update(Time.deltaTime))
        {
            if (!bulletState) //진입 트리거
            {
                ++bulletStateCounter;
                NetworkbulletState = true;
            }
        }
        else
        {
            //새로운 타겟을 찾음
            if (targetSearchTimer.Update(Time.deltaTime))
            {
                SearchTarget();
            }

            //타겟이 있는 경우
            if (target != null)
            {
                Vector3 distanceVec = target.transform.position - transform.position;
                // Within 3 units the tentacle commits to melee. Between 3 and 5 it keeps the
                // target without acting, and beyond 5 it drops the target.
                if (distanceVec.magnitude <= 3f)
                {
                    NetworkmeleeState = true;
                    isActivate = false;
                    return;
                }
                else if (distanceVec.magnitude > 5f) //타겟이 사라짐
                {
                    target = null;
                }
            }
        }
    }

    /// <summary>
    /// Looks at up to five bodies within 4 units, ignoring the owner. It keeps living, targetable,
    /// non-invulnerable UnitAvatars whose relation is Enemy and picks the closest. It replaces the
    /// current target only if that candidate is under 4 units away and nearer. For example, a
    /// current target at 3.5 units is swapped for a candidate at 2.0.
    /// </summary>
    protected void SearchTarget()
    {
        int allocNum = TopdownSpatialHash.CircleCastNonAlloc(transform.position, 4f, cachedSearchHits);

        ERelationBehaviour curRelation = ERelationBehaviour.Friendly;
        UnitAvatar curTarget = null;
        for (int i=0; i<allocNum; ++i)
        {
            if (cachedSearchHits[i].transform == ownerAI.transform)
                continue;

            CombatBehaviour target = cachedSearchHits[i].transform.GetComponent<CombatBehaviour>();
            if (!target)
                continue;

            if ((target as UnitAvatar) is UnitAvatar unitAvatar)
            {
                if (unitAvatar.IsDead || unitAvatar.canBeTarget.IsFalse())
                    continue;

                ERelationBehaviour relationCandi = GetRelation(unitAvatar);
                if (relationCandi != ERelationBehaviour.Enemy)
                    continue;

                if (unitAvatar.IsInvulnerable)
                    continue;

                if (!curTarget)
                {
                    curRelation = relationCandi;
                    curTarget = unitAvatar;
                    continue;
                }

                if(curRelation != ERelationBehaviour.Enemy)
                {
                    curRelation = relationCandi;
                    curTarget = unitAvatar;
                    continue;
                }

                //타겟 중 가장 가까운 대상 찾음
                float curDist = Vector2.Distance(curTarget.transform.position, transform.position);
                float targetDist = Vector2.Distance(unitAvatar.transform.position, transform.position);
                if (targetDist < curDist)
                {
                    curRelation = relationCandi;
                    curTarget = unitAvatar;
                    continue;
                }
            }
        }

        if(curTarget)
        {
            Vector3 distanceVec = curTarget.transform.position - transform.position;
            if(distanceVec.magnitude < 4f)
            {
                if(target != null)
                {
                    Vector3 curVec = target.position - transform.position;
                    if (curVec.magnitude > distanceVec.magnitude)
                        target = curTarget.transform;
                }
                else
                {
                    target = curTarget.transform;
                }
            }
            
        }
        
    }

    private static TopdownRigidbody[] cachedSearchHits = new TopdownRigidbody[5];
    /// <summary>
    /// Returns Neutral for a null target. Otherwise it asks the faction manager, using the owner
    /// avatar's faction and target selector.
    /// </summary>
    public ERelationBehaviour GetRelation(UnitAvatar target)
    {
        if (!target)
            return ERelationBehaviour.Neutral;

        return RuntimeFactionManager.Instance.GetRelationBehaviour(ownerAI.Avatar.faction, target.faction, ownerAI.Avatar.attackableTargetSelector);
    }

    #region impl
    public override EApplyDamageResult ApplyDamage(DamageInstance damage)
    {
        return EApplyDamageResult.Fail_Absolute;
    }

    public void Activate()
    {
        if (!isServer)
            return;

        isActivate = true;
    }

    /// <summary>
    /// The warning is sized from the melee prefab's GetSize(0f) and is created on whichever peer
    /// calls this method.
    /// </summary>
    public void CreateMeleeWarning()
    {
        Vector2 rectSize = meleeCollisionPrefab.GetSize(0f);

        AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(transform.position, rectSize, 0f, 0.4f, 0.5f, (Color)AOEWarningFactory.HostileWarningColor);
    }

    /// <summary>
    /// The camera shake and the effect run on every peer that calls this method. Only the server
    /// spawns the damaging collision.
    /// </summary>
    public void CreateMeleeAttack()
    {
        Vector3 targetPos = transform.position + new Vector3(0f, 0f, 0f);
        GameCamera.Instance.targetTracker.CreateCameraShaking(targetPos, EShakeCameraType.Impact, Vector2.up * 0.1875f, 0.2f, 1f);
        SpriteFx.Pool.Spawn(meleeFxPrefab, transform.position + Vector3.down * 0.0001f);
        if (!isServer)
            return;

        UnitAvatar ownerAvatar = ownerAI.Avatar;
        MeleeCollision.Pool.Spawn(meleeCollisionPrefab.gameObject,
                                    targetPos,
                                    false,
                                    EDamageFromType.DirectAttack,
                                    null,
                                    meleeDamage,
                                    25,
                                    5f,
                                    ownerAvatar,
                                    ownerAvatar.GetHostileFactionLayers(),
                                    0f,
                                    targetPos,
                                    targetPos,
                                    null,
                                    null,
                                    0f,
                                    EDamageElementalType.Physical,
                                    true);
    }

    /// <summary>
    /// Clears the bullet flag, which lets BULLET return to HOLD and allows bulletStateTimer to
    /// start counting again. It fires nothing while the owner's life is decreased.
    /// </summary>
    public void CreateBullet()
    {
        SpriteFx.Pool.Spawn(explosionFxPrefab, transform.position + Vector3.down * 0.0001f);
        NetworkbulletState = false;

        if (!isServer)
            return;

        if (ownerAI.IsLifeDecreased)
            return;

        UnitAvatar ownerAvatar = ownerAI.Avatar;
        // Bullets are spaced evenly and offset by half a step. With bulletCount 4 the step is 90,
        // so shots leave at 45, 135, 225 and 315 degrees.
        float initAngle = 360f / bulletCount * 0.5f;
        for(float angle = 0f; angle < 360f; angle += 360f / (float)bulletCount)
        {
            Vector3 fireVec = BratavexUtility.GetVector3FromAngle(initAngle + angle);
            // The vertical component is squashed to 75%, so spawn points and directions lie on an
            // ellipse one unit out from the centre.
            fireVec.y *= 0.75f;
            Bullet.Pool.Spawn(bulletPrefab,
                                transform.position + fireVec * 1f,
                                false,
                                EDamageFromType.DirectAttack,
                                null,
                                rangeDamage,
                                25,
                                5f,
                                ownerAvatar,
                                ownerAvatar.GetHostileFactionLayers(),
                                0.3f,
                                transform.position,
                                transform.position + fireVec,
                                null,
                                null,
                                0f,
                                EDamageElementalType.Physical,
                                true);
        }
    }

    /// <summary>
    /// Only the server removes the networked object.
    /// </summary>
    public void RootDestroy()
    {
        if (!isServer)
            return;

        NetworkServer.Destroy(gameObject);
    }

    public void CreateRootOutFx()
    {
        SpriteFx.Pool.Spawn(rootOutFxPrefab, transform.position + Vector3.down * 0.0001f);
    }

    public void CreateRootOpenEyeFx()
    {
        SpriteFx.Pool.Spawn(openEyeFxPrefab, transform.position + Vector3.down * 0.0001f);
    }
    #endregion

    /// <summary>
    /// AtdelayTimer delays actions after the tentacle becomes active. targetSearchTimer spaces
    /// calls to SearchTarget 1.5 seconds apart.
    /// </summary>
    public Timer AtdelayTimer = new Timer(0.5f, false, false);
    public Timer targetSearchTimer = new Timer(1.5f);

}
