using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// The values of powerCrystalState (an int SyncVar): 0 before the crystals rise, 1 while they
    /// stand and the beam charges, 2 when the timer ran out first, 3 when all were broken.
    /// </summary>
    public static class ECrystalState
    {
        public const int None = 0;
        public const int Beaming = 1;
        public const int Failed = 2;
        public const int Succeeded = 3;
    }

    // The hooks of the SyncVars, in the form the weaved setters (Unit_QQBoss.NetworkCode) pass them.
    private Action<EAnimation, EAnimation> _Mirror_SyncVarHookDelegate_currentAction => HookCurrentAction;
    private Action<bool, bool> _Mirror_SyncVarHookDelegate_windmillBulletHellActivatedServer => HookWindmillBulletHellActivatedServer;
    private Action<int, int> _Mirror_SyncVarHookDelegate_blinkHideStateServer => HookBlinkState;
    private Action<bool, bool> _Mirror_SyncVarHookDelegate_isFoxAttackSafePositionObjectSpawned => HookFoxAttackSafePositionObjectSpawned;
    private Action<int, int> _Mirror_SyncVarHookDelegate_powerCrystalState => HookPowerCrystalActivated;
    private Action<int, int> _Mirror_SyncVarHookDelegate_mouseOrbStack => HookMouseOrbStackChanged;
    private Action<int, int> _Mirror_SyncVarHookDelegate_sealStageStack => HookSealStageStack;

    [Header("Diamond Explosion")]
    [Tooltip("폭발 Fx 생성 후 경고 표시까지 시간")]
    public float diamondExplosionActivationDelay = 0.25f;

    [Header("Power Crystal Success Attack")]
    [Tooltip("성공 공격 한 발의 타원 크기(가로, 세로 지름)")]
    public Vector2 powerCrystalSuccessStrikeSize = new Vector2(1.5f, 0.75f);

    /// <summary>
    /// One strike of the power crystal success attack: a warned ellipse on a random point of the
    /// fox attack area, or on a living player when aimAtPlayer, then the hit.
    /// </summary>
    [Server]
    private IEnumerator CreatePowerCrystalSuccessAttackServer(bool aimAtPlayer, Action onComplete)
    {
        Vector2 position;
        if (!aimAtPlayer || !TryGetRandomAlivePlayerPosition(out position))
        {
            position = GetRandomPointInDiamond(powerCrystalSuccessAttackPosition, powerCrystalSuccessAttackSize);
        }

        RpcCreatePowerCrystalSuccessWarning(position, powerCrystalSuccessStrikeSize, 0.5f);
        yield return powerCrystalSuccessAttackWarningWaitWfs;

        ApplyPowerCrystalSuccessStrikeDamage(position);

        onComplete?.Invoke();
    }

    private void ApplyPowerCrystalSuccessStrikeDamage(Vector2 center)
    {
        float radiusX = Mathf.Max(0.01f, powerCrystalSuccessStrikeSize.x * 0.5f);
        float radiusY = Mathf.Max(0.01f, powerCrystalSuccessStrikeSize.y * 0.5f);

        Collider2D[] hits = Physics2D.OverlapCircleAll(center, Mathf.Max(radiusX, radiusY), CombatManager.Topdown1FLayerMask);
        HashSet<CombatBehaviour> hitTargets = new HashSet<CombatBehaviour>();

        foreach (Collider2D col in hits)
        {
            Hitbox hitbox = col.GetComponent<Hitbox>();
            CombatBehaviour behaviour = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            if (!behaviour || behaviour == this)
                continue;

            // Only targets inside the ellipse are hit, e.g. with 1.5 x 0.75 a point 0.7 units to
            // the side is in, 0.5 units above is out.
            Vector2 contactPosition = col.ClosestPoint(center);
            Vector2 offset = contactPosition - center;
            if ((offset.x * offset.x) / (radiusX * radiusX) + (offset.y * offset.y) / (radiusY * radiusY) > 1f)
                continue;

            if (!hitTargets.Add(behaviour))
                continue;

            Vector2 direction = ((Vector2)behaviour.transform.position - center).normalized;
            DamageInstance damage = DamageInstance.GetDamage(
                this,
                "PowerCrystalSuccessAttack",
                contactPosition,
                GetHostileFactionLayers(EDamageFromType.DirectAttack),
                RequestStandardDamage() * powerCrystalSuccessAttackDamageMultiplier,
                EDamageType.Projectile,
                EDamageFromType.DirectAttack,
                direction
            );
            behaviour.ApplyDamage(damage);
        }
    }
}
