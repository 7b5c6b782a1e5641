/*
 * Binds a networked bomb to a target unit. On the server, each spawned bomb joins a shared static
 * list and is destroyed once its target is missing or dead, or the bomb is marked exploded. On
 * clients, start-up spawns a local visual from bombLocalPrefab pinned to the target's body, and
 * stop destroys that visual.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
using System.Runtime.InteropServices;

public class C4Bomb : NetworkBehaviour
{
    /// <summary>
    /// Filled in OnStartServer and emptied in OnStopServer, so it holds only bombs currently
    /// spawned on this server.
    /// </summary>
    public static List<C4Bomb> activeC4Bombs = new List<C4Bomb>();

    [SyncVar] public UnitAvatar target;

    /// <summary>
    /// SyncVar setter wrappers: target uses dirty bit 1 and owner uses dirty bit 2.
    /// </summary>
    public UnitAvatar Networktarget
    {
        get => target;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref target, 1uL, null);
    }

    [SyncVar] public UnitAvatar owner;

    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 2uL, null);
    }

    public GameObject bombLocalPrefab;
    private C4BombVisual bombLocalInstance = null;

    private bool isExploded = false;
    private bool isClaimed = false;
    
    public bool IsExploded => isExploded;
    public bool IsClaimed => isClaimed;

    [ServerCallback]
    private void Update()
    {
        if (!NetworkServer.active)
            return;

        // Any of these conditions removes the bomb for every peer on the next server frame.
        if (!target || target.IsDead || isExploded)
        {
            NetworkServer.Destroy(this.gameObject);
        }
    }

    public void Initialize(UnitAvatar target, UnitAvatar owner)
    {
        this.target = target;
        this.owner = owner;
    }

    public void SetExploded()
    {
        isExploded = true;
    }
    
    public void SetClaimed() => isClaimed = true;
    
    public void ClearClaim() => isClaimed = false;

    public override void OnStartServer()
    {
        base.OnStartServer();
        activeC4Bombs.Add(this);
    }
    
    public override void OnStopServer()
    {
        base.OnStopServer();
        activeC4Bombs.Remove(this);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        
        // With no target at client start no visual is created, and OnStopClient then has nothing
        // to destroy.
        if (target)
        {
            var instance = Instantiate(bombLocalPrefab, target.transform.position, Quaternion.identity);
            bombLocalInstance = instance.GetComponent<C4BombVisual>();
            if (target.TopdownActor)
            {
                bombLocalInstance.Connect(target.TopdownActor);
                bombLocalInstance.transform.SetParent(target.TopdownActor.body);
                // Random point inside the actor's body box: with size (1, 2), x falls in -0.5..0.5
                // and y in 0..2.
                float x = UnityEngine.Random.Range(-target.TopdownActor.size.x * .5f, target.TopdownActor.size.x * .5f);
                float y = UnityEngine.Random.Range(0, target.TopdownActor.size.y);
                bombLocalInstance.transform.localPosition = new Vector3(x, y, 0);
            }
            else
            {
                bombLocalInstance.transform.SetParent(target.transform);
            }
        }
    }
    
    public override void OnStopClient()
    {
        base.OnStopClient();
        
        if (bombLocalInstance)
        {
            Destroy(bombLocalInstance.gameObject);
            bombLocalInstance = null;
        }
    }
}
