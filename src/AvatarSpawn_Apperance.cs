using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>
/// How an ambushing enemy appears. One networked copy per kind is spawned by DungeonManager and
/// found by its asset name; a spawner calls ApperanceInitialize on the new enemy before spawning it
/// (it is frozen, untargetable and invulnerable) and then runs Appear, which shows the appear
/// effect on every client and releases the enemy when it is over.
/// </summary>
public class AvatarSpawn_Apperance : NetworkBehaviour
{
    [Header("Appearance")]
    public GameObject appearFxPrefab;
    public Vector2 appearFxOffset = Vector2.zero;
    /// <summary>
    /// From the effect until the enemy can act and be hit.
    /// </summary>
    public float appearTime = 1f;

    /// <summary>
    /// How long an appearance holds the enemy; a spawner waits this long before its next group.
    /// </summary>
    public float GetApperanceWaitTime()
    {
        return appearTime;
    }

    /// <summary>
    /// Server only, before the enemy is spawned, so clients get it already held.
    /// </summary>
    public void ApperanceInitialize(UnitAI_NewBasic ai)
    {
        if (!ai || !ai.Avatar)
        {
            return;
        }

        ai.enabled = false;
        ai.Avatar.NetworkcanBeTarget = (sbyte)(ai.Avatar.canBeTarget - 1);
        ai.Avatar.StartInvulnerable();
        ai.Avatar.CanMove = false;
    }

    /// <summary>
    /// Server only; undoes ApperanceInitialize once the appearance is over. An enemy that is gone
    /// by then is skipped.
    /// </summary>
    public IEnumerator Appear(UnitAI_NewBasic ai)
    {
        if (!ai || !ai.Avatar)
        {
            yield break;
        }

        // Waits a frame so the enemy is spawned on the clients before the effect shows.
        yield return null;

        if (!ai)
        {
            yield break;
        }

        RpcCreateAppearFx((Vector2)ai.transform.position + appearFxOffset);

        yield return new WaitForSeconds(appearTime);

        if (!ai || !ai.Avatar)
        {
            yield break;
        }

        ai.Avatar.NetworkcanBeTarget = (sbyte)(ai.Avatar.canBeTarget + 1);
        ai.Avatar.StopInvulnerable();
        ai.Avatar.CanMove = true;
        ai.enabled = true;
    }

    [ClientRpc]
    private void RpcCreateAppearFx(Vector2 position)
    {
        if (appearFxPrefab && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(appearFxPrefab, position, null);
        }
    }
}
