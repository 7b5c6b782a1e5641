/*
 * Server-simulated boss projectile: once Initialize sets the owner and heading, each server frame
 * moves it in a straight line. It despawns when its lifetime expires, when it enters the boss's
 * fox-attack safe circle, or on its first damaging hit. Clients only react to the network despawn,
 * by spawning a pooled destroy effect in OnStopClient.
 */
using Mirror;
using UnityEngine;

public class QQBossBulletHell : NetworkBehaviour
{
  private UnitAvatar owner;
  private Unit_QQBoss qqBossOwner;
  public float moveSpeed = 5f;
  private Vector2 moveVelocity = Vector2.zero;
  public float angle;
  public float damage;
  [Header("Collision")]
  public float hitRadius = 0.5f;
  public Timer activeTimer = new Timer(5f);
  [Header("Destroy")]
  public GameObject destroyFxPrefab;
  private bool isDestroyed;

  private void OnDrawGizmos()
  {
    Gizmos.DrawWireSphere(transform.position, hitRadius);
  }

  /// <summary>
  /// Runs on each client when the networked object goes away, so every server despawn path shows
  /// the same effect.
  /// </summary>
  public override void OnStopClient()
  {
    base.OnStopClient();
    if (destroyFxPrefab)
    {
      SpriteFx.Pool.Spawn(destroyFxPrefab, transform.position, null);
    }
  }

  private void Update()
  {
    if (!isServer)
      return;

    if (activeTimer.Update(Time.deltaTime))
    {
      NetworkServer.Destroy(gameObject);
      isDestroyed = true;
      return;
    }

    if (isDestroyed)
      return;

    transform.position += (Vector3)moveVelocity * Time.deltaTime;

    if (qqBossOwner && qqBossOwner.isFoxAttackSafePositionObjectSpawned)
    {
      // Squared distances avoid a square root: with a safe radius of 2, an offset of (1, 1) gives
      // 2 < 4, so the bullet is removed.
      Vector2 toTarget = (Vector2)(transform.position - qqBossOwner.foxAttackSafePosition);
      float safeRadius = qqBossOwner.foxAttackSafeRadius;
      if (toTarget.sqrMagnitude < safeRadius * safeRadius)
      {
        NetworkServer.Destroy(gameObject);
        isDestroyed = true;
        return;
      }
    }

    {
      int hits = BratavexPhysics2D.OverlapCircle(transform.position, hitRadius, cachedColliders,
        CombatManager.Topdown1FLayerMask);

      for (int i = 0; i < hits; i++)
      {
        if (!cachedColliders[i])
        {
          continue;
        }

                // Only a living UnitAvatar that is not the owner, in a faction the owner treats as
                // hostile for direct attacks, takes damage. The first such collider ends the
                // bullet, so one bullet never hits twice.
                if (cachedColliders[i].TryGetComponent(out Hitbox hitbox))
        {
          CombatBehaviour cb = hitbox.GetCombatBehaviour();
          if (cb)
          {
            UnitAvatar unitAvatar = cb as UnitAvatar;
            if (unitAvatar != null && !unitAvatar.IsDead
                && unitAvatar != owner
                && CombatManager.ContainsAttackableFaction(
                  owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                  unitAvatar.faction))
            {
              Vector2 hitPoint = cachedColliders[i].ClosestPoint(transform.position);

              DamageInstance damageInstance = DamageInstance.GetDamage(owner, "BulletHell",
                hitPoint,
                owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                damage, EDamageType.Projectile, EDamageFromType.DirectAttack,
                moveVelocity.normalized, 0, 0f);

              cb.ApplyDamage(damageInstance);

              NetworkServer.Destroy(gameObject);
              isDestroyed = true;
              return;
            }
          }
        }
      }
    }
  }

  public void RequestDestroy()
  {
    // Fills the lifetime timer rather than destroying directly, so the expiry check at the top of
    // Update performs the despawn.
    activeTimer.Ratio = 1f;
  }

  /// <summary>
  /// Must run before any hit is tested, since the hit branch reads owner. Velocity is fixed here,
  /// so later moveSpeed edits don't affect a live bullet.
  /// </summary>
  public void Initialize(UnitAvatar owner, float angle, float damage)
  {
    this.owner = owner;
    this.qqBossOwner = owner as Unit_QQBoss;
    this.angle = angle;
    this.damage = damage;
    moveVelocity = BratavexUtility.GetVector2FromAngle(angle) * moveSpeed;
  }

  /// <summary>
  /// One buffer shared by all bullets; its contents hold only for the Update call that filled it.
  /// </summary>
  static Collider2D[] cachedColliders = new Collider2D[20];
}
