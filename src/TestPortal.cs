/*
 * Interactable subclass whose interaction only runs the base behaviour.
 */
using UnityEngine;

public class TestPortal : Interactable
{
    public override void Interactive(GameObject actor)
    {
        base.Interactive(actor);
    }
}
