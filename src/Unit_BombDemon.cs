/*
 * An enemy unit that explodes instead of dying. When server-side damage drops hp to zero or below,
 * hp is held at 0.01 and StartExplode makes the unit stun-immune, untargetable, slower and
 * invulnerable. It also tells clients to show a circular warning, and Update keeps that warning on
 * the unit. The animation state machine moves from IDLE into the explode phases once isExploding
 * is set. Explode, run on the server, plays effects, kills the unit and damages everything within
 * explosionRadius. Movement accelerates toward the input and is capped at the current speed.
 */
using System.Collections.Generic;
using Febucci.UI.Core;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Runtime.InteropServices;

public class Unit_BombDemon : UnitAvatar
{
  [Header("Explosion")]
  public GameObject explosionFxPrefab;
  public float explosionRadius = 1.5f;
  public Vector2 explosionOffset = Vector2.zero;
  public Vector2 cameraShaking = Vector2.up;
  public float cameraShakingTime = 0.2f;
  public float explosionWarningTime = 3f;

  /// <summary>
  /// Set once an explosion starts; the FSM criterion and the damage check both read it.
  /// </summary>
  [SyncVar] public bool isExploding = false;

  /// <summary>
  /// Writes made through this setter mark the value dirty so Mirror syncs it to clients.
  /// </summary>
  public bool NetworkisExploding
  {
      get => isExploding;
      [param: In]
      set => GeneratedSyncVarSetter(value, ref isExploding, 70368744177664uL, null);
  }

  [Header("Move")]
  public float accelerationSpeed = 3f;
  public float explodeMoveSpeedMultiplier = 0.5f;
  public float wanderMoveSpeedMultiplier = 5f;
  private Vector3 movingVelocity = Vector3.zero;
  private static Collider2D[] colliders = new Collider2D[20];
  public bool IsExploding => isExploding;
  
  /// <summary>
  /// Local warning shown on this peer; it is cleared when it despawns or the unit is destroyed.
  /// </summary>
  private UI_AOEWarning warningInstance;

  protected override void OnDrawGizmos()
  {
    base.OnDrawGizmos();
    Gizmos.color = Color.red;
    Gizmos.DrawWireSphere(transform.position + (Vector3)explosionOffset, explosionRadius);
  }

  protected override void Awake()
  {
    base.Awake();
    // Routes server-side damage through DamageCheck so that a lethal hit starts the explosion
    // instead.
    OnDamagedServerside += DamageCheck;
  }

  protected override void OnDestroy()
  {
    base.OnDestroy();
    if (warningInstance)
    {
      if (warningInstance.IsSpawned)
      {
        warningInstance.Despawn();
      }

      warningInstance = null;
    }
  }

  protected override void Update()
  {
    base.Update();
    if (warningInstance)
    {
      // The warning can despawn on its own once its time runs out, so the stale reference is
      // dropped.
      if (!warningInstance.IsSpawned)
      {
        warningInstance = null;
      }
      else
      {
        warningInstance.transform.position = transform.position + (Vector3)explosionOffset;
      }
    }
  }

  public override List<FSMTransitionMetadata> SetAnimationTransition()
  {
    List<FSMTransitionMetadata> list = base.SetAnimationTransition();
    // Enters the explode sequence once isExploding is true; the next two transitions always pass,
    // chaining through the phases.
    list.Add(new FSMTransitionMetadata("IDLE", "EXPLODE", new FSMTransitionCriteria(() => isExploding), false));
    list.Add(new FSMTransitionMetadata("EXPLODE", "EXPLODE_PHASE1", new FSMTransitionCriteria(() => true), true));
    list.Add(new FSMTransitionMetadata("EXPLODE_PHASE1", "EXPLODE_PHASE2", new FSMTransitionCriteria(() => true), true));
    return list;
  }

  protected void DamageCheck(DamageInstance damage)
  {
    if (hp <= 0f)
    {
      // Keeps the unit alive at a sliver of hp until Explode calls ForceDie.
      Networkhp = 0.01f;
      if (!isExploding)
      {
        StartExplode();
      }
    }
  }

  [Server]
  public void StartExplode()
  {
    // Guards against a second start, which would stack the immunity, targeting and speed changes
    // again.
    if (isExploding)
    {
      return;
    }

    // stunImmunity and canBeTarget are adjusted as counters rather than set to fixed values.
    stunImmunity++;
    NetworkisExploding = true;
    NetworkcanBeTarget = (sbyte)(canBeTarget - 1);
    // With the default multiplier of 0.5, the bomb moves at half its current speed.
    NetworkmoveSpeedMultiplier = moveSpeedMultiplier * explodeMoveSpeedMultiplier;
    StartInvulnerable();
    RpcCreateExplosionWarning();
  }

  [ClientRpc]
  public void RpcCreateExplosionWarning()
  {
    // The warning is shown when there is no CombatManager, or when it reports that attack warnings
    // from this unit are visible.
    if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
    {
      warningInstance = AOEWarningFactory.CreateAoe_Circle(transform.position + (Vector3)explosionOffset, transform.position + (Vector3)explosionOffset, AOEWarningFactory.HostileWarningColor,
        explosionRadius, explosionWarningTime);
      if (warningInstance.TryGetComponent(out UI_AOEWarning_Circle aoeCircle))
      {
        aoeCircle.SetCustomMode("112x112");
      }
    }
  }

  public void Explode()
  {
    if (isServer)
    {
      // Only the server acts here; on clients the call does nothing.
      RpcCreateExplosionFx(transform.position);
      StopInvulnerable();
      ForceDie();
      movingVelocity = Vector3.zero;
      // The hit area is centred on the offset point, but knockback points from the unit's own
      // position toward each target.
      int count = BratavexPhysics2D.OverlapCircle(transform.position + (Vector3)explosionOffset, explosionRadius, colliders, CombatManager.Topdown1FLayerMask);
      for (int i = 0; i < count; i++)
      {
        if (colliders[i].TryGetComponent(out Hitbox hitbox))
        {
          CombatBehaviour target = hitbox.GetCombatBehaviour();
          if (target)
          {
            // Deals the full standard damage, unlike the half damage used by the ring bullets.
            DamageInstance damageInstance = DamageInstance.GetDamage(this, "BasicAttack", target.transform.position,
              GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage(), EDamageType.Slice, EDamageFromType.DirectAttack, (target.transform.position - transform.position).normalized, 25, 1f);
            target.ApplyDamage(damageInstance);
          }
        }
      }
    }
  }

  [ClientRpc]
  public void RpcCreateExplosionFx(Vector3 position)
  {
    if (explosionFxPrefab)
    {
      SpriteFx.Pool.Spawn(explosionFxPrefab, position);
    }

    GameCamera.Instance.targetTracker.CreateCameraShaking(position, EShakeCameraType.Impact, cameraShaking, cameraShakingTime);
  }
  
  protected override Vector3 MoveUpdate(Vector3 currentVelocity)
  {
    if (IsInputReceived)
    {
      float moveSpeed = this.moveSpeed * moveSpeedMultiplier;
      // Example: speed 2, multiplier 1 and acceleration 3 add 6 units/s per second along the
      // input, capped at 2 by the check below.
      movingVelocity += moveSpeed * accelerationSpeed * Time.deltaTime * (Vector3)Input;
      if (movingVelocity.sqrMagnitude > moveSpeed * moveSpeed)
      {
        movingVelocity = movingVelocity.normalized * moveSpeed;
      }
    }
    else
    {
      // Without input, the velocity slows by 30 units/s every second until it reaches zero.
      movingVelocity = Vector3.MoveTowards(movingVelocity, Vector3.zero, 30f * Time.deltaTime);
    }
    // Adds this frame's step from movingVelocity to the velocity coming from the base movement.
    return currentVelocity + movingVelocity * Time.deltaTime;
  }

  public void SetWandering(bool value)
  {
    if (value)
    {
      lookAtAimedDir = false;
      // Replaces the multiplier rather than scaling it, and the unit stops turning to face its aim
      // while it wanders.
      moveSpeedMultiplier = wanderMoveSpeedMultiplier;
    }
    else
    {
      lookAtAimedDir = true;
      moveSpeedMultiplier = 1f;
    }
  }
}
