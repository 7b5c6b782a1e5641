/*
 * Creates a ground crack that strikes once and then removes itself, with all logic running on the
 * server. Initialize must set an owner and damage first. After 0.5 s, every hitbox overlapping the
 * polygon on the 1F topdown layers takes one hit of damage. Disappearing is then set; as a
 * SyncVar, it moves each client's animator from LOOP to END. One second later the object is
 * destroyed on the network. ForceEnd skips the strike and goes straight to the destroy countdown.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class QBossCrack : NetworkBehaviour
{
    public PolygonCollider2D polygonCollider;
    private Timer attackTimer = new Timer(0.5f);
    public Timer destroyTimer = new Timer(1f);
    UnitAvatar owner;
    float damage = 0;
    public GameObject attackFxPrefab;
    /// <summary>
    /// A static list shared by all cracks. It is cleared before each overlap query so that earlier
    /// results are not counted again.
    /// </summary>
    static readonly List<Collider2D> cachedOverlapResults = new List<Collider2D>();

    public Animator2D_SpriteRenderer crackAnimator;
    [SyncVar]
    public bool disappearing = false;
    private void Start()
    {
        crackAnimator.SetTransition(new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP", ()=>true, true),
            new FSMTransitionMetadata("LOOP", "END", ()=>disappearing, false),
        }
        );
    }
    private void Update()
    {
        if (!isServer) return;
        if (!disappearing)
        {
            if (attackTimer.Update(Time.deltaTime))
            {
                // With no owner set, no damage is dealt and disappearing is not set on this tick.
                if (!owner) return;
                // Set before the strike so the damage block cannot run again, and so clients start
                // the END animation.
                disappearing = true;
                RpcCreateAttackFx();
                cachedOverlapResults.Clear();

                ContactFilter2D contactFilter = new ContactFilter2D();
                contactFilter.SetLayerMask(CombatManager.Topdown1FLayerMask);
                contactFilter.useLayerMask = true;
                polygonCollider.Overlap(contactFilter, cachedOverlapResults);

                for (int i = 0; i < cachedOverlapResults.Count; i++)
                {
                    if (cachedOverlapResults[i].TryGetComponent(out Hitbox hitbox))
                    {
                        // Hitboxes without a CombatBehaviour are ignored.
                        CombatBehaviour cb = hitbox.GetCombatBehaviour(0);
                        if (cb)
                        {
                            DamageInstance damageInstance = DamageInstance.GetDamage(owner, "Crack", hitbox.transform.position, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), damage, EDamageType.Projectile, EDamageFromType.DirectAttack, Vector2.zero, 0, 0);
                            cb.ApplyDamage(damageInstance);
                        }
                    }
                }
            }
        }
        else
        {
            // Both the normal strike and ForceEnd lead here, giving one second for the END
            // animation before removal.
            if (destroyTimer.Update(Time.deltaTime))
            {
                NetworkServer.Destroy(this.gameObject);
            }
        }
    }
    [ClientRpc]
    public void RpcCreateAttackFx()
    {
        if (attackFxPrefab)
        {
            SpriteFx.Pool.Spawn(attackFxPrefab, transform.position, null);
        }
    }

    [Server]
    public void Initialize(UnitAvatar owner, float damage)
    {
        this.owner = owner;
        this.damage = damage;
    }
    [Server]
    public void ForceEnd()
    {
        disappearing = true;
    }
}
