/*
 * Runs a turtle enemy that can retreat into its shell and, only while inside it, throws a quick
 * burst of potions. isInShell is synced so every client's FSM moves to or from SHELL.
 * ThrowPotionServer starts a coroutine that plays a bounce RPC and fires a random attack
 * throwCount times, 0.1 seconds apart, at random points near the looking position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_TurtlePotion : UnitAvatar
{
    /// <summary>
    /// Server-side guard that stops a second burst from starting while one is still running.
    /// </summary>
    private bool isThrowing;

    [Header("Shell")]
    [SyncVar]
    public bool isInShell;
    public BoingToHit bth;

    [Header("Throw Potion")]
    public NewWeaponFireData[] attacks = Array.Empty<NewWeaponFireData>();
    public int throwCount = 3;
    
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> transitionMetadataList = base.SetAnimationTransition();
            
        // 기본 이동
        transitionMetadataList.Add(new FSMTransitionMetadata("IDLE", "MOVE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput)));
            
        transitionMetadataList.Add(new FSMTransitionMetadata("MOVE", "IDLE",
            new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));

        // 껍질
        transitionMetadataList.Add(new FSMTransitionMetadata("MOVE", "SHELL",
            new FSMTransitionCriteria(() => isInShell)));
        
        transitionMetadataList.Add(new FSMTransitionMetadata("IDLE", "SHELL",
            new FSMTransitionCriteria(() => isInShell)));
        
        transitionMetadataList.Add(new FSMTransitionMetadata("SHELL", "IDLE",
            new FSMTransitionCriteria(() => !isInShell)));
        
        return transitionMetadataList;
    }

    /// <summary>
    /// Ignored off the server, when the turtle is out of its shell, or while a burst is running.
    /// </summary>
    public void ThrowPotionServer()
    {
        if (!isServer)
        {
            return;
        }

        if (!isInShell || isThrowing)
        {
            return;
        }

        isThrowing = true;
        StartCoroutine(ThrowPotionCoroutine());
    }

    /// <summary>
    /// With throwCount 3 a burst takes about 0.3 seconds. isInShell is not checked again, so a
    /// burst that has started finishes even if the turtle leaves its shell. Each target lands
    /// within 2 units of the looking position.
    /// </summary>
    IEnumerator ThrowPotionCoroutine()
    {
        for(int i = 0; i < throwCount; i++)
        {
            bth.RpcBoing();
            
            attacks.GetRandom().CreateAttack(EDamageFromType.DirectAttack,
                RequestStandardDamage(), "BasicAttack", false, this, transform.position, CurrentLookingPosition + UnityEngine.Random.insideUnitCircle * 2f,
                TopdownActor.size.y * 0.5f + TopdownRigidbody.YPosition);

            yield return new WaitForSeconds(0.1f);
        }

        isThrowing = false;
    }
}
