/*
 * Runs the boss's opening sequence on every client as server-invoked RPCs: one call spawns the
 * rabbit, another the tile, the rabbit dives, then the pillar effect replaces both, and a shout
 * follows. The methods share the opening instance fields, so each one checks or clears what
 * earlier calls created. The skip RPC tears down whatever is still alive at any point and records
 * the skip.
 */
using System;
using System.Diagnostics;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit
{
    public enum EAnimation
    {
        None,
        SatelliteAttack,
        WindmillBulletHell,
        Blink,
        FoxAttack,
        PowerCrystal,
        MeleeAttack
    }
    
    #region Opening / RPC / Prefab
    [ClientRpc]
    private void RpcReadyAppear()
    {
        openingRabbitInstance = Instantiate(openingRabbitPrefab, transform.position, Quaternion.identity);
    }
    [ClientRpc]
    private void RpcSkipAppear()
    {
        // Each guard uses Unity's object truth test, which is false for null or already-destroyed
        // objects, so skipping works at any stage of the opening.
        if (openingRabbitInstance)
        {
            Destroy(openingRabbitInstance.gameObject);
            openingRabbitInstance = null;
        }

        if (openingTileInstance)
        {
            Destroy(openingTileInstance.gameObject);
            openingTileInstance = null;
        }

        if (opeingPillarFxInstance)
        {
            Destroy(opeingPillarFxInstance);
            opeingPillarFxInstance = null;
        }

        if (openingShoutInstance)
        {
            Destroy(openingShoutInstance.gameObject);
            openingShoutInstance = null;
        }

        // The shake is not destroyed but forced to finish and faded out over 0.5, so the camera
        // settles smoothly.
        if (openingShoutShake)
        {
            openingShoutShake.ForceTimeEnd();
            openingShoutShake.SetSmoothEnd(0.5f);
            openingShoutShake = null;
        }

        if (opeingShoutFxCoroutine != null)
        {
            StopCoroutine(opeingShoutFxCoroutine);
            opeingShoutFxCoroutine = null;
        }

        isOpeningSkipped = true;
    }
    
    [ClientRpc]
    private void RpcCreateOpeningTile()
    {
        openingTileInstance = Instantiate(openingTilePrefab, transform.position, Quaternion.identity);
    }
    [ClientRpc]
    private void RpcPlayRabbitDive()
    {
        // The rabbit may already be gone after a skip or the pillar effect, so the dive is skipped
        // then.
        if (openingRabbitInstance)
        {
            openingRabbitInstance.PlayDive();
        }
    }
    [ClientRpc]
    private void RpcCreateOpeningPillarFx()
    {
        // The pillar effect takes over from the rabbit and tile, which are destroyed here so they
        // don't linger.
        opeingPillarFxInstance = Instantiate(opeingPillarFxPrefab, transform.position, Quaternion.identity);

        if (openingRabbitInstance)
        {
            Destroy(openingRabbitInstance.gameObject);
            openingRabbitInstance = null;
        }

        if (openingTileInstance)
        {
            Destroy(openingTileInstance.gameObject);
            openingTileInstance = null;
        }
    }
    [ClientRpc]
    private void RpcPlayOpeningShout()
    {
        openingShoutTrigger.SetValue(true);
    }
    [ClientRpc]
    private void RpcEndOpeningShout()
    {
        // Unlike a skip, this leaves the pillar effect and shake untouched.
        openingShoutEndTrigger.SetValue(true);
        if (openingShoutInstance)
        {
            Destroy(openingShoutInstance.gameObject);
            openingShoutInstance = null;
        }
        if (opeingShoutFxCoroutine != null)
        {
            StopCoroutine(opeingShoutFxCoroutine);
            opeingShoutFxCoroutine = null;
        }
    }
    #endregion

    private struct LineWarningHandle
    {
        public QQBossLineAttackHead head;
        public UI_AOEWarning_Rectangle warning;
    }
}
