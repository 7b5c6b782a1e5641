/*
 * Base class for networked bullet movement. Initialize caches the bullet and its TopdownRigidbody,
 * and SetMotionData resets state for each shot. Move is the per-tick entry: it applies delayed
 * gravity and the destroy rules for lifetime, grounding and pit falls, then hands off to the
 * subclass's OnMove. Movement is gated by a synced counter, so subclasses call CanMove = true
 * after SetMotionData has zeroed it.
 */
using System;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

[DisallowMultipleComponent]
public class BulletMoveModule : NetworkBehaviour
{
    public Bullet Bullet { get; private set; }

    public Vector3 BeginPosition { get; protected set; }
    public Vector3 EndPosition { get; protected set; }
    public Vector3 CurMovingDirection { get; protected set; }

    public virtual EShapeOfAttack ShapeOfAttack { get { return EShapeOfAttack.Directional; } }

    /// <summary>
    /// 0 보다 크면 Move 가 활성화. 서로 다른 루틴에서 Move를 여러 번 켰다가 끄는 경우를 대비. 여러 곳에서 호출하는 경우 방어하기 위해 값 감소를 별도의 타이머에서 하는 게 안 전할 듯.
    /// </summary>
    [SyncVar(hook = nameof(OnCanMoveCountChanged))]
    public int canMoveCount;

    public int NetworkcanMoveCount
    {
        get => canMoveCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref canMoveCount, 1uL, OnCanMoveCountChanged);
    }

    [Header("Destroy On Time")]
    public Timer destroyTimer = new Timer(3);
    public bool destroyOnTime;

    public float destroyTimerError;

    private float defaultDestroyTime;

    [Header("Destroy On Grounded")]
    public bool destroyOnGrounded;

    [Header("Destroy On PitFalling")]
    public bool destroyOnPitFalling;

    [Header("Delayed Falling")]
    public bool isFallingWithDelay;

    public Timer fallingDelayTimer = new Timer(1f);
    public float fallingGravityScale = 1f;
    private bool delayFallingEnabled;

    public TopdownRigidbody TopdownRigidbody { get; private set; }

    public bool CanMove
    {
        // Moving needs a positive count and, when a rigidbody exists, that it is not falling into
        // a pit.
        get { return canMoveCount > 0 && (TopdownRigidbody == null || TopdownRigidbody.IsPitFalling == false); }
        // Each true adds one and each false subtracts one, so two routines that each enable and
        // later disable leave the count where it began.
        set { NetworkcanMoveCount = canMoveCount + (value ? 1 : -1); }
    }

    public virtual void OnSpawnFinalized()
    {

    }

    public int Move(RaycastHit2D[] hits)
    {
        // Gravity stays off until fallingDelayTimer fires once; then fallingGravityScale is
        // applied and this check stops for the shot.
        if (isFallingWithDelay && delayFallingEnabled == false)
        {
            if (fallingDelayTimer.Update(Time.deltaTime))
            {
                delayFallingEnabled = true;
                TopdownRigidbody.SetGravityScale(fallingGravityScale);
            }
        }

        if (destroyOnGrounded == false && destroyOnPitFalling && TopdownRigidbody.IsPitFalling == true)
        {
            Bullet.DestroySelf();
        }

        // Without destroyOnGrounded, the lifetime timer runs from the start. With it, the timer
        // counts only while grounded, or landing destroys at once when destroyOnTime is off.
        if (destroyOnGrounded == false && destroyOnTime)
        {
            if (destroyTimer.Update(Time.deltaTime))
            {
                Bullet.DestroySelf();
            }
        }
        else if (destroyOnGrounded)
        {
            if (destroyOnPitFalling && TopdownRigidbody.IsPitFalling == true)
            {
                Bullet.DestroySelf();
            }
            if (TopdownRigidbody.IsGrounded)
            {
                if (destroyOnTime)
                {
                    if (destroyTimer.Update(Time.deltaTime))
                    {
                        Bullet.DestroySelf();
                    }
                }
                else
                {
                    Bullet.DestroySelf();
                }
            }
        }
        return OnMove(hits);
    }
    public virtual int OnMove(RaycastHit2D[] hits)
    {
        return 0;
    }

    public virtual void ClientMove()
    {

    }
    public virtual void Initialize(Bullet bullet)
    {
        Bullet = bullet;
        TopdownRigidbody = bullet.GetComponent<TopdownRigidbody>();

        // Options that need a rigidbody are switched off here, so Move can use TopdownRigidbody
        // without null checks.
        if (destroyOnGrounded && !TopdownRigidbody)
        {
            Debug.LogError($"destroyOnGrounded가 켜져있으나, TopdownRigidbody가 존재하지 않음 {transform}");
            destroyOnGrounded = false;
        }

        if (destroyOnPitFalling && !TopdownRigidbody)
        {
            Debug.LogError($"destroyOnPitFalling가 켜져있으나, TopdownRigidbody가 존재하지 않음 {transform}");
            destroyOnPitFalling = false;
        }

        if (isFallingWithDelay && !TopdownRigidbody)
        {
            Debug.LogError($"isFallingWithDelay가 켜져있으나, TopdownRigidbody가 존재하지 않음 : {transform}");
            isFallingWithDelay = false;
        }

        // Kept so each shot's jitter starts from the configured time rather than from the previous
        // random one.
        defaultDestroyTime = destroyTimer.time;
    }

    public virtual void SetMotionData(Vector3 begin, Vector3 end)
    {
        // Zeroing here discards any enables left over from an earlier shot.
        NetworkcanMoveCount = 0;
        BeginPosition = begin;
        EndPosition = end;
        CurMovingDirection = (end - begin).normalized;

        delayFallingEnabled = false;

        if (Mathf.Abs(destroyTimerError) > float.Epsilon)
        {
            // Example: a default of 3 and an error of 0.5 give a lifetime between 2.5 and 3.5.
            destroyTimer.time = defaultDestroyTime + Random.Range(-destroyTimerError, destroyTimerError);
        }
        else
        {
            destroyTimer.time = defaultDestroyTime;
        }
        if (TopdownRigidbody)
        {
            TopdownRigidbody.YPosition = Bullet.TopdownActor.YPos;

            // Gravity is held at zero for a disabled module, or while falling is delayed, until
            // Move switches it on.
            if (enabled == false || isFallingWithDelay == true)
            {
                TopdownRigidbody.SetGravityScale(0);
            }
        }
    }


    public void SetDestroyTime(float time)
    {
        // Only the server changes the time and mirrors it to clients by RPC; a call made on a
        // client does nothing.
        if (isServer)
        {
            destroyTimer.time = time;
            RpcSetDestroyTimer(time);
        }
    }


    [ClientRpc]
    public void RpcSetDestroyTimer(float time)
    {
        destroyTimer.time = time;
    }

    public virtual void OnDamageApplied(Vector2 direction) { }

    public virtual void Bounce(RaycastHit2D hit) { }

    public virtual bool ValidateCollision(Collider2D hit)
    {
        return true;
    }

    public virtual void OnCanMoveCountChanged(int oldValue, int newValue)
    {

    }
}
