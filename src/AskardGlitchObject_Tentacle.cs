using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A glitched copy of Askard that appears beside the real one during the glitch tentacle patterns
/// and plays the same attack poses; the server spawns it, drives its poses by RPC and removes it.
/// </summary>
public class AskardGlitchObject_Tentacle : NetworkBehaviour
{
    public Animator2D_Basic animator;
    public SpriteRenderer bodyRenderer;

    private readonly Trigger attackReadyTrigger = new Trigger();
    private readonly Trigger attackTrigger = new Trigger();
    private readonly Trigger rangeAttackTrigger = new Trigger();

    [SyncVar]
    private float direction = 1f;

    void Start()
    {
        if (animator)
        {
            animator.SetTransition(new List<FSMTransitionMetadata>
            {
                new FSMTransitionMetadata("IDLE", "ATTACK_READY", new FSMTransitionCriteria(attackReadyTrigger.IsTriggered), false),
                new FSMTransitionMetadata("ATTACK_READY", "ATTACK", new FSMTransitionCriteria(attackTrigger.IsTriggered), false),
                new FSMTransitionMetadata("IDLE", "RANGE_ATTACK", new FSMTransitionCriteria(rangeAttackTrigger.IsTriggered), false),
                new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true),
                new FSMTransitionMetadata("RANGE_ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true),
            });
        }

        ApplyDirection();
    }

    /// <summary>
    /// Faces right for a positive value, left for a negative one.
    /// </summary>
    [Server]
    public void SetDir(float dir)
    {
        direction = dir < 0f ? -1f : 1f;
        ApplyDirection();
        RpcSetDir(direction);
    }

    [ClientRpc]
    private void RpcSetDir(float dir)
    {
        direction = dir;
        ApplyDirection();
    }

    private void ApplyDirection()
    {
        Vector3 scale = transform.localScale;
        scale.x = Mathf.Abs(scale.x) * direction;
        transform.localScale = scale;
    }

    [Server]
    public void PlayAttackReadyAnimation()
    {
        RpcPlayAnimation(0);
    }

    [Server]
    public void PlayAttackAnimation()
    {
        RpcPlayAnimation(1);
    }

    [Server]
    public void PlayRangeAttackAnimation()
    {
        RpcPlayAnimation(2);
    }

    [ClientRpc]
    private void RpcPlayAnimation(int index)
    {
        switch (index)
        {
            case 0:
                attackReadyTrigger.SetValue(true);
                break;
            case 1:
                attackTrigger.SetValue(true);
                break;
            default:
                rangeAttackTrigger.SetValue(true);
                break;
        }
    }

    /// <summary>
    /// Removes the copy on every peer.
    /// </summary>
    [Server]
    public void Destroy()
    {
        if (gameObject)
        {
            NetworkServer.Destroy(gameObject);
        }
    }
}
