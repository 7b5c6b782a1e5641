/*
 * Shows or hides a 2D collider's object each frame from a synced flag that a lever sets, and
 * reverse inverts that mapping.
 */
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;
public class ColiderActivator : NetworkBehaviour,IPower
{
    public Collider2D colider;
    public bool reverse;
    public void SetPowerByLever(bool value)
    {
        // Assigns through the property rather than the field so that the change is synced over the
        // network.
        NetworkisActive = value;
    }
    [SyncVar]
    public bool isActive = true;

    public bool NetworkisActive
    {
        get => isActive;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isActive, 1uL, null);
    }

    private void Update()
    {
        colider.gameObject.SetActive(reverse ? !isActive : isActive);
    }
}
