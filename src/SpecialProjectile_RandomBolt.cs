/*
 * Spawns a single random bolt from the owner's equipped magic and then removes itself. After a
 * short delay on the server it collects the owner's magic charms whose contained magic prefab has
 * an ActiveSkill_Bolt component and that still have ammo. It picks one at random and fires it from
 * motionDataBegin toward motionDataEnd. It despawns whether or not a bolt was fired.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

public class SpecialProjectile_RandomBolt : ProjectileBase, IMPRelatedProjectile
{
    private int hitCount;

    [Header("Main Elements")]
    public string damageId = "";
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    public float damage;
    public int staggeringLevel = 1;
    public float externalForcePower = 2f;
    public bool canBeTransparentOnMultiplayer;
    [Mirror.SyncVar]
    public UnitAvatar owner;

    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
    }

    public long targetTeam;
    [Mirror.SyncVar]
    public int usedMP;

    public int NetworkusedMP
    {
        get => usedMP;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref usedMP, 131072uL, null);
    }

    [Mirror.SyncVar]
    public float rangeBonus;

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 262144uL, null);
    }

    public EDamageFromType fromType;
    public float height;
    public EDamageElementalType elementalType;
    private System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    private List<CombatBehaviour> sharedTarget;
    private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();

    [Header("Fire Bullet")]
    private Timer bulletSpawnTimer = new Timer(0.05f);

    public override int HitCount => hitCount;

    public void SetUsedMP(int usedMP)
    {
        this.usedMP = usedMP;
    }

    void Update()
    {
        // All work is server-side; clients only see the bolt that FireCasting spawns.
        if (isServer)
        {
            OnUpdateServer();
        }
    }

    protected virtual void OnUpdateServer()
    {
        if (bulletSpawnTimer.Update(Time.deltaTime) == true)
        {
            // Needs an owner with a SkillController and a grid inventory; otherwise it falls
            // through and despawns without firing.
            if (owner && owner.TryGetComponent<SkillController>(out var skillController))
            {
                if(skillController.GridInventory != null)
                {
                    List<Charm_Magic> magicCharms = new List<Charm_Magic>();

                    // Keeps only charms whose magic prefab is a bolt skill and whose currentAmmo
                    // is above zero, so empty or non-bolt magic is never chosen.
                    foreach (var item in skillController.GridInventory.charms.Values)
                    {
                        if (item is Charm_Magic magicCharm)
                        {
                            var magic = magicCharm.ContainedMagic;
                            if (magic)
                            {
                                if(magic.magicPrefab != null)
                                {
                                    if(magic.magicPrefab.TryGetComponent<ActiveSkill_Bolt>(out var bolt))
                                    {
                                        if(magicCharm.currentAmmo > 0)
                                        {
                                            magicCharms.Add(magicCharm);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (magicCharms.Count > 0)
                    {
                        // The integer Random.Range excludes its upper bound, so each candidate
                        // from 0 to Count - 1 is equally likely.
                        var randomCharm = magicCharms[Random.Range(0, magicCharms.Count)];

                        // The callback flags each spawned bolt so it uses the basic-attack damage
                        // bonus.
                        randomCharm.FireCasting(motionDataBegin, motionDataEnd, height, 0, true, false, skillController, (magic) =>
                        {
                            if (magic is ActiveSkill_Bolt bolt)
                            {
                                bolt.relatedToBasicAttackDamageBonus = true;
                            }
                        });
                    }
                }
            }
            // Runs once the timer elapses, even when no candidate was found, so the projectile
            // never stays alive waiting.
            Despawn();
        }
    }

    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
    {
        this.canBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;
        this.fromType = fromType;
        this.damageId = damageId;
        this.damage = damage;
        this.owner = owner;
        this.staggeringLevel = staggeringLevel;
        this.externalForcePower = externalForcePower;
        this.targetTeam = targetTeam;
        this.height = height;
        this.motionDataBegin = motionDataBegin;
        this.motionDataEnd = motionDataEnd;
        this.sharedTarget = sharedTarget;
        this.onAttack = onAttack;
        this.rangeBonus = rangeBonus;
        this.elementalType = elementalType;
        transform.position = motionDataBegin;
        // Rotates the projectile around Z to face from the start point toward the end point.
        transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
    }

    public override void OnSpawn()
    {
        attackedInSwing.Clear();
    }

    protected readonly RaycastHit2D[] hits = new RaycastHit2D[30];

    public override void OnSpawnFinalized()
    {
        
    }

    public override void DestroySelf(bool forceDestroy)
    {
        Despawn();
    }

    public override void OnDespawn()
    {
        // Resets per-spawn state so a pooled instance carries no hit count or callback into its
        // next use.
        hitCount = 0;
        onAttack = null;
    }
}
