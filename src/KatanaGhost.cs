using Mirror;
using UnityEngine;

/// <summary>
/// A ghost that follows the katana's owner and copies the owner's dash attack from where it floats,
/// then needs dashAttackIntervalTimer to recharge before it copies the next one.
/// </summary>
public class KatanaGhost : NetworkBehaviour
{
    [Header("Dash Attack")]
    // Starts full, so the first dash attack is copied right away.
    public Timer dashAttackIntervalTimer = new Timer(3f, false, true);
    public float dashAttackDamageMultiplier = 0.5f;

    [Header("Follow")]
    public Vector3 followOffset = new Vector3(-0.75f, 0.5f, 0f);
    // Share of the remaining distance covered per second.
    public float followSpeed = 5f;

    private WeaponSimple_Katana weapon;

    /// <summary>
    /// Whether the next dash attack of the owner will be copied.
    /// </summary>
    public bool CanDashAttack => dashAttackIntervalTimer.Check();

    /// <summary>
    /// Binds the ghost to the katana whose dash attacks it copies.
    /// </summary>
    public void SetWeapon(WeaponSimple_Katana katana)
    {
        if (weapon)
        {
            weapon.onDashAttackCreated -= HandleDashAttackCreated;
        }
        weapon = katana;
        if (weapon)
        {
            weapon.onDashAttackCreated += HandleDashAttackCreated;
        }
    }

    private void OnDestroy()
    {
        SetWeapon(null);
    }

    private void Update()
    {
        if (!isServer)
        {
            return;
        }

        dashAttackIntervalTimer.Update(Time.deltaTime);

        if (weapon && weapon.Networkowner)
        {
            Transform ownerTransform = weapon.Networkowner.transform;
            // The ghost hovers behind its owner, on the side away from where the owner faces.
            Vector3 offset = followOffset;
            offset.x *= Mathf.Sign(ownerTransform.localScale.x);
            Vector3 target = ownerTransform.position + offset;
            transform.position = Vector3.Lerp(transform.position, target, Mathf.Clamp01(followSpeed * Time.deltaTime));
        }
    }

    private void HandleDashAttackCreated(int idx, ProjectileBase projectile)
    {
        if (!isServer || !CanDashAttack || !weapon || !weapon.Networkowner)
        {
            return;
        }

        // The recharge starts before the copy is created, so the copy's own creation event is not
        // copied again.
        dashAttackIntervalTimer.SetTimer(0f);

        Vector3 aimedDelta = weapon.Networkowner.aimedPositionClientside - transform.position;
        aimedDelta.z = 0f;
        if (aimedDelta.sqrMagnitude <= 0f)
        {
            aimedDelta = Vector3.right * Mathf.Sign(weapon.Networkowner.transform.localScale.x);
        }

        weapon.CreateDashAttackProjectile(idx, transform.position, aimedDelta.normalized, null, 0f, dashAttackDamageMultiplier, 0);
    }
}
