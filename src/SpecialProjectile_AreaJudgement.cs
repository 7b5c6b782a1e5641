/*
 * Deals repeated area damage on the server and shows hit feedback on clients. Initialize places
 * and aims the projectile and stores its owner, damage and callbacks. OnSpawn then restores the
 * check count and timer for a pooled reuse. Each server Update advances a lifetime timer and a
 * repeat timer, and every repeat runs one overlap query (circle or rotated box) into a static
 * buffer and calls Attack for each collider found. Attack filters duplicate targets, applies a
 * DamageInstance, and on success fires the onAttack callback and RpcCollision for effects and
 * sound. OnStartClient fades the visuals for the local player's or a party member's projectile
 * according to the options.
 */
using FMOD;
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Runtime.InteropServices;

public class SpecialProjectile_AreaJudgement : ProjectileBase
{
    public enum ECollisionType                      // 콜라이더의 종류
    {
        Circle,
        LaserBeam
    }

    [Header("Collision")]
    public float radius = 2.5f;                // 원형 콜라이더 반지름 (원형 Only)
    public Vector2 size = new Vector2(1f, 1f);  // 광선 콜라이더 크기 (광선빔 Only)
    /// <summary>
    /// The box centre is pushed along transform.up by size.y times this ratio; with size.y = 1 the
    /// centre sits 0.4 above the pivot, so the box spans from -0.1 to 0.9 along up.
    /// </summary>
    private float beamRatio = 0.4f;             // 광선의 원점 위치 비율(높이에 곱해져 광선이 시작할 높이를 결정)
    /// <summary>
    /// Static, so every instance writes into the same buffer; its contents are meaningful only
    /// right after a CheckCollisionJudgement call, and only up to the count that call returns.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[30];          // 충돌 엔티티 정보들
    private int hitCount;

    [Header("Main Elements")]
    public ECollisionType collisionType;                            // 콜라이더의 종류
    public string damageId = "Skill_JudgementOfThunder";            // 데미지 ID
    public float damage;                                            // 최종 데이터 수치
    [SyncVar] public UnitAvatar owner;                              // 공격한 캐릭터

    /// <summary>
    /// Assignments through this property go via Mirror's generated sync-var setter so the change is
    /// replicated; writing the field directly skips that path.
    /// </summary>
    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
    }

    public Vector3 motionDataBegin = Vector3.zero;    // 기합 시작/종료 벡터
    public Vector3 motionDataEnd = Vector3.zero;      // 기합 방향/각도 벡터
    public long targetTeam;                                   // 공격할 팀
    public int staggeringLevel = 1;                 // 경직 레벨
    public float externalForcePower = 2f;           // 넉백 수치
    public EDamageFromType fromType;                                // 물리 or 마법
    public float height;                                            // 높이
    [SyncVar] public float rangeBonus;                              // 사정거리를 보너스

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 131072uL, null);
    }

    public EDamageElementalType elementalType;
    private Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    public override int HitCount => hitCount;
    List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();
    List<CombatBehaviour> sharedTarget = null;

    [Header("Hit Feedback")]
    public GameObject bladeZoneFxSlashHitPrefab;                                // 블레이드존 베기 이펙트 프리팹(선택)
    public EventReference attackSucceededSoundEvent;

    [Header("Transparent")]
    public Light2D relatedLight;

    [Header("Blade Zone")]                                                 
    public int attackCount = 10;                                // 판정 딜레이 횟수
    /// <summary>
    /// Holds the first attackCount seen, so OnSpawn can restore it after Update has counted it down
    /// in a previous use.
    /// </summary>
    private int? defaultAttackCount;                            // 풀 재사용 시 복원할 판정 횟수
    /// <summary>
    /// With the defaults, 10 checks × 0.12 s = 1.2 s, the same span as destroyTimer.
    /// </summary>
    public Timer bladeZoneAttackTimer = new Timer(0.12f);      // 판정 딜레이
    public Timer destroyTimer = new Timer(1.2f);     // 소멸 타이머

    // 디버그용 Gizmo 출력
    private void OnDrawGizmos()
    {
        // 원형 콜라이더 충돌 범위
        if (collisionType == ECollisionType.Circle)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position, radius);
        }
        // 광선빔 콜라이더 충돌 범위
        else if (collisionType == ECollisionType.LaserBeam)
        {
            Gizmos.color = Color.blue;
            // The matrix is saved and restored so gizmos drawn after this one are not drawn in the
            // rotated space.
            Matrix4x4 originalMatrix = Gizmos.matrix; // 원래의 Gizmos.matrix를 저장해둠
            var offset = transform.up * (size.y * beamRatio);
            // Uses the same offset and rotation as the LaserBeam query in CheckCollisionJudgement.
            // Neither this box nor the circle above includes rangeBonus, so the drawn area can be
            // smaller than the real one.
            Gizmos.matrix = Matrix4x4.TRS(transform.position + offset, transform.rotation, Vector3.one);
            Gizmos.DrawWireCube(Vector3.zero, size); // 로컬 위치를 (0,0,0)으로 설정하후 박스 콜라이더를 그림
            Gizmos.matrix = originalMatrix; // 원래의 Gizmos.matrix로 되돌림
        }
    }

    void Update()
    {
        // Hit detection, damage and lifetime run only on the server; clients see results through
        // RpcCollision.
        if (!isServer) return;

        // 내구 시간이 끝났다면 소멸
        if (destroyTimer.Update(Time.deltaTime)) { Despawn(); return; }

        if (attackCount > 0)
        {
            if (bladeZoneAttackTimer.Update(Time.deltaTime))
            {
                // Clearing per tick lets the same target be hit once on each tick, up to
                // attackCount times in total, unless sharedTarget blocks it.
                attackedInSwing.Clear();
                attackCount--;
                if (owner)
                {
                    // This local count is the number of colliders found this tick; the field of
                    // the same name counts only successful hits.
                    int hitCount = CheckCollisionJudgement(hits);
                    for (int i = 0; i < hitCount; i++)
                    {
                        // Skips colliders whose transform is gone and the owner's own transform,
                        // so the caster is not hit by its own zone.
                        if (hits[i].transform == null || owner.transform == hits[i].transform) continue;
                        Attack(0, hits[i].transform.position, hits[i].transform);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks the projectile as related when its owner, or the owner's leader, is in
    /// PlayerSpawner.MultiplayerList. ownerIndex is 1 if the local client owns it and 0 for another
    /// party member.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();

        int ownerIndex = -1;
        bool isRelatedToOthers = false;

        // 파티원 체크
        if (owner)
        {
            bool isRelated = false;
            foreach (var dit in PlayerSpawner.MultiplayerList)
            {
                if (!dit)
                    continue;

                // 소유자 or 발도자(MRT방식)
                if (owner.gameObject == dit.gameObject || (owner.NetworkLeader && owner.NetworkLeader.gameObject == dit.gameObject))
                {
                    isRelated = true;
                    break;
                }
            }

            isRelatedToOthers = false;
            if (isRelated)
            {
                if (!owner.isOwned) { ownerIndex = 0; }      // 파티원
                else { ownerIndex = 1; }                            // 본인
                isRelatedToOthers = true;
            }
        }

        if (isRelatedToOthers)
        {
            SetTransparentOnMultiplayer(ownerIndex);
            if (OptionsBinding.Instance)
            {
                bool isChangeSetting = false;
                switch (ownerIndex)
                {
                    // Defaults differ: PartyMemberFX falls back to 1, which fades party effects to
                    // 50%, while MyFX falls back to 0, which leaves the player's own effects
                    // unchanged.
                    case 0: if (OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1) != 0) { isChangeSetting = true; } break;
                    case 1: if (OptionsBinding.Instance.Options.GetInt("MyFX", 0) != 0) { isChangeSetting = true; } break;
                    default: break;
                }

                if (isChangeSetting) { SetTransparentOnMultiplayer(ownerIndex); }
            }
        }
    }

    /// <summary>
    /// Returns true only when ApplyDamage reports Success. The target's Hitbox must resolve to a
    /// CombatBehaviour, or nothing happens.
    /// </summary>
    protected virtual bool Attack(int type, Vector3 hitPoint, Transform hitTransform)
    {
        bool isAttacked = false;
        Vector3 dir = hitTransform.position - transform.position;
        Hitbox hitbox = hitTransform.GetComponent<Hitbox>();
        CombatBehaviour attackedBehaviour = (hitbox != null ? hitbox.GetCombatBehaviour() : null);
        if (attackedBehaviour && !attackedInSwing.Contains(attackedBehaviour))
        {
            // sharedTarget is a list supplied by the caller and may be shared with other
            // projectiles. A target is added before ApplyDamage runs, so even a failed hit blocks
            // later hits from this tick and from anything sharing the list.
            if (sharedTarget == null || !sharedTarget.Contains(attackedBehaviour))
            {
                attackedInSwing.Add(attackedBehaviour);
                if (sharedTarget != null) { sharedTarget.Add(attackedBehaviour); }

                // The base damage is scaled by defaultDamageRatio, and then
                // additionalDamagePercent is added on top, e.g. 100 damage with 20 percent becomes
                // 120. Crit chance and rate are added, and the crit multiplier is multiplied.
                var damageInstance = DamageInstance.GetDamage(owner, damageId, hitPoint, targetTeam, (damage * defaultDamageRatio),
                    EDamageType.Slice, fromType, dir, staggeringLevel, externalForcePower);

                damageInstance.flag = swingId;
                damageInstance.criticalChancePercent += additionalCriticalChancePercent;
                damageInstance.criticalDamageRate += additionalCriticalDamageRate;
                damageInstance.criticalDamageMultiplier *= additionalCriticalDamageMultiplier;
                damageInstance.damage += (damageInstance.damage * additionalDamagePercent) / 100f;
                damageInstance.ignoreDefense += ignoreDefense;
                damageInstance.elementalType = elementalType;

                if (elementalType == EDamageElementalType.Chaos && useChaosDamageColor)
                {
                    damageInstance.SetCustomColor(true, chaosDamageColor);
                }

                // A success raises the hitCount field that HitCount exposes and tells every client
                // where the hit landed.
                if (attackedBehaviour.ApplyDamage(damageInstance) == EApplyDamageResult.Success)
                {
                    onAttack?.Invoke(attackedBehaviour, damageInstance, this);

                    isAttacked = true;
                    hitCount++;

                    RpcCollision(this.transform.position, attackedBehaviour.transform.position, attackedBehaviour);
                }
            }
        }
        return isAttacked;
    }

    /// <summary>
    /// Runs on clients. The effect spawns within 0.4 units of the hit point, tilted by a random
    /// ±45° from the direction of travel. Its x scale is flipped by the sign of the owner's
    /// localScale.x so it mirrors the owner's facing, or uses 1 without an owner.
    /// </summary>
    [ClientRpc]
    void RpcCollision(Vector2 startPoint, Vector2 hitPoint, CombatBehaviour combatBehaviour)
    {
        // 피격 이펙트
        float angle = BratavexUtility.GetAngleFromVector(hitPoint - startPoint);
        if (bladeZoneFxSlashHitPrefab)
        {
            float scaler = (owner) ? Mathf.Sign(owner.transform.localScale.x) : 1f;
            SpriteFx hitEffect = SpriteFx.Pool.Spawn(bladeZoneFxSlashHitPrefab, hitPoint + UnityEngine.Random.insideUnitCircle * 0.4f, null);
            hitEffect.SetRotation(new Vector3(0f, 0f, angle + UnityEngine.Random.Range(-45f, 45f)));
            Vector3 fxScale = hitEffect.transform.localScale;
            fxScale.x *= scaler;
            hitEffect.SetScale(fxScale);
        }

        // SFX
        if (combatBehaviour && !attackSucceededSoundEvent.IsNull)
        {
            var sfx = RuntimeManager.CreateInstance(attackSucceededSoundEvent);
            // The sound's Material parameter is the target's BodyMaterial enum value, cast to
            // float.
            sfx.setParameterByName("Material", (float)combatBehaviour.BodyMaterial);
            sfx.set3DAttributes(RuntimeUtils.To3DAttributes(hitPoint));
            sfx.start();
            // Releasing right after start lets FMOD free the one-shot instance once it finishes
            // playing.
            sfx.release();
        }
    }

    /// <summary>
    /// Copies every argument and moves the projectile to motionDataBegin. It turns it about z by
    /// the angle BratavexUtility.GetAngle returns for the end and begin vectors, which sets the
    /// transform.up that the LaserBeam box uses.
    /// </summary>
    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower,
        UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack,
        float rangeBonus, EDamageElementalType elementalType)
    {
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

        this.transform.position = motionDataBegin;
        this.transform.eulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
    }

    public override void OnSpawn()
    {
        // Resets per-use state so a pooled instance starts with its full count of checks and no
        // remembered targets.
        attackedInSwing.Clear();
        if (defaultAttackCount == null) { defaultAttackCount = attackCount; }
        attackCount = defaultAttackCount.Value;
        bladeZoneAttackTimer.SetTimer(0f);
    }

    public override void OnSpawnFinalized() { }
    public override void DestroySelf(bool forceDestroy) { Despawn(); }
    public override void OnDespawn()
    {
        // Clears the hit count and callback, so a reused instance neither reports old hits nor
        // invokes a previous caller's callback.
        hitCount = 0;
        onAttack = null;
    }

    /// <summary>
    /// The base version returns Vector2.zero whatever the degree.
    /// </summary>
    public virtual Vector2 GetSize(float degree) { return Vector2.zero; }

    /// <summary>
    /// Writes the colliders on CombatManager.Topdown1FLayerMask into the buffer and returns how
    /// many were found, or 0 for any other collision type.
    /// </summary>
    protected virtual int CheckCollisionJudgement(Collider2D[] hits)
    {
        // 원형 판정
        if (collisionType == ECollisionType.Circle)
        {
            // rangeBonus grows the radius in proportion: radius 2.5 with bonus 0.2 gives 2.5 + 0.5
            // = 3.0. The box below is not scaled by it.
            return BratavexPhysics2D.OverlapCircle((Vector2)this.transform.position, radius + (radius * rangeBonus), hits, CombatManager.Topdown1FLayerMask);
        }
        // 광선 판정
        else if (collisionType == ECollisionType.LaserBeam)
        {
            var offset = transform.up * (size.y * beamRatio);
            return BratavexPhysics2D.OverlapBox(transform.position + offset, size, transform.eulerAngles.z, hits, CombatManager.Topdown1FLayerMask);
        }

        return 0;
    }

    /// <summary>
    /// Reads the option that matches ownerIndex: values 1, 2 and 3 give alpha 0.5, 0.15 and 0. Any
    /// other value, or an ownerIndex other than 0 or 1, changes nothing. A
    /// TopdownActorRenderingMetadata component is required.
    /// </summary>
    private void SetTransparentOnMultiplayer(int ownerIndex)
    {
        if (!OptionsBinding.Instance)
            return;

        var rendering = GetComponent<TopdownActorRenderingMetadata>();
        var rigidbody = GetComponent<TopdownRigidbody>();
        if (rendering)
        {
            int currentValue = 0;
            if (ownerIndex == 0) { currentValue = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1); }
            else if (ownerIndex == 1) { currentValue = OptionsBinding.Instance.Options.GetInt("MyFX", 0); }

            switch (currentValue)
            {
                case 1:
                    // 50%
                    if (rendering.bodyRenderer)
                    {
                        if (CombatManager.Instance)
                        {
                            // Switches to CombatManager's shared sprite-lit material before the
                            // alpha is set.
                            rendering.bodyRenderer.material = CombatManager.Instance.spriteLitMaterial;
                        }
                        rendering.bodyRenderer.color = new Color(1f, 1f, 1f, 0.5f);
                        if (rigidbody)
                        {
                            // The rigidbody's baseAlpha is set to match the renderer's alpha.
                            rigidbody.baseAlpha = 0.5f;
                        }
                    }
                    if (relatedLight)
                    {
                        // The light is turned off for every fade level, even when bodyRenderer is
                        // missing.
                        relatedLight.enabled = false;
                    }
                    break;

                case 2:
                    // 15%
                    if (rendering.bodyRenderer)
                    {
                        if (CombatManager.Instance)
                        {
                            rendering.bodyRenderer.material = CombatManager.Instance.spriteLitMaterial;
                        }
                        rendering.bodyRenderer.color = new Color(1f, 1f, 1f, 0.15f);
                        if (rigidbody)
                        {
                            rigidbody.baseAlpha = 0.15f;
                        }
                    }
                    if (relatedLight)
                    {
                        relatedLight.enabled = false;
                    }
                    break;

                case 3:
                    // 안보이기
                    if (rendering.bodyRenderer)
                    {
                        if (CombatManager.Instance)
                        {
                            rendering.bodyRenderer.material = CombatManager.Instance.spriteLitMaterial;
                        }
                        rendering.bodyRenderer.color = new Color(1f, 1f, 1f, 0);
                        if (rigidbody)
                        {
                            rigidbody.baseAlpha = 0;
                        }
                    }
                    if (relatedLight)
                    {
                        relatedLight.enabled = false;
                    }
                    break;

                default:
                    break;
            }
        }
    }
}
