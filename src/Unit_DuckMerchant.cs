/*
 * Controls a merchant unit that throws a randomly chosen weapon. On the server, Attack marks the
 * unit as attacking and triggers the ATTACK animation on clients. Animation events then do the
 * work: Anim_SelectWeapon picks a synced weapon index from 1 to 6, and the hook shows the matching
 * sprite. Anim_Attack spawns the bullet prefab for that index toward the looked-at point. The
 * index returns to 0, which means no weapon shown, after a throw, at the end of the animation and
 * on cancel.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_DuckMerchant : UnitAvatar
{
    [Header("Duck Merchant")]
    public SpriteRenderer weaponRenderer;
    public Sprite[] weaponSprites;
    /// <summary>
    /// Holds 0 for no weapon, while 1 to 6 select entry index-1 in both weaponSprites and
    /// bulletPrefab.
    /// </summary>
    [SyncVar(hook = "HookWeaponIndex")]
    public int weaponIndex;

    public int NetworkweaponIndex
    {
        get => weaponIndex;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref weaponIndex, 70368744177664uL, HookWeaponIndex);
    }

    public GameObject[] bulletPrefab;
    
    // 애니메이션 용으로만 사용한다. (연출용입니다.)
    public bool IsAttacking { get; private set; }
    
    #region Life cycle.
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> result = base.SetAnimationTransition();

        result.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() =>
        {
            return IsAvailableMoveByInput;
        })));
        result.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() =>
        {
            return !IsAvailableMoveByInput;
        })));

        result.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() =>
        {
            return attackAnimationTrigger.IsTriggered();
        })));
        result.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() =>
        {
            return attackAnimationTrigger.IsTriggered();
        })));

        result.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() =>
        {
            return true;
        }), true));

        return result;
    }
    #endregion

    #region Attack part.
    private Trigger attackAnimationTrigger = new Trigger();

    public void Attack()
    {
        if (isServer == false)
            return;

        // A new attack is ignored until Anim_EndAttack or CancelCurrentAction clears the flag.
        if (IsAttacking)
            return;

        IsAttacking = true;
        RpcAttack();
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        if (IsAttacking)
        {
            IsAttacking = false;
        }

        // Clears the shown weapon on every cancel, even when no attack was running.
        NetworkweaponIndex = 0;
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        // Drops any pending trigger so a cancelled attack does not start the ATTACK state later.
        attackAnimationTrigger.SetValue(false);
    }
    #endregion

    #region Animation
    [ClientRpc]
    public void RpcAttack()
    {
        attackAnimationTrigger.SetValue(true);
    }

    public void Anim_SelectWeapon()
    {
        if (isServer == false)
            return;
        // Ignores the event when the attack was already cancelled, so no weapon appears.
        if (IsAttacking == false)
            return;

        // The integer overload excludes the upper bound, so this yields 1 through 6.
        NetworkweaponIndex = Random.Range(1, 7);
    }

    public void Anim_Attack()
    {
        if (isServer == false)
            return;

        // Takes x from the held weapon but y from the unit's ground position. The weapon's local
        // height is passed separately to the spawn.
        Vector3 firePoint = new Vector3(weaponRenderer.transform.position.x, transform.position.y, 0);
        Vector2 direction = CurrentLookingPosition - (Vector2)firePoint;
        float forwardAngle = BratavexUtility.GetAngle(direction); // 발사 각도? 내가 바라보고 있는 방향.
        float movementDubleDistanceAmount = direction.magnitude; // 발사 방향으로 이동할 거리.
        // Sets how far the bullet travels toward the looked-at point. For example, a distance of
        // 20 becomes 15 and a distance of 2 becomes 5.
        movementDubleDistanceAmount = Mathf.Clamp(movementDubleDistanceAmount, 5, 15);

        bool isLeaderPlayer = NetworkLeader && NetworkLeader is PlayerAvatar;

        // Uses weaponIndex-1 so that index 1 selects the first prefab. The final two arguments are
        // the start and end points of the throw path.
        Bullet.Pool.Spawn(bulletPrefab.SafeRandomAccess(weaponIndex-1), 
            firePoint, 
            isLeaderPlayer,
            EDamageFromType.DirectAttack, 
            "BasicAttack",
            RequestStandardDamage(),
            0,
            0.5f,
            this, 
            GetHostileFactionLayers(EDamageFromType.DirectAttack),
            weaponRenderer.transform.localPosition.y,
            firePoint,
            firePoint + BratavexUtility.GetVector3FromAngle(forwardAngle) * movementDubleDistanceAmount);


        // Hides the weapon as soon as it has been thrown.
        NetworkweaponIndex = 0;
    }

    public void Anim_EndAttack()
    {
        if (IsAttacking == false)
            return;

        IsAttacking = false;
        NetworkweaponIndex = 0;
    }
    #endregion
    #region Interface implementation.
    private void HookWeaponIndex(int oldValue, int newValue)
    {
        // An index of 0 means empty hands, so the sprite is removed rather than looked up.
        if(newValue == 0)
        {
            weaponRenderer.sprite = null;
        }
        else
        {
            weaponRenderer.sprite = weaponSprites.SafeRandomAccess(newValue-1);
        }
    }
    #endregion
}
