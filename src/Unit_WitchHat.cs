/*
 * A unit that runs at most once: on the server it becomes invulnerable, then every client, owner
 * included, spawns a run effect at its position and hides its shadow, body, physics and HP bar.
 * The client-side flag set in the RPC drives the IDLE-to-RUN animation transition.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_WitchHat : UnitAvatar
{
    public GameObject runPrefab;
    private bool running;
    private bool isRunningAnimationActive;

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var metadata = base.SetAnimationTransition();
        metadata.Add(new FSMTransitionMetadata("IDLE", "RUN", new FSMTransitionCriteria(() => isRunningAnimationActive), false));
        return metadata;
    }

    [Server]
    public void Run()
    {
        // The server-side running flag makes repeat calls no-ops, so invulnerability and the RPC
        // happen only once.
        if (running)
        {
            return;
        }
        
        StartInvulnerable();
        running = true;
        RpcRun();
    }

    [ClientRpc(includeOwner = true)]
    void RpcRun()
    {
        var instance = Instantiate(runPrefab, transform.position, transform.rotation);
        
        if (GameCamera.Instance && GameCamera.Instance.CurrentSeeingFloor)
        {
            instance.transform.SetParent(GameCamera.Instance.CurrentSeeingFloor.transform);
        }
        
        isRunningAnimationActive = true;
        if (TopdownActor.Shadow)
        {
            TopdownActor.Shadow.gameObject.SetActive(false);
        }
        TopdownActor.bodyRenderer.enabled = false;
        TopdownRigidbody.enabled = false;
        // Lowers NetworkcanBeTarget by one per RPC instead of setting it to zero.
        NetworkcanBeTarget --;

        if (HPBar)
        {
            HPBar.gameObject.SetActive(false);
        }

        ShowEnemyViewerUI = false;
    }

    public override bool Weaved()
    {
        return true;
    }
}
