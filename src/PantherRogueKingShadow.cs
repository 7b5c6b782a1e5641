/*
 * Runs a networked shadow copy of Unit_PantherRogueKing that performs reduced versions of its
 * dagger and melee skills. On the server it first glides from its spawn point to targetPos, then
 * waits for skill calls. Each server entry point stores the caster in a shared field and fires a
 * ClientRpc that sets a trigger. The trigger moves the client animator from IDLE into the matching
 * skill state. The Fire/Begin/End methods run on both sides: only the server spawns bullets, while
 * every instance plays sounds and visuals.
 */
using FMODUnity;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// Shadow object which performs simplified skills.
/// </summary>
public class PantherRogueKingShadow : NetworkBehaviour
{
    /// <summary>
    /// Silhouette VFX timer.
    /// </summary>
    public Timer silhouetteTimer = new Timer(0.02f);
    #region Pre-cached
    /// <summary>
    /// Reusable buffers, so per-cast work does not allocate new arrays or lists.
    /// </summary>
    RaycastHit2D[] hits = new RaycastHit2D[10];
    List<CombatBehaviour> sharedCB = new List<CombatBehaviour>();
    #endregion

    #region Components

    [SyncVar] public Unit_PantherRogueKing owner;

    /// <summary>
    /// Setter goes through Mirror's sync var path with dirty bit 1, so assigning here marks owner
    /// for replication to clients.
    /// </summary>
    public Unit_PantherRogueKing Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 1uL, null);
    }

    /// <summary>
    /// Captured from the spawn position in OnStartServer and used as the start of the appear
    /// movement.
    /// </summary>
    public Vector3 startPos;
    public Vector3 targetPos;
    /// <summary>
    /// Progress of the appear movement, from 0 to 1.
    /// </summary>
    float time = 0;
    /// <summary>
    /// Phase 0 is the appear movement. Any other value leaves the server Update with nothing to do.
    /// </summary>
    public int shadowPhase = 0;
    public Animator2D_Basic animator;
    public SpriteRenderer spriteRenderer;
    #endregion
    #region Throw Dagger
    [Header("Throw Dagger")]
    public GameObject daggerBulletPrefab;
    /// <summary>
    /// Caster whose damage and hostile layers every skill's bullets use. All four skills overwrite
    /// it, so it always holds the most recent caster.
    /// </summary>
    UnitAvatar throwDaggerParentServerside;
    UnitAvatar throwDaggerTargetServerside;
    public Trigger throwDaggerTriggerClientside = new Trigger();
    public EventReference throwDaggerSound;
    #endregion
    #region Dagger Spread
    [Header("Dagger Spread")]
    public GameObject daggerSpreadBulletPrefab;
    public Trigger daggerSpreadTriggerClientside = new Trigger();
    public EventReference daggerSpreadThrowSound;
    #endregion
    #region Melle Attack
    [Header("Melee Attack")]
    public bool meleeAttackMove = true;
    Vector2 meleeAttackDirection;
    public Trigger meleeAttackTriggerClientside = new Trigger();
    public float meleeAttackSpeed = 20;
    public Timer meleeAttackCollisionTimer = new Timer(0.06f);
    #endregion
    #region Random Dagger
    [Header("Random Dagger")]
    public GameObject randomDaggerBulletPrefab;
    public Vector3 randomDaggerTargetPosition;
    public Trigger randomDaggerTriggerClientside = new Trigger();
    public EventReference randomDaggerThrowSound;
    #endregion
    private void OnDrawGizmos()
    {
        Gizmos.DrawWireSphere(transform.position + new Vector3(0, 0.5f), 0.75f);
    }
    private void Start()
    {
        // Each skill leaves IDLE when its trigger is set and returns to IDLE with an always-true
        // condition.
        animator.SetTransition(new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "THROW_DAGGER", throwDaggerTriggerClientside.IsTriggered, false),
            new FSMTransitionMetadata("THROW_DAGGER", "IDLE", () => true, true),
            new FSMTransitionMetadata("IDLE", "DAGGER_SPREAD", daggerSpreadTriggerClientside.IsTriggered, false),
            new FSMTransitionMetadata("DAGGER_SPREAD", "IDLE", () => true, true),
            new FSMTransitionMetadata("IDLE", "MELEE_ATTACK", meleeAttackTriggerClientside.IsTriggered, false),
            new FSMTransitionMetadata("MELEE_ATTACK", "IDLE", () => true, true),
            new FSMTransitionMetadata("IDLE", "RANDOM_DAGGER", randomDaggerTriggerClientside.IsTriggered, false),
            new FSMTransitionMetadata("RANDOM_DAGGER", "IDLE", () => true, true),
        });
    }
    private void Update()
    {
        if (isServer)
        {
            switch (shadowPhase)
            {
                /*
                 * appear
                 */
                case 0:
                    // Advancing at three units per second, the appear movement lasts about a third
                    // of a second before clamping to 1 and moving to phase 1.
                    time += Time.deltaTime * 3;
                    if (time > 1)
                    {
                        time = 1;
                        shadowPhase = 1;
                    }
                    // Vector3.Slerp interpolates direction and magnitude about the world origin,
                    // so the path is curved rather than straight.
                    transform.position = Vector3.Slerp(startPos, targetPos, time);
                    break;
            }
        }

        if (isClient)
        {
            // Every 0.02 s, clients drop an afterimage of the current sprite as a half-transparent
            // black copy. It is offset by up to ±0.1 horizontally and 0.001–0.101 upward.
            if (silhouetteTimer.Update(Time.deltaTime))
            {
                var f = SilhouetteFx.Pool.Spawn(transform.position + new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), 0.001f + UnityEngine.Random.Range(0, 0.1f)));
                f.SetSprite(spriteRenderer.sprite, new Color(0, 0, 0, 0.5f), transform.localScale, 0.8f);
            }
        }
    }
    public override void OnStartServer()
    {
        base.OnStartServer();
        startPos = transform.position;
    }

    #region Throw Dagger Methods
    [Server]
    public void ThrowDagger(UnitAvatar parent, UnitAvatar target)
    {
        throwDaggerParentServerside = parent;
        throwDaggerTargetServerside = target;
        RpcThrowDagger();
    }

    [ClientRpc]
    void RpcThrowDagger()
    {
        throwDaggerTriggerClientside.SetValue(true);
    }
    public void FireDaggerAnimation()
    {
        if (isServer)
        {
            // The bullet is skipped unless both caster and target still exist; a destroyed Unity
            // object tests false. Damage is two thirds of the caster's standard damage, aimed from
            // the shadow at the target's current position.
            if (throwDaggerParentServerside && throwDaggerTargetServerside) Bullet.Pool.Spawn(daggerBulletPrefab, transform.position, false, EDamageFromType.None, null, throwDaggerParentServerside.RequestStandardDamage() * 0.6666f, 0, 2, throwDaggerParentServerside, throwDaggerParentServerside.GetHostileFactionLayers(EDamageFromType.None), 0.4f, transform.position, throwDaggerTargetServerside.transform.position);
        }

        // The sound plays on every instance that runs this method, server or client.
        if (!throwDaggerSound.IsNull)
        {
            RuntimeManager.PlayOneShot(throwDaggerSound, transform.position);
        }
    }
    #endregion

    #region Dagger Spread
    public void DaggerSpread(UnitAvatar parent)
    {
        throwDaggerParentServerside = parent;
        RpcDaggerSpread();
    }

    [ClientRpc]
    void RpcDaggerSpread()
    {
        daggerSpreadTriggerClientside.SetValue(true);
    }

    public void BeginDaggerSpreadAnimation()
    {

        // Places four arc warnings, one per quadrant at 0, 90, 180 and 270 degrees, each lasting
        // one second.
        for (float spreadPos = 0; spreadPos < 360; spreadPos += 90)
        {
            var aoe = UIManager.Pool.Spawn<UI_AOEWarning_PantherArc>(transform.position);
            aoe.transform.eulerAngles = new Vector3(0, 0, spreadPos);
            aoe.SetTime(1f);
            aoe.SetColor(AOEWarningFactory.HostileWarningColor);
        }
    }
    public void FireDaggerSpreadAnimation()
    {
        if (isServer)
        {
            StartCoroutine(DaggerSpreadCoroutine());
        }
        if (!daggerSpreadThrowSound.IsNull)
        {
            RuntimeManager.PlayOneShot(daggerSpreadThrowSound, transform.position);
        }
    }

    IEnumerator DaggerSpreadCoroutine()
    {
        // Two waves with a 0.02 s gap. Each wave covers 4 quadrants × 6 angles (17.5, 28.5 …
        // 72.5), so 24 bullets per wave and 48 in total. Tier 0 moves at speed scale 0.65 and tier
        // 1 at 1.0.
        for (int speedTier = 0; speedTier < 2; speedTier++)
        {
            for (float spreadPos = 0; spreadPos < 360; spreadPos += 90)
            {
                for (float angle = 17.5f; angle <= 72.5f; angle += 11)
                {
                    // The unit direction is scaled by 3 and added to the position, so it serves as
                    // the aim point for the bullet.
                    Vector2 vel = BratavexUtility.GetVector2FromAngle(spreadPos + angle) * 3;
                    var b = Bullet.Pool.Spawn(daggerSpreadBulletPrefab, transform.position, false, EDamageFromType.None, null, throwDaggerParentServerside.RequestStandardDamage(), 25, 3, throwDaggerParentServerside, throwDaggerParentServerside.GetHostileFactionLayers(EDamageFromType.None), 0.5f, transform.position, (Vector2)transform.position + vel);
                    b.speedScale = speedTier * 0.35f + 0.65f;
                }
            }


            yield return new WaitForSeconds(0.02f);
        }

    }
    #endregion

    #region Melee Attack
    /// <summary>
    /// Server-side entry point of the melee attack.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="direction"></param>
    [Server]
    public void MeleeAttack(UnitAvatar parent, Vector2 direction)
    {
        // Only the caster is stored. The direction travels to clients through the RPC.
        throwDaggerParentServerside = parent;
        RpcMeleeAttack(direction);
    }

    [ClientRpc]
    public void RpcMeleeAttack(Vector2 direction)
    {
        meleeAttackDirection = direction;
        meleeAttackTriggerClientside.SetValue(true);
    }
    public void FireMeleeAttackAnimation()
    {
        // The sprite is shown only between FireMeleeAttackAnimation and EndMeleeAttackAnimation.
        spriteRenderer.enabled = true;
        if (isServer)
        {
            meleeAttackMove = true;
        }
    }

    public void EndMeleeAttackAnimation()
    {
        spriteRenderer.enabled = false;
    }
    #endregion


    #region Random Dagger
    [Server]
    public void RandomDagger(UnitAvatar parent, Vector3 targetPosition)
    {
        throwDaggerParentServerside = parent;
        randomDaggerTargetPosition = targetPosition;
        // The same list goes to all five bullets of the volley. Clearing it on each cast means a
        // new volley starts with an empty list.
        sharedCB.Clear();
        RpcRandomDagger();
        Vector3 aimDir = targetPosition - transform.position;
        // The warning angle is taken at cast time, from the shadow's position toward the target.
        RpcCreateRandomDaggerWarning_(BratavexUtility.GetAngle(aimDir));
    }

    [ClientRpc]
    void RpcRandomDagger()
    {
        randomDaggerTriggerClientside.SetValue(true);
    }

    [ClientRpc]
    void RpcCreateRandomDaggerWarning_(float angle)
    {
        // Warnings always show when there is no CombatManager. Otherwise they show only when it
        // reports warnings visible for this owner.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(owner))
        {
            // Five lines at -40, -20, 0, 20 and 40 degrees around the aim angle, each 15 units
            // long, match the five daggers fired later.
            for (float pos = -40; pos <= 40; pos += 20)
            {
                AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, transform.position + BratavexUtility.GetVector3FromAngle(angle + pos) * 15, AOEWarningFactory.HostileWarningColor, 0.25f);
            }
        }
    }

    public void FireRandomDaggerAnimation()
    {
        if (isServer)
        {
            // The aim is recomputed at fire time from the stored target and the shadow's position
            // at that moment.
            float aimedAngle = BratavexUtility.GetAngle((Vector2)randomDaggerTargetPosition, (Vector2)transform.position);

            for (float pos = -40; pos <= 40; pos += 20)
            {
                Vector2 vel = BratavexUtility.GetVector2FromAngle(aimedAngle + pos) * 3;
                // Each dagger deals three quarters of the caster's standard damage.
                var b = Bullet.Pool.Spawn(randomDaggerBulletPrefab, transform.position, false, EDamageFromType.None, "", throwDaggerParentServerside.RequestStandardDamage() * 0.75f, 25, 3, throwDaggerParentServerside, throwDaggerParentServerside.GetHostileFactionLayers(EDamageFromType.None), 0.5f, transform.position, (Vector2)transform.position + vel, sharedCB);
                b.speedScale = UnityEngine.Random.Range(0, 0.1f) + 0.9f; // Should be: 0.9 to 1
            }
        }
        if (!randomDaggerThrowSound.IsNull)
        {
            RuntimeManager.PlayOneShot(randomDaggerThrowSound, transform.position);
        }
    }
    #endregion
}
