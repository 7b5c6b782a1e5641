using System;
using UnityEngine;

/// <summary>
/// A small shield that circles its unit (UnitAvatar moves it) and blocks one hit coming from the
/// side it is on: a hit inside defenseRangeAngle around DefenseDirection fails as a block. A
/// shield that blocked is down until restoreGuardTimer has run.
/// </summary>
public class UnitSubShield : MonoBehaviour
{
    [Header("Guard")]
    // Width in degrees of the cone the shield covers, centred on DefenseDirection.
    public float defenseRangeAngle = 45f;
    // Time the shield is down after a block.
    public Timer restoreGuardTimer = new Timer(10f, false);

    [Header("Visual")]
    // Shown while the shield can block.
    public GameObject activeVisual;
    public GameObject blockFxPrefab;

    public event Action<DamageInstance, UnitSubShield> OnGuardSucceeded;

    private UnitAvatar owner;
    private bool isGuardAvailable = true;

    /// <summary>
    /// Direction from the unit to the shield; the side the shield guards.
    /// </summary>
    public Vector2 DefenseDirection
    {
        get
        {
            if (!owner)
            {
                return Vector2.right;
            }

            Vector2 direction = transform.position - owner.transform.position;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return new Vector2(owner.CurrentLookingDirX, 0f);
            }

            return direction.normalized;
        }
    }

    /// <summary>
    /// Puts the shield on a unit: it joins the unit's sub shields and checks every hit the unit
    /// takes from now on.
    /// </summary>
    public void Attach(UnitAvatar avatar)
    {
        Detach();

        owner = avatar;
        if (!owner)
        {
            return;
        }

        owner.AddSubShield(this);
        owner.OnCalculateDamage += HandleCalculateDamage;
    }

    private void Detach()
    {
        if (!owner)
        {
            return;
        }

        owner.OnCalculateDamage -= HandleCalculateDamage;
        owner.RemoveSubShield(this);
        owner = null;
    }

    private void Update()
    {
        if (!isGuardAvailable && restoreGuardTimer.Update(Time.deltaTime))
        {
            isGuardAvailable = true;
            UpdateVisual();
        }
    }

    private void OnDestroy()
    {
        Detach();
    }

    /// <summary>
    /// Runs on the server before a hit on the unit is computed. A hit from inside the covered cone
    /// is turned into a block, and the shield goes down.
    /// </summary>
    private void HandleCalculateDamage(DamageInstance damage)
    {
        if (!isGuardAvailable || !owner || damage == null || damage.failed != EDamageFailType.None)
        {
            return;
        }

        // The side the hit comes from: against its travel direction, or from where it lands.
        Vector2 incoming = -damage.direction;
        if (incoming.sqrMagnitude < 0.0001f)
        {
            incoming = (Vector2)damage.damagePoint - (Vector2)owner.transform.position;
        }
        if (incoming.sqrMagnitude < 0.0001f)
        {
            return;
        }

        if (Vector2.Angle(DefenseDirection, incoming) > defenseRangeAngle * 0.5f)
        {
            return;
        }

        damage.failed = EDamageFailType.Block;

        isGuardAvailable = false;
        restoreGuardTimer.SetTimer(0f);
        UpdateVisual();

        if (blockFxPrefab)
        {
            SpriteFx.Pool.Spawn(blockFxPrefab, transform.position, null);
        }

        OnGuardSucceeded?.Invoke(damage, this);
    }

    private void UpdateVisual()
    {
        if (activeVisual)
        {
            activeVisual.SetActive(isGuardAvailable);
        }
    }
}
