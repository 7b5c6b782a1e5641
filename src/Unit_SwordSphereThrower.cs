/*
 * Runs an enemy that throws sword spheres at a target and keeps a count of how many are out, and
 * that count sets which floating swords show on clients. On the server, ThrowSphere stores the
 * target, sets IsAttaking and fires RpcThrowSphere so each client's FSM plays ATTACK. The
 * CreateSwordSphere animator event then spawns a sphere aimed at the last seen target position.
 * Update drops destroyed spheres and pushes the live count to the SyncVar, whose hook hides or
 * shows floating swords. ReturnSphere recalls the oldest sphere and queues callbacks for a
 * coroutine that waits for it to arrive, and Die scatters sword fragments and destroys every
 * sphere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_SwordSphereThrower : UnitAvatar
{
    [Header("Sword Sphere Thrower")] 
    public List<GameObject> floatingSwordObjectList = new List<GameObject>();
    public GameObject floatingSwordCreateFxPrefab;
    public GameObject floatingSwordDeleteFxPrefab;
    
    /// <summary>
    /// Keyed by a running index that counts only non-null entries of floatingSwordObjectList, and
    /// filled once in OnStartClient; RpcActivateFragment reads it by position index.
    /// </summary>
    private Dictionary<int, List<Unit_LibraryLivingStatue_Fragment>> floatingSwordFragmentDict =
        new Dictionary<int, List<Unit_LibraryLivingStatue_Fragment>>();

    private Trigger throwSphereTrigger = new Trigger();
    /// <summary>
    /// Refreshed every server frame while targetTransform is alive, so a sphere created after the
    /// target is gone still aims at the target's last known position.
    /// </summary>
    private Vector3 prevTargetPosition = Vector3.zero;
    private List<SwordSphere> spawnedSwordSphereList = new List<SwordSphere>();

    public bool IsAttaking { get; private set; }
    public float swordSphereRandomRadius = 1f;
    public int swordSphereCount = 3;

    private Transform targetTransform;

    /// <summary>
    /// For example, with swordSphereCount 3 and three spheres alive the count is 3, so this is
    /// false until one is destroyed or pruned in Update.
    /// </summary>
    public bool CanThrowSwordSphere => currentSwordSphereCount < swordSphereCount;

    [Header("Sword Sphere")] 
    public GameObject swordSpherePrefab;

    /// <summary>
    /// The hook runs on clients when the server changes the value, which keeps the floating sword
    /// visuals matched to the number of spheres in flight.
    /// </summary>
    [SyncVar(hook ="OnCurrentSwordSphereCountChanged")]
    public int currentSwordSphereCount;

    /// <summary>
    /// Update writes through this setter so that a change is synced and the hook is invoked.
    /// </summary>
    public int NetworkcurrentSwordSphereCount
    {
        get => currentSwordSphereCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentSwordSphereCount, 70368744177664uL, OnCurrentSwordSphereCountChanged);
    }

    /// <summary>
    /// Sword i is shown only when i &gt;= newValue, so each sphere out hides one sword from the
    /// front of the list. For example, with 3 swords and newValue 1, sword 0 is hidden and swords 1
    /// and 2 show. Effects spawn only when a sword's active state actually flips.
    /// </summary>
    private void OnCurrentSwordSphereCountChanged(int oldValue, int newValue)
    {
        if (floatingSwordObjectList == null || floatingSwordObjectList.Count == 0)
        {
            return;
        }

        for (int i = 0; i < floatingSwordObjectList.Count; i++)
        {
            GameObject swordObj = floatingSwordObjectList[i];
            if (!swordObj)
            {
                continue;
            }

            bool shouldBeActive = i >= newValue;
            if (swordObj.activeSelf == shouldBeActive)
            {
                continue;
            }

            swordObj.SetActive(shouldBeActive);

            if (shouldBeActive)
            {
                if (floatingSwordCreateFxPrefab)
                {
                    SpriteFx.Pool.Spawn(floatingSwordCreateFxPrefab, swordObj.transform.position);
                }
            }
            else
            {
                if (floatingSwordDeleteFxPrefab)
                {
                    SpriteFx.Pool.Spawn(floatingSwordDeleteFxPrefab, swordObj.transform.position);
                }
            }
        }
    }

    /// <summary>
    /// True from the moment ReturnSphere starts a return until CoWaitReturnArrival finishes, and
    /// while it is true further ReturnSphere calls are ignored.
    /// </summary>
    public bool IsWaitingReturnArrival { get; private set; }
    
    private Coroutine returnArrivalCoroutine;
    /// <summary>
    /// Multicast delegate that gathers ReturnSphere callbacks until the coroutine runs them once
    /// and clears it.
    /// </summary>
    private Action onReturnSphereCompleted;

    /// <summary>
    /// Collects each floating sword's child fragment components so that RpcActivateFragment can
    /// detach them on death.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();

        int index = 0;

        foreach (GameObject floatingSwordObj in floatingSwordObjectList)
        {
            if (!floatingSwordObj)
            {
                continue;
            }

            int childCount = floatingSwordObj.transform.childCount;
            List<Unit_LibraryLivingStatue_Fragment> fragmentList = new List<Unit_LibraryLivingStatue_Fragment>();

            for (int i = 0; i < childCount; i++)
            {
                Transform fragmentTransform = floatingSwordObj.transform.GetChild(i);
                if (!fragmentTransform)
                {
                    continue;
                }

                Unit_LibraryLivingStatue_Fragment fragment =
                    fragmentTransform.GetComponent<Unit_LibraryLivingStatue_Fragment>();

                if (fragment)
                {
                    fragmentList.Add(fragment);
                }
            }

            floatingSwordFragmentDict.Add(index, fragmentList);
            index++;
        }
    }

    /// <summary>
    /// ATTACK can be entered from IDLE or MOVE once the client trigger is set, and it goes back to
    /// IDLE under an always-true criterion with the extra flag set.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> transitionMetadataList = base.SetAnimationTransition();

        // 기본 이동
        transitionMetadataList.Add(new FSMTransitionMetadata("IDLE", "MOVE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput)));

        transitionMetadataList.Add(new FSMTransitionMetadata("MOVE", "IDLE",
            new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));

        // 공격

        transitionMetadataList.Add(new FSMTransitionMetadata("IDLE", "ATTACK",
            new FSMTransitionCriteria(() => throwSphereTrigger.IsTriggered())));

        transitionMetadataList.Add(new FSMTransitionMetadata("MOVE", "ATTACK",
            new FSMTransitionCriteria(() => throwSphereTrigger.IsTriggered())));

        transitionMetadataList.Add(new FSMTransitionMetadata("ATTACK", "IDLE",
            new FSMTransitionCriteria(() => true), true));

        return transitionMetadataList;
    }

    /// <summary>
    /// Also clears IsAttaking on the server through EndAttackAnimation, so a cancelled throw does
    /// not block the next ThrowSphere.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        EndAttackAnimation();
    }

    /// <summary>
    /// Resets the client trigger so that a cancelled throw does not push the FSM into ATTACK.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        throwSphereTrigger.SetValue(false);
    }

    /// <summary>
    /// On the server this builds one scatter position per floating sword. Active swords give their
    /// position one unit down, and the rest come from live spawned spheres. For example, with 3
    /// swords where 2 are still active and 1 sphere is out, that gives 2 sword positions plus 1
    /// sphere position. The return coroutine is stopped without invoking any queued callbacks.
    /// </summary>
    public override void Die(int hitLevel, DamageInstance diedFrom)
    {
        if (isServer)
        {
            List<Vector2> fragmentPositionList = new List<Vector2>();

            for (int i = 0; i < floatingSwordObjectList.Count; i++)
            {
                if (!floatingSwordObjectList[i] || !floatingSwordObjectList[i].activeSelf)
                {
                    continue;
                }

                fragmentPositionList.Add(floatingSwordObjectList[i].transform.position + Vector3.down);
            }

            if (fragmentPositionList.Count < floatingSwordObjectList.Count)
            {
                foreach (SwordSphere sp in spawnedSwordSphereList)
                {
                    if (fragmentPositionList.Count >= floatingSwordObjectList.Count)
                    {
                        break;
                    }

                    if (!sp)
                    {
                        continue;
                    }

                    fragmentPositionList.Add(sp.transform.position);
                }
            }

            // Sent before the spheres are destroyed below, because some of the positions are read
            // from those spheres.
            RpcActivateFragment(fragmentPositionList.ToArray());

            if (returnArrivalCoroutine != null)
            {
                StopCoroutine(returnArrivalCoroutine);
                returnArrivalCoroutine = null;
            }
            
            IsWaitingReturnArrival = false;

            foreach (SwordSphere sp in spawnedSwordSphereList)
            {
                if (!sp)
                {
                    continue;
                }

                NetworkServer.Destroy(sp.gameObject);
            }

            spawnedSwordSphereList.Clear();
        }

        base.Die(hitLevel, diedFrom);
    }

    /// <summary>
    /// Position i goes to the fragments of dictionary entry i. Entries with no position keep their
    /// fragments where they are, and every floating sword is hidden afterwards.
    /// </summary>
    [ClientRpc]
    public void RpcActivateFragment(Vector2[] fragmentPositions)
    {
        for (int i = 0; i < fragmentPositions.Length; i++)
        {
            if (floatingSwordFragmentDict.ContainsKey(i))
            {
                foreach (Unit_LibraryLivingStatue_Fragment fragment in floatingSwordFragmentDict[i])
                {
                    Component comp = fragment;

                    // Detached before the parent sword is deactivated below, so the fragments stay
                    // visible at their new positions.
                    comp.transform.parent = null;

                    comp.gameObject.SetActive(true);
                    comp.transform.position = fragmentPositions[i];
                }
            }
        }

        foreach (GameObject floatingSwordObj in floatingSwordObjectList)
        {
            if (!floatingSwordObj)
            {
                continue;
            }

            floatingSwordObj.SetActive(false);
        }
    }

    /// <summary>
    /// Server only. The target position is tracked before the IsDead check, so it keeps updating
    /// after death. Destroyed spheres are pruned, and the i-- keeps the loop on the element that
    /// shifted into the removed slot.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        
        if (!isServer)
        {
            return;
        }

        if (targetTransform)
        {
            prevTargetPosition = targetTransform.position;
        }

        if (IsDead)
        {
            return;
        }

        int count = 0;

        for (int i = 0; i < spawnedSwordSphereList.Count; i++)
        {
            if (spawnedSwordSphereList[i])
            {
                count++;
            }
            else
            {
                spawnedSwordSphereList.RemoveAt(i--);
            }
        }

        // Written only on change, so an unchanged value is not pushed through the setter every
        // frame.
        if (count != currentSwordSphereCount)
        {
            NetworkcurrentSwordSphereCount = count;
        }
    }

    /// <summary>
    /// Only records the target and starts the animation. The sphere itself is created later by the
    /// CreateSwordSphere animator event, and calls made while IsAttaking is set are ignored.
    /// </summary>
    [Server]
    public void ThrowSphere(Transform targetTransform)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_SwordSphereThrower::ThrowSphere(UnityEngine.Transform)' called when server was not active");
            return;
        }
        if (IsAttaking)
        {
            return;
        }

        this.targetTransform = targetTransform;
        prevTargetPosition = targetTransform.position;
        IsAttaking = true;
        RpcThrowSphere();
    }

    /// <summary>
    /// Cleared only on the server; clients return at once because IsAttaking is tracked only on the
    /// server.
    /// </summary>
    [AnimatorEvent]
    public void EndAttackAnimation()
    {
        if (!isServer)
        {
            return;
        }

        if (!IsAttaking)
        {
            return;
        }

        IsAttaking = false;
    }

    [ClientRpc]
    private void RpcThrowSphere()
    {
        throwSphereTrigger.SetValue(true);
    }

    /// <summary>
    /// Caps spheres at swordSphereCount using the synced count that Update refreshes, and aims the
    /// new sphere at prevTargetPosition rather than the live transform.
    /// </summary>
    [AnimatorEvent]
    public void CreateSwordSphere()
    {
        if (!isServer)
        {
            return;
        }

        if (currentSwordSphereCount >= swordSphereCount)
        {
            return;
        }

        GameObject swordSphereObj = Instantiate(swordSpherePrefab, transform.position, Quaternion.identity);
        SwordSphere swordSphere = swordSphereObj.GetComponent<SwordSphere>();

        swordSphere.Initialize(this, prevTargetPosition);

        NetworkServer.Spawn(swordSphereObj);
        spawnedSwordSphereList.Add(swordSphere);
    }

    /// <summary>
    /// Always picks the oldest sphere in the list. If that entry is destroyed, it is removed and
    /// onCompleted runs at once with no wait. If the list is empty, the call returns and
    /// onCompleted is never invoked.
    /// </summary>
    [Server]
    public void ReturnSphere(Action onCompleted)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_SwordSphereThrower::ReturnSphere(System.Action)' called when server was not active");
            return;
        }
        // Calls made while a return is pending are dropped together with their callbacks.
        if (IsWaitingReturnArrival)
        {
            return;
        }

        SwordSphere swordSphereToReturn = null;

        if (spawnedSwordSphereList.Count > 0)
        {
            SwordSphere candidate = spawnedSwordSphereList[0];

            if (!candidate)
            {
                spawnedSwordSphereList.RemoveAt(0);
                onCompleted?.Invoke();

                return;
            }

            swordSphereToReturn = candidate;
        }

        if (!swordSphereToReturn)
        {
            return;
        }

        // The sphere's isReturning flag is what CoWaitReturnArrival polls to detect arrival.
        swordSphereToReturn.Return();

        IsWaitingReturnArrival = true;

        if (returnArrivalCoroutine != null)
        {
            StopCoroutine(returnArrivalCoroutine);
        }

        returnArrivalCoroutine = StartCoroutine(CoWaitReturnArrival(swordSphereToReturn));
        onReturnSphereCompleted += onCompleted;
    }

    /// <summary>
    /// Polls every frame until the sphere is destroyed or stops returning. The delegate is swapped
    /// out before it is invoked, so a callback that starts a new return registers into a fresh
    /// list.
    /// </summary>
    IEnumerator CoWaitReturnArrival(SwordSphere sphere)
    {
        while (sphere && sphere.isReturning)
        {
            yield return null;
        }

        returnArrivalCoroutine = null;
        IsWaitingReturnArrival = false;
        Action completed = onReturnSphereCompleted;
        onReturnSphereCompleted = null;
        completed?.Invoke();
    }
}
