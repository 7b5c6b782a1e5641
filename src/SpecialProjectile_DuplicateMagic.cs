/*
 * A short-lived server projectile that replays the owner's last used magic. About 0.05 s after it
 * starts updating, it looks up the owner's SkillController. If that controller has a last used
 * magic, the magic is fired again from this projectile's begin and end points and height. The
 * record is then cleared and the projectile despawns. Owner, used MP and range bonus are SyncVars
 * set through their Network properties so Mirror sends their changes to clients.
 */
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class SpecialProjectile_DuplicateMagic : ProjectileBase, IMPRelatedProjectile
{
    [Header("Main Elements")]

    public string damageId = "";

    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;

    int hitCount;
    protected readonly RaycastHit2D[] hits = new RaycastHit2D[30];

    public float damage = 0;

    public bool canBeTransparentOnMultiplayer = false;

    /// <summary>
    /// Replicated to clients; assign it through Networkowner so the change is marked for sync.
    /// </summary>
    [SyncVar]
    public UnitAvatar owner;

    /// <summary>
    /// Each SyncVar property passes its own dirty bit to the setter.
    /// </summary>
    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
    }

    public long targetTeam;

    public int staggeringLevel = 1;

    public float externalForcePower = 2.0f;

    public EDamageFromType fromType;

    public float height = 0.0f;

    /// <summary>
    /// MP spent on this projectile, set through SetUsedMP and replicated to clients.
    /// </summary>
    [SyncVar]
    public int usedMP;

    public int NetworkusedMP
    {
        get => usedMP;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref usedMP, 131072uL, null);
    }

    /// <summary>
    /// Replicated copy of the range bonus given to Initialize.
    /// </summary>
    [SyncVar]
    public float rangeBonus = 0.0f;

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 262144uL, null);
    }

    public EDamageElementalType elementalType = EDamageElementalType.Physical;

    public override int HitCount { get { return hitCount; } }

    public void SetUsedMP(int usedMP)
    {
        NetworkusedMP = usedMP;
    }

    /// <summary>
    /// Only the server instance runs the replay logic.
    /// </summary>
    private void Update()
    {
        if (this.isServer)
        {
            OnUpdateServer();
        }
    }

    private System.Collections.Generic.List<CombatBehaviour> attackedInSwing = new System.Collections.Generic.List<CombatBehaviour>();

    /// <summary>
    /// Delay after which the last used magic is fired again and the projectile despawns.
    /// </summary>
    [Header("Fire Bullet")]
    private Timer bulletSpawnTimer = new Timer(0.05f);

    protected virtual void OnUpdateServer()
    {
        if (bulletSpawnTimer.Update(Time.deltaTime))
        {
            // With no owner or no SkillController, nothing is fired, but the projectile still
            // despawns below.
            if (Networkowner && Networkowner.TryGetComponent(out SkillController ownerSkillController))
            {
                var ownerAvatar = ownerSkillController.GetLastUsedMagic();
                if (ownerAvatar)
                {
                    ownerAvatar.FireCasting(motionDataBegin, motionDataEnd, height, 0, false, false, ownerSkillController);
                }

                // Cleared even when no magic was recorded, so a later duplicate cannot fire the
                // same magic again.
                ownerSkillController.ClearLastUsedMagic();
            }

            Despawn();
        }
    }

    private System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    System.Collections.Generic.List<CombatBehaviour> sharedTarget;

    /// <summary>
    /// Stores the settings, sets owner and range bonus through their sync properties, and faces the
    /// projectile from motionDataBegin toward motionDataEnd.
    /// </summary>
    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, System.Collections.Generic.List<CombatBehaviour> sharedTarget, System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
    {
        this.canBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;
        this.fromType = fromType;
        this.damageId = damageId;
        this.damage = damage;
        Networkowner = owner;
        this.staggeringLevel = staggeringLevel;
        this.externalForcePower = externalForcePower;
        this.targetTeam = targetTeam;
        this.height = height;
        this.motionDataBegin = motionDataBegin;
        this.motionDataEnd = motionDataEnd;
        this.sharedTarget = sharedTarget;
        this.onAttack = onAttack;
        this.NetworkrangeBonus = rangeBonus;
        this.elementalType = elementalType;
        transform.position = motionDataBegin;
        transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
    }


    /// <summary>
    /// Empties the per-swing hit list when a reused instance starts.
    /// </summary>
    public override void OnSpawn()
    {
        attackedInSwing.Clear();
    }

    public override void OnSpawnFinalized()
    {

    }
    
    public override void DestroySelf(bool forceDestroy)
    {
        Despawn();
    }

    /// <summary>
    /// Resets the hit count and drops the attack callback when the projectile despawns.
    /// </summary>
    public override void OnDespawn()
    {
        hitCount = 0;
        onAttack = null;
    }
}
