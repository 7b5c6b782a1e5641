using System.Runtime.InteropServices;
using FMODUnity;
using Mirror;
using UnityEngine;

/// <summary>
/// A unit's dash: a short burst toward the aimed point with dodge invincibility. Dashes are
/// charges (MaxDashCount); a used charge comes back after cooldownTimer, faster with the
/// DashRecovery stat. The server decides the dash; the side that moves the unit reads IsDashing
/// and the direction from the SyncVars in UnitAvatar's movement update.
/// </summary>
public class CharacterDash : NetworkBehaviour
{
    [Header("Dash")]
    // Charges a unit has even without the DashCount stat.
    public int minimumDashCount = 1;
    public float dashSpeed = 16f;
    public float dashTime = 0.2f;

    [Header("Invincibility")]
    // Dodge invincibility from the start of a dash; DashInvincibleTimeBonus adds hundredths of a
    // second.
    public float invincibleTime = 0.2f;

    [Header("Recovery")]
    // Time for one used charge to come back.
    public Timer cooldownTimer = new Timer(0.9f);

    [Header("Fx")]
    public GameObject dashFxPrefab;
    public StudioEventEmitter dashSoundEvent;

    // Charges used and not yet recovered.
    [SyncVar]
    public int currentDashCount;

    public int NetworkcurrentDashCount
    {
        get => currentDashCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentDashCount, 1uL, null);
    }

    [SyncVar]
    public bool isDashing;

    public bool NetworkisDashing
    {
        get => isDashing;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isDashing, 2uL, null);
    }

    [SyncVar]
    public Vector2 dashDirection;

    public Vector2 NetworkdashDirection
    {
        get => dashDirection;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref dashDirection, 4uL, null);
    }

    private UnitAvatar avatar;
    private Timer dashTimer = new Timer(0.2f, false);
    private Timer invincibleTimer = new Timer(0.2f, false);
    private bool isInvincibleApplied;

    public bool IsDashing => isDashing;

    public int MaxDashCount
    {
        get
        {
            if (!avatar)
            {
                return minimumDashCount;
            }

            return Mathf.Max(minimumDashCount, avatar.GetCustomStat(ECustomStat.DashCount));
        }
    }

    private void Awake()
    {
        avatar = GetComponent<UnitAvatar>();
        if (avatar)
        {
            avatar.CurrentDashModule = this;
        }
    }

    private void OnDestroy()
    {
        if (avatar && avatar.CurrentDashModule == this)
        {
            avatar.CurrentDashModule = null;
        }
    }

    private void Update()
    {
        if (!isServer || !avatar)
        {
            return;
        }

        if (isDashing && dashTimer.Update(Time.deltaTime))
        {
            StopDash(false);
        }

        if (isInvincibleApplied && invincibleTimer.Update(Time.deltaTime))
        {
            StopInvincible();
        }

        // Charges come back one at a time, only while not dashing.
        if (!isDashing && currentDashCount > 0)
        {
            float recovery = 1f + avatar.GetCustomStat(ECustomStat.DashRecovery) / 100f;
            if (recovery < 0.1f)
            {
                recovery = 0.1f;
            }

            if (cooldownTimer.Update(Time.deltaTime * recovery))
            {
                NetworkcurrentDashCount = currentDashCount - 1;
                cooldownTimer.SetTimer(0f);
            }
        }

        // More charges used than the unit now has (the stat went down) are dropped.
        if (currentDashCount > MaxDashCount)
        {
            NetworkcurrentDashCount = MaxDashCount;
        }
    }

    /// <summary>
    /// Dashes toward aimedPosition when a charge is left; the owner's client asks the server.
    /// </summary>
    public void StartDash(Vector3 aimedPosition)
    {
        if (isServer)
        {
            LocalStartDash(aimedPosition);
        }
        else
        {
            CmdStartDash(aimedPosition);
        }
    }

    [Command]
    private void CmdStartDash(Vector3 aimedPosition)
    {
        LocalStartDash(aimedPosition);
    }

    [Server]
    private void LocalStartDash(Vector3 aimedPosition)
    {
        if (!avatar || avatar.IsDead || isDashing)
        {
            return;
        }

        if (!avatar.CanMove || avatar.CanDash.IsFalse())
        {
            return;
        }

        if (currentDashCount >= MaxDashCount)
        {
            return;
        }

        Vector2 direction = (Vector2)(aimedPosition - transform.position);
        if (direction.sqrMagnitude < 0.0001f)
        {
            // No usable target: the dash goes where the unit walks, or else where it looks.
            direction = avatar.Input.sqrMagnitude > 0.01f ? avatar.Input : new Vector2(avatar.CurrentLookingDirX, 0f);
        }
        direction.Normalize();

        // The recovery of the first used charge starts now.
        if (currentDashCount == 0)
        {
            cooldownTimer.SetTimer(0f);
        }
        NetworkcurrentDashCount = currentDashCount + 1;

        NetworkdashDirection = direction;
        NetworkisDashing = true;
        dashTimer.time = dashTime;
        dashTimer.SetTimer(0f);

        if (!isInvincibleApplied)
        {
            isInvincibleApplied = true;
            avatar.StartDodgeInvincible(EDodgeInvincibleType.Dodge);
        }
        invincibleTimer.time = invincibleTime + avatar.GetCustomStat(ECustomStat.DashInvincibleTimeBonus) / 100f;
        invincibleTimer.SetTimer(0f);

        avatar.ServerCallDashAction(direction, true);

        if (avatar.IsCreateDashFxEnabled)
        {
            RpcDashFx(transform.position, BratavexUtility.GetAngleFromVector(direction));
        }
    }

    /// <summary>
    /// Ends the dash; forced means something else (a dash attack) took over the movement.
    /// </summary>
    [Server]
    public void StopDash(bool forced)
    {
        if (!isDashing)
        {
            return;
        }

        NetworkisDashing = false;

        // A dash cut short keeps no invincibility left over.
        if (forced)
        {
            StopInvincible();
        }

        if (avatar)
        {
            avatar.ServerCallDashEndAction();
        }
    }

    private void StopInvincible()
    {
        if (!isInvincibleApplied)
        {
            return;
        }

        isInvincibleApplied = false;
        if (avatar)
        {
            avatar.StopDodgeInvincible(EDodgeInvincibleType.Dodge);
        }
    }

    /// <summary>
    /// During a dash the unit moves only by the dash: velocity is replaced by the dash step of this
    /// frame, scaled by the DashSpeedBonusPercent stat and the move speed multiplier.
    /// </summary>
    public void DashMoveUpdate(ref Vector3 velocity)
    {
        if (!isDashing || !avatar)
        {
            return;
        }

        float speed = dashSpeed * (1f + avatar.GetCustomStat(ECustomStat.DashSpeedBonusPercent) / 100f);
        float multiplier = Mathf.Max(0f, avatar.GetMoveSpeedMultiplier());

        velocity = (Vector3)(dashDirection * (speed * multiplier * Time.deltaTime));
    }

    /// <summary>
    /// Shows the dash effect at the unit, turned to angle (degrees); from the server every client
    /// shows it.
    /// </summary>
    public void CreateDashFx(float angle)
    {
        if (isServer)
        {
            RpcDashFx(transform.position, angle);
        }
        else
        {
            SpawnDashFx(transform.position, angle);
        }
    }

    [ClientRpc]
    private void RpcDashFx(Vector3 position, float angle)
    {
        SpawnDashFx(position, angle);
    }

    private void SpawnDashFx(Vector3 position, float angle)
    {
        if (dashFxPrefab)
        {
            SpriteFx fx = SpriteFx.Pool.Spawn(dashFxPrefab, position, null);
            if (fx)
            {
                fx.SetRotation(new Vector3(0f, 0f, angle));
            }
        }

        if (dashSoundEvent)
        {
            dashSoundEvent.Play();
        }
    }
}
