/*
 * Runs a floating temple trap that detonates groups of explosion points in sequence while it is
 * available. On the server, each time explodeTimer elapses, ExplodeCoroutine walks the groups in
 * order. For each group it sends clients warning tiles, waits warningTime, spawns explosion
 * effects, and damages grounded combatants within explosionRadius of every point. If the sub
 * groups hold any points, successive cycles alternate between the main and sub group sets. When
 * the trap is made unavailable, the body finishes its animation and sinks, the server stops any
 * running cycle, and the SyncVar hook clears warnings on clients. Explosion points are cached from
 * the children of each group's transform on Awake, on OnValidate and before gizmos are drawn.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using FMOD.Studio;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Trap_QTemple : NetworkBehaviour, ITrap
{
    [SyncVar(hook = nameof(OnIsAvailableChanged))]
    public bool isAvailable;

    public bool NetworkisAvailable
    {
        get => isAvailable;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAvailable, 1uL, OnIsAvailableChanged);
    }

    /// <summary>
    /// The body rises toward this local height at 1 unit per second while available, and sinks back
    /// to 0 at the same rate otherwise.
    /// </summary>
    public float floatingTargetHeight = 0.25f;

    /// <summary>
    /// A shared zero-length array, returned in place of null so callers can always iterate.
    /// </summary>
    private readonly static Transform[] EmptyExplosionPoints = new Transform[0];
    public Transform bodyTransform;
    public SpriteRenderer bodySpriteRenderer;
    public SimpleAnimator2D bodyAnimator;
    public Sprite disabledBodySprite;

    private TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];
    /// <summary>
    /// Holds the combatants already hit by the current group. It is cleared before each group, so a
    /// combatant covered by several points of one group is hit once but can be hit again by a later
    /// group.
    /// </summary>
    private List<CombatBehaviour> sharedTarget = new List<CombatBehaviour>();

    [System.Serializable]
    public class ExplosionPointGroup
    {
        public Transform groupTransform;

        [System.NonSerialized]
        private Transform[] explosionPoints = EmptyExplosionPoints;

        public Transform[] ExplosionPoints
        {
            get
            {
                if (explosionPoints == null) return EmptyExplosionPoints;
                return explosionPoints;
            }
        }

        public void CacheExplosionPoints()
        {
            if (!groupTransform)
            {
                explosionPoints = EmptyExplosionPoints;
                return;
            }

            var childCount = groupTransform.childCount;
            // Reuses the existing array when the child count is unchanged, so repeated caching
            // from gizmo drawing does not allocate.
            if (explosionPoints == null || explosionPoints.Length != childCount)
            {
                explosionPoints = new Transform[childCount];
            }

            for (int i = 0; i < childCount; i++)
            {
                explosionPoints[i] = groupTransform.GetChild(i);
            }
        }
    }

    [Header("Explosion")]
    public float damage = 2;
    public int staggeringLevel = 2;
    public int externalForcePower = 2;
    public ExplosionPointGroup[] explosionPointGroups = new ExplosionPointGroup[0];
    public ExplosionPointGroup[] subExplosionPointGroups = new ExplosionPointGroup[0];
    public float explosionGroupInterval = 0.2f;
    public float explosionRadius = 0.5f;
    /// <summary>
    /// Advanced only while no cycle is running, so the interval counts from the end of one cycle to
    /// the start of the next.
    /// </summary>
    public Timer explodeTimer = new Timer(5f);
    public float warningTime = 1;

    public EventReference attackSucceededSoundEvent;

    /// <summary>
    /// Flipped at the end of a cycle, so the next cycle uses the other group set.
    /// </summary>
    private bool useSubExplosionPointGroups;

    private List<UI_AOEWarning_QTempleTile> warningList = new List<UI_AOEWarning_QTempleTile>();

    public GameObject explosionFxPrefab;

    private Coroutine explodeCoroutine;

    public void SetAvailable(bool active)
    {
        NetworkisAvailable = active;
    }

    void Awake()
    {
        CacheExplosionPointGroups();
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        CacheExplosionPointGroups();
    }

    private void OnDrawGizmos()
    {
        CacheExplosionPointGroups();

        // Copies the field into a local so the whole gizmo pass draws one set consistently.
        var useSubExplosionPointGroups = this.useSubExplosionPointGroups;
        for (int i = 0; i < GetExplosionGroupCount(useSubExplosionPointGroups); i++)
        {
            // Gives each group its own hue, 0.17 apart and wrapped: group 0 is red, and group 6
            // lands at 1.02 % 1 = 0.02.
            Gizmos.color = Color.HSVToRGB((i * 0.17f) % 1f, 0.8f, 1f);

            foreach (var explosionPoint in GetExplosionPoints(i, useSubExplosionPointGroups))
            {
                if (!explosionPoint) continue;
                Gizmos.DrawWireSphere(explosionPoint.position, explosionRadius);
            }
        }
    }

    void Update()
    {
        // Drops warnings that are destroyed or no longer spawned. Iterating backwards keeps
        // RemoveAt from skipping entries.
        for (int i = warningList.Count - 1; i >= 0; i--)
        {
            if (!warningList[i] || !warningList[i].IsSpawned)
            {
                warningList.RemoveAt(i);
            }
        }

        if (isAvailable)
        {
            if (bodyAnimator.enabled)
            {
                // Restarts the body animation when it ends, so it loops while the trap is
                // available.
                if (bodyAnimator.IsAnimationEnded)
                {
                    bodyAnimator.ResetIdx();
                }
            }
            else
            {
                bodyAnimator.enabled = true;
                bodyAnimator.ResetIdx();
            }

            var bodyLocalY = bodyTransform.localPosition.y;

            bodyLocalY = Mathf.MoveTowards(bodyLocalY, floatingTargetHeight, Time.deltaTime);

            bodyTransform.localPosition = new Vector3(0, bodyLocalY, 0);

            if (isServer && explodeCoroutine == null && explodeTimer.Update(Time.deltaTime))
            {
                explodeCoroutine = StartCoroutine(ExplodeCoroutine());
            }
        }
        else
        {
            // Lets the current animation play out before freezing the body on the disabled sprite.
            if (bodyAnimator.enabled && bodyAnimator.IsAnimationEnded)
            {
                bodyAnimator.enabled = false;
                bodySpriteRenderer.sprite = disabledBodySprite;
            }

            var bodyLocalY = bodyTransform.localPosition.y;
            if (bodyLocalY > 0)
            {
                bodyLocalY = Mathf.MoveTowards(bodyLocalY, 0, Time.deltaTime);

                bodyTransform.localPosition = new Vector3(0, bodyLocalY, 0);
            }

            // Stopping here abandons the cycle mid-sequence. The warnings it already showed are
            // removed by the isAvailable hook on clients.
            if (isServer && explodeCoroutine != null)
            {
                StopCoroutine(explodeCoroutine);
                explodeCoroutine = null;
            }
        }
    }
    void OnIsAvailableChanged(bool oldValue, bool newValue)
    {
        if (!newValue)
        {
            // Runs on clients when the synced value changes, so a trap switched off removes its
            // pending warning tiles.
            ClearWarnings();
        }
    }

    [ClientRpc]
    public void RpcCreateWarning(int groupIndex, bool useSubGroup)
    {
        // Only the group about to explode keeps its warning tiles.
        ClearWarnings();

        foreach (var explosionPoint in GetExplosionPoints(groupIndex, useSubGroup))
        {
            if (!explosionPoint) continue;

            var warning = AOEWarningFactory.CreateAoe_QTempleTile(explosionPoint.position, AOEWarningFactory.HostileWarningColor, warningTime);
            warningList.Add(warning);
        }
    }

    [ClientRpc]
    public void RpcCreateExplodeFx(int groupIndex, bool useSubGroup)
    {
        foreach (var explosionPoint in GetExplosionPoints(groupIndex, useSubGroup))
        {
            if (!explosionPoint) continue;
            SpriteFx.Pool.Spawn(explosionFxPrefab, explosionPoint.position);
        }
    }

    private void Explode(int groupIndex, bool useSubGroup)
    {
        foreach (var explosionPoint in GetExplosionPoints(groupIndex, useSubGroup))
        {
            if (!explosionPoint) continue;

            var length = TopdownSpatialHash.CircleCastNonAlloc(explosionPoint.position, explosionRadius, rigidbodies);

            for (int i = 0; i < length; i++)
            {
                // Skips empty slots and anything without a CombatBehaviour.
                if (!rigidbodies[i]) continue;
                var combat = rigidbodies[i].GetComponent<CombatBehaviour>();
                if (!combat) continue;

                if (!rigidbodies[i].IsGrounded) continue;

                if (sharedTarget.Contains(combat)) continue;
                sharedTarget.Add(combat);

                var damage = this.damage;

                if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("TRAPDAMAGE", out var damageIncrease))
                {
                    // Scales damage by a hard-mode percentage. For example, 2 damage with a value
                    // of 50 becomes 2 + 2 * 0.5 = 3.
                    damage += damage * (damageIncrease / 100.0f);
                }
                
                var damageInstance = DamageInstance.GetDamage(null, null, rigidbodies[i].transform.position, 0xffffffff, damage, EDamageType.Slice, EDamageFromType.Trap, Vector2.zero, staggeringLevel, externalForcePower);

                // The sound is broadcast only when the damage was applied successfully. The
                // target's body material is sent as an int.
                if (combat.ApplyDamage(damageInstance) == EApplyDamageResult.Success)
                {
                    RpcCreateAttackSound(combat.transform.position, (int)combat.BodyMaterial);
                }
            }
        }
    }

    IEnumerator ExplodeCoroutine()
    {
        // Captures the set once, so every group in this cycle comes from the same array even if
        // the field changes.
        var useSubGroupsThisCycle = this.useSubExplosionPointGroups;
        var explosionGroupCount = GetExplosionGroupCount(useSubGroupsThisCycle);

        for (int i = 0; i < explosionGroupCount; i++)
        {
            RpcCreateWarning(i, useSubGroupsThisCycle);
            yield return new WaitForSeconds(warningTime);

            RpcCreateExplodeFx(i, useSubGroupsThisCycle);
            sharedTarget.Clear();
            Explode(i, useSubGroupsThisCycle);

            // There is no pause after the last group. With 3 groups, a warningTime of 1 and an
            // interval of 0.2, a cycle takes 1 + 0.2 + 1 + 0.2 + 1 = 3.4 seconds before the timer
            // starts again.
            if (i < explosionGroupCount - 1 && explosionGroupInterval > 0f)
            {
                yield return new WaitForSeconds(explosionGroupInterval);
            }
        }

        // Alternation happens only when at least one sub group has points. Otherwise every cycle
        // uses the main groups.
        if (HasExplosionPointGroupData(subExplosionPointGroups))
        {
            useSubExplosionPointGroups = !useSubExplosionPointGroups;
        }
        // Clearing the handle lets Update start counting toward the next cycle.
        explodeCoroutine = null;
    }

    private int ExplosionGroupCount => GetExplosionGroupCount(useSubExplosionPointGroups);

    private Transform[] GetExplosionPoints(int groupIndex)
    {
        return GetExplosionPoints(groupIndex, useSubExplosionPointGroups);
    }

    private Transform[] GetExplosionPoints(int groupIndex, bool useSubGroup)
    {
        var groups = GetExplosionPointGroups(useSubGroup);
        // A missing set, an index out of range or a null entry all yield no points, rather than an
        // exception.
        if (groups == null || groups.Length == 0 || groupIndex < 0 || groupIndex >= groups.Length || groups[groupIndex] == null)
        {
            return EmptyExplosionPoints;
        }

        return groups[groupIndex].ExplosionPoints;
    }

    private int GetExplosionGroupCount(bool useSubGroup)
    {
        var groups = GetExplosionPointGroups(useSubGroup);
        return groups == null ? 0 : groups.Length;
    }

    private ExplosionPointGroup[] GetExplosionPointGroups(bool useSubGroup)
    {
        return useSubGroup ? subExplosionPointGroups : explosionPointGroups;
    }

    private bool HasExplosionPointGroupData(ExplosionPointGroup[] groups)
    {
        if (groups == null)
        {
            return false;
        }

        foreach (var group in groups)
        {
            if (group != null && group.ExplosionPoints.Length > 0)
            {
                return true;
            }
        }

        return false;
    }

    private void CacheExplosionPointGroups()
    {
        CacheExplosionPointGroups(explosionPointGroups);
        CacheExplosionPointGroups(subExplosionPointGroups);
    }

    private void CacheExplosionPointGroups(ExplosionPointGroup[] groups)
    {
        if (groups == null)
        {
            return;
        }

        foreach (var group in groups)
        {
            // Skips null entries that can appear in an array edited in the inspector.
            group?.CacheExplosionPoints();
        }
    }

    void ClearWarnings()
    {
        foreach (var warning in warningList)
        {
            // Despawns every tracked tile, then forgets them all.
            warning.Despawn();
        }
        warningList.Clear();
    }

    [ClientRpc]
    void RpcCreateAttackSound(Vector3 position, int material)
    {
        // An unset event reference means no sound is played.
        if (!attackSucceededSoundEvent.IsNull)
        {
            var instance = FMODUnity.RuntimeManager.CreateInstance(attackSucceededSoundEvent);
            instance.setParameterByName("Material", material);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            // Releasing right after start lets FMOD free the instance once playback finishes,
            // without keeping a handle.
            instance.release();
        }
    }
}
