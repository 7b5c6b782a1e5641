/*
 * Runs a charging golem enemy whose gameplay is decided on the server and whose effects are
 * replayed on clients through RPCs. ChargeAttack starts an attack: it marks the unit busy, fires
 * the ATTACK animation trigger and shows a line warning on clients. StartCharge then fixes the
 * charge direction, resets both timers and spawns the charge projectile. After that, Update moves
 * the unit each frame until a wall hit or the end timer stops the charge. A wall hit also plays
 * crash effects and fires a delayed spread of building bullets. The unlit animator is kept in step
 * with the main animator through the transitions set in Start.
 */
using System.Collections;
using System.Collections.Generic;
using Febucci.UI.Core;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_GolemCow : UnitAvatar
{
	[SyncVar] public bool isCharging = false;

	public bool NetworkisCharging
	{
		get => isCharging;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isCharging, 70368744177664uL, null);
	}

    /// <summary>
    /// Fragment objects shown when the golem dies; they start inactive and are turned on in
    /// DieClientside.
    /// </summary>
    public List<Unit_LibraryLivingStatue_Fragment> breakFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();

    /// <summary>
    /// Trail effects, one per equal slice of the full circle, picked by charge direction while
    /// charging.
    /// </summary>
    public GameObject[] chargingFxByDirection = new GameObject[0];
    /// <summary>
    /// Limits how often a charge trail effect is spawned.
    /// </summary>
    private Timer chargingFxTimer = new Timer(0.2f);
	/// <summary>
	/// The projectile created by StartCharge, kept so it can be despawned when the charge ends or
	/// is cancelled.
	/// </summary>
	private ProjectileBase currentChargedAttack = null;
	public bool IsAttacking
	{
		get; private set;
	}



    [Header("Charge")]
    public NewWeaponFireData chargedFireData;
    public float chargingMoveSpeed = 10;
    public StudioEventEmitter crashSoundEvent;

    private Vector2 chargeDir = Vector2.zero;
    private Trigger chargeAttackTrigger = new Trigger();
    /// <summary>
    /// Time is added to this only while charging; walls can end the charge only after it passes
    /// Check, so the golem is not stopped by a wall it is touching at launch.
    /// </summary>
    private Timer chargeMinTimer = new Timer(0.5f, autoStart: false);
    /// <summary>
    /// Ends a charge that runs without hitting a wall; it is advanced only after chargeMinTimer has
    /// passed.
    /// </summary>
    private Timer chargeEndTimer = new Timer(1.25f);

    private UI_AOEWarning_MeleeAttackLine attackWarningObject = null;

    public NewWeaponFireData buildingBulletPrefab;
    [Header("Building Bullet")]
    public int buildingBulletCount = 4;


    [Header("Golem Cow")]
    public Hitbox hitbox;
    public Animator2D_Basic unlitAnimator;

    protected override void Start()
    {
        base.Start();

        //이 유닛은 애니메이션 동기화가 이상함
        unlitAnimator.SetTransition(new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("ANY","IDLE", new FSMTransitionCriteria(() => CheckUnlitAnimatorCriteria("IDLE"))),
            new FSMTransitionMetadata("ANY","ATTACK", new FSMTransitionCriteria(() => CheckUnlitAnimatorCriteria("ATTACK"))),
            new FSMTransitionMetadata("ANY","CHARGE", new FSMTransitionCriteria(() => CheckUnlitAnimatorCriteria("CHARGE"))),
            new FSMTransitionMetadata("ANY","AIRBORNE", new FSMTransitionCriteria(() => CheckUnlitAnimatorCriteria("AIRBORNE"))),
            new FSMTransitionMetadata("ANY","FALL", new FSMTransitionCriteria(() => CheckUnlitAnimatorCriteria("FALL"))),
            new FSMTransitionMetadata("ANY","MOVE", new FSMTransitionCriteria(() => CheckUnlitAnimatorCriteria("MOVE")))
        });
    }

    protected override void Update()
    {
        base.Update();

        if (attackWarningObject)
        {
            if(!attackWarningObject.IsSpawned)
            {
                attackWarningObject = null;
            }
            else
            {
                // Turns the warning line every frame so it keeps pointing at the current look
                // target until it despawns itself.
                var angle = BratavexUtility.GetAngleFromVector( (CurrentLookingPosition - (Vector2)transform.position).normalized );
                attackWarningObject.SetAngle(angle);
            }
        }


        if (isCharging)
        {
            if(chargingFxTimer.Update(Time.deltaTime) && chargingFxByDirection.Length > 0)
            {
                // Example with 8 effects: the step is 45 degrees and the half-step offset centres
                // each slice on its direction. A charge angle of 0 gives 22.5 and index 0. An
                // angle of -100 gives -77.5, then 282.5 after wrapping, and index 6.
                var angleStep = 360f / chargingFxByDirection.Length;
                var angle = BratavexUtility.GetAngleFromVector(chargeDir) + (angleStep * 0.5f);
                if(angle < 0)
                {
                    angle += 360;
                }

                var idx = Mathf.FloorToInt(angle / angleStep);
                // An angle just under 360 can reach the array length after the offset, so it wraps
                // back to the first effect.
                if(idx >= chargingFxByDirection.Length)
                {
                    idx = 0;
                }
                SpriteFx.Pool.Spawn(chargingFxByDirection[idx], transform.position);
            }

            // Clients stop here after the visual trail; movement, collision and ending are decided
            // by the server only.
            if (!isServer)
                return;

		    if (chargeMinTimer.Check())
            {
                // A collision on any side ends the charge. Crash effects play on clients, the
                // projectile is removed, and building bullets follow.
                if(TopdownRigidbody.collisions.left || TopdownRigidbody.collisions.right || TopdownRigidbody.collisions.below || TopdownRigidbody.collisions.above)
                {
                    if (isServer) RpcChargeEndCameraEffect();
                    isCharging = false;
                    EndAttackAnimation();
                    if(currentChargedAttack)
                    {
                        currentChargedAttack.Despawn();
                        currentChargedAttack = null;
                    }
                    StartCoroutine(CreateBuildingBullet());
                }

                // The isCharging check skips this when the wall branch above has already ended the
                // charge this frame.
                if (isCharging && chargeEndTimer.Update(Time.deltaTime))
                {
                    isCharging = false;
                    if(currentChargedAttack)
                    {
                        currentChargedAttack.Despawn();
                        currentChargedAttack = null;
                    }
                    EndAttackAnimation();
                }
            }
            else
            {
                chargeMinTimer.AddTimer(Time.deltaTime);
            }

            // Only the side that owns the transform moves the body, using the direction fixed in
            // StartCharge.
            if (transformAuthority)
            {
			    if(isCharging) TopdownRigidbody.RequestMove(chargingMoveSpeed * Time.deltaTime * chargeDir);
            }
        }
    }

    /// <summary>
    /// Fires building bullets one at a time with a 0.1–0.2 s random gap between them. Their number
    /// is buildingBulletCount plus Random.Range(-1,1), which is either the count minus one or the
    /// count itself.
    /// </summary>
    private IEnumerator CreateBuildingBullet()
    {
        int remainingIndexCount = buildingBulletCount + Random.Range(-1,1);

        
        List<int> indexs = new List<int>();
        for (int i = 0; i < remainingIndexCount; i++)
        {
            indexs.Add(i);
        }

        while(indexs.Count > 0)
        {
            var randomIdx = indexs.GetRandom();
            // The index taken sets the scatter radius, drawn between idx and idx+1. With 4
            // bullets, index 3 lands within 3–4 units of AimedPosition and index 0 within 1 unit,
            // in random order.
            var randomCirlce = Random.insideUnitCircle * Random.Range(randomIdx * 1f,randomIdx * 1f + 1f);
            var dest = (AimedPosition + randomCirlce);
            // Each bullet deals half the standard damage.
            CreateBuildingBullet(RequestStandardDamage() * 0.5f, this, transform.position, dest);
            indexs.Remove(randomIdx);

            yield return new WaitForSeconds(Random.Range(0.1f,0.2f));
        }
    }

    /// <summary>
    /// Spawns one lobbed bullet and shows an ellipse warning over its path on every client.
    /// </summary>
    public void CreateBuildingBullet(float damage, UnitAvatar owner, Vector3 motionFrom, Vector3 motionTo)
    {
        buildingBulletPrefab.CreateAttack(EDamageFromType.DirectAttack, damage, "BasicAttack", false, owner,
            motionFrom, motionTo, height : 20);

        RpcHitWarning(motionFrom, motionTo);

    }

    [ClientRpc] void RpcHitWarning(Vector3 motionFrom, Vector3 motionTo)
    {
        AOEWarningFactory.CreateAoe_Ellipse(
           motionFrom, motionTo, AOEWarningFactory.HostileWarningColor, 1.5f, 1f);
    }

    [ClientRpc]
    public void RpcChargeEndCameraEffect()
    {
        crashSoundEvent.Play();
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, chargeDir, 0.2f, 1.0f);
        GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Minimal);
    }
    #region Unlit animator

    /// <summary>
    /// True only while the two animators disagree and the main animator is in the given state.
    /// </summary>
    private bool CheckUnlitAnimatorCriteria(string state)
        => GetCurUlitAniState() != state && GetCurAniState() == state;

    private string GetCurUlitAniState()
        => unlitAnimator.CurrentStateName;

    private string GetCurAniState()
        => TopdownActor.animator.CurrentStateName;

    #endregion

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var baseMetadatas = base.SetAnimationTransition();

        baseMetadatas.Add(new FSMTransitionMetadata("IDLE", "MOVE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput)));

        baseMetadatas.Add(new FSMTransitionMetadata("MOVE", "IDLE",
            new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));

        baseMetadatas.Add(new FSMTransitionMetadata("IDLE", "ATTACK",
            new FSMTransitionCriteria(() => chargeAttackTrigger.IsTriggered())));

        baseMetadatas.Add(new FSMTransitionMetadata("MOVE", "ATTACK",
            new FSMTransitionCriteria(() => chargeAttackTrigger.IsTriggered())));

        // The move from ATTACK to CHARGE waits for the attack clip to finish and for the server to
        // have set isCharging.
        baseMetadatas.Add(new FSMTransitionMetadata("ATTACK", "CHARGE",
            new FSMTransitionCriteria(() => isCharging), activateOnEnd: true));

        // The charge animation is left as soon as the charge ends, without waiting for the clip.
        baseMetadatas.Add(new FSMTransitionMetadata("CHARGE", "IDLE",
            new FSMTransitionCriteria(() => !isCharging), activateOnEnd: false));


        return baseMetadatas;
    }

    [ClientRpc]
    public void RpcSetChargeAttackAnimation()
    {
        chargeAttackTrigger.SetValue(true);
    }

    [ClientRpc] public void RpcSetSteeringSpeed(float value)
    {
        steeringSpeed = value;
    }

    /// <summary>
    /// Hides the unlit layer and moves the fragments under this unit's parent, so later moving or
    /// deactivating the unit does not carry them along.
    /// </summary>
    protected override void DieClientside()
    {
        base.DieClientside();

        this.unlitAnimator.gameObject.SetActive(false);
        if (breakFxFragments.Count > 0)
        {
            foreach (var fragment in breakFxFragments)
            {
                fragment.transform.SetParent(transform.parent);
                fragment.gameObject.SetActive(true);
            }
        }
    }

    

    /// <summary>
    /// Ends the attack and the charge, and clears any queued ATTACK trigger so it cannot fire
    /// later. It also removes the warning and the projectile and gives steering back.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();
        EndAttackAnimation();
        if (isServer)
        {
            isCharging = false;
        }

        chargeAttackTrigger.SetValue(false);
        if (attackWarningObject)
        {
            attackWarningObject.Despawn();
            attackWarningObject = null;
        }
        if(currentChargedAttack)
        {
            currentChargedAttack.Despawn();
            currentChargedAttack = null;
        }
        if (isServer) RpcSetSteeringSpeed(1);
    }

    /// <summary>
    /// Sets the busy flag on the server only; clients never track it.
    /// </summary>
    public void BeginAttackAnimation()
    {
        if(!isServer)return;
        IsAttacking = true;
    }
    public void EndAttackAnimation()
    {
        if (!isServer) return;
        // The guard makes the steering reset RPC go out once per attack, even though several paths
        // call this.
        if (!IsAttacking) return;
        IsAttacking = false;
        RpcSetSteeringSpeed(1); // 혹시 모르니까...
    }

    /// <summary>
    /// Server entry point for the charge. A second call while an attack is running is ignored.
    /// </summary>
    public void ChargeAttack()
    {
        if (!isServer)
            return;

        if (IsAttacking)
            return;

        IsAttacking = true;
        RpcSetChargeAttackAnimation();
        RpcCreateChargeAttackWarning();
    }

    public void SteeringStop()
    {
        if (!isServer)
            return;
        RpcSetSteeringSpeed(0);
    }

    /// <summary>
    /// The direction is fixed here and does not follow the target during the charge. Both timers
    /// restart from zero and steering is turned off for the whole charge.
    /// </summary>
    public void StartCharge()
    {
        if (!isServer)
            return;

        isCharging = true;
        chargeDir = (CurrentLookingPosition - (Vector2)transform.position).normalized;
        chargeMinTimer.SetTimer(0);
        chargeEndTimer.SetTimer(0);
        RpcSetSteeringSpeed(0);

        chargedFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, 
        transform.position, CurrentLookingPosition,
            onCreated: (idx, projectile) => { 
                currentChargedAttack = projectile;
        });
    }
    

    [ClientRpc] public void RpcCreateChargeAttackWarning()
    {
        // The warning is shown when no combat manager exists or when it allows warnings for this
        // unit.
        if ((CombatManager.Instance == false) || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            var rootPos = (CurrentLookingPosition - (Vector2)transform.position).normalized;
            var angle = BratavexUtility.GetAngleFromVector(rootPos);
            var fireSize = chargedFireData.GetProjectileSize(angle);
            // The width comes from the projectile's size for this angle; the length is fixed at 8.
            var size = new Vector2(fireSize.x, 8);
            attackWarningObject = AOEWarningFactory.CreateAoe_MeleeAttackLine(transform.position, size, angle, 0.75f, 0.5f, AOEWarningFactory.HostileWarningColor);
        }
    }
}
