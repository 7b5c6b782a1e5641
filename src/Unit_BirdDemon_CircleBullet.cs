/*
 * A networked ring of bullets that spins and widens around its spawn point for a fixed lifetime
 * and damages hostile targets it touches. Awake builds directionCount spokes, each holding
 * branchCount child bullets fanned around the spoke's direction. Each frame the server advances
 * the synced angle and ends the object once the timer runs out. Server and clients both rotate the
 * root and place children along a radius taken from a curve. Only the server runs hit checks,
 * using attackedList so a target is hit at most once per short window. On destruction the children
 * are detached and enabled so they shrink away on their own.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_BirdDemon_CircleBullet : NetworkBehaviour
{
  /// <summary>
  /// Source of the damage numbers and hostile layers when the server deals a hit; Initialize sets
  /// it.
  /// </summary>
  public UnitAvatar owner;

  /// <summary>
  /// Rotation of the ring about the z axis, in degrees.
  /// </summary>
  [SyncVar] public float circleBulletAngle = 0f;

  /// <summary>
  /// Writes made through this setter mark the value dirty so Mirror sends it to clients; direct
  /// writes to the field do not.
  /// </summary>
  public float NetworkcircleBulletAngle
  {
      get => circleBulletAngle;
      [param: In]
      set => GeneratedSyncVarSetter(value, ref circleBulletAngle, 1uL, null);
  }

  /// <summary>
  /// Set through Initialize and synced, so every peer rotates and widens the ring the same way.
  /// </summary>
  [SyncVar] private float rotationSpeed;
  [SyncVar] private float maxRadius;

  public float circleBulletRadius;
  public float radiusCurveTimerMax = 5f;
  public AnimationCurve radiusCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
  /// <summary>
  /// Local seconds since creation, counted separately on each peer and not synced.
  /// </summary>
  public float radiusCurveTimer;

  public Unit_BirdDemon_CircleBullet_Child[][] bulletInstances;
  public Vector2[][] bulletAngles;
  public GameObject bulletPrefab;
  public int directionCount = 5;
  public int branchCount = 3;
  public float branchAngleOffset = 0.8f;
  public float bulletRadius = 1f;

  private void OnDrawGizmos()
  {
    Gizmos.color = Color.red;
    Gizmos.DrawWireSphere(transform.position, bulletRadius);
  }

  private void Awake()
  {
    float directionDegree = 360f / directionCount;
    float branchDegreeTotal = directionDegree * branchAngleOffset;
    bulletInstances = new Unit_BirdDemon_CircleBullet_Child[directionCount][];
    bulletAngles = new Vector2[directionCount][];
    for (int i = 0; i < directionCount; i++)
    {
      bulletInstances[i] = new Unit_BirdDemon_CircleBullet_Child[branchCount];
      bulletAngles[i] = new Vector2[branchCount];
      for (int j = 0; j < branchCount; j++)
      {
        // Example with 5 directions, 3 branches and offset 0.8: spokes are 72° apart and the fan
        // spans 57.6°, so spoke 1 puts bullets at 43.2°, 72° and 100.8°.
        float degree = directionDegree * i + Mathf.Lerp(-branchDegreeTotal * 0.5f, branchDegreeTotal * 0.5f, (float) j / (branchCount - 1));
        Unit_BirdDemon_CircleBullet_Child instance = Instantiate(bulletPrefab, transform.position, Quaternion.identity, transform).GetComponent<Unit_BirdDemon_CircleBullet_Child>();
        // Kept disabled so the child's shrink-and-destroy Update does not run while it is part of
        // the ring.
        instance.enabled = false;
        bulletAngles[i][j] = new Vector2(Mathf.Cos(degree * Mathf.Deg2Rad), Mathf.Sin(degree * Mathf.Deg2Rad));
        // Each stored vector is a unit direction, so multiplying by the radius places the child on
        // the circle in local space.
        instance.transform.localPosition = bulletAngles[i][j] * circleBulletRadius;
        bulletInstances[i][j] = instance;
      }
    }
  }

  private void OnDestroy()
  {
    for (int i = 0; i < bulletInstances.Length; i++)
    {
      for (int j = 0; j < bulletInstances[i].Length; j++)
      {
        // Checked so that slots whose child was already destroyed are skipped.
        if (bulletInstances[i][j])
        {
          bulletInstances[i][j].transform.SetParent(null);
          // Enabling the detached child starts its shrink, which destroys it within a fraction of
          // a second.
          bulletInstances[i][j].enabled = true;
        }
      }
    }
  }

  /// <summary>
  /// Hit buffer shared by every ring instance; it holds up to 12 colliders per query.
  /// </summary>
  private static Collider2D[] colliders = new Collider2D[12];
  public List<Attacked> attackedList = new List<Attacked>();

  private void Update()
  {
    radiusCurveTimer += Time.deltaTime;
    if (isServer)
    {
      // Uses the property so the new angle reaches clients.
      NetworkcircleBulletAngle = circleBulletAngle + rotationSpeed * Time.deltaTime;
      // Ends the ring after radiusCurveTimerMax seconds; the return skips positioning and hit
      // checks for that frame.
      if (radiusCurveTimer >= radiusCurveTimerMax)
      {
        NetworkServer.Destroy(gameObject);
        return;
      }
    }

    if (isClient || isServer)
    {
      transform.eulerAngles = new Vector3(0, 0, circleBulletAngle);
      // Clients use their own timer but the synced maxRadius. With the default curve, the radius
      // grows from 0 to maxRadius over the first second and then holds.
      circleBulletRadius = radiusCurve.Evaluate(radiusCurveTimer) * maxRadius;
      for (int i = 0; i < bulletInstances.Length; i++)
      {
        for (int j = 0; j < bulletInstances[i].Length; j++)
        {
          if (bulletInstances[i][j])
          {
            bulletInstances[i][j].transform.localPosition = bulletAngles[i][j] * circleBulletRadius;
          }
        }
      }
    }

    if (isServer)
    {
      for (int i = 0; i < bulletInstances.Length; i++)
      {
        for (int j = 0; j < bulletInstances[i].Length; j++)
        {
          if (bulletInstances[i][j])
          {
            int count = BratavexPhysics2D.OverlapCircle(bulletInstances[i][j].transform.position, bulletRadius, colliders, CombatManager.Topdown1FLayerMask);
            for (int k = 0; k < count; k++)
            {
              if (colliders[k].TryGetComponent(out Hitbox hitbox))
              {
                CombatBehaviour target = hitbox.GetCombatBehaviour();
                if (target)
                {
                  bool isNoHit = false;
                  // The list is shared by all bullets, so a target hit by any bullet is ignored by
                  // all the others until its entry expires.
                  foreach (Attacked attacked in attackedList)
                  {
                    if (attacked.combatBehaviour == target)
                    {
                      isNoHit = true;
                      break;
                    }
                  }

                  if (!isNoHit)
                  {
                    // Each hit deals half the owner's standard damage, with the bullet's position
                    // as the hit point.
                    DamageInstance damage = DamageInstance.GetDamage(owner, "BasicAttack", bulletInstances[i][j].transform.position, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                      owner.RequestStandardDamage() * 0.5f, EDamageType.Projectile, EDamageFromType.DirectAttack, Vector2.zero, 1, 0f);
                    target.ApplyDamage(damage);
                    attackedList.Add(new Attacked(){ timer =  0f, combatBehaviour = target});
                  }
                }
              }
            }
          }
        }
      }
      
      // Walks backwards so RemoveAt does not skip the next entry. An entry gets its first tick in
      // the same frame it is added, and it is removed once it has aged past 0.75 s, after which
      // the target can be hit again.
      for (int j = attackedList.Count - 1; j >= 0; j--)
      {
        attackedList[j].timer += Time.deltaTime;
        if (attackedList[j].timer > 0.75f)
        {
          attackedList.RemoveAt(j);
        }
      }
    }
  }

  public override void OnStartClient()
  {
    base.OnStartClient();
    for (int i = 0; i < bulletInstances.Length; i++)
    {
      for (int j = 0; j < bulletInstances[i].Length; j++)
      {
        // Makes sure every child is shown on clients when the ring spawns.
        bulletInstances[i][j].gameObject.SetActive(true);
      }
    }
  }

  public void Initialize(UnitAvatar owner, float rotationSpeed, float maxRadius)
  {
    this.owner = owner;
    this.rotationSpeed = rotationSpeed;
    this.maxRadius = maxRadius;
  }

  /// <summary>
  /// Tracks one recently hit target and how long ago it was hit.
  /// </summary>
  public class Attacked
  {
    public float timer;
    public CombatBehaviour combatBehaviour;
  }
}
