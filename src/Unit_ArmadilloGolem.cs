/*
 * The server drives this boss's attack patterns. Each public pattern method checks isServer and
 * the matching busy state, then stores its coroutine handle, and the coroutine clears that handle
 * when it finishes; HandState and HeadState read these handles and states. Hand patterns steer the
 * two hand units through SetMove and their stomp and laser calls, then send both back to the
 * positions captured in Start. Head patterns fire pooled bullets, and missiles run as independent
 * parallel coroutines. Damage and state changes happen on the server, while launch flashes,
 * warnings, explosions and sound reach clients through ClientRpc. CancelCurrentAction stops hand
 * and head work and resets the synced head state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FMODUnity;
using Mirror;
using UnityEngine;

/// <summary>
/// The Mad Armadillo's golem body. It fights with two separate hands (Unit_ArmadilloGolem_Hand:
/// stomps, lasers, shockwave smashes), a head that fires bullets, and missile barrages. Its AI
/// starts a hand or head pattern only while both HeadState and HandState are IDLE.
/// </summary>
public class Unit_ArmadilloGolem : UnitAvatar
{
    /// <summary>
    /// This coarse busy flag is derived either from the finer head state or from whether a hand
    /// coroutine handle is present.
    /// </summary>
    public enum AttackState
    {
        IDLE,
        ATTACKING,
    }

    public enum EHeadState
    {
        Idle,
        SpreadBullet,
        Subshot,
    }

    [Header("Hands")]
    public Unit_ArmadilloGolem_Hand leftHand;
    public Unit_ArmadilloGolem_Hand rightHand;

    [Header("Stomp")]
    public float stompFollowTime = 0.75f;
    public float stompWarningTime = 0.5f;
    public float stompInterval = 0.35f;

    [Header("Shockwave Smash")]
    public float shockwaveFollowTime = 1f;
    public float shockwaveMoveMultiplier = 1.5f;

    [Header("Laser")]
    public float laserReadyTime = 1f;
    public float laserSweepTime = 2.5f;

    [Header("Head")]
    public Transform headFirePoint;
    public float fireHeight = 1.5f;
    public GameObject spreadBulletPrefab;
    public int spreadBulletWaves = 3;
    public int spreadBulletCount = 9;
    public float spreadBulletAngle = 120f;
    public float spreadBulletInterval = 0.5f;
    public GameObject subshotBulletPrefab;
    public int subshotCount = 5;
    public float subshotInterval = 0.3f;

    [Header("Missile")]
    public float missileExplosionRadius = 0.75f;
    public float missileDamageRatio = 1f;
    public GameObject missileExplosionFxPrefab;
    public GameObject missileLaunchFxPrefab;
    public EventReference missileStartSound;

    /// <summary>
    /// This field is synced to clients, and every write in this class goes through
    /// NetworkheadState.
    /// </summary>
    [SyncVar]
    public EHeadState headState = EHeadState.Idle;

    public EHeadState NetworkheadState
    {
        get => headState;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref headState, 70368744177664uL, null);
    }

    public AttackState HeadState => headState == EHeadState.Idle ? AttackState.IDLE : AttackState.ATTACKING;
    /// <summary>
    /// A non-null handle is the only signal that the hands are busy. Every hand coroutine therefore
    /// nulls it on finishing, and CancelCurrentAction nulls it when it stops one.
    /// </summary>
    public AttackState HandState => handPatternCoroutine != null ? AttackState.ATTACKING : AttackState.IDLE;

    private Coroutine handPatternCoroutine;
    private Coroutine headPatternCoroutine;
    private readonly List<Coroutine> missileCoroutines = new List<Coroutine>();

    private Vector3 leftHandHome;
    private Vector3 rightHandHome;

    /// <summary>
    /// A zero width, as in a default Rect, means the area is unset. The laser area is then not
    /// clamped, and no launch flashes are spawned.
    /// </summary>
    private Rect laserPatternArea;
    private Rect missileFxZone;
    private int missileZoneDir;

    /// <summary>
    /// This static buffer is shared by every instance, so at most 16 colliders are considered per
    /// explosion.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[16];

    protected override void Start()
    {
        base.Start();

        // Where the hands rest between patterns.
        if (leftHand)
        {
            leftHandHome = leftHand.transform.position;
        }

        if (rightHand)
        {
            rightHandHome = rightHand.transform.position;
        }
    }

    #region Area

    /// <summary>
    /// The lasers sweep within this area; hands are kept inside it during the laser pattern.
    /// </summary>
    public void SetLaserPatternArea(float left, float right, float bottom, float top)
    {
        laserPatternArea = Rect.MinMaxRect(left, bottom, right, top);
    }

    /// <summary>
    /// The zone the barrage launch flashes appear along.
    /// </summary>
    public void SetMissileFxZone(Vector2 bottomLeft, Vector2 topRight)
    {
        missileFxZone = Rect.MinMaxRect(bottomLeft.x, bottomLeft.y, topRight.x, topRight.y);
    }

    /// <summary>
    /// 0: the next barrage is launched from the left of the zone, 1: from the right.
    /// </summary>
    public void SetMissileZoneDir(int dir)
    {
        missileZoneDir = dir;
    }

    #endregion

    #region Hand Patterns

    /// <summary>
    /// The hands take turns stomping on the target, count times in all.
    /// </summary>
    public void HandPattern_Stomp(int count, Transform target)
    {
        if (!CanStartHandPattern())
        {
            return;
        }

        handPatternCoroutine = StartCoroutine(StompCoroutine(count, target));
    }

    private IEnumerator StompCoroutine(int count, Transform target)
    {
        // Even values of i use the left hand and odd values the right, so count 5 gives L, R, L,
        // R, L. A missing hand skips its turn without waiting, which lowers the total number of
        // stomps.
        for (int i = 0; i < count; i++)
        {
            Unit_ArmadilloGolem_Hand hand = i % 2 == 0 ? leftHand : rightHand;
            if (!hand)
            {
                continue;
            }

            // Each stomp follows the target for stompFollowTime, warns for stompWarningTime,
            // slams, then waits stompInterval. With the defaults that is 0.75 + 0.5 + 0.35 = 1.6 s
            // per stomp.
            hand.StompUp(target);
            yield return new WaitForSeconds(stompFollowTime);

            hand.ShowStompWarning(stompWarningTime);
            yield return new WaitForSeconds(stompWarningTime);

            hand.StompDown(null);
            yield return new WaitForSeconds(stompInterval);
        }

        // The handle is cleared only after the hands have returned, so no new hand pattern can
        // start during the return.
        yield return ReturnHandsHome();
        handPatternCoroutine = null;
    }

    /// <summary>
    /// One hand rises over the target and smashes down, sending a ring of shockwaves out.
    /// </summary>
    public void HandPattern_ShockwaveSmash(Transform target)
    {
        if (!CanStartHandPattern())
        {
            return;
        }

        handPatternCoroutine = StartCoroutine(ShockwaveSmashCoroutine(target));
    }

    private IEnumerator ShockwaveSmashCoroutine(Transform target)
    {
        // The integer Random.Range excludes its upper bound, so this picks 0 or 1 evenly. If the
        // chosen hand is missing the other is used; with neither, the pattern only waits out the
        // return home.
        Unit_ArmadilloGolem_Hand hand = Random.Range(0, 2) == 0 ? leftHand : rightHand;
        if (!hand)
        {
            hand = leftHand ? leftHand : rightHand;
        }

        if (hand)
        {
            hand.StompUp(target, shockwaveMoveMultiplier);
            yield return new WaitForSeconds(shockwaveFollowTime);

            hand.ShowStompWarning(stompWarningTime);
            yield return new WaitForSeconds(stompWarningTime);

            // The lambda captures this local copy, and FireShockwave runs when StompDown invokes
            // the callback.
            Unit_ArmadilloGolem_Hand smashingHand = hand;
            hand.StompDown(() => smashingHand.FireShockwave());
            yield return new WaitForSeconds(stompInterval);
        }

        yield return ReturnHandsHome();
        handPatternCoroutine = null;
    }

    /// <summary>
    /// The hands take the two sides of the area and sweep their lasers across it from top to
    /// bottom; the left hand fires rightward, the right hand leftward.
    /// </summary>
    public void HandPattern_Laser(float left, float right, float bottom, float top)
    {
        if (!CanStartHandPattern())
        {
            return;
        }

        // The requested area is intersected with the arena area. For example, a request of 0..10
        // by 0..8 inside an arena of 2..12 by 1..6 becomes 2..10 by 1..6.
        Rect area = Rect.MinMaxRect(left, bottom, right, top);
        if (laserPatternArea.width > 0f)
        {
            // The pattern stays inside the area set for the arena.
            area = Rect.MinMaxRect(Mathf.Max(area.xMin, laserPatternArea.xMin), Mathf.Max(area.yMin, laserPatternArea.yMin),
                Mathf.Min(area.xMax, laserPatternArea.xMax), Mathf.Min(area.yMax, laserPatternArea.yMax));
        }

        handPatternCoroutine = StartCoroutine(LaserCoroutine(area));
    }

    private IEnumerator LaserCoroutine(Rect area)
    {
        // The hands start at the two top corners, and a fixed 0.5 s wait follows the move before
        // the lasers ready.
        MoveHand(leftHand, new Vector3(area.xMin, area.yMax));
        MoveHand(rightHand, new Vector3(area.xMax, area.yMax));

        yield return new WaitForSeconds(0.5f);

        if (leftHand) leftHand.LaserReady();
        if (rightHand) rightHand.LaserReady();

        yield return new WaitForSeconds(laserReadyTime);

        if (leftHand) { leftHand.LaserFire(); leftHand.FireLaserAnimation(); }
        if (rightHand) { rightHand.LaserFire(); rightHand.FireLaserAnimation(); }

        float elapsed = 0f;
        while (elapsed < laserSweepTime)
        {
            elapsed += Time.deltaTime;
            // The hands descend linearly from top to bottom. With laserSweepTime 2.5, after 1.25 s
            // they are at mid-height. The ratio can pass 1 on the last frame, but Mathf.Lerp
            // clamps it, so the hands end exactly at yMin.
            float y = Mathf.Lerp(area.yMax, area.yMin, elapsed / laserSweepTime);
            MoveHand(leftHand, new Vector3(area.xMin, y));
            MoveHand(rightHand, new Vector3(area.xMax, y));
            yield return null;
        }

        if (leftHand) { leftHand.LaserEnd(); leftHand.EndLaserAnimation(); }
        if (rightHand) { rightHand.LaserEnd(); rightHand.EndLaserAnimation(); }

        yield return ReturnHandsHome();
        handPatternCoroutine = null;
    }

    private bool CanStartHandPattern()
    {
        // Patterns run only on the server and only one hand pattern at a time; a call made while
        // busy is dropped, not queued.
        return isServer && handPatternCoroutine == null;
    }

    private void MoveHand(Unit_ArmadilloGolem_Hand hand, Vector3 position)
    {
        if (hand)
        {
            hand.SetMove(position);
        }
    }

    private IEnumerator ReturnHandsHome()
    {
        MoveHand(leftHand, leftHandHome);
        MoveHand(rightHand, rightHandHome);

        yield return new WaitForSeconds(0.5f);
    }

    #endregion

    #region Head Patterns

    /// <summary>
    /// Fans of bullets from the head, spread downward over the arena.
    /// </summary>
    public void HeadPattern_SpreadBullet()
    {
        // Head patterns run independently of hand patterns. The state is set before the coroutine
        // starts so HeadState reads ATTACKING at once.
        if (!isServer || headState != EHeadState.Idle)
        {
            return;
        }

        NetworkheadState = EHeadState.SpreadBullet;
        headPatternCoroutine = StartCoroutine(SpreadBulletCoroutine());
    }

    private IEnumerator SpreadBulletCoroutine()
    {
        for (int wave = 0; wave < spreadBulletWaves; wave++)
        {
            // Every other wave is shifted half a step to close the gaps of the one before.
            float step = spreadBulletCount > 1 ? spreadBulletAngle / (spreadBulletCount - 1) : 0f;
            float first = 270f - spreadBulletAngle * 0.5f + (wave % 2 == 1 ? step * 0.5f : 0f);

            for (int i = 0; i < spreadBulletCount; i++)
            {
                FireHeadBullet(spreadBulletPrefab, first + step * i);
            }

            yield return new WaitForSeconds(spreadBulletInterval);
        }

        NetworkheadState = EHeadState.Idle;
        headPatternCoroutine = null;
    }

    /// <summary>
    /// Aimed shots from the head at the target, alongside a hand pattern.
    /// </summary>
    public void HeadPattern_Subshot(Transform target)
    {
        if (!isServer || headState != EHeadState.Idle)
        {
            return;
        }

        NetworkheadState = EHeadState.Subshot;
        headPatternCoroutine = StartCoroutine(SubshotCoroutine(target));
    }

    private IEnumerator SubshotCoroutine(Transform target)
    {
        for (int i = 0; i < subshotCount; i++)
        {
            // A missing target skips the shot but still waits, so the pattern always lasts
            // subshotCount × subshotInterval, which is 1.5 s by default.
            if (target)
            {
                Vector3 start = headFirePoint ? headFirePoint.position : transform.position;
                FireHeadBullet(subshotBulletPrefab, BratavexUtility.GetAngleFromVector(target.position - start));
            }

            yield return new WaitForSeconds(subshotInterval);
        }

        NetworkheadState = EHeadState.Idle;
        headPatternCoroutine = null;
    }

    private void FireHeadBullet(GameObject prefab, float angle)
    {
        // A missing prefab or pool silently skips the shot.
        if (!prefab || Bullet.Pool == null)
        {
            return;
        }

        Vector3 start = headFirePoint ? headFirePoint.position : transform.position;
        Bullet.Pool.Spawn(prefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
            RequestStandardDamage(), 1, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
            fireHeight, start, start + BratavexUtility.GetVector3FromAngle(angle));
    }

    #endregion

    #region Missile

    /// <summary>
    /// This entry point is server-only. Clients play the sound through the ClientRpc, which does
    /// nothing when no event reference is set.
    /// </summary>
    public void PlayMissileStartSound()
    {
        if (isServer)
        {
            RpcPlayMissileStartSound();
        }
    }

    [ClientRpc]
    private void RpcPlayMissileStartSound()
    {
        if (!missileStartSound.IsNull)
        {
            RuntimeManager.PlayOneShot(missileStartSound, transform.position);
        }
    }

    /// <summary>
    /// One missile of a barrage: its warning shows after warningDelay for warningTime, and it
    /// lands on position impactTime seconds from now.
    /// </summary>
    public void LaunchMissile(Vector2 position, float impactTime, float warningDelay, float warningTime)
    {
        if (!isServer)
        {
            return;
        }

        // Finished or stopped handles are pruned before the new one is added.
        missileCoroutines.RemoveAll(c => c == null);
        missileCoroutines.Add(StartCoroutine(MissileCoroutine(position, impactTime, warningDelay, warningTime)));
    }

    private IEnumerator MissileCoroutine(Vector2 position, float impactTime, float warningDelay, float warningTime)
    {
        // The flash is sent at launch, and the warning follows after warningDelay. Impact comes
        // impactTime after launch in total. Example: impactTime 2 with warningDelay 0.5 shows the
        // warning at 0.5 s and explodes 1.5 s later, at 2 s. A negative delay counts as 0.
        RpcCreateMissileLaunchFx(position);

        if (warningDelay > 0f)
        {
            yield return new WaitForSeconds(warningDelay);
        }

        RpcCreateMissileWarning(position, warningTime);

        float remaining = impactTime - Mathf.Max(0f, warningDelay);
        if (remaining > 0f)
        {
            yield return new WaitForSeconds(remaining);
        }

        RpcCreateMissileExplosion(position);

        // struck makes each combat behaviour take damage once even when several of its hitbox
        // colliders lie in range. The golem and its hands are excluded.
        HashSet<CombatBehaviour> struck = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(position, missileExplosionRadius, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = hits[i].GetComponent<Hitbox>();
            CombatBehaviour target = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            if (target && target != this && target != leftHand && target != rightHand && struck.Add(target))
            {
                Vector2 dir = ((Vector2)target.transform.position - position).normalized;
                // The damage is the standard damage scaled by missileDamageRatio, the hit point is
                // the collider's closest point to the blast centre, and dir points from the centre
                // toward the target.
                DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hits[i].ClosestPoint(position),
                    GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * missileDamageRatio,
                    EDamageType.Projectile, EDamageFromType.DirectAttack, dir, 2, 2f);
                target.ApplyDamage(damage);
            }
        }
    }

    /// <summary>
    /// The launch flash rises from the side of the missile zone the barrage comes from, level with
    /// the missile's target.
    /// </summary>
    [ClientRpc]
    private void RpcCreateMissileLaunchFx(Vector2 position)
    {
        if (!missileLaunchFxPrefab || SpriteFx.Pool == null || missileFxZone.width <= 0f)
        {
            return;
        }

        // missileZoneDir 0 picks the zone's left edge and any other value the right. The height
        // follows the target, clamped into the zone.
        float x = missileZoneDir == 0 ? missileFxZone.xMin : missileFxZone.xMax;
        float y = Mathf.Clamp(position.y, missileFxZone.yMin, missileFxZone.yMax);
        SpriteFx.Pool.Spawn(missileLaunchFxPrefab, new Vector3(x, y), null);
    }

    [ClientRpc]
    private void RpcCreateMissileWarning(Vector2 position, float time)
    {
        // The warning is drawn when there is no CombatManager or when that manager allows warnings
        // for this unit.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_Circle(position, position, AOEWarningFactory.HostileWarningColor, missileExplosionRadius, time);
        }
    }

    [ClientRpc]
    private void RpcCreateMissileExplosion(Vector2 position)
    {
        if (missileExplosionFxPrefab && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(missileExplosionFxPrefab, position, null);
        }
    }

    #endregion

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // Stopping a coroutine skips its own cleanup, so the handles and head state are reset here
        // and the hands' Cancel handles their side. The hands are not sent home, and missiles
        // already launched keep running.
        if (handPatternCoroutine != null)
        {
            StopCoroutine(handPatternCoroutine);
            handPatternCoroutine = null;
        }

        if (headPatternCoroutine != null)
        {
            StopCoroutine(headPatternCoroutine);
            headPatternCoroutine = null;
        }

        if (headState != EHeadState.Idle)
        {
            NetworkheadState = EHeadState.Idle;
        }

        if (leftHand) leftHand.Cancel();
        if (rightHand) rightHand.Cancel();
    }
}
