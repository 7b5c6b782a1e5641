/*
 * Keeps scene objects in step with a switch across the network. The server reads the destiny or
 * ordinary switch from SwitchManager at start and on each switchCheckDelayTimer tick, then writes
 * it into the currentValue SyncVar. HookValue then turns the target objects on and the opposite
 * objects off, or the reverse, on each peer that runs it.
 */
using UnityEngine;
using Mirror;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public class SwitchRelatedProp : NetworkBehaviour
{
    public string relatedSwitch = "";
    public GameObject targetObject;
    public GameObject oppositeObject;

    public List<GameObject> targetObjects = new List<GameObject>();
    public List<GameObject> oppositeObjects = new List<GameObject>();

    [SyncVar(hook = nameof(HookValue))]
    public bool currentValue;

    /// <summary>
    /// The 1uL argument is the dirty bit that marks currentValue for syncing.
    /// </summary>
    public bool NetworkcurrentValue
    {
        get => currentValue;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentValue, 1uL, HookValue);
    }

    public Timer switchCheckDelayTimer = new Timer(0.5f);
    public bool isDestinySwitch = true;

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (isDestinySwitch)
            NetworkcurrentValue = SwitchManager.GetDestinySwitch(relatedSwitch, false);
        else
            NetworkcurrentValue = SwitchManager.GetSwitch(relatedSwitch, false);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Applies the value that arrived with the spawn once, so the objects match the server even
        // if currentValue never changes afterwards.
        HookValue(false, currentValue);
    }

    [ServerCallback]
    void Update()
    {
        // Polling runs only on an active server; clients learn of changes only through the SyncVar
        // hook.
        if (!NetworkServer.active) return;

        if (switchCheckDelayTimer.Update(Time.deltaTime))
        {
            if (isDestinySwitch)
                NetworkcurrentValue = SwitchManager.GetDestinySwitch(relatedSwitch, false);
            else
                NetworkcurrentValue = SwitchManager.GetSwitch(relatedSwitch, false);
        }
    }

    void HookValue(bool oldValue, bool newValue)
    {
        if (targetObject)
            targetObject.SetActive(newValue);
        if (oppositeObject)
            oppositeObject.SetActive(!newValue);

        if (targetObjects != null && targetObjects.Count > 0)
        {
            foreach (GameObject go in targetObjects)
            {
                go.SetActive(newValue);
            }
        }

        if (oppositeObjects != null && oppositeObjects.Count > 0)
        {
            foreach (GameObject go in oppositeObjects)
            {
                go.SetActive(!newValue);
            }
        }
    }
}
