using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A root that bursts out of the ground for the root demon's laser pattern. After a warning it
/// fires beams in two opposite directions (four, crosswise, in the hard pattern) and turns them
/// slowly, then sinks back and is removed. The demon part can end it early.
/// </summary>
public class RootDemonLaserRoot : NetworkBehaviour
{
    [Header("Laser")]
    public GameObject laserBulletPrefab;
    public float warningTime = 1f;
    public float laserDuration = 2.5f;
    /// <summary>
    /// Degrees a second the beams turn while they fire.
    /// </summary>
    public float turnSpeed = 30f;
    public float fireHeight = 0.5f;
    public float warningLength = 12f;
    public float endDelay = 0.5f;

    private Unit_RootDemonPart owner;
    private float damageRatio = 1f;
    private bool hardPatternActivated;

    private readonly List<Bullet> lasers = new List<Bullet>();
    private Coroutine laserCoroutine;
    private bool ended;

    /// <summary>
    /// Server only, right after the root is spawned; the beams start from here.
    /// </summary>
    public void SetOwner(Unit_RootDemonPart owner, float damageRatio)
    {
        this.owner = owner;
        this.damageRatio = damageRatio;

        if (isServer && laserCoroutine == null && !ended)
        {
            laserCoroutine = StartCoroutine(LaserCoroutine());
        }
    }

    public void SetHardPatternActivated(bool value)
    {
        hardPatternActivated = value;
    }

    private IEnumerator LaserCoroutine()
    {
        float startAngle = Random.Range(0f, 360f);
        // Read after the frame, so SetHardPatternActivated right after SetOwner still counts.
        yield return null;

        int beamCount = hardPatternActivated ? 4 : 2;
        RpcCreateWarning(startAngle, beamCount);

        yield return new WaitForSeconds(warningTime);

        if (owner && !owner.IsDead && laserBulletPrefab && Bullet.Pool != null)
        {
            for (int i = 0; i < beamCount; i++)
            {
                float angle = startAngle + 360f / beamCount * i;
                Vector3 start = transform.position;
                Bullet laser = Bullet.Pool.Spawn(laserBulletPrefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
                    owner.RequestStandardDamage() * damageRatio, 5, 5f, owner, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                    fireHeight, start, start + BratavexUtility.GetVector3FromAngle(angle));
                if (laser)
                {
                    lasers.Add(laser);
                }
            }

            float elapsed = 0f;
            while (elapsed < laserDuration)
            {
                elapsed += Time.deltaTime;
                for (int i = 0; i < lasers.Count; i++)
                {
                    Bullet laser = lasers[i];
                    if (!laser || !laser.IsSpawned)
                    {
                        continue;
                    }

                    BulletMoveModule_Laser module = laser.GetComponent<BulletMoveModule_Laser>();
                    if (module)
                    {
                        module.SetLaserAngle(startAngle + 360f / lasers.Count * i + turnSpeed * elapsed, false);
                    }
                }

                yield return null;
            }
        }

        laserCoroutine = null;
        ForcedEndLaser();
    }

    [ClientRpc]
    private void RpcCreateWarning(float startAngle, int beamCount)
    {
        if (owner && CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(owner))
        {
            return;
        }

        for (int i = 0; i < beamCount; i++)
        {
            Vector3 to = transform.position + BratavexUtility.GetVector3FromAngle(startAngle + 360f / beamCount * i) * warningLength;
            AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, to, AOEWarningFactory.HostileWarningColor, warningTime);
        }
    }

    /// <summary>
    /// Server only: the beams stop at once and the root is removed shortly after.
    /// </summary>
    public void ForcedEndLaser()
    {
        if (!isServer || ended)
        {
            return;
        }

        ended = true;

        if (laserCoroutine != null)
        {
            StopCoroutine(laserCoroutine);
            laserCoroutine = null;
        }

        foreach (Bullet laser in lasers)
        {
            if (laser && laser.IsSpawned)
            {
                laser.DestroySelf(false);
            }
        }

        lasers.Clear();
        StartCoroutine(DestroyCoroutine());
    }

    private IEnumerator DestroyCoroutine()
    {
        yield return new WaitForSeconds(endDelay);
        NetworkServer.Destroy(gameObject);
    }
}
