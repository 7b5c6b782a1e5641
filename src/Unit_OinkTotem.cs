/*
 * Runs a totem's ring attack. Start spreads bulletCount firing angles evenly around a circle, and
 * Attack resets the timers and sends warning lines to clients. On the server, Update waits out the
 * warning delay and then fires volleys until bulletFireCount is reached. Each volley spawns one
 * bullet per angle, offset by rotateAngle. With useRotationFiring the server spins rotateAngle
 * every frame, publishes it through a SyncVar and re-aims the warning lines from it. Death and
 * cancellation both call DespawnAllBullet, clear IsAttacking and despawn the warning lines on
 * clients.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

public class Unit_OinkTotem : UnitAvatar
{
    #region Fields

    /// <summary>
    /// Sets how long the warning lines last. Attack also copies it into bulletFireTimer, so the
    /// first volley waits this long.
    /// </summary>
    public float attackWarningTime = 0.5f;

    private List<float> bulletFireAngleList = new();
    public int bulletCount = 4;
    public int bulletFireCount = 1;
    public Timer bulletFireInterval = new(0.2f);
    public Transform firePoint;
    private Timer bulletFireTimer = new(0.5f, false);
    public GameObject bulletPrefab;
    private int bulletFireCounter;
    public bool useRotationFiring;
    private float rotateAngle = 0.0f;
    public float rotateSpeed = 180;

    /// <summary>
    /// Holds rotateAngle in hundredths of a degree, truncated to int; for example, 123.456 degrees
    /// is sent as 12345 and read back as 123.45.
    /// </summary>
    [SyncVar] public int rotateAngleClientSide;

    /// <summary>
    /// Keyed by the index of each line's angle in bulletFireAngleList, so Update can pair every
    /// line with its offset.
    /// </summary>
    private Dictionary<int, UI_AOEWarning_RangeAttackLine> warningLines = new();

    public GameObject dustFxPrefab;

    public GameObject fireFxPrefab;

    public FMODUnity.StudioEventEmitter fireSoundEvent;

    public bool IsAttacking { get; protected set; }

    #endregion


    protected override void Awake()
    {
        base.Awake();

        initializeTransitionOnStart = false;
        OnDie += OnUnitDie;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        OnDie -= OnUnitDie;
    }

    private void OnUnitDie(DamageInstance diedFrom)
    {
        DespawnAllBullet();
        IsAttacking = false;

        RpcDespawnAllWarningLine();
    }

    [ClientRpc]
    public void RpcDespawnAllWarningLine()
    {
        foreach (UI_AOEWarning_RangeAttackLine data in warningLines.Values)
            data.Despawn();

        warningLines.Clear();
    }

    protected override void Start()
    {
        base.Start();

        // With bulletCount 4 the step is 90 degrees, which gives offsets 0, 90, 180 and 270.
        float angle = 360f / bulletCount;
        for (int i = 0; i < bulletCount; i++)
        {
            float offset = angle * i;
            bulletFireAngleList.Add(offset);
        }
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        DespawnAllBullet();
        IsAttacking = false;

        RpcDespawnAllWarningLine();
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();
    }


    protected override void Update()
    {
        base.Update();


        if (IsAttacking)
        {
            if (useRotationFiring)
            {
                float currentAngle = 0;
                if (isServer)
                {
                    // At rotateSpeed 180 the ring turns half a circle per second; subtracting 360
                    // keeps the angle below 360 as long as a single frame adds less than a full
                    // turn.
                    rotateAngle += rotateSpeed * Time.deltaTime;

                    if (rotateAngle >= 360)
                        rotateAngle -= 360;
                    rotateAngleClientSide = (int)(rotateAngle * 100);
                    currentAngle = rotateAngle;
                }
                else
                {
                    currentAngle = rotateAngleClientSide / 100.0f;
                }

                UI_AOEWarning_RangeAttackLine[] lines = warningLines.Values.ToArray();
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i] == null)
                        continue;

                    // Each line runs 3 units from the fire point along the current angle plus its
                    // own offset, matching the lines RpcCreateWarningLine built.
                    lines[i].SetFromTo(firePoint.position,
                        firePoint.position + BratavexUtility.GetVector3FromAngle(currentAngle + bulletFireAngleList[i]) * 3);
                }
            }

            if (isServer)
            {
                // Both timers advance in the same frame. Volleys start only once bulletFireTimer
                // reports true, and each true from bulletFireInterval fires one volley; with
                // bulletFireCount 1 the attack ends after the first volley.
                if (bulletFireTimer.Update(Time.deltaTime))
                {
                    if (bulletFireInterval.Update(Time.deltaTime))
                    {
                        FireBullet();

                        RpcFireBullet();
                        bulletFireCounter++;
                        if (bulletFireCounter >= bulletFireCount)
                        {
                            IsAttacking = false;
                        }
                    }
                }
            }
        }
    }

    public void Attack()
    {
        IsAttacking = true;
        bulletFireTimer.time = attackWarningTime;
        bulletFireTimer.Ratio = 0.0f;
        bulletFireCounter = 0;
        bulletFireInterval.Ratio = 0.0f;

        if (useRotationFiring)
        {
            // A random start angle is chosen only in rotation mode; otherwise rotateAngle keeps
            // its last value, and both the warning and the bullets use it.
            rotateAngle = Random.Range(0f, 360f);
            rotateAngleClientSide = (int)(rotateAngle * 100);
        }

        RpcCreateWarningLine(rotateAngle);
    }

    [ClientRpc]
    private void RpcCreateWarningLine(float angle)
    {
        foreach (UI_AOEWarning_RangeAttackLine data in warningLines.Values)
            data.Despawn();

        warningLines.Clear();
        // Lines are drawn when no CombatManager exists or when it allows warnings for this unit;
        // otherwise warningLines stays empty and Update has nothing to re-aim.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            int index = 0;
            foreach (float offset in bulletFireAngleList)
            {
                Vector3 to = firePoint.position + BratavexUtility.GetVector3FromAngle(angle + offset) * 3;
                warningLines.Add(index,
                    AOEWarningFactory.CreateAoe_RangeAttackLine(firePoint.position, to,
                        AOEWarningFactory.HostileWarningColor,
                        attackWarningTime));
                index++;
            }
        }
    }

    private void FireBullet()
    {
        Vector3 dir = BratavexUtility.GetVector3FromAngle(rotateAngle);
        foreach (float offset in bulletFireAngleList)
        {
            // Bullets start 0.5 units out from the fire point and travel toward a point 5 units
            // out on the same angle, while the warning lines reach only 3 units.
            Vector3 startFrom = firePoint.position + BratavexUtility.GetVector3FromAngle(rotateAngle + offset) * 0.5f;
            Vector3 to = firePoint.position + BratavexUtility.GetVector3FromAngle(rotateAngle + offset) * 5f;

            Bullet.Pool.Spawn(
                key: bulletPrefab,
                pos: startFrom,
                needNetworkSpawn: false,
                fromType: EDamageFromType.DirectAttack,
                damageId: "BasicAttack",
                damage: RequestStandardDamage(),
                poolSize: 25,
                lifeTime: 1.0f,
                owner: this,
                targetTeam: GetHostileFactionLayers(EDamageFromType.DirectAttack),
                radius: 0.25f,
                motionDataBegin: startFrom,
                motionDataEnd: to,
                canBeTransparentOnMultiplayer: false,
                staggeringLevel: 1,
                externalForcePower: 1f);
        }
    }

    [ClientRpc]
    private void RpcFireBullet()
    {
        if (fireSoundEvent)
        {
            fireSoundEvent.Play();
        }

        if (fireFxPrefab)
        {
            SpriteFx.Pool.Spawn(fireFxPrefab, transform.position + Vector3.down * 0.0001f, null);
        }
    }

    public void CreateFx()
    {
        if (dustFxPrefab)
        {
            SpriteFx.Pool.Spawn(dustFxPrefab, transform.position + Vector3.down * 0.0001f, null);
        }
    }
}
