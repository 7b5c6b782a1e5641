/*
 * Moves the bullet onto its owner's position in LateUpdate every frame.
 */
using UnityEngine;
using Mirror;

public class BulletMoveModule_StickToOwner : BulletMoveModule
{
    private void LateUpdate()
    {
        transform.position = Bullet.NetworkOwner.transform.position;
    }
}
